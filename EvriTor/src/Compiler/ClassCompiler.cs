using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using LimnorDesigner;
using Microsoft.CSharp;
using VSPrj;

namespace EvriTor.Compiler
{
    /// <summary>
    /// The start of the code compiler. Given a design (the CodeDOM namespace holding the class that
    /// the designer produced, the map of its components, the root class and object, and the
    /// project), Compile reworks the class and hands back its C# source and, for a web page, its
    /// browser JavaScript and PHP server code. Files that a web page uses (its resource values by
    /// language, its resource files) go under OutputFolder.
    /// </summary>
    public class ClassCompiler
    {
        private readonly LimnorProject _project;
        private readonly ClassPointer _rootClass;
        private readonly object _rootObject;
        private readonly ObjectIDmap _objectMap;
        private readonly CodeNamespace _ns;

        public ClassCompiler(LimnorProject project, ClassPointer rootClass, object rootObject, ObjectIDmap objectMap, CodeNamespace codeNamespace)
        {
            _project = project;
            _rootClass = rootClass;
            _rootObject = rootObject;
            _objectMap = objectMap;
            _ns = codeNamespace;
            Errors = new StringCollection();
            OutputFolder = Environment.CurrentDirectory;
        }
        public bool Debug { get; set; }
        /// <summary>The class is the project's entry point (its application class).</summary>
        public bool IsEntryPoint { get; set; }
        /// <summary>The file the class was designed in, for messages.</summary>
        public string XmlFile { get; set; }
        /// <summary>The HTML of a web page.</summary>
        public string Html { get; set; }
        public string OutputFolder { get; set; }
        public StringCollection Errors { get; private set; }
        public string CSharp { get; private set; }
        public string JavaScript { get; private set; }
        public string Php { get; private set; }

        public void Compile()
        {
            CodeTypeDeclaration td = null;
            foreach (CodeTypeDeclaration t in _ns.Types)
            {
                if (t.Name == _rootClass.Name)
                    td = t;
            }
            if (td == null)
                throw new DesignerException("Class {0} not found in namespace {1}", _rootClass.Name, _ns.Name);
            CodeCompiler cc = new CodeCompiler(this, _project, _rootClass, _rootObject, _objectMap, _ns, td);
            StringCollection script = new StringCollection();
            StringCollection functions = new StringCollection();
            cc.CompileClass(script, functions);
            StringWriter w = new StringWriter(CultureInfo.InvariantCulture);
            new CSharpCodeProvider().GenerateCodeFromNamespace(_ns, w, new CodeGeneratorOptions { BracingStyle = "C" });
            CSharp = w.ToString();
            if (script.Count > 0)
            {
                JavaScript = Join(functions) + Join(script);
            }
            if (cc.ServerScripts != null)
            {
                Php = string.Format(CultureInfo.InvariantCulture,
                    "<?php\r\nclass {0} extends JsonProcessPage\r\n{{\r\n{1}function OnRequestExecution($method, $value)\r\n{{\r\n{2}}}\r\n}}\r\n?>\r\n",
                    td.Name, Join(cc.ServerScripts.Methods), Join(cc.ServerScripts.OnRequestExecution));
            }
        }
        internal void LogError(string format, params object[] values)
        {
            Errors.Add(string.Format(CultureInfo.InvariantCulture, format, values));
        }
        private static string Join(StringCollection sc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in sc)
                sb.Append(s);
            return sb.ToString();
        }
    }
}
