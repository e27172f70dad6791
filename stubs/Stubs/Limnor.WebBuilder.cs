// Stand-in for the program's web page builder (Limnor.WebBuilder): only the members that the parts
// call. Browser-side components are marked by interfaces; HTML elements are design references.
using System;
using System.CodeDom;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;
using LimnorDesigner;
using VPL;

namespace Limnor.WebBuilder
{
    /// <summary>A component that lives in the browser.</summary>
    public interface IWebClientComponent
    {
    }

    /// <summary>An HTML control of a page.</summary>
    public interface IWebClientControl : IWebClientComponent
    {
    }

    /// <summary>A web page.</summary>
    public interface IWebPage
    {
        /// <summary>The JavaScript object whose event a page event is ("window" for onload...).</summary>
        string MapEventOwnerName(string eventName);
    }

    /// <summary>A browser component that links its events to handlers itself.</summary>
    public interface IJavaScriptEventOwner
    {
        void LinkJsEvent(string ownerCodeName, string eventName, string handlerName, StringCollection code, bool isAssigned);
    }

    public interface ICustomCodeName
    {
        bool DeclareJsVariable(string context);
    }

    /// <summary>A form that sends its fields to the server with a request.</summary>
    public interface IFormSubmitter
    {
        string FormName { get; }
        bool IsSubmissionMethod(string methodName);
        bool RequireSubmissionMethod(string methodName);
    }

    /// <summary>A component that adds its own code at the end of an event handler.</summary>
    public interface IWebEventProcess
    {
        void OnFinishEvent(string eventName, StringCollection code);
    }

    public interface IDataSetSourceHolder
    {
        Limnor.WebServerBuilder.IDataSetSource GetDataSource();
    }

    /// <summary>Marks a page property that the browser side keeps.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WebClientMemberAttribute : Attribute
    {
    }

    /// <summary>The handler type of a page's initialisation event.</summary>
    public delegate void fnInitPage(string pageUrl, string parentUrl);

    /// <summary>An HTML element of a page, as the design refers to it.</summary>
    public class HtmlElement_Base : IObjectPointer
    {
        public HtmlElement_Base(string codeName)
        {
            CodeName = codeName;
        }
        public string CodeName { get; private set; }
        public Type ObjectType { get { return GetType(); } }
        public string ObjectKey { get { return CodeName; } }
        public object ObjectInstance { get { return this; } }
        public bool IsSameObjectRef(IObjectIdentity other) { return ReferenceEquals(this, other); }
        public CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue) { return new CodeVariableReferenceExpression(CodeName); }
        public string GetPhpScriptReferenceCode(StringCollection code) { return "$this->" + CodeName; }
    }

    /// <summary>An element of the page body, with its HTML id.</summary>
    public class HtmlElement_BodyBase : HtmlElement_Base
    {
        public HtmlElement_BodyBase(string id) : base(id)
        {
        }
        public string id { get { return CodeName; } }
    }

    /// <summary>The page body.</summary>
    public class HtmlElement_body : HtmlElement_BodyBase
    {
        public HtmlElement_body() : base("body")
        {
        }
    }

    /// <summary>A control that repeats its child controls for each data row.</summary>
    public class HtmlDataRepeater : Control, IWebClientControl
    {
        public string CodeName { get { return Site != null ? Site.Name : Name; } }
    }

    /// <summary>A tree view whose nodes a server method loads.</summary>
    public class HtmlTreeView : Control, IWebClientControl
    {
        public string Loadername { get; set; }
    }

    /// <summary>A file that a page uses, copied into a folder of the web site.</summary>
    public class WebResourceFile
    {
        public WebResourceFile(string file, string webFolder, out bool moved)
        {
            ResourceFile = file;
            WebFolder = webFolder;
            moved = false;
        }
        public string ResourceFile { get; private set; }
        public string WebFolder { get; private set; }
        public void CopyTo(string webSite)
        {
            string dir = Path.Combine(webSite, WebFolder);
            Directory.CreateDirectory(dir);
            File.Copy(ResourceFile, Path.Combine(dir, Path.GetFileName(ResourceFile)), true);
        }
    }
}
