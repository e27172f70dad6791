// Stand-in for the program's VPL library (the visual-programming core), which is far larger than
// its callers here: only the members that the parts call. A connection file (.dbc) is an XML
// element <Connection ConnectionString="..."/>.
using System;
using System.Data.Common;
using System.Xml;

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
