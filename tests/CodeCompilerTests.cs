/*
 * Builds WinForms, web service, remoting and web page designs through the Designs helper and the
 * hand-built Page helper, compiles each with ClassCompiler, and asserts on the C#, PHP, JavaScript
 * and resource files it produces. Compile is shared by every test and fails at once on any compile
 * error. CSharp and Member then cut the output down, so that an assertion looks only at the member
 * it is about. Where generated names vary, regular expressions capture them, and backreferences
 * check that the same name is used in each place it appears.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using CompilerDemo;
using EvriTor.Compiler;
using Limnor.WebBuilder;
using LimnorDesigner;
using LimnorDesigner.Event;
using VSPrj;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A browser-side component whose lowercase text property takes a server result. The tests
    /// expect the key lblTotal_text, built from the component name lblTotal and this property.
    /// </summary>
    public class HtmlSpan : Component, IWebClientControl { public string text { get; set; } }
    /// <summary>
    /// A submitter named form1 for which only submit counts as a submission method, and no method
    /// requires one. FormSubmissionWithNoConditionIsAlwaysSent expects form1 as the last argument
    /// of executeServerMethod.
    /// </summary>
    public class HtmlForm : Component, IWebClientControl, IFormSubmitter
    {
        public string FormName { get { return "form1"; } }
        public bool IsSubmissionMethod(string methodName) { return methodName == "submit"; }
        public bool RequireSubmissionMethod(string methodName) { return false; }
        public void submit() { }
    }

    /// <summary>Each test compiles a design of the example through the start and reads what it generates.</summary>
    public class CodeCompilerTests
    {
        static ClassCompiler Compile(ClassCompiler c)
        {
            // Each compile writes to a fresh temp folder named "cc" plus a 32-digit guid without
            // dashes, so runs never read one another's files. The resource test reads this folder
            // later through OutputFolder.
            c.OutputFolder = Path.Combine(Path.GetTempPath(), "cc" + Guid.NewGuid().ToString("N"));
            c.Compile();
            // Asserting no errors here means every later assertion starts from a compile that
            // succeeded.
            Assert.Empty(c.Errors);
            return c;
        }

        /// <summary>The generated C#, with its line ends as "\n".</summary>
        static string CSharp(ClassCompiler c)
        {
            // CRLF is turned into LF so the C# assertions can use \n. The PHP and JavaScript tests
            // read their output as it is, so they match \r\n instead.
            return Compile(c).CSharp.Replace("\r\n", "\n");
        }

        static string Member(string code, string start)
        {
            // Ordinal search, so culture never affects the match. If start is missing, the test
            // fails and the message carries the whole code.
            int i = code.IndexOf(start, StringComparison.Ordinal);
            Assert.True(i >= 0, start + " not in:\n" + code);
            // The slice ends just before the first brace indented by eight spaces, the indent at
            // which a class member closes in this output, so inner blocks at twelve spaces do not
            // end it. If no such brace follows, IndexOf gives -1, the length comes out negative
            // and Substring throws.
            return code.Substring(i, code.IndexOf("\n        }", i, StringComparison.Ordinal) - i);
        }

        [Fact]
        public void CSharpClassIsReworked()
        {
            string cs = CSharp(Designs.WinForm());
            // the VPL.Class field goes; the local that fed it becomes a field
            Assert.DoesNotContain("helper", cs);
            Assert.Contains("private System.Text.StringBuilder sb1;", cs);
            // the X-Type field and creation take the type it stands for, then its property values
            Assert.Contains("private static System.Collections.Generic.List<string> names;", cs);
            // The list is created first, and only then is its Capacity set.
            Assert.Contains("this.names = new System.Collections.Generic.List<string>();\n            names.Capacity = 20;", cs);
            // Design-time-only properties such as Name and Now are not written out.
            Assert.DoesNotContain("names.Name", cs);
            Assert.DoesNotContain("clock1.Now", cs);
            Assert.Contains("this.button1.Tag = new System.IntPtr(5);", cs);
            Assert.Contains("this.clock1.GetEventHolder(\"Alarm\").Event += new System.EventHandler(this.clock1_Alarm);", cs);
            // The static constructor's first statement sets the title setting.
            Assert.Contains("static Form1()\n        {\n            CompilerDemo.AppSettings.Title = \"Demo\";", cs);
            // The order is asserted: the button text from resources comes right after
            // Application.Run in Main.
            Assert.Contains("Application.Run(new Form1());\n            this.button1.Text = Resources.SaveText;", Member(cs, "public static void Main()"));
        }

        [Fact]
        public void WebServiceDropsResourceLookups()
        {
            // Only InitializeComponent is searched, so a "resources" elsewhere in the class would
            // not fail this test.
            string init = Member(CSharp(Designs.WebService()), "private void InitializeComponent()");
            Assert.DoesNotContain("resources", init);
            Assert.Contains("this.picture1 = new System.Windows.Forms.PictureBox();", init);
            Assert.Contains("this.picture1.Width = 64;", init);
        }

        [Fact]
        public void RemotingServiceGetsItsContract()
        {
            string cs = CSharp(Designs.Remoting());
            Assert.Contains("public class Calculator : Limnor.Remoting.Host.RemotingHost, ICalculator", cs);
            Assert.Contains("return typeof(ICalculator);", cs);
            // Everything from the contract interface to the end of the code; if the interface is
            // missing, IndexOf gives -1 and Substring throws.
            string contract = cs.Substring(cs.IndexOf("[System.ServiceModel.ServiceContractAttribute()]\n    public interface ICalculator", StringComparison.Ordinal));
            Assert.Contains("[System.ServiceModel.OperationContractAttribute()]\n        int Add(int a, int b);", contract);
            // Class members that the contract does not list, such as Log, stay out of the
            // interface.
            Assert.DoesNotContain("Log", contract);
        }

        [Fact]
        public void AspxPageKeepsServerComponentsAndGetsServerMethods()
        {
            string cs = CSharp(Designs.WebPage(false));
            Assert.Contains("public class WebPage1 : Limnor.WebServerBuilder.JsonWebServerProcessor", cs);
            // The browser text box gets no server-side field.
            Assert.DoesNotContain("txtName;", cs);
            string init = Member(cs, "private void InitializeComponent()");
            Assert.Contains("this.orders.TableName = \"orders\";\n            Limnor.WebServerBuilder.WebAppAspx.SetCurrentPage(this);", init);
            // No server component is added to a Controls collection.
            Assert.DoesNotContain("Controls", init);
            Assert.Contains("if (orders.IsQueryOK)\n            {\n                this.SetData(orders.DataStorage);", Member(cs, "protected override void OnRequestFinish()"));
            Assert.Contains("this.UpdateData(lines, value);", Member(cs, "protected override void OnRequestPutData(object value)"));
            // the server method reads the uploaded where clause through its type's converter
            Match m = Regex.Match(cs, @"TypeConverter (c\w+) = System.ComponentModel.TypeDescriptor.GetConverter\(typeof\(string\)\);\s+this.orders.Where = \(\(string\)\(\1.ConvertFrom\(clientRequest.GetStringValue\(""orders_Where""\)\)\)\);\s+this.orders.QueryWithWhereDynamic\(clientRequest.GetStringValue\(""txtName_value""\)\);\s+this.AddDownloadValue\(""orders_Where"", this.orders.Where\);\s+this.AddClientScript\(""onclick_\w+\(\);""\);");
            Assert.True(m.Success, cs);
        }

        [Fact]
        public void PhpServerCodeFetchesDetailsAndHandlesServerEvents()
        {
            ClassCompiler c = Compile(Designs.WebPage(true));
            // Captures the generated fetch function name, so that the dispatcher line can be
            // checked against it.
            Match fetch = Regex.Match(c.Php, @"function (fetchDetail\w+)\(\$value\)\r\n\{\r\n\t\$this->lines->QueryWithWhereDynamic\('OrderId=@OrderId',\$this->orders->Fields->OrderId\);\r\n\t\$this->AddDownloadValue\('masterfield_lines_OrderId',\$this->orders->Fields->OrderId\);\r\n\}");
            Assert.True(fetch.Success, c.Php);
            // The dispatcher calls the fetch function when $method equals its name, passing
            // $value.
            Assert.Contains("if($method == '" + fetch.Groups[1].Value + "') $this->" + fetch.Groups[1].Value + "($value);", c.Php);
            Match handler = Regex.Match(c.Php, @"function (s\w+)\(\$sender,\$e\)\r\n\{\r\n\t\$this->lines->QueryWithWhereDynamic\('1=1'\);");
            Assert.True(handler.Success, c.Php);
            Assert.Matches(@"function (s\w+)\(\)\r\n\{\r\n\$this->orders->Where=\$this->jsonFromClient->values->orders_Where;\r\n\t\$this->orders->QueryWithWhereDynamic\(\$this->jsonFromClient->values->txtName_value\);", c.Php);
            // The event handler is not reachable through the method dispatcher.
            Assert.DoesNotContain("if($method == '" + handler.Groups[1].Value + "')", c.Php);
        }

        [Fact]
        public void BrowserHandlerRunsClientStepsCallsTheServerAndShowsTheResult()
        {
            ClassCompiler c = Compile(Designs.WebPage(false));
            string js = c.JavaScript;
            // The server method name is taken from the C#, and the client function from the script
            // that the server queues.
            Match server = Regex.Match(c.CSharp, @"public virtual void (s\w+)\(\)");
            Match client = Regex.Match(c.CSharp, @"AddClientScript\(""(onclick_\w+)\(\);""\)");
            // The client function that the server calls afterwards writes the returned where
            // clause into lblResult.
            Assert.Contains("function " + client.Groups[1].Value + "() {\r\n\t\t\tdocument.getElementById('lblResult').setText(JsonDataBinding.values.orders_Where);\r\n}", js);
            Assert.StartsWith("window.onload=function() {\r\n\tvar btnSearch=document.getElementById('btnSearch');\r\n\tbtnSearch.onclick=function(event) {", js.Substring(js.IndexOf("window.onload", StringComparison.Ordinal)));
            // The browser first stores the text box value, then copies it and the where clause
            // into one upload object (\1), and then calls a server method whose name is captured.
            Match call = Regex.Match(js, @"JsonDataBinding.values.orders_Where=document.getElementById\('txtName'\).getText\(\);\r\n\t\tvar (u\w+)=new Object\(\);\r\n\t\t\1.orders_Where = JsonDataBinding.values.orders_Where;\r\n\t\t\1.txtName_value = document.getElementById\('txtName'\).value;\r\n\t\tJsonDataBinding.executeServerMethod\('(s\w+)',\1\);");
            Assert.True(call.Success, js);
            // The browser calls the very server method that the C# defines.
            Assert.Equal(server.Groups[1].Value, call.Groups[2].Value);
        }

        [Fact]
        public void WebApplicationClassLosesParameterisedConstructorsAndItsInitialisation()
        {
            ClassCompiler c = Designs.WebPage(false);
            // Marking the page as entry point is what turns on the reworking checked below.
            c.IsEntryPoint = true;
            string cs = CSharp(c);
            Assert.DoesNotContain("IContainer container", cs);
            Assert.Contains("WebPage1()\n", cs);
            // InitializeComponent becomes static and still opens with SetCurrentPage.
            Assert.Contains("private static void InitializeComponent()\n        {\n            Limnor.WebServerBuilder.WebAppAspx.SetCurrentPage(this);", cs);
        }

        /// <summary>A page with a span, a form and a data set; the step is what its button's click, or the data set's Arrived event, runs.</summary>
        static ClassCompiler Page(bool php, Func<Designs.Design, HtmlSpan, HtmlForm, Orders, EventAction> step)
        {
            WebPage1 root = new WebPage1();
            // The PHP flag picks the project type, and so the server language generated.
            Designs.Design d = new Designs.Design("Page2", typeof(WebPage1), root, php ? EnumProjectType.WebPhp : EnumProjectType.WebPage);
            d.Add(new HtmlButton(), "btnGo", 2);
            // Arguments are evaluated left to right, so btnGo (2), lblTotal (3), form1 (4) and
            // products (5) are all added before step runs and receives the last three. The
            // products data set queries the table "products".
            d.Class.EventHandlers.Add(step(d, d.Add(new HtmlSpan(), "lblTotal", 3), d.Add(new HtmlForm(), "form1", 4), d.Add(new Orders { TableName = "products" }, "products", 5)));
            return Compile(d.Compiler(root));
        }

        static EventAction Click(Designs.Design d, params uint[] actions)
        {
            // The handler hangs on btnGo's onclick event.
            EventAction click = new EventAction(new EventPointer(d.Ref(d.Container.Components["btnGo"]), typeof(HtmlButton).GetEvent("onclick")), 100);
            // Action ids go in the order given, so Click(d, 10, 11) lists 10 before 11.
            foreach (uint a in actions)
                click.TaskIDList.Add(new TaskID(a));
            return click;
        }

        [Fact]
        public void ServerResultForABrowserValueIsWhatGoesBack()
        {
            Func<Designs.Design, HtmlSpan, HtmlForm, Orders, EventAction> query = (d, span, form, products) =>
            {
                // The query result is sent to the span's text instead of being dropped.
                d.Call(10, products, "QueryWithWhereDynamic", "1=1").ReturnReceiver = d.Prop(span, "text");
                return Click(d, 10);
            };
            string cs = Page(false, query).CSharp;
            // On the server the result is stored under the span's key in the request values and
            // then queued for download under the same key.
            Assert.Contains("clientRequest.values[\"lblTotal_text\"] = this.products.QueryWithWhereDynamic(\"1=1\");", cs);
            Assert.Contains("this.AddDownloadValue(\"lblTotal_text\", clientRequest.values[\"lblTotal_text\"]);", cs);
            string php = Page(true, query).Php;
            // PHP does the same through jsonFromClient->values.
            Assert.Contains("$this->jsonFromClient->values->lblTotal_text=$this->products->QueryWithWhereDynamic('1=1');", php);
            Assert.Contains("$this->AddDownloadValue('lblTotal_text',$this->jsonFromClient->values->lblTotal_text);", php);
        }

        [Fact]
        public void FormSubmissionWithNoConditionIsAlwaysSent()
        {
            string js = Page(true, (d, span, form, products) =>
            {
                d.Call(10, form, "submit");
                d.Call(11, products, "QueryWithWhereDynamic", "1=1");
                return Click(d, 10, 11);
            }).JavaScript;
            // With no condition on the submission, the generated test is the literal (true), and
            // form1 is passed along with the upload object.
            Assert.Matches(@"if\(\(true\)\) \{\r\n\t\tJsonDataBinding.executeServerMethod\('s\w+',u\w+,form1\);", js);
        }

        [Fact]
        public void PhpServerHandlerMethodIsCalledWithItsArguments()
        {
            string php = Page(true, (d, span, form, products) =>
            {
                // A server-side handler method with one string parameter "who", whose single
                // action queries products with that parameter.
                WebClientEventHandlerMethodServerActions log = new WebClientEventHandlerMethodServerActions(d.Class) { MethodName = "logArrival", MethodID = 12 };
                log.Parameters.Add(new ParameterClass(typeof(string), "who", log));
                ActionClass q = new ActionClass(d.Class) { ActionMethod = new MethodInfoPointer(typeof(Orders).GetMethod("QueryWithWhereDynamic")) { Owner = d.Ref(products) } };
                // The query's first argument is bound to the handler's parameter, so $who is
                // passed straight through in the PHP.
                q.ParameterValues[0].SetValue(log.Parameters[0]);
                log.ActionList.Add(new AB_SingleAction(log) { ActionData = q });
                // A custom Arrived event on products that carries a string named who; its task is
                // the handler method and not an action id.
                EventAction arrived = new EventAction(new CustomEventPointer(d.Ref(products), new EventClass("Arrived", new NamedDataType(typeof(string), "who"))), 100);
                arrived.TaskIDList.Add(new HandlerMethodID(log));
                return arrived;
            }).Php;
            Assert.Contains("function logArrival($who)\r\n{\r\n\t$this->products->QueryWithWhereDynamic($who);", php);
            // The generated server event function takes $who and hands it to logArrival.
            Assert.Matches(@"function s\w+\(\$who\)\r\n\{\r\n\$this->logArrival\(\$who\);", php);
        }

        [Fact]
        public void PageResourcesAreWrittenPerLanguageWithQuotesEscaped()
        {
            ClassCompiler c = Compile(Designs.WebPage(true));
            // The default language goes to the output folder and French to its fr subfolder.
            // Single quotes in a text are escaped with a backslash, so Search 'orders' becomes
            // 'Search \'orders\''.
            Assert.Equal("var pageResources=[\r\n'Search \\'orders\\''];\r\n", File.ReadAllText(Path.Combine(c.OutputFolder, "WebPage1.res.js")));
            Assert.Equal("var pageResources=[\r\n'Chercher'];\r\n", File.ReadAllText(Path.Combine(c.OutputFolder, "fr", "WebPage1.res.js")));
        }
    }
}
