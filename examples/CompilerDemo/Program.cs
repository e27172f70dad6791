/*
 * Builds small designer outputs by hand and runs the code compiler on the one chosen by the
 * command-line argument. It prints the C#, JavaScript and PHP the compiler produces, the files it
 * writes and its errors. Each Designs method fills a Design: a CodeDOM class with
 * InitializeComponent and two constructors, a container and an id map of components, a class
 * pointer for actions, methods and event handlers, and a project. The root object always has id 1;
 * components get the ids passed to Add, which Ref, Prop and the resource maps reuse.
 * VPLUtil.StaticOwners is shared static state that each new Design clears.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Web.Services;
using System.Windows.Forms;
using System.Xml;
using EvriTor.Compiler;
using Limnor.Remoting.Host;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using LimnorDesigner;
using LimnorDesigner.Event;
using LimnorDesigner.ResourcesManager;
using MathExp;
using VPL;
using VSPrj;

namespace CompilerDemo
{
    // Components of the example designs.
    public class HtmlButton : Component, IWebClientControl { public event EventHandler onclick; }
    public class HtmlTextBox : Component, IWebClientControl { public string value { get; set; } public string getText() { return value; } }
    public class HtmlLabel : Component, IWebClientControl { public void setText(string text) { } }
    /// <summary>
    /// MapEventOwnerName answers "window" for any event name.
    /// </summary>
    public class WebPage1 : Component, IWebPage { public string MapEventOwnerName(string eventName) { return "window"; } }
    public class Orders : EasyDataSet { public event EventHandler DataArrived; }
    /// <summary>
    /// Clock reports Alarm, and no other event, as custom through ICustomEventMethodDescriptor.
    /// WinForm both wires Alarm and sets Now, which carries ReadOnlyInProgramming, in its designer
    /// code.
    /// </summary>
    public class Clock : Component, ICustomEventMethodDescriptor
    {
        [ReadOnlyInProgramming] public DateTime Now { get; set; }
        public event EventHandler Alarm;
        public bool IsCustomEvent(string eventName) { return eventName == "Alarm"; }
    }
    /// <summary>
    /// Gives WinForm a static property with a value, which it registers as a static owner.
    /// </summary>
    public static class AppSettings { public static string Title { get; set; } }

    /// <summary>
    /// Small designs, as the designer hands them to the code compiler: the CodeDOM class it made,
    /// the components by id, the root class and object, and the project.
    /// </summary>
    public static class Designs
    {
        static CodeThisReferenceExpression This = new CodeThisReferenceExpression();
        static CodeExpression Field(string name) { return new CodeFieldReferenceExpression(This, name); }
        /// <summary>
        /// Set and New emit this.field.property = value and this.field = new T(), the two statement
        /// shapes most of the designs' InitializeComponent code is built from.
        /// </summary>
        static CodeStatement Set(string field, string property, CodeExpression value)
        {
            return new CodeAssignStatement(new CodePropertyReferenceExpression(Field(field), property), value);
        }
        static CodeStatement New(string field, Type t)
        {
            return new CodeAssignStatement(Field(field), new CodeObjectCreateExpression(t));
        }

        public class Design
        {
            public CodeNamespace Ns = new CodeNamespace("Demo");
            public CodeTypeDeclaration Td;
            public CodeMemberMethod Init = new CodeMemberMethod { Name = "InitializeComponent", Attributes = MemberAttributes.Private };
            public CodeConstructor Ctor = new CodeConstructor { Attributes = MemberAttributes.Public };
            public CodeConstructor CtorContainer = new CodeConstructor { Attributes = MemberAttributes.Public };
            /// <summary>
            /// Pairs each object with its id. The root gets 1 in the constructor, and components
            /// get the ids passed to Add.
            /// </summary>
            public ObjectIDmap Map = new ObjectIDmap();
            public Container Container = new Container();
            public ClassPointer Class;
            public LimnorProject Project = new LimnorProject("Demo.lrproj");
            public Design(string name, Type baseType, object root, EnumProjectType projectType)
            {
                Td = new CodeTypeDeclaration(name);
                Td.BaseTypes.Add(baseType);
                // Ctor calls InitializeComponent. CtorContainer first adds this object to the
                // container passed in and then calls InitializeComponent, the usual pair of
                // designer constructors.
                Ctor.Statements.Add(new CodeMethodInvokeExpression(This, "InitializeComponent"));
                CtorContainer.Parameters.Add(new CodeParameterDeclarationExpression(typeof(IContainer), "container"));
                CtorContainer.Statements.Add(new CodeMethodInvokeExpression(new CodeArgumentReferenceExpression("container"), "Add", This));
                CtorContainer.Statements.Add(new CodeMethodInvokeExpression(This, "InitializeComponent"));
                Ns.Types.Add(Td);
                // The class pointer carries id 1, the same id the root gets in Map.
                Class = new ClassPointer(1, name, baseType);
                Map.Add(root, 1);
                Project.ProjectType = projectType;
                // StaticOwners is static, so clearing it here drops entries from any earlier
                // design. Static owners must therefore be added after the Design is made, as
                // WinForm does.
                VPLUtil.StaticOwners.Clear();
            }
            /// <summary>
            /// Registers a component in three places at once: it is sited in Container under name,
            /// given its id in Map, and declared as a field of the class. When fieldType is given,
            /// it replaces typeof(T) as the field's type.
            /// </summary>
            public T Add<T>(T component, string name, uint id, Type fieldType = null) where T : IComponent
            {
                Container.Add(component, name);
                Map.Add(component, id);
                Td.Members.Add(new CodeMemberField(fieldType ?? typeof(T), name));
                return component;
            }
            public MemberComponentId Ref(object component)
            {
                // The id comes from Map, so Ref works for objects placed there, either by Add or
                // as the root.
                return new MemberComponentId(Class, component, Map.GetObjectID(component));
            }
            public PropertyPointer Prop(object component, string property)
            {
                return new PropertyPointer { Owner = Ref(component), MemberName = property };
            }
            /// <summary>An action of the class: a call of a method of a component.</summary>
            public ActionClass Call(uint id, object component, string method, params object[] values)
            {
                ActionClass a = new ActionClass(Class);
                // Type.GetMethod looks the method up by name alone. It returns null when no public
                // method has that name and throws AmbiguousMatchException when the name is
                // overloaded.
                a.ActionMethod = new MethodInfoPointer(component.GetType().GetMethod(method)) { Owner = Ref(component) };
                // Values fill the parameter values in order. The action is stored under id, the
                // number that TaskID(id) uses to run it from an event, as WebPage does with 10 and
                // 20.
                for (int i = 0; i < values.Length; i++)
                    a.ParameterValues[i].SetValue(values[i]);
                Class.GetActions().Add(id, a);
                return a;
            }
            public ClassCompiler Compiler(object root)
            {
                // The three generated members go in last, after the members each design added. The
                // compiler then gets the project, the class pointer, the root, the id map and the
                // namespace.
                Td.Members.Add(Init);
                Td.Members.Add(Ctor);
                Td.Members.Add(CtorContainer);
                return new ClassCompiler(Project, Class, root, Map, Ns);
            }
        }

        /// <summary>The application form of a Windows project.</summary>
        public static ClassCompiler WinForm()
        {
            Form root = new Form();
            Design d = new Design("Form1", typeof(Form), root, EnumProjectType.WinForm);
            d.Add(new Button(), "button1", 2);
            // The field is declared as XClass<List<string>>. PropertyValues then gets Capacity 20,
            // and the type parameters hold string.
            XClass<List<string>> names = d.Add(new XClass<List<string>>(), "names", 3, typeof(XClass<List<string>>));
            names.PropertyValues.Add("Capacity", 20);
            names.TypeParameters = new[] { typeof(string) };
            Clock clock = d.Add(new Clock(), "clock1", 4);
            // helper is declared and created through the type name string VPL.Class rather than a
            // Type.
            d.Td.Members.Add(new CodeMemberField("VPL.Class", "helper"));
            d.Init.Statements.Add(new CodeVariableDeclarationStatement(typeof(StringBuilder), "sb1", new CodeObjectCreateExpression(typeof(StringBuilder))));
            d.Init.Statements.Add(New("button1", typeof(Button)));
            d.Init.Statements.Add(New("names", typeof(XClass<List<string>>)));
            d.Init.Statements.Add(New("clock1", typeof(Clock)));
            d.Init.Statements.Add(new CodeAssignStatement(Field("helper"), new CodeObjectCreateExpression("VPL.Class")));
            d.Init.Statements.Add(Set("helper", "ObjectValue", new CodeVariableReferenceExpression("sb1")));
            d.Init.Statements.Add(Set("button1", "Text", new CodePrimitiveExpression("Save")));
            // The Tag value is the cast expression (IntPtr)5, and clock1's Now below is given a
            // null primitive.
            d.Init.Statements.Add(Set("button1", "Tag", new CodeCastExpression(typeof(IntPtr), new CodePrimitiveExpression(5))));
            d.Init.Statements.Add(Set("names", "Name", new CodePrimitiveExpression("names")));
            d.Init.Statements.Add(Set("clock1", "Now", new CodePrimitiveExpression(null)));
            // Alarm is wired to clock1_Alarm on this object through an EventHandler delegate.
            d.Init.Statements.Add(new CodeAttachEventStatement(Field("clock1"), "Alarm", new CodeDelegateCreateExpression(new CodeTypeReference(typeof(EventHandler)), This, "clock1_Alarm")));
            CodeEntryPointMethod main = new CodeEntryPointMethod();
            // The entry point runs Application.Run with a new Form1. IsEntryPoint is set on the
            // compiler below.
            main.Statements.Add(new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Application)), "Run", new CodeObjectCreateExpression("Form1")));
            d.Td.Members.Add(main);
            // the button's text is a project resource; a static property has a value
            ProjectResources res = d.Project.GetProjectSingleData<ProjectResources>();
            // Resource 7 is mapped to button1's Text property. The button is fetched from the
            // container by the site name Add gave it.
            res.Resources.Add(new ResourcePointer(7, "SaveText"));
            d.Class.ResourceMap.Add(d.Prop(d.Container.Components["button1"], "Text"), 7);
            // The static value is set, and its owner registered, after the Design constructor has
            // already cleared the list.
            AppSettings.Title = "Demo";
            VPLUtil.StaticOwners.Add(typeof(AppSettings), new StaticTypePointer(typeof(AppSettings)));
            ClassCompiler c = d.Compiler(root);
            c.IsEntryPoint = true;
            return c;
        }

        /// <summary>A web service class whose designer code loads an image resource.</summary>
        public static ClassCompiler WebService()
        {
            WebService root = new WebService();
            // The designer code makes a ComponentResourceManager for Service1. It casts
            // resources.GetObject("picture1.Image") to Image for picture1's Image property.
            Design d = new Design("Service1", typeof(WebService), root, EnumProjectType.WinForm);
            d.Add(new PictureBox(), "picture1", 2);
            d.Init.Statements.Add(new CodeVariableDeclarationStatement(typeof(ComponentResourceManager), "resources", new CodeObjectCreateExpression(typeof(ComponentResourceManager), new CodeTypeOfExpression("Service1"))));
            d.Init.Statements.Add(New("picture1", typeof(PictureBox)));
            d.Init.Statements.Add(Set("picture1", "Image", new CodeCastExpression(typeof(Image), new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("resources"), "GetObject", new CodePrimitiveExpression("picture1.Image")))));
            d.Init.Statements.Add(Set("picture1", "Width", new CodePrimitiveExpression(64)));
            return d.Compiler(root);
        }

        /// <summary>A remoting service with one service method and one helper.</summary>
        public static ClassCompiler Remoting()
        {
            RemotingHost root = new RemotingHost { ContractInterfaceName = "ICalculator" };
            Design d = new Design("Calculator", typeof(RemotingHost), root, EnumProjectType.WinForm);
            // Only Add is flagged as a remoting service method, with int parameters a and b and an
            // int result. Log is a plain custom method with neither.
            MethodClass add = new MethodClass(d.Class) { MethodName = "Add", ReturnType = typeof(int), IsRemotingServiceMethod = true };
            add.Parameters.Add(new ParameterClass(typeof(int), "a", add));
            add.Parameters.Add(new ParameterClass(typeof(int), "b", add));
            d.Class.CustomMethods.Add("Add", add);
            d.Class.CustomMethods.Add("Log", new MethodClass(d.Class) { MethodName = "Log" });
            return d.Compiler(root);
        }

        /// <summary>
        /// A web page: a text box, a button, a label and an order data set (with a detail data set
        /// of order lines). Clicking the button queries the orders with the text box's value on the
        /// server, then shows the query's where clause in the label. The order data set's
        /// DataArrived event runs a server action.
        /// </summary>
        public static ClassCompiler WebPage(bool php)
        {
            WebPage1 root = new WebPage1();
            // php picks the PHP web project type; otherwise the design is a WebPage project, the
            // one Main runs for aspx.
            Design d = new Design("WebPage1", typeof(WebPage1), root, php ? EnumProjectType.WebPhp : EnumProjectType.WebPage);
            HtmlTextBox name = d.Add(new HtmlTextBox(), "txtName", 2);
            HtmlButton button = d.Add(new HtmlButton(), "btnSearch", 3);
            HtmlLabel label = d.Add(new HtmlLabel(), "lblResult", 4);
            Orders orders = d.Add(new Orders { TableName = "orders" }, "orders", 5);
            // lines is a detail of orders, joined on OrderId. Field_Name and Field_OleDbType are
            // parallel arrays, so OrderId is Integer and Item is VarWChar.
            Orders lines = d.Add(new Orders { TableName = "lines", Master = orders, MasterKeyColumns = new[] { "OrderId" }, Field_Name = new[] { "OrderId", "Item" }, Field_OleDbType = new[] { System.Data.OleDb.OleDbType.Integer, System.Data.OleDb.OleDbType.VarWChar } }, "lines", 6);
            d.Init.Statements.Add(New("txtName", typeof(HtmlTextBox)));
            d.Init.Statements.Add(Set("txtName", "value", new CodePrimitiveExpression("")));
            d.Init.Statements.Add(New("orders", typeof(Orders)));
            d.Init.Statements.Add(Set("orders", "TableName", new CodePrimitiveExpression("orders")));
            // Only btnSearch is added to the page's Controls in the designer code.
            d.Init.Statements.Add(new CodeMethodInvokeExpression(new CodePropertyReferenceExpression(This, "Controls"), "Add", Field("btnSearch")));

            // btnSearch.onclick: in the browser, take the text box's text as the orders' where
            // clause; query the orders on the server with the text box's value; then show the
            // where clause in the label
            WebClientEventHandlerMethod read = new WebClientEventHandlerMethod(d.Class) { MethodName = "readWhere", MethodID = 9 };
            // getText's result goes to orders.Where through ReturnReceiver, so this browser step
            // sets the where clause from the text box.
            ActionClass getText = new ActionClass(d.Class) { ReturnReceiver = d.Prop(orders, "Where") };
            getText.ActionMethod = new MethodInfoPointer(typeof(HtmlTextBox).GetMethod("getText")) { Owner = d.Ref(name) };
            read.ActionList.Add(new AB_SingleAction(read) { ActionData = getText });
            // Action 10 passes txtName's value property as the query argument. The click's task
            // list refers to the action by that id.
            d.Call(10, orders, "QueryWithWhereDynamic", d.Prop(name, "value"));
            // The event action has id 100. Its task list gets, in this order, the readWhere
            // handler, action 10 and the showResult handler.
            EventAction click = new EventAction(new EventPointer(d.Ref(button), typeof(HtmlButton).GetEvent("onclick")), 100);
            click.TaskIDList.Add(new HandlerMethodID(read));
            click.TaskIDList.Add(new TaskID(10));
            WebClientEventHandlerMethod show = new WebClientEventHandlerMethod(d.Class) { MethodName = "showResult", MethodID = 11 };
            AB_SingleAction step = new AB_SingleAction(show);
            ActionClass setText = new ActionClass(d.Class);
            setText.ActionMethod = new MethodInfoPointer(typeof(HtmlLabel).GetMethod("setText")) { Owner = d.Ref(label) };
            // setText's single parameter takes orders.Where, the value that readWhere set.
            setText.ParameterValues[0].SetValue(d.Prop(orders, "Where"));
            step.ActionData = setText;
            show.ActionList.Add(step);
            click.TaskIDList.Add(new HandlerMethodID(show));
            d.Class.EventHandlers.Add(click);

            // orders.DataArrived on the server: query the order lines
            d.Call(20, lines, "QueryWithWhereDynamic", "1=1");
            EventAction arrived = new EventAction(new EventPointer(d.Ref(orders), typeof(Orders).GetEvent("DataArrived")), 200);
            arrived.TaskIDList.Add(new TaskID(20));
            d.Class.EventHandlers.Add(arrived);

            // the button's text is a project resource, in English and French
            ProjectResources res = d.Project.GetProjectSingleData<ProjectResources>();
            ResourcePointer text = new ResourcePointer(8, "SearchText");
            // Resource 8 has one value under string.Empty and one under fr. The project's
            // resources XML lists fr as a language, and the resource is mapped to btnSearch's
            // value property.
            text.Values.Add(string.Empty, "Search 'orders'");
            text.Values.Add("fr", "Chercher");
            res.Resources.Add(text);
            d.Class.ResourceMap.Add(d.Prop(button, "value"), 8);
            XmlDocument x = new XmlDocument();
            x.LoadXml("<Resources><Language Name=\"fr\" /></Resources>");
            d.Project.ResourcesXmlNode = x.DocumentElement;
            return d.Compiler(root);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            ClassCompiler c;
            // A missing or unknown first argument prints the usage and exits with 2.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "winform": c = Designs.WinForm(); break;
                case "service": c = Designs.WebService(); break;
                case "remoting": c = Designs.Remoting(); break;
                case "aspx": c = Designs.WebPage(false); break;
                case "php": c = Designs.WebPage(true); break;
                default:
                    Console.Error.WriteLine("usage: CompilerDemo winform|service|remoting|aspx|php");
                    return 2;
            }
            c.OutputFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CompilerDemo");
            // The output folder is deleted first, so the listing below shows only files from this
            // run.
            if (System.IO.Directory.Exists(c.OutputFolder))
                System.IO.Directory.Delete(c.OutputFolder, true);
            c.Compile();
            Console.WriteLine("// ---- C#");
            Console.WriteLine(c.CSharp);
            // JavaScript and PHP are printed only when the compiler set them to non-null text.
            if (c.JavaScript != null)
            {
                Console.WriteLine("// ---- JavaScript");
                Console.WriteLine(c.JavaScript);
            }
            if (c.Php != null)
            {
                Console.WriteLine("// ---- PHP");
                Console.WriteLine(c.Php);
            }
            if (System.IO.Directory.Exists(c.OutputFolder))
            {
                foreach (string f in System.IO.Directory.GetFiles(c.OutputFolder, "*", System.IO.SearchOption.AllDirectories))
                {
                    Console.WriteLine("// ---- " + f);
                    Console.WriteLine(System.IO.File.ReadAllText(f));
                }
            }
            // Errors are printed, but the exit code stays 0.
            foreach (string e in c.Errors)
                Console.WriteLine("error: " + e);
            return 0;
        }
    }
}
