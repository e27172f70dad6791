using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.IO;
using System.Text;
using System.ServiceModel;
using System.Web.Services;
using EvriTor.Compiler;
using HtmlAgilityPack;
using Limnor.Remoting.Host;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using LimnorDesigner;
using VPL;
using VSPrj;

namespace EvriTor
{
    /// <summary>
    /// Compiles one designed class: it holds the design (the CodeDOM class that the designer made,
    /// the map of its components, the root class and object, the project) and reworks it step by
    /// step in CompileClass.
    /// </summary>
    internal partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
    {
        private CodeNamespace ns;
        private CodeTypeDeclaration td;
        private ObjectIDmap _objMap;
        private ClassPointer _rootClassId;
        private LimnorProject _project;
        private object _rootObject;
        private ServerScriptHolder _serverScripts;
        private ServerDotNetCodeHolder _serverPageCode;
        private Dictionary<string, IXType> _xtypeList;
        private Dictionary<string, IClassRef> _xtypeClassPointerList;
        private bool _isWebPage;
        private bool _useResources;
        private ClassCompiler _classCompiler;
        private string _xmlFile;
        private HtmlDocument _htmlDoc;

        public CodeCompiler(ClassCompiler classCompiler, LimnorProject project, ClassPointer rootClass, object rootObject, ObjectIDmap objectMap, CodeNamespace codeNamespace, CodeTypeDeclaration typeDeclaration)
        {
            _classCompiler = classCompiler;
            _project = project;
            _rootClassId = rootClass;
            _rootObject = rootObject;
            _objMap = objectMap;
            ns = codeNamespace;
            td = typeDeclaration;
            _xmlFile = classCompiler.XmlFile;
            _isWebPage = rootObject is IWebPage;
            if (!string.IsNullOrEmpty(classCompiler.Html))
            {
                _htmlDoc = new HtmlDocument();
                _htmlDoc.LoadHtml(classCompiler.Html);
            }
        }
        public bool Debug { get { return _classCompiler.Debug; } }
        public bool IsEntryPoint { get { return _classCompiler.IsEntryPoint; } }
        /// <summary>The class is the application class of a web project.</summary>
        public bool IsWebApp { get { return IsEntryPoint && (_project.ProjectType == EnumProjectType.WebPage || _project.ProjectType == EnumProjectType.WebPhp); } }
        /// <summary>The CodeDOM name of the designer's wrapper of an X-Type.</summary>
        public static string XClassName { get { return typeof(XClass<>).FullName; } }
        public static string XControlName { get { return typeof(XControl<>).FullName; } }
        public ServerScriptHolder ServerScripts { get { return _serverScripts; } }

        /// <summary>The design is handed in already loaded.</summary>
        protected override void PerformLoad(IDesignerSerializationManager serializationManager)
        {
        }
        protected override void PerformFlush(IDesignerSerializationManager serializationManager)
        {
        }

        /// <summary>
        /// Runs the steps that apply to the design: the C# class steps, the web service or remoting
        /// steps for such a root, and for a web page the server page (ASP.NET) or server code (PHP)
        /// and the browser code of each event handler, which goes into script and functions.
        /// </summary>
        internal void CompileClass(StringCollection script, StringCollection functions)
        {
            removeFieldsFromParents();
            collectXTypes();
            addVirtualPropertyValues();
            adjustXClass(false);
            removeReadOnlyProperties();
            CodeMemberMethod init = getInitializeMethod();
            if (init != null)
            {
                adjustIntPtrCast(init);
            }
            supportICustomEventMethodDescriptor();
            addResourceMap();
            if (_rootObject is WebService)
            {
                adjustForWebService();
            }
            if (_rootObject is RemotingHost)
            {
                adjustForRemotingService();
            }
            if (_isWebPage)
            {
                bool php = _project.ProjectType == EnumProjectType.WebPhp;
                if (php)
                {
                    setWebServerCompilerPhp();
                }
                else
                {
                    adjustWebObjects();
                    convertToAspxWebPage();
                }
                ServerScriptHolder server = _serverScripts ?? new ServerScriptHolder();
                script.Add("window.onload=function() {\r\n");
                foreach (EventAction ea in _rootClassId.EventHandlers)
                {
                    object owner = ea.Event.Owner.ObjectInstance;
                    if (owner is IWebClientComponent || owner is IWebPage || ea.Event.Owner is HtmlElement_Base)
                    {
                        createWebClientHandler(ea, script, functions, server);
                    }
                    else if (php)
                    {
                        createWebServerHandlerPhp(ea, server);
                    }
                }
                script.Add("}\r\n");
                if (!php)
                {
                    addServerPageMethod("OnRequestStart", _serverPageCode.OnRequestStart, false);
                    addServerPageMethod("OnRequestPutData", _serverPageCode.OnRequestPutData, true);
                    addServerPageMethod("OnRequestFinish", _serverPageCode.OnRequestFinish, false);
                }
            }
        }
        /// <summary>The server page's handler of a request stage, overriding its base's.</summary>
        private void addServerPageMethod(string name, CodeStatementCollection statements, bool withValue)
        {
            if (statements.Count > 0)
            {
                CodeMemberMethod m = new CodeMemberMethod();
                m.Name = name;
                m.Attributes = MemberAttributes.Family | MemberAttributes.Override;
                if (withValue)
                {
                    m.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), "value"));
                }
                m.Statements.AddRange(statements);
                td.Members.Add(m);
            }
        }
        private CodeMemberMethod findMethod(string name)
        {
            foreach (CodeTypeMember m in td.Members)
            {
                CodeMemberMethod mm = m as CodeMemberMethod;
                if (mm != null && !(mm is CodeTypeConstructor) && !(mm is CodeConstructor) && string.CompareOrdinal(mm.Name, name) == 0)
                    return mm;
            }
            return null;
        }
        private CodeMemberMethod getInitializeMethod()
        {
            return findMethod("InitializeComponent");
        }
        /// <summary>The class's Main, added when it has none.</summary>
        private CodeMemberMethod getMainMethod()
        {
            foreach (CodeTypeMember x in td.Members)
            {
                if (x is CodeEntryPointMethod)
                    return (CodeMemberMethod)x;
            }
            CodeMemberMethod m = findMethod("Main");
            if (m == null)
            {
                m = new CodeEntryPointMethod();
                td.Members.Add(m);
            }
            return m;
        }
        /// <summary>The class's static constructor, added when it has none.</summary>
        private CodeTypeConstructor getStaticConstructor()
        {
            foreach (CodeTypeMember m in td.Members)
            {
                if (m is CodeTypeConstructor)
                    return (CodeTypeConstructor)m;
            }
            CodeTypeConstructor c = new CodeTypeConstructor();
            td.Members.Add(c);
            return c;
        }
        /// <summary>Writes the method as a PHP function into methods.</summary>
        private void createMethodPhp(StringCollection methods, MethodClass method)
        {
            method.ExportPhpScriptCode(methods, methods, new JsMethodCompiler(method, _rootClassId, Debug, new Dictionary<string, StringCollection>(), true));
        }
        /// <summary>
        /// The method as a CodeDOM member: public, with its parameters and return type; with its
        /// statements when withCode, as an [OperationContract] of a service contract when forContract.
        /// </summary>
        private CodeMemberMethod createCodeDomMethod(MethodClass method, bool withCode, bool forContract)
        {
            CodeMemberMethod mm = new CodeMemberMethod();
            mm.Name = method.MethodName;
            mm.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            if (method.ReturnType != null)
            {
                mm.ReturnType = new CodeTypeReference(method.ReturnType);
            }
            foreach (ParameterClass p in method.Parameters)
            {
                mm.Parameters.Add(new CodeParameterDeclarationExpression(p.ParameterType, p.Name));
            }
            if (forContract)
            {
                mm.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(OperationContractAttribute))));
            }
            if (withCode)
            {
                method.ExportCode(this, mm, true);
            }
            return mm;
        }
        /// <summary>Adds lines to the PHP request dispatcher.</summary>
        private void AppendServerExecutePhpCode(StringCollection lines)
        {
            foreach (string s in lines)
            {
                _serverScripts.OnRequestExecution.Add(s);
            }
        }
        /// <summary>
        /// Writes the page's resource values for a language ("" for the default culture) as a
        /// JavaScript array, to &lt;output&gt;[/language]/&lt;class&gt;.res.js.
        /// </summary>
        private void savePageResourcs(string language, StringCollection values)
        {
            string dir = Path.Combine(_classCompiler.OutputFolder, language);
            Directory.CreateDirectory(dir);
            StringBuilder sb = new StringBuilder("var pageResources=[");
            for (int i = 0; i < values.Count; i++)
            {
                sb.Append(i == 0 ? "\r\n'" : ",\r\n'").Append(values[i]).Append("'");
            }
            sb.Append("];\r\n");
            File.WriteAllText(Path.Combine(dir, td.Name + ".res.js"), sb.ToString());
        }
        private void copyWebResourceFiles(List<WebResourceFile> files)
        {
            foreach (WebResourceFile f in files)
            {
                f.CopyTo(_classCompiler.OutputFolder);
            }
        }
        /// <summary>The class's action that a task runs.</summary>
        private IAction GetPublicAction(TaskID task)
        {
            IAction a;
            return _rootClassId.GetActions().TryGetValue(task.TaskId, out a) ? a : null;
        }
        /// <summary>The server actions of the block that load a tree view's nodes.</summary>
        private List<ActionClass> addTreeViewSupport(WebHandlerBlock block)
        {
            List<ActionClass> l = new List<ActionClass>();
            foreach (TaskID t in block.Sect1)
            {
                ActionClass a = GetPublicAction(t) as ActionClass;
                if (a != null && a.ActionMethod != null && a.MethodOwner != null && a.MethodOwner.ObjectInstance is HtmlTreeView)
                {
                    l.Add(a);
                }
            }
            return l;
        }
    }
}
