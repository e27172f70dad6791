// Stand-in for the program's VPL library (the visual-programming core), which is far larger than
// its callers here: only the members that the parts call. A connection file (.dbc) is an XML
// element <Connection ConnectionString="..."/>; the database dialogs are plain forms.
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Data.Common;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using WindowsUtility;

namespace VPL
{
    public class Connection
    {
        public string ConnectionString { get; set; }
        public Type DatabaseType { get; set; }
        /// <summary>An Access (Jet/ACE OLE DB) database.</summary>
        public bool IsJet
        {
            get
            {
                string s = ConnectionString ?? string.Empty;
                return s.IndexOf(".Jet.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf(".ACE.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    /// <summary>A database connection kept in a .dbc file.</summary>
    public class ConnectionItem
    {
        public Connection ConnectionObject { get; private set; }
        public bool IsValid { get { return !string.IsNullOrEmpty(ConnectionObject.ConnectionString); } }
        /// <summary>Returns null when the file is not a connection file.</summary>
        public static ConnectionItem LoadConnection(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                return new ConnectionItem { ConnectionObject = new Connection { ConnectionString = doc.DocumentElement.GetAttribute("ConnectionString") } };
            }
            catch (XmlException)
            {
                return null;
            }
        }
        public string GetDataSource()
        {
            DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = ConnectionObject.ConnectionString };
            object v;
            return b.TryGetValue("Data Source", out v) ? (string)v : null;
        }
        /// <summary>Points the connection at another data source and saves it to file.</summary>
        public void SaveDataSource(string dataSource, string file)
        {
            DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = ConnectionObject.ConnectionString };
            b["Data Source"] = dataSource;
            ConnectionObject.ConnectionString = b.ConnectionString;
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Connection")).Attributes.Append(doc.CreateAttribute("ConnectionString")).Value = b.ConnectionString;
            doc.Save(file);
        }
    }
}

namespace VPL
{
    /// <summary>The designers that the program offers, less the excluded ones.</summary>
    public static class VisualProgrammingDesigner
    {
        private static readonly List<string> _excluded = new List<string>();
        public static readonly List<Type> Designers = new List<Type>();
        public static void AddExcludedDesigner(string typeName)
        {
            _excluded.Add(typeName);
        }
        public static void LoadDesigners(List<Type> designers)
        {
            foreach (Type t in designers)
            {
                if (!_excluded.Contains(t.FullName) && !Designers.Contains(t))
                    Designers.Add(t);
            }
        }
    }

    public class DlgMySQL : PlainDialog
    {
        public DlgMySQL() : base("MySQL database", "Server", "Database", "User", "Password") { }
        public string ConnectionString
        {
            get { return string.Format("Server={0};Database={1};Uid={2};Pwd={3}", this["Server"], this["Database"], this["User"], this["Password"]); }
        }
        public Type ConnectionType { get { return typeof(System.Data.Odbc.OdbcConnection); } }
    }

    public class dlgDBAccess : PlainDialog
    {
        public string sRet, sDBPass, sUser, sPass;
        public dlgDBAccess() : base("Access database", "Database file", "Database password", "User", "Password") { }
        public void SetForDatabaseEdit()
        {
            Text = "Access database to edit";
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            sRet = this["Database file"];
            sDBPass = this["Database password"];
            sUser = this["User"];
            sPass = this["Password"];
        }
    }

    /// <summary>The database editor, showing the connection it was loaded with.</summary>
    public class dlgDatabase : PlainDialog
    {
        public dlgDatabase() : base("Database", "Connection") { }
        public void LoadData(Connection c)
        {
            this["Connection"] = c.ConnectionString + " (" + c.DatabaseType.Name + ")";
        }
        public void LoadAccess(string file, string databasePassword, string user, string password)
        {
            this["Connection"] = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Jet OLEDB:Database Password={1};User ID={2};Password={3}", file, databasePassword, user, password);
        }
    }

    public class DlgConnectionManager : PlainDialog
    {
        public DlgConnectionManager() : base("Database connections", "Connection") { }
        public bool UseProjectScope
        {
            get { return Text.EndsWith("(project)", StringComparison.Ordinal); }
            set { Text = value ? "Database connections (project)" : "Database connections"; }
        }
    }
}

namespace VPL
{
    public enum EnumRunContext { Server, Web }

