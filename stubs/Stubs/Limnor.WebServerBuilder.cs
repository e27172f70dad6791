// Stand-in for the program's web server builder (Limnor.WebServerBuilder): only the members that
// the parts call. EasyDataSet is a data set of a page's server side, optionally the detail of
// another one.
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.OleDb;
using System.Web;

namespace Limnor.WebServerBuilder
{
    /// <summary>The compiler of a page's server side, as its components see it.</summary>
    public interface IWebServerCompiler
    {
    }

    /// <summary>A component that takes part in compiling the server side.</summary>
    public interface IWebServerCompilerHolder
    {
        void SetWebServerCompiler(IWebServerCompiler compiler);
        void OnCreatedWebServerEventHandler(IWebServerCompiler compiler, string eventName, string handlerName);
    }

    /// <summary>A component whose server-side part an ASP.NET page creates.</summary>
    public interface IWebServerComponentCreatorBase
    {
        /// <summary>True for a property that the server page must not set.</summary>
        bool RemoveFromComponentInitializer(string propertyName);
    }

    public enum EnumWebServerProcessor { AspxPage, PhpPage }

    public interface IWebServerProgrammingSupport
    {
        bool IsWebServerProgrammingSupported(EnumWebServerProcessor processor);
    }

    /// <summary>A component that needs the ASP.NET page (SetAspxPage).</summary>
    public interface IAspxPageUser
    {
    }

    /// <summary>A component that receives an uploaded file.</summary>
    public interface IFileUploador
    {
    }

    /// <summary>A source of data that the server sends to the page.</summary>
    public interface IDataSetSource
    {
        string TableName { get; }
    }

    /// <summary>The ASP.NET pages of a web application.</summary>
    public static class WebAppAspx
    {
        public static void SetCurrentPage(object page)
        {
        }
    }

    /// <summary>The base of a generated ASP.NET page that answers the browser in JSON.</summary>
    public class JsonWebServerProcessor
    {
    }

    /// <summary>An uploaded file.</summary>
    public class HtmlFileUpload : IFileUploador
    {
        public HttpPostedFile PostedFile { get; private set; }
        public void SetPostedFile(HttpPostedFile f)
        {
            PostedFile = f;
        }
    }

    /// <summary>The PHP server code of a page: its functions, and the lines that dispatch a request to them.</summary>
    public class ServerScriptHolder
    {
        public ServerScriptHolder()
        {
            Methods = new StringCollection();
            OnRequestExecution = new StringCollection();
        }
        public StringCollection Methods { get; private set; }
        public StringCollection OnRequestExecution { get; private set; }
    }

    /// <summary>The ASP.NET server code of a page, by request stage.</summary>
    public class ServerDotNetCodeHolder
    {
        public ServerDotNetCodeHolder()
        {
            OnRequestStart = new CodeStatementCollection();
            OnRequestPutData = new CodeStatementCollection();
            OnRequestFinish = new CodeStatementCollection();
        }
        public CodeStatementCollection OnRequestStart { get; private set; }
        public CodeStatementCollection OnRequestPutData { get; private set; }
        public CodeStatementCollection OnRequestFinish { get; private set; }
    }

    /// <summary>A field of a data set, as a query parameter.</summary>
    public class EPField
    {
        public EPField(int index, string name)
        {
            Index = index;
            Name = name;
            OleDbType = OleDbType.VarWChar;
        }
        public int Index { get; private set; }
        public string Name { get; private set; }
        public OleDbType OleDbType { get; set; }
    }

    public class ParameterList : List<EPField>
    {
    }

    public class DbParameterExt
    {
        public string ParameterName { get; set; }
        public OleDbType OleDbType { get; set; }
    }

    /// <summary>The parameters of a query: "@" and the field name.</summary>
    public class DbParameterListExt : List<DbParameterExt>
    {
        public DbParameterListExt(ParameterList fields)
        {
            foreach (EPField f in fields)
                Add(new DbParameterExt { ParameterName = "@" + f.Name, OleDbType = f.OleDbType });
        }
    }

    public class QueryDef
    {
        public bool Prepared { get; private set; }
        public void PrepareQuery()
        {
            Prepared = true;
        }
    }

    /// <summary>A data set of a page's server side; a detail data set follows its master's key columns.</summary>
    public class EasyDataSet : Component, IWebServerCompilerHolder, IDataSetSource
    {
        public EasyDataSet()
        {
            QueryDef = new QueryDef();
            ServerHandlers = new Dictionary<string, string>();
        }
        public string TableName { get; set; }
        public string Where { get; set; }
        public EasyDataSet Master { get; set; }
        public string[] MasterKeyColumns { get; set; }
        public string[] Field_Name { get; set; }
        public OleDbType[] Field_OleDbType { get; set; }
        public QueryDef QueryDef { get; private set; }
        public DbParameterListExt DynamicParameters { get; set; }
        /// <summary>The server function that fetches this detail's rows for a master row.</summary>
        public string MasterFunction { get; private set; }
        /// <summary>Each key field, with the name under which its value travels.</summary>
        public Dictionary<string, string> KeyFieldCode { get; private set; }
        /// <summary>The server functions that handle its events, by event name.</summary>
        public Dictionary<string, string> ServerHandlers { get; private set; }
        public IWebServerCompiler Compiler { get; private set; }
        public Dictionary<string, object> Fields { get { return new Dictionary<string, object>(); } }
        public void SetMasterFunction(string name) { MasterFunction = name; }
        public void SetKeyFieldCode(Dictionary<string, string> codes) { KeyFieldCode = codes; }
        public void SetWebServerCompiler(IWebServerCompiler compiler) { Compiler = compiler; }
        public void OnCreatedWebServerEventHandler(IWebServerCompiler compiler, string eventName, string handlerName)
        {
            ServerHandlers[eventName] = handlerName;
        }
        /// <summary>Queries with the where clause and the values of its parameters.</summary>
        public bool QueryWithWhereDynamic(string where, params object[] values)
        {
            return true;
        }
    }
}
