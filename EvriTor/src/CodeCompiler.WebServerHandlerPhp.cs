/*
 * Builds one PHP server function for a web event and appends it to serverCode.Methods. It switches
 * the run context to Web, marks each plain action of the event as server-run, and then, for WebPhp
 * projects only, gathers PHP code for every task into buckets keyed by task order. It then writes
 * a function with a random name and the event's parameters, whose body is the buckets in ascending
 * order. An owner that implements IWebServerCompilerHolder is told the new name, and the prior run
 * context is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Collections.Specialized;
using System.Globalization;
using XmlSerializer;
using VPL;
using VSPrj;
using LimnorDesigner;
using LimnorDesigner.Event;
using LimnorDesigner.MethodBuilder;
using Limnor.WebServerBuilder;
using Limnor.WebBuilder;

namespace EvriTor
{
    partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
    {
        private void createWebServerHandlerPhp(EventAction ea, ServerScriptHolder serverCode)
        {
            // The caller's context is saved so the finally block can put it back even if
            // generation throws.
            EnumRunContext ctxp = VPLUtil.CurrentRunContext;
            VPLUtil.CurrentRunContext = EnumRunContext.Web;
            try
            {
                IWebServerCompilerHolder form = null;
                if (ea.Event.Owner != null)
                {
                    form = ea.Event.Owner.ObjectInstance as IWebServerCompilerHolder;
                }
                // The first pass only sets ScopeRunAt to Server on non-handler actions, so every
                // such action is marked before the second pass exports any of them.
                foreach (TaskID tid in ea.TaskIDList)
                {
                    HandlerMethodID mid = tid as HandlerMethodID;
                    if (mid == null)
                    {
                        IAction act = GetPublicAction(tid);
                        if (act != null)
                        {
                            act.ScopeRunAt = EnumWebRunAt.Server;
                        }
                    }
                }
                // The name is "s" plus the hex form of a GUID hash: a hash of 0x1a2b3c4d gives
                // "s1a2b3c4d", and a negative hash such as -1 gives "sffffffff", because "x"
                // prints the int's two's-complement bits.
                string methodName = string.Format(CultureInfo.InvariantCulture, "s{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                MethodClass m = new MethodClass(this._rootClassId);
                m.SetCompilerData(this);
                m.MethodID = (uint)Guid.NewGuid().GetHashCode();
                // The parameters come from the event, so the emitted PHP signature matches the
                // event's arguments.
                m.Parameters = ea.Event.GetParameters(m);
                m.Name = methodName;
                // Keyed by TaskOrder: tasks with the same order share one collection and are
                // appended in list order.
                SortedDictionary<int, StringCollection> codes = new SortedDictionary<int, StringCollection>();
                Dictionary<string, StringCollection> styleCodes = new Dictionary<string, StringCollection>();
                // This compiler serves plain actions; handler methods and foreach actions below
                // each get a compiler built around their own object.
                JsMethodCompiler jsCompiler = new JsMethodCompiler(m, _rootClassId, Debug, styleCodes, true);
                // Code is generated only for WebPhp projects; for other project types the function
                // is still written but with an empty body.
                foreach (TaskID tid in ea.TaskIDList)
                {
                    HandlerMethodID mid = tid as HandlerMethodID;
                    if (mid != null)
                    {
                        LimnorDesigner.Event.WebClientEventHandlerMethodServerActions mws = mid.HandlerMethod as LimnorDesigner.Event.WebClientEventHandlerMethodServerActions;
                        // A handler that is not a server-actions handler, or any handler outside a
                        // WebPhp project, adds nothing to the body.
                        if(mws != null && _project.ProjectType == EnumProjectType.WebPhp)
                        {
                            StringCollection mcodes;
                            if (!codes.TryGetValue(tid.TaskOrder, out mcodes))
                            {
                                mcodes = new StringCollection();
                                codes.Add(tid.TaskOrder, mcodes);
                            }
                            // The PHP flag is on only while this task's code is exported.
                            VPLUtil.CompilerContext_PHP = true;
                            JsMethodCompiler jms = new JsMethodCompiler(mws, this._rootClassId, this.Debug, styleCodes, true);
                            // Passing serverCode.Methods twice puts the handler's own PHP method
                            // straight into the method list, so mcodes receives only the call to
                            // it.
                            mws.ExportPhpScriptCode(serverCode.Methods, serverCode.Methods, jms);
                            // Builds a call such as "$this->h1(a,b);\r\n" for a handler h1 with
                            // parameters a and b, or "$this->h1();\r\n" when there are none.
                            mcodes.Add(string.Format(CultureInfo.InvariantCulture,"$this->{0}(", mws.CodeName));
                            if (mws.ParameterCount > 0)
                            {
                                mcodes.Add(mws.Parameters[0].CodeName);
                                for (int i = 1; i < mws.ParameterCount; i++)
                                {
                                    mcodes.Add(",");
                                    mcodes.Add(mws.Parameters[i].CodeName);
                                }
                            }
                            mcodes.Add(");\r\n");
                            VPLUtil.CompilerContext_PHP = false;
                        }
                    }
                    else
                    {
                        IAction act = GetPublicAction(tid);
                        if (act != null)
                        {
                            if (_project.ProjectType == EnumProjectType.WebPhp)
                            {
                                StringCollection mcodes;
                                if (!codes.TryGetValue(tid.TaskOrder, out mcodes))
                                {
                                    mcodes = new StringCollection();
                                    codes.Add(tid.TaskOrder, mcodes);
                                }
                                VPLUtil.CompilerContext_PHP = true;
                                MethodActionForeachAtServer methodActionForeachAtServer = act as MethodActionForeachAtServer;
                                if (methodActionForeachAtServer != null)
                                {
                                    JsMethodCompiler jms = new JsMethodCompiler(methodActionForeachAtServer, this._rootClassId, this.Debug, styleCodes, true);
                                    // A server-side foreach writes its loop code directly into
                                    // this task's bucket.
                                    methodActionForeachAtServer.ExportPhpScriptCode(serverCode.Methods, mcodes, jms);
                                }
                                else
                                {
                                    //check whether this is a WebFormSubmitter
                                    IFormSubmitter formSubmitter = null;
                                    if (act.ActionMethod != null && act.ActionMethod.Owner != null)
                                    {
                                        formSubmitter = act.ActionMethod.Owner.ObjectInstance as IFormSubmitter;
                                    }
                                    // Submission methods of a form submitter produce no code here.
                                    // When ActionMethod is null, formSubmitter stays null, so the
                                    // method-name check is never reached and the action is
                                    // exported.
                                    if (formSubmitter == null || !formSubmitter.IsSubmissionMethod(act.ActionMethod.MethodName))
                                    {
                                        act.ExportPhpScriptCode(null, null, serverCode.Methods, mcodes, jsCompiler);
                                    }
                                }
                                VPLUtil.CompilerContext_PHP = false;
                            }
                        }
                    }
                }
                // The header uses "$" plus each parameter's Name, for example "function
                // s1a2b3c4d($x,$y)".
                serverCode.Methods.Add("function ");
                serverCode.Methods.Add(m.Name);
                serverCode.Methods.Add("(");
                for (int i = 0; i < m.ParameterCount; i++)
                {
                    if (i > 0)
                    {
                        serverCode.Methods.Add(",");
                    }
                    serverCode.Methods.Add("$");
                    serverCode.Methods.Add(m.Parameters[i].Name);
                }
                serverCode.Methods.Add(")\r\n{\r\n");
                // SortedDictionary enumerates keys in ascending order, so tasks with orders 3 and
                // 1 are written as 1 first, then 3.
                foreach (KeyValuePair<int, StringCollection> kv in codes)
                {
                    int i = 0;
                    while (i < kv.Value.Count)
                    {
                        serverCode.Methods.Add(kv.Value[i]);
                        i++;
                    }
                }
                serverCode.Methods.Add("\r\n}\r\n");
                // The holder receives the event name and the generated function name.
                if (form != null)
                {
                    form.OnCreatedWebServerEventHandler(this, ea.Event.Name, m.Name);
                }
            }
            finally
            {
                // Runs on both normal exit and exceptions, so the context change never outlives
                // this call.
                VPLUtil.CurrentRunContext = ctxp;
            }
        }
    }
}