    /// <summary>The program's object factory (a designer loader that creates the design's objects).</summary>
    public interface IObjectFactory
    {
    }

    /// <summary>Something the design refers to, with the object it stands for at design time.</summary>
    public interface IVplObjectPointer
    {
        object ObjectInstance { get; }
    }

    /// <summary>Something that can be compared with a design reference.</summary>
    public interface IObjectIdentity
    {
    }

    /// <summary>A method or method-like action whose code is being generated.</summary>
    public interface IMethodCompile
    {
        string MethodName { get; }
    }

    /// <summary>A value that a web event passes between the browser and the server.</summary>
    public interface ISourceValuePointer
    {
        bool IsSameProperty(ISourceValuePointer v);
        bool IsWebServerValue();
        bool IsWebClientValue();
        /// <summary>The name under which the value travels between browser and server.</summary>
        string DataPassingCodeName { get; }
        void SetTaskId(uint taskId);
        /// <summary>JavaScript that reads the value; setup lines go into code.</summary>
        string CreateJavaScript(StringCollection code);
        /// <summary>PHP that reads the value; setup lines go into code.</summary>
        string CreatePhpScript(StringCollection code);
        CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue);
    }

    /// <summary>Source values, each once.</summary>
    public class PropertyPointerList : List<ISourceValuePointer>
    {
        public void AddPointer(ISourceValuePointer v)
        {
            foreach (ISourceValuePointer x in this)
            {
                if (x.IsSameProperty(v))
                    return;
            }
            Add(v);
        }
        public void AddPointerList(IList<ISourceValuePointer> list)
        {
            foreach (ISourceValuePointer v in list)
                AddPointer(v);
        }
    }

    public static class VPLUtil
    {
        private static readonly Dictionary<Type, object> _staticOwners = new Dictionary<Type, object>();
        public static bool CompilerContext_JS;
        public static bool CompilerContext_PHP;
        public static EnumRunContext CurrentRunContext;
        /// <summary>The types whose static members the design sets, each with the object that describes them.</summary>
        public static Dictionary<Type, object> StaticOwners { get { return _staticOwners; } }
        public static int StaticOwnerCount { get { return _staticOwners.Count; } }
        /// <summary>The run-time type of a design-time type (the type itself here).</summary>
        public static Type GetObjectType(Type t)
        {
            return t;
        }
        /// <summary>Null, or the default of a value type.</summary>
        public static bool IsDefaultValue(object v)
        {
            return v == null || (v.GetType().IsValueType && v.Equals(Activator.CreateInstance(v.GetType())));
        }
    }

    /// <summary>Code that creates a given value.</summary>
    public static class ObjectCreationCodeGen
    {
        public static CodeExpression ObjectCreationCode(object v)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v is decimal)
                return new CodePrimitiveExpression(v);
            Type t = v.GetType();
            if (t.IsEnum)
                return new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(t), v.ToString());
            if (v is Type)
                return new CodeTypeOfExpression((Type)v);
            if (t.IsArray)
            {
                CodeArrayCreateExpression a = new CodeArrayCreateExpression(t.GetElementType());
                foreach (object x in (Array)v)
                    a.Initializers.Add(ObjectCreationCode(x));
                return a;
            }
            // as the designer's serializer does: the type converter tells how to construct it
            InstanceDescriptor d = (InstanceDescriptor)TypeDescriptor.GetConverter(v).ConvertTo(v, typeof(InstanceDescriptor));
            List<CodeExpression> args = new List<CodeExpression>();
            foreach (object x in d.Arguments)
                args.Add(ObjectCreationCode(x));
            if (d.MemberInfo is ConstructorInfo)
                return new CodeObjectCreateExpression(t, args.ToArray());
            if (d.MemberInfo is MethodInfo)
                return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(d.MemberInfo.DeclaringType), d.MemberInfo.Name, args.ToArray());
            return new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(d.MemberInfo.DeclaringType), d.MemberInfo.Name);
        }
    }
}
