/*
 * Works out which values must pass between browser and server for a web event handler, and
 * generates code to receive uploaded values. collectUploadsFromActionReturns takes client actions
 * whose return receivers are server values, adds them to uploads, and emits ASPX CodeDom
 * statements or PHP lines that read each value from the client request.
 * collectUploadsFromActionParameters adds the client values that server actions read to uploads,
 * and files client-side return receivers as downloads keyed by task order. collectDownloadValues
 * walks a handler block's Sect2 tasks to gather server values sent back as downloads, plus further
 * uploads. The three collectors share the caller's uploads list, downloads dictionary and actions
 * map, while IsMethodAction separately tests whether an action belongs to, or reads from, a given
 * object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Resources;
using System.Windows.Forms;

using XmlSerializer;
using VPL;
using ProgElements;
using VSPrj;
using System.Globalization;
using System.CodeDom;
using TraceLog;
using XmlUtility;
using LimnorSqlDatabase;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using WindowsUtility;
using LimnorDesigner;
using System.ComponentModel.Design.Serialization;
using System.CodeDom.Compiler;
using MathExp;
using System.Web.UI;
using System.Web;
using Limnor.WebServerBuilder;
using CommandRecorder;
using IxlaNo;
using HtmlAgilityPack;
using WindowsManager;
using Limnor.WebBuilder;
using WebRole;
using VSPrj.Actions;
using MathItem;
using VOM;
using ExecScript;
using LimnorLua;
using MathExp.Context;
using XmlExt;
using LimnorWiX;
using LimnorRuntimeSetup;
using IxlaNo.Structure;
using VPL.ConditionalCompile;

namespace EvriTor
{
    partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
    {
        #region Methods

        /// <summary>
        /// Adds to uploads each return receiver that is a server value but not a client value. For
        /// each one, a WebPage project gets ASPX statements that read the value from clientRequest,
        /// and a WebPhp project gets PHP lines that read it from
        /// $this-&gt;jsonFromClient-&gt;values. Any other project type only gets the pointer added.
        /// </summary>
        private void collectUploadsFromActionReturns(List<TaskID> clientActions, MethodClass mcUploadedValues, Dictionary<uint, IAction> actions, PropertyPointerList uploads, StringCollection uploadedValuesPhp, CodeMemberMethod uploadedValuesAspx)
        {
            foreach (TaskID ta in clientActions)
            {
                // A task is either a HandlerMethodID, which wraps a whole event handler method, or
                // a single action that GetPublicAction resolves.
                HandlerMethodID hi = ta as HandlerMethodID;
                if (hi != null)
                {
                    LimnorDesigner.Event.WebClientEventHandlerMethod wcm = hi.HandlerMethod as LimnorDesigner.Event.WebClientEventHandlerMethod;
                    // Only web client event handler methods are inspected; other handler method
                    // kinds add nothing.
                    if (wcm != null)
                    {
                        // In every handler-method branch of this file, action instances are loaded
                        // and then bound to the shared actions map before the method's actions or
                        // collected values are read.
                        hi.HandlerMethod.LoadActionInstances();
                        hi.HandlerMethod.SetActions(actions);
                        List<IAction> acs = hi.HandlerMethod.GetActions();
                        if (acs != null && acs.Count > 0)
                        {
                            foreach (IAction a in acs)
                            {
                                if (a.ReturnReceiver != null)
                                {
                                    ISourceValuePointer sp = a.ReturnReceiver as ISourceValuePointer;
                                    if (sp != null)
                                    {
                                        // A receiver that is both a server value and a client
                                        // value is not uploaded.
                                        if (sp.IsWebServerValue())
                                        {
                                            if (!sp.IsWebClientValue())
                                            {
                                                uploads.Add(sp);
                                                if (_project.ProjectType == EnumProjectType.WebPage)
                                                {
                                                    // The receiver's reference is built with the ASPX
                                                    // method's statement collection passed in, so any
                                                    // statements that call appends come before the
                                                    // converter lines added below.
                                                    CodeExpression code1 = a.ReturnReceiver.GetReferenceCode(mcUploadedValues, uploadedValuesAspx.Statements, false);
                                                    // The uploaded string is looked up by the receiver's
                                                    // DataPassingCodeName, the same name the PHP branch
                                                    // reads from the JSON values.
                                                    CodeExpression code2 = new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("clientRequest"), "GetStringValue", new CodePrimitiveExpression(sp.DataPassingCodeName));
                                                    // The name is "c" followed by the hex of a new
                                                    // Guid's hash code; a hash of 0x1a2b gives "c1a2b".
                                                    // This keeps the converter variables of several
                                                    // uploads in one method distinct unless two hashes
                                                    // collide.
                                                    string varName = string.Format(CultureInfo.InvariantCulture, "c{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                                                    // The receiver's declared type chooses the
                                                    // TypeConverter, so the uploaded string is converted
                                                    // with ConvertFrom and cast to that type before
                                                    // assignment.
                                                    uploadedValuesAspx.Statements.Add(new CodeVariableDeclarationStatement(typeof(TypeConverter), varName, new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(TypeDescriptor)), "GetConverter", new CodeTypeOfExpression(((IPropertyPointer)a.ReturnReceiver).ObjectType))));
                                                    uploadedValuesAspx.Statements.Add(new CodeAssignStatement(code1, new CodeCastExpression(((IPropertyPointer)a.ReturnReceiver).ObjectType, new CodeMethodInvokeExpression(new CodeVariableReferenceExpression(varName), "ConvertFrom", code2))));
                                                }
                                                else if (_project.ProjectType == EnumProjectType.WebPhp)
                                                {
                                                    // sc collects extra PHP lines produced while the
                                                    // receiver's reference is built. They are appended
                                                    // to uploadedValuesPhp ahead of the assignment line
                                                    // sc3.
                                                    StringCollection sc = new StringCollection();
                                                    string sc2 = a.ReturnReceiver.GetPhpScriptReferenceCode(sc);
                                                    // For example, a reference "$x" and code name "v1"
                                                    // give "$x=$this->jsonFromClient->values->v1;"
                                                    // followed by CRLF.
                                                    string sc3 = string.Format(CultureInfo.InvariantCulture, "{0}=$this->jsonFromClient->values->{1};\r\n", sc2, sp.DataPassingCodeName);
                                                    if (sc.Count > 0)
                                                    {
                                                        foreach (string s in sc)
                                                        {
                                                            uploadedValuesPhp.Add(s);
                                                        }
                                                    }
                                                    uploadedValuesPhp.Add(sc3);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A single action goes through the same server-not-client filter and the same
                    // per-project code generation as each action inside a handler method.
                    IAction a = GetPublicAction(ta);
                    if (a != null && a.ReturnReceiver != null)
                    {
                        ISourceValuePointer sp = a.ReturnReceiver as ISourceValuePointer;
                        if (sp != null && sp.IsWebServerValue() && !sp.IsWebClientValue())
                        {
                            uploads.Add(sp);
                            if (_project.ProjectType == EnumProjectType.WebPage)
                            {
                                CodeExpression code1 = a.ReturnReceiver.GetReferenceCode(mcUploadedValues, uploadedValuesAspx.Statements, false);
                                CodeExpression code2 = new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("clientRequest"), "GetStringValue", new CodePrimitiveExpression(sp.DataPassingCodeName));
                                string varName = string.Format(CultureInfo.InvariantCulture, "c{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                                uploadedValuesAspx.Statements.Add(new CodeVariableDeclarationStatement(typeof(TypeConverter), varName, new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(TypeDescriptor)), "GetConverter", new CodeTypeOfExpression(((IPropertyPointer)a.ReturnReceiver).ObjectType))));
                                uploadedValuesAspx.Statements.Add(new CodeAssignStatement(code1, new CodeCastExpression(((IPropertyPointer)a.ReturnReceiver).ObjectType, new CodeMethodInvokeExpression(new CodeVariableReferenceExpression(varName), "ConvertFrom", code2))));
                            }
                            else if (_project.ProjectType == EnumProjectType.WebPhp)
                            {
                                StringCollection sc = new StringCollection();
                                string sc2 = a.ReturnReceiver.GetPhpScriptReferenceCode(sc);
                                string sc3 = string.Format(CultureInfo.InvariantCulture, "{0}=$this->jsonFromClient->values->{1};\r\n", sc2, sp.DataPassingCodeName);
                                if (sc.Count > 0)
                                {
                                    foreach (string s in sc)
                                    {
                                        uploadedValuesPhp.Add(s);
                                    }
                                }
                                uploadedValuesPhp.Add(sc3);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For the server-side tasks of event ea, gathers what must be uploaded from the client
        /// before they run. It also files each client-side return receiver as a download, under
        /// that task's TaskOrder.
        /// </summary>
        private void collectUploadsFromActionParameters(List<TaskID> serverActions, List<ActionClass> htmlTreeViewActions, EventAction ea, SourceValueDictionary downloads, MethodClass mcUploadedValues, Dictionary<uint, IAction> actions, PropertyPointerList uploads, StringCollection uploadedValuesPhp, CodeMemberMethod uploadedValuesAspx)
        {
            foreach (TaskID ta in serverActions)
            {
                HandlerMethodID hi = ta as HandlerMethodID;
                if (hi != null)
                {
                    LimnorDesigner.Event.WebClientEventHandlerMethod wcm = hi.HandlerMethod as LimnorDesigner.Event.WebClientEventHandlerMethod;
                    if (wcm != null)
                    {
                        hi.HandlerMethod.LoadActionInstances();
                        hi.HandlerMethod.SetActions(actions);
                        // CollectSourceValues is given the task id before UploadProperties is
                        // read. The method's uploads, every parameter, and the uploads of each
                        // custom method from GetCustomMethods all go to uploads.
                        hi.HandlerMethod.CollectSourceValues(ta.TaskId);
                        uploads.AddPointerList(hi.HandlerMethod.UploadProperties);
                        if (hi.HandlerMethod.ParameterCount > 0)
                        {
                            foreach (ParameterClass p in hi.HandlerMethod.Parameters)
                            {
                                uploads.AddPointer(p);
                            }
                        }
                        List<MethodClass> mcs = new List<MethodClass>();
                        hi.HandlerMethod.GetCustomMethods(mcs);
                        foreach (MethodClass m in mcs)
                        {
                            // Each custom method collects its own source values under the same
                            // task id before its UploadProperties is read.
                            m.CollectSourceValues(ta.TaskId);
                            IList<ISourceValuePointer> sps = m.UploadProperties;
                            if (sps != null && sps.Count > 0)
                            {
                                uploads.AddPointerList(sps);
                            }
                        }
                    }
                }
                else
                {
                    IAction a = GetPublicAction(ta);
                    if (a != null)
                    {
                        // An action whose method the owning IFormSubmitter reports as a submission
                        // method is skipped entirely: neither its client properties nor its return
                        // receiver are recorded.
                        if (a.ActionMethod != null && a.ActionMethod.Owner != null)
                        {
                            IFormSubmitter f = a.ActionMethod.Owner.ObjectInstance as IFormSubmitter;
                            if (f != null)
                            {
                                if (f.IsSubmissionMethod(a.ActionMethod.MethodName))
                                {
                                    continue;
                                }
                            }
                        }
                        // Client properties are requested with the event handler id, not the task
                        // id.
                        IList<ISourceValuePointer> sps = a.GetClientProperties(ea.EventHandlerId);
                        if (sps != null && sps.Count > 0)
                        {
                            ActionClass ac = a as ActionClass;
                            // For actions listed in htmlTreeViewActions, a "PCODE" map from each
                            // pointer to null is stored as user data on the action. A pointer
                            // repeated in sps would make Dictionary.Add throw.
                            if (ac != null && htmlTreeViewActions.Contains(ac))
                            {
                                Dictionary<ISourceValuePointer, string> codes = new Dictionary<ISourceValuePointer, string>();
                                foreach (ISourceValuePointer s in sps)
                                {
                                    codes.Add(s, null);
                                }
                                ac.SetUserData("PCODE", codes);
                            }
                            uploads.AddPointerList(sps);
                        }
                        // A client-value return receiver is added only when downloads.ValueExists
                        // does not already report it. Its TaskOrder bucket is created on first
                        // use.
                        ISourceValuePointer sp = a.ReturnReceiver as ISourceValuePointer;
                        if (sp != null && sp.IsWebClientValue())
                        {
                            if (!downloads.ValueExists(sp))
                            {
                                PropertyPointerList pp;
                                if (!downloads.TryGetValue(ta.TaskOrder, out pp))
                                {
                                    pp = new PropertyPointerList();
                                    downloads.Add(ta.TaskOrder, pp);
                                }
                                // The pointer is stamped with the event handler id before it is
                                // stored as a download.
                                sp.SetTaskId(ea.EventHandlerId);
                                pp.AddPointer(sp);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when action a is tied to owner. For a SetterPointer action this holds when
        /// some value source of the assigned value is owner, directly or through a
        /// MathNodePointer's ValueOwner. For any other action it holds when the action method's
        /// owner is the same object reference. A null action gives false.
        /// </summary>
        private bool IsMethodAction(IObjectPointer owner, IAction a)
        {
            if (a != null)
            {
                SetterPointer sp = a.ActionMethod as SetterPointer;
                if (sp != null)
                {
                    if (sp.Value != null)
                    {
                        IList<ISourceValuePointer> sps = sp.Value.GetValueSources();
                        if (sps != null && sps.Count > 0)
                        {
                            foreach (ISourceValuePointer v in sps)
                            {
                                if (v != null)
                                {
                                    IObjectIdentity oi = v as IObjectIdentity;
                                    // oi is null when v is not an IObjectIdentity, and it is
                                    // passed to IsSameObjectRef as is.
                                    if (owner.IsSameObjectRef(oi))
                                    {
                                        return true;
                                    }
                                    MathNodePointer mnp = v as MathNodePointer;
                                    if (mnp != null)
                                    {
                                        oi = mnp.ValueOwner as IObjectIdentity;
                                        if (owner.IsSameObjectRef(oi))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (a.ActionMethod != null && a.ActionMethod.Owner != null && a.ActionMethod.Owner.IsSameObjectRef(owner))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the tasks in block.Sect2. Server values these tasks produce for the client are
        /// collected as downloads, grouped by TaskOrder, and the values they need from the client
        /// are added to uploads.
        /// </summary>
        private void collectDownloadValues(WebHandlerBlock block, List<ActionClass> htmlTreeViewActions, EventAction ea, SourceValueDictionary downloads, MethodClass mcUploadedValues, Dictionary<uint, IAction> actions, PropertyPointerList uploads, StringCollection uploadedValuesPhp, CodeMemberMethod uploadedValuesAspx)
        {
            foreach (TaskID ta in block.Sect2)
            {
                HandlerMethodID hi = ta as HandlerMethodID;
                if (hi != null)
                {
                    LimnorDesigner.Event.WebClientEventHandlerMethod wcm = hi.HandlerMethod as LimnorDesigner.Event.WebClientEventHandlerMethod;
                    if (wcm != null)
                    {
                        // In the handler-method branch, the TaskOrder bucket is created before
                        // anything is known, so it can stay empty. The single-action branch
                        // creates a bucket only when GetServerProperties returns values.
                        PropertyPointerList pp;
                        if (!downloads.TryGetValue(ta.TaskOrder, out pp))
                        {
                            pp = new PropertyPointerList();
                            downloads.Add(ta.TaskOrder, pp);
                        }
                        hi.HandlerMethod.LoadActionInstances();
                        hi.HandlerMethod.SetActions(actions);
                        hi.HandlerMethod.CollectSourceValues(ta.TaskId);
                        IList<ISourceValuePointer> sps = hi.HandlerMethod.DownloadProperties;
                        if (sps != null && sps.Count > 0)
                        {
                            foreach (ISourceValuePointer s in sps)
                            {
                                // The duplicate check runs against downloads rather than pp, so a
                                // value already filed under any order is not added again.
                                if (!downloads.ValueExists(s))
                                    pp.AddPointer(s);
                            }
                        }
                        List<MethodClass> mcs = new List<MethodClass>();
                        hi.HandlerMethod.GetCustomMethods(mcs);
                        foreach (MethodClass m in mcs)
                        {
                            m.CollectSourceValues(ta.TaskId);
                            sps = m.DownloadProperties;
                            if (sps != null && sps.Count > 0)
                            {
                                foreach (ISourceValuePointer s in sps)
                                {
                                    if (!downloads.ValueExists(s))
                                    {
                                        pp.AddPointer(s);
                                    }
                                }
                            }
                        }
                        // Only the handler method's own UploadProperties are added here; the
                        // uploads of its custom methods are not gathered in this branch.
                        sps = hi.HandlerMethod.UploadProperties;
                        if (sps != null && sps.Count > 0)
                        {
                            uploads.AddPointerList(sps);
                        }
                    }
                }
                else
                {
                    IAction a = GetPublicAction(ta);
                    if (a != null)
                    {
                        // Server properties are keyed by the event handler id, while upload
                        // properties below are requested by the task's TaskId.
                        IList<ISourceValuePointer> sps = a.GetServerProperties(ea.EventHandlerId);
                        if (sps != null && sps.Count > 0)
                        {
                            PropertyPointerList pp;
                            if (!downloads.TryGetValue(ta.TaskOrder, out pp))
                            {
                                pp = new PropertyPointerList();
                                downloads.Add(ta.TaskOrder, pp);
                            }
                            foreach (ISourceValuePointer s in sps)
                            {
                                if (!downloads.ValueExists(s))
                                {
                                    pp.AddPointer(s);
                                }
                            }
                        }
                        sps = a.GetUploadProperties(ta.TaskId);
                        if (sps != null && sps.Count > 0)
                        {
                            uploads.AddPointerList(sps);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
