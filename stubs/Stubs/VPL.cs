// Stand-in for the program's VPL library (the visual-programming core), which is far larger than
// its callers here: only the members that the parts call. A connection file (.dbc) is an XML
// element <Connection ConnectionString="..."/>; the database dialogs are plain forms.
using System;
using System.Collections.Generic;
using System.Data.Common;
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
