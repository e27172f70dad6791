/*
 * Generates the browser-side JavaScript and the matching server-side code for one event action of
 * a web page being compiled. createWebClientHandler first writes the opening of the handler.
 * Owners that are not IJavaScriptEventOwner get an assignment, a local function variable or a
 * named function; other owners link the event themselves and get a named function in sc0. It then
 * splits the action's tasks into blocks and emits them from last to first, so an earlier block can
 * carry a later block's script as its continuation. Blocks that need the server get a generated
 * method and a JsonDataBinding.executeServerMethod call on the client; for WebPage projects the
 * method is CodeDom statements added to td.Members, and for WebPhp projects it is PHP text in
 * serverCode. The shared Indentation level and the VPLUtil compiler-context flags are changed
 * during generation, and the indentation level is saved on entry and restored on exit.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Text;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using IxlaNo;
using LimnorDesigner;
using LimnorDesigner.Event;
using LimnorDesigner.MethodBuilder;
using LimnorDesigner.Web;
using MathExp;
using VPL;
using VSPrj;
using XmlSerializer;

namespace EvriTor
{
    internal partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
    {
        /// <summary>
        /// sc receives the event wiring and handler body, plus definitions exported by handler
        /// methods and download expressions. sc0 receives standalone functions: the named handler
        /// for IJavaScriptEventOwner owners and the client continuation functions of blocks.
        /// serverCode receives PHP methods and their request dispatch lines. For init-page and
        /// assigned-action handlers, the opening and body go to a private buffer that is spliced
        /// into sc just before the method returns.
        /// </summary>
        private void createWebClientHandler(EventAction ea, StringCollection sc, StringCollection sc0, ServerScriptHolder serverCode)
        {
            StringCollection mainScript;
            // A null ob chooses the branch that writes the wiring script here. A non-null ob
            // chooses the branch that delegates wiring to LinkJsEvent.
            IJavaScriptEventOwner ob = ((IVplObjectPointer)ea.Event.Owner).ObjectInstance as IJavaScriptEventOwner;
            bool bJsOwnedEvent = false;
            // A non-zero id marks an action that is attached through an assign function. It forces
            // a named local handler, and in the linked-owner branch it takes its name from
            // EventAction.GetAttachFunctionName. It also suppresses the attachExtendedEvent
            // statement that is otherwise appended for extended events.
            uint uAssignId = ea.GetAssignActionId();
            // The onenterkey name is compared exactly and case-sensitively. When it matches, the
            // generated handler returns early unless the key code is 13.
            bool bOnEnterKey = (string.CompareOrdinal(ea.Event.Name, "onenterkey") == 0);
            string sEventHandler = ea.EventHandlerName;
            // The caller's indentation level is kept here and put back by the last statement of
            // the method. All generation in between starts from level 1, so strIndent is refreshed
            // whenever the level changes.
            int recoverLevel = Indentation.GetIndentation();
            Indentation.SetIndentation(1);
            string strIndent = Indentation.GetIndent();
            bool bInitWebPage = false;
            StringCollection sb0 = null; //in case need a composit function: e.g. firstly call window.onload then call the event
            string sComposit = null;
            // The event counts as the page-initialization event when its handler type's base class
            // is fnInitPage. This event gets a named function with pageUrl and parentUrl
            // parameters instead of an assignment.
            bool IsInitPage = typeof(fnInitPage).Equals(ea.Event.EventHandlerType.BaseClassType);
            // Assigned-action handlers and the init-page handler both become local functions under
            // the name from GetLocalHandlerName. Setting CompileToFunction here changes the later
            // branches, which then skip the direct "owner.event=" assignment. Their text goes to
            // sb0, and sb0 is inserted into sc ahead of the window.onload line at the end of the
            // method.
            if (uAssignId != 0 || IsInitPage)
            {
                ea.CompileToFunction = true;
                sEventHandler = ea.GetLocalHandlerName();
                bInitWebPage = true;
                sb0 = new StringCollection();
            }
            if (ob == null)
            {
                #region Owner setting
                int ocase = 0;
                IWebPage wpg = ((IVplObjectPointer)ea.Event.Owner).ObjectInstance as IWebPage;
                // The page's own onload event takes case 1. Case 1 later sets bJsOwnedEvent, so no
                // wiring prefix is written and no closing brace is added for this handler.
                if (wpg != null && string.CompareOrdinal(ea.Event.Name, "onload") == 0)
                {
                    ocase = 1;
                }
                else
                {
                    bool isExtEvent = ea.IsExtendWebClientEvent();
                    // A plain event of the web page, one that is neither extended nor the
                    // init-page event, is wired as an assignment on the page's mapped owner name.
                    // For example, the mapped name followed by "." here and the event name later
                    // gives "name.event=function(...". Custom events skip the prefix here and get
                    // "limnorPage." further down.
                    if (wpg != null && !isExtEvent && !IsInitPage)
                    {
                        CustomEventPointer cep = ea.Event as CustomEventPointer;
                        if (cep == null)
                        {
                            sc.Add(strIndent);
                            sc.Add(wpg.MapEventOwnerName(ea.Event.Name));
                            sc.Add(".");
                        }
                    }
                    else
                    {
                        // In this branch bInitWebPage can only be true when CompileToFunction or
                        // IsInitPage holds. So the branch that writes "owner." at the end always
                        // has eventHanlderSource equal to sc.
                        StringCollection eventHanlderSource = sc;
                        if (bInitWebPage)
                        {
                            eventHanlderSource = sb0;
                        }
                        ICustomCodeName cf = ((IVplObjectPointer)ea.Event.Owner).ObjectInstance as ICustomCodeName;
                        // An owner implementing ICustomCodeName may decline the JavaScript
                        // variable for "webEventhandler"; all other owners get a variable declared
                        // under their code name.
                        if (cf == null || cf.DeclareJsVariable("webEventhandler"))
                        {
                            if (!(ea.Event.Owner is HtmlElement_body))
                            //do NOT declare a variable named "body"
                            {
                                // An extended event's owner variable is bound with
                                // JsonDataBinding.getClientEventHolder('event','key'). The key is
                                // the data set's TableName when the owner is an EasyDataSet and
                                // the owner's code name otherwise. For example, a set with table
                                // "Orders" and event "onrowchange" gives
                                // getClientEventHolder('onrowchange','Orders').
                                if (isExtEvent)
                                {
                                    eventHanlderSource.Add(strIndent);
                                    eventHanlderSource.Add("var ");
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    eventHanlderSource.Add("=JsonDataBinding.getClientEventHolder('");
                                    eventHanlderSource.Add(ea.Event.Name);
                                    eventHanlderSource.Add("','");
                                    EasyDataSet tableHolder = ((IVplObjectPointer)ea.Event.Owner).ObjectInstance as EasyDataSet;
                                    if (tableHolder != null)
                                    {
                                        eventHanlderSource.Add(tableHolder.TableName);
                                    }
                                    else
                                    {
                                        eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    }
                                    eventHanlderSource.Add("');\r\n");

                                    // Without an assign id, the extended handler is registered by
                                    // a JsonDataBinding.attachExtendedEvent statement that names
                                    // the handler variable. The statement is only kept in
                                    // sComposit here and is appended to the main script after the
                                    // handler body has been closed, so it follows the definition
                                    // of the variable it passes.
                                    if (uAssignId == 0)
                                    {
                                        StringBuilder sb1 = new StringBuilder();
                                        sb1.Append(strIndent);
                                        sb1.Append("JsonDataBinding.attachExtendedEvent('");
                                        sb1.Append(ea.Event.Name);
                                        sb1.Append("','");
                                        if (tableHolder != null)
                                        {
                                            sb1.Append(tableHolder.TableName);
                                        }
                                        else
                                        {
                                            sb1.Append(ea.Event.Owner.CodeName);
                                        }
                                        sb1.Append("',");
                                        sb1.Append(sEventHandler);
                                        sb1.Append(");\r\n");
                                        sComposit = sb1.ToString();
                                    }
                                }
                                else if (!ea.CompileToFunction)
                                {
                                    // A non-function handler looks up its owner element by id, as
                                    // in var btn1=document.getElementById('btn1'). When the
                                    // handler is compiled to a function, no variable is declared
                                    // at this point; the existing comment below gives the reason.
                                    eventHanlderSource.Add(strIndent);
                                    eventHanlderSource.Add("var ");
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    eventHanlderSource.Add("=document.getElementById('");
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    eventHanlderSource.Add("');\r\n");
                                }
                                //else when a js function is declared, do NOT declare it because it might be shared among many sender components
                            }
                        }
                        if (IsInitPage)
                        {
                            // The init-page handler is a named function declaration, and unlike
                            // the other openings no indent is written before it.
                            eventHanlderSource.Add("function ");
                            eventHanlderSource.Add(sEventHandler);
                            eventHanlderSource.Add("(pageUrl, parentUrl) {\r\n");
                        }
                        else if (ea.CompileToFunction || ea.IsExtendWebClientEvent())
                        {
                            //generate a local handler
                            eventHanlderSource.Add(strIndent);
                            eventHanlderSource.Add("var ");
                            eventHanlderSource.Add(sEventHandler);
                            // Mouse and keyboard handlers take the browser event and normalize it
                            // into evt8923. The fallback order is the event argument, then
                            // window.event, then document.parentWindow.event. The sender variable
                            // is then resolved from that event.
                            bool bMouseKeyboardEvent = ea.IsWebMouseKeyboardEvent();
                            if (bMouseKeyboardEvent)
                            {
                                eventHanlderSource.Add("=function(event) {\r\n");
                                eventHanlderSource.Add(strIndent);
                                eventHanlderSource.Add("\tvar evt8923 = (typeof event !== 'undefined' && event != null)?event:(window.event || (document.parentWindow? document.parentWindow.event:null));\r\n");
                                eventHanlderSource.Add(strIndent);
                                //this "sender" variable must match the onject name in JqueryEventMapping
                                eventHanlderSource.Add("\tvar sender = JsonDataBinding.getSender(evt8923);\r\n");
                                // The enter-key guard is only emitted for onenterkey. Any key code
                                // other than 13 leaves the handler before any action code runs.
                                if (bOnEnterKey)
                                {
                                    //only when the EventName is "onenterkey"
                                    eventHanlderSource.Add(strIndent);
                                    eventHanlderSource.Add("if(evt8923.keyCode!=13) return;\r\n");
                                }
                            }
                            else
                            {
                                // Other events list the reflected parameter names of the
                                // EventPointer in order. For example, parameters x and y give
                                // "=function(x,y) {", and an event with no parameters gives
                                // "=function() {".
                                eventHanlderSource.Add("=function(");
                                EventPointer evtp = ea.Event as EventPointer;
                                if (evtp != null)
                                {
                                    //always has the parameter list because any reference will cause a local variable to be declared in the function, and any local variable creates a shift of line numbers
                                    System.Reflection.ParameterInfo[] paramsInfo = evtp.Parameters;
                                    if (paramsInfo != null && paramsInfo.Length > 0)
                                    {
                                        eventHanlderSource.Add(paramsInfo[0].Name);
                                        for (int j = 1; j < paramsInfo.Length; j++)
                                        {
                                            eventHanlderSource.Add(",");
                                            eventHanlderSource.Add(paramsInfo[j].Name);
                                        }
                                    }
                                }
                                eventHanlderSource.Add(") {\r\n");
                            }
                            // The body of the local handler is one level deeper. The owner
                            // variable is declared again inside it, so the body can refer to the
                            // owner by its code name whichever way the function is invoked.
                            Indentation.IndentIncrease();
                            strIndent = Indentation.GetIndent();
                            if (ea.IsExtendWebClientEvent())
                            {
                                eventHanlderSource.Add(strIndent);
                                eventHanlderSource.Add("var ");
                                eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                eventHanlderSource.Add("=");
                                eventHanlderSource.Add("JsonDataBinding.getClientEventHolder('");
                                eventHanlderSource.Add(ea.Event.Name);
                                eventHanlderSource.Add("','");
                                EasyDataSet tableHolder = ((IVplObjectPointer)ea.Event.Owner).ObjectInstance as EasyDataSet;
                                if (tableHolder != null)
                                {
                                    eventHanlderSource.Add(tableHolder.TableName);
                                }
                                else
                                {
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                }
                                eventHanlderSource.Add("');\r\n");
                            }
                            else if (ea.Event.Owner.ObjectType != null
                                && ea.Event.Owner.ObjectType.GetInterface("IWebClientControl") != null)
                            {
                                // Owners that are IWebClientControl are looked up by element id,
                                // except LocalVariable owners, which get no declaration here.
                                if (!(ea.Event.Owner is LocalVariable))
                                {
                                    eventHanlderSource.Add(strIndent);
                                    eventHanlderSource.Add("var ");
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    eventHanlderSource.Add("=");
                                    eventHanlderSource.Add("document.getElementById('");
                                    eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                    eventHanlderSource.Add("');\r\n");
                                }
                            }
                            else
                            {
                                // Any other owner is bound to the variable named sender.
                                eventHanlderSource.Add(strIndent);
                                eventHanlderSource.Add("var ");
                                eventHanlderSource.Add(ea.Event.Owner.CodeName);
                                eventHanlderSource.Add("=sender;\r\n");
                            }
                        }
                        else
                        {
                            // Only the indent is written to eventHanlderSource. Owner name and dot
                            // go straight to sc, which is the same collection in this branch, so
                            // the line reads "owner." and the event name is appended below.
                            eventHanlderSource.Add(strIndent);
                            sc.Add(ea.Event.Owner.CodeName);
                            sc.Add(".");
                        }
                    }
                }
                #endregion
                // Only the page's onload event is JavaScript-owned. The assignment text, the
                // sender fallback and the closing brace are all skipped for it.
                if (ocase == 1 && string.CompareOrdinal(ea.Event.Name, "onload") == 0)
                {
                    bJsOwnedEvent = true;
                }
                if (!bJsOwnedEvent)
                {
                    if (ocase == 1)
                    {
                        sc.Add("window.");
                    }
                    CustomEventPointer cp = ea.Event as CustomEventPointer;
                    // A directly assigned handler completes the left-hand side, e.g.
                    // "limnorPage.myEvent" for a custom event or "owner.onclick" for a DOM event.
                    // Extended events add no name because they are registered through
                    // attachExtendedEvent.
                    if (!ea.CompileToFunction)
                    {
                        if (cp != null)
                        {
                            sc.Add("limnorPage.");
                        }
                        if (!ea.IsExtendWebClientEvent())
                        {
                            sc.Add(ea.EventName);
                        }
                    }
                    // Custom events get a function whose parameters come from GetEventParameters
                    // in declaration order, e.g. "=function(a,b) {". Indentation rises one level
                    // for the body.
                    if (cp != null)
                    {
                        //local event handler
                        sc.Add("=function(");
                        List<NamedDataType> Parameters = ea.Event.GetEventParameters();
                        if (Parameters != null && Parameters.Count > 0)
                        {
                            sc.Add(Parameters[0].Name);
                            for (int j = 1; j < Parameters.Count; j++)
                            {
                                sc.Add(",");
                                sc.Add(Parameters[j].Name);
                            }
                        }
                        sc.Add(") {\r\n");
                        Indentation.IndentIncrease();
                        strIndent = Indentation.GetIndent();
                    }
                    else
                    {
                        if (!ea.CompileToFunction)
                        {
                            // onenterkey is wired like a key-up handler on a text box. The key
                            // argument is named key8923abc, normalized with window.event, checked
                            // against key code 13, and then used to resolve sender.
                            if (bOnEnterKey)
                            {
                                //same as the onkeyup event of textbox
                                sc.Add(string.Format(CultureInfo.InvariantCulture, "=function({0}) {{\r\n", "key8923abc"));
                                Indentation.IndentIncrease();
                                strIndent = Indentation.GetIndent();
                                sc.Add(strIndent);
                                sc.Add(string.Format(CultureInfo.InvariantCulture, "var evt8923 = {0} || window.event;\r\n", "key8923abc"));
                                sc.Add(strIndent);
                                sc.Add("if(evt8923.keyCode!=13) return;\r\n");
                                sc.Add("\tvar sender = JsonDataBinding.getSender(evt8923);\r\n");
                            }
                            else if (string.CompareOrdinal(ea.Event.Name, "onkeyup") == 0)
                            {
                                // onkeyup only gets the key8923abc parameter. No event
                                // normalization or sender lookup is written for it.
                                sc.Add(string.Format(CultureInfo.InvariantCulture, "=function({0}) {{\r\n", "key8923abc"));
                                Indentation.IndentIncrease();
                                strIndent = Indentation.GetIndent();
                            }
                            else
                            {
                                //the event function alreay has the parameter list
                                if (!ea.IsExtendWebClientEvent())
                                {
                                    // Every other DOM event gets "event" as its first parameter.
                                    // The reflected parameters follow unless they are exactly
                                    // (sender, e). For example, (sender, e) gives
                                    // "=function(event) {", and (item) gives
                                    // "=function(event,item) {".
                                    sc.Add("=function(event");
                                    EventPointer evtp = ea.Event as EventPointer;
                                    if (evtp != null)
                                    {
                                        //always has the parameter list because any reference will cause a local variable to be declared in the function, and any local variable creates a shift of line numbers
                                        System.Reflection.ParameterInfo[] paramsInfo = evtp.Parameters;
                                        if (paramsInfo != null && paramsInfo.Length > 0)
                                        {
                                            if (paramsInfo.Length != 2
                                                || string.CompareOrdinal(paramsInfo[0].Name, "sender") != 0
                                                || string.CompareOrdinal(paramsInfo[1].Name, "e") != 0)
                                            {
                                                for (int j = 0; j < paramsInfo.Length; j++)
                                                {
                                                    sc.Add(",");
                                                    sc.Add(paramsInfo[j].Name);
                                                }
                                            }
                                        }
                                    }
                                    sc.Add(") {\r\n");
                                }
                                Indentation.IndentIncrease();
                                strIndent = Indentation.GetIndent();
                                // When no sender is in scope, one is derived from the event
                                // through JsonDataBinding.getSender. The lookup falls back from
                                // the event argument to window.event and then to
                                // document.parentWindow.event.
                                sc.Add(strIndent);
                                sc.Add("if(typeof sender === 'undefined' || sender == null) {\r\n");
                                sc.Add(strIndent);
                                sc.Add("\tvar e = (typeof event !== 'undefined' && event != null)?event:(window.event || (document.parentWindow? document.parentWindow.event:null));\r\n");
                                sc.Add(strIndent);
                                sc.Add("\tvar sender = JsonDataBinding.getSender(e);\r\n");
                                sc.Add(strIndent);
                                sc.Add("}\r\n");
                            }
                        }
                    }
                }
                // Init-page and assigned-action handlers continue in sb0 and all others in sc.
                // mainScript also receives the block code and the closing brace later, so the
                // handler body ends up in the same buffer as its opening.
                if (bInitWebPage)
                {
                    mainScript = sb0;
                }
                else
                {
                    mainScript = sc;
                }
                // For owners that are not the page, the generated code first records the firing
                // object with JsonDataBinding.SetEventFirer. An init-page handler whose owner is a
                // LocalVariable passes sender instead of a code name.
                if (wpg == null)
                {
                    mainScript.Add(strIndent);
                    mainScript.Add("JsonDataBinding.");
                    mainScript.Add("SetEventFirer(");
                    if (bInitWebPage
                        && ea.Event.Owner is LocalVariable)
                    {
                        mainScript.Add("sender");
                    }
                    else
                    {
                        mainScript.Add(ea.Event.Owner.CodeName);
                    }
                    mainScript.Add(");\r\n");
                }
            }
            else
            {
                #region handler
                // Owners that implement IJavaScriptEventOwner receive the handler name and write
                // the wiring into sc through LinkJsEvent. The handler itself is then declared as a
                // named function in sc0.
                string sExtEventHandlerName = null;
                bool bHandlerCreated = false;
                EventPointer epEventOwner = ea.Event as EventPointer;
                if (uAssignId != 0)
                {
                    //it is a function created for an attachment event
                    sExtEventHandlerName = LimnorDesigner.EventAction.GetAttachFunctionName(uAssignId);
                }
                if (epEventOwner != null)
                {
                    IEventInfoTree ie = epEventOwner.Info as IEventInfoTree;
                    if (ie != null)
                    {
                        if (uAssignId == 0)
                        {
                            // The name joins "e", the event id in hex and the hex hash of the
                            // owner's ObjectKey. For example, event id 26 and key hash 0x3f2 give
                            // "e1a3f2". The event is linked under "e" plus the hex id, e.g. "e1a".
                            sExtEventHandlerName = string.Format(CultureInfo.InvariantCulture, "e{0}{1}", ie.GetEventId().ToString("x", CultureInfo.InvariantCulture), ea.Event.Owner.ObjectKey.GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                        }
                        ob.LinkJsEvent(epEventOwner.Owner.CodeName, string.Format(CultureInfo.InvariantCulture, "e{0}", ie.GetEventId().ToString("x", CultureInfo.InvariantCulture)), sExtEventHandlerName, sc, (uAssignId != 0));
                        bHandlerCreated = true;
                    }
                }
                if (!bHandlerCreated)
                {
                    if (uAssignId == 0)
                    {
                        // Without event-tree info, the name is built from the hash of the event
                        // name instead of an event id. The event is linked under its plain name.
                        sExtEventHandlerName = string.Format(CultureInfo.InvariantCulture, "e{0}{1}", ea.Event.Name.GetHashCode().ToString("x", CultureInfo.InvariantCulture), ea.Event.Owner.ObjectKey.GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                    }
                    ob.LinkJsEvent(ea.Event.Owner.CodeName, ea.Event.Name, sExtEventHandlerName, sc, (uAssignId != 0));
                }
                #endregion
                #region     event    handler
                strIndent = Indentation.GetIndent();
                // From here on, the handler body for linked owners is written to sc0 as "function
                // name(params) {" at the current indentation.
                mainScript = sc0;
                mainScript.Add(strIndent);
                mainScript.Add("function ");
                mainScript.Add(sExtEventHandlerName);
                mainScript.Add("(");
                List<NamedDataType> vs = ea.Event.GetEventParameters();
                if (vs != null && vs.Count > 0)
                {
                    mainScript.Add(vs[0].Name);
                    for (int j = 1; j < vs.Count; j++)
                    {
                        mainScript.Add(",");
                        mainScript.Add(vs[j].Name);
                    }
                }
                mainScript.Add(") {\r\n");
                Indentation.IndentIncrease();
                strIndent = Indentation.GetIndent();
                #endregion
            }
            // The task order is set on the list before the blocks are built. t.TaskOrder is read
            // later as the key of each server section.
            TaskIdList taskList = ea.TaskIDList;
            taskList.SetTaskOrder();

            #region customize server actions
            // Every task that is not a handler method and resolves to a public action is marked to
            // run at the server before the handler blocks are created.
            foreach (TaskID t in ea.TaskIDList)
            {
                HandlerMethodID hm = t as HandlerMethodID;
                if (hm == null)
                {
                    IAction ik = GetPublicAction(t);
                    if (ik != null)
                    {
                        ik.ScopeRunAt = EnumWebRunAt.Server;
                    }
                }
            }
            #endregion

            Dictionary<uint, IAction> actions = _rootClassId.GetActions();
            WebHandlerBlockList blocks = ea.CreateWebClientHandlerActionBlocks(_rootClassId);
            // With no blocks, the handler is closed immediately, except for the JavaScript-owned
            // onload event, which never had an opening brace written.
            if (blocks.Count == 0)
            {
                if (!bJsOwnedEvent)
                {
                    mainScript.Add(strIndent);
                    mainScript.Add("}\r\n");
                }
            }
            else
            {
                mainScript.Add(strIndent);
                // Each non-init handler begins by clearing JsonDataBinding.AbortEvent. The indent
                // before it is written even for the init-page handler.
                if (!IsInitPage)
                {
                    mainScript.Add("JsonDataBinding.AbortEvent = false;\r\n");
                }
                StringCollection nextScript = null;
                StringCollection mainScript2 = null;
                int recLevel = Indentation.GetIndentation();
                // Blocks are generated from last to first, so each block can embed the script of
                // the block after it. With three blocks, iteration 2 builds S2, iteration 1 gets
                // S2 as nextScript, and iteration 0 gets S1 as nextScript. Only the script of
                // block 0 is appended to mainScript after the loop. Later blocks reach the output
                // only inside a nextBlock function or an onDialogClose wrapper.
                for (int bi = blocks.Count - 1; bi >= 0; bi--)
                {
                    // A block's code is indented by its position. For example, level 2 on entering
                    // the loop puts block 1 at level 3.
                    Indentation.SetIndentation(recLevel + bi);
                    strIndent = Indentation.GetIndent();

                    nextScript = mainScript2;
                    mainScript2 = new StringCollection();

                    List<ActionClass> actionsAtClient = addTreeViewSupport(blocks[bi]);
                    PropertyPointerList lstDownload = new PropertyPointerList();

                    SourceValueDictionary svs = new SourceValueDictionary();

                    bool bDupClient = false;
                    StringCollection sbValues = new StringCollection();

                    // An upload method is named only for WebPage projects. Its MethodID is a GUID
                    // hash cast to uint, and in C#'s default unchecked context a negative hash
                    // wraps, e.g. -1 becomes 4294967295, giving the name "upload4294967295". Its
                    // statements are used later only when cmUpload is non-empty.
                    MethodClass mcUpload = new MethodClass(_rootClassId);
                    CodeMemberMethod cmUpload = new CodeMemberMethod();
                    if (_project.ProjectType == EnumProjectType.WebPage)
                    {
                        mcUpload.SetCompilerData(this);
                        mcUpload.MethodID = (uint)Guid.NewGuid().GetHashCode();
                        mcUpload.Parameters = new List<ParameterClass>();
                        mcUpload.Name = string.Format(CultureInfo.InvariantCulture, "upload{0}", mcUpload.MethodID);
                        cmUpload.Attributes = MemberAttributes.Public;
                        cmUpload.Name = mcUpload.Name;
                        mcUpload.MethodCode = cmUpload;
                    }
                    //for return actions that need to upload values
                    collectUploadsFromActionReturns(blocks[bi].Sect0, mcUpload, actions, lstDownload, sbValues, cmUpload);
                    //add parameters first so the PHP code can be generated and warnings can be shown from the code generation step
                    collectUploadsFromActionParameters(blocks[bi].Sect1, actionsAtClient, ea, svs, mcUpload, actions, lstDownload, sbValues, cmUpload);
                    collectDownloadValues(blocks[bi], actionsAtClient, ea, svs, mcUpload, actions, lstDownload, sbValues, cmUpload);
                    // For an upload block with server states, the states not already present in
                    // svs are added under a new key one above the largest key. Existing keys 0 and
                    // 3 give key 4, and an empty svs gives key 1. The entry is added even when
                    // every state was already present.
                    if (((blocks[bi].BlockProcess & EnumBlockProcess.Upload) != 0) && blocks.ServerStates.Count > 0)
                    {
                        int nk = 0;
                        foreach (KeyValuePair<int, PropertyPointerList> k in svs)
                        {
                            if (k.Key > nk)
                                nk = k.Key;
                        }
                        nk++;
                        PropertyPointerList pList = new PropertyPointerList();
                        foreach (ISourceValuePointer sv in blocks.ServerStates)
                        {
                            if (!svs.ValueExists(sv))
                            {
                                pList.AddPointer(sv);
                            }
                        }
                        svs.Add(nk, pList);
                    }

                    #region Process client methods
                    // Form conditions gathered from the block's actions are keyed by form name and
                    // later decide how executeServerMethod is called. The dictionary is recreated
                    // for each block.
                    Dictionary<string, StringCollection> localUploads = new Dictionary<string, StringCollection>();
                    foreach (TaskID t in blocks[bi].Sect0)
                    {
                        HandlerMethodID hm = t as HandlerMethodID;
                        if (hm != null)
                        {
                            TraceLog.TraceLogClass.TraceLog.Trace("Compile event method {0}", hm.HandlerMethod.Name);
                            // A non-empty method description is copied into the output as a
                            // JavaScript block comment above the method's code.
                            if (!string.IsNullOrEmpty(hm.HandlerMethod.Description))
                            {
                                mainScript2.Add(strIndent);
                                mainScript2.Add("/*\r\n");
                                mainScript2.Add(strIndent);
                                mainScript2.Add(hm.HandlerMethod.Description);
                                mainScript2.Add("\r\n");
                                mainScript2.Add(strIndent);
                                mainScript2.Add("*/\r\n");
                            }
                            TraceLog.TraceLogClass.TraceLog.IndentIncrement();
                            // The handler method exports its definitions into sb0 or sc and puts
                            // any inline code into sr. CompilerContext_JS is set only for the
                            // duration of the export.
                            JsMethodCompiler evc = new JsMethodCompiler(hm.HandlerMethod, _rootClassId, Debug, localUploads, false);
                            StringCollection sr = new StringCollection();
                            VPLUtil.CompilerContext_JS = true;
                            if (bInitWebPage)
                            {
                                hm.HandlerMethod.ExportJavaScriptCode(sb0, sr, evc);
                            }
                            else
                            {
                                hm.HandlerMethod.ExportJavaScriptCode(sc, sr, evc);
                            }
                            VPLUtil.CompilerContext_JS = false;
                            // A method that produced no inline code is invoked by its code name
                            // with its own parameter names as arguments, e.g. "m1(a,b);".
                            // Otherwise its inline lines are copied in order.
                            if (sr.Count == 0)
                            {
                                mainScript2.Add(strIndent);
                                mainScript2.Add(hm.HandlerMethod.CodeName);
                                mainScript2.Add("(");
                                if (hm.HandlerMethod != null && hm.HandlerMethod.Parameters != null && hm.HandlerMethod.Parameters.Count > 0)
                                {
                                    mainScript2.Add(hm.HandlerMethod.Parameters[0].Name);
                                    for (int i = 1; i < hm.HandlerMethod.Parameters.Count; i++)
                                    {
                                        mainScript2.Add(",");
                                        mainScript2.Add(hm.HandlerMethod.Parameters[i].Name);
                                    }
                                }
                                mainScript2.Add(");\r\n");
                            }
                            else
                            {
                                for (int i = 0; i < sr.Count; i++)
                                {
                                    mainScript2.Add(sr[i]);
                                }
                            }
                            TraceLog.TraceLogClass.TraceLog.IndentDecrement();
                            TraceLog.TraceLogClass.TraceLog.Trace("End of compile event method {0}", hm.HandlerMethod.Name);
                        }
                        else
                        {
                            //it is an action
                            VPLUtil.CompilerContext_JS = true;
                            IAction ak = GetPublicAction(t);
                            if (ak == null)
                            {
                                // A task whose action cannot be resolved is logged as an error,
                                // and generation continues with the next task.
                                _classCompiler.LogError("Action {0} not found from {1}", t.ToString(), _xmlFile);
                            }
                            else
                            {
                                MethodActionForeachAtClient fec = ak as MethodActionForeachAtClient;
                                if (fec != null)
                                {
                                    // A client-side foreach action defines its function in sc and
                                    // is invoked by name inside the block, e.g. "loop1();".
                                    JsMethodCompiler evc = new JsMethodCompiler(fec, _rootClassId, Debug, localUploads, false);
                                    StringCollection sr = new StringCollection();
                                    fec.ExportJavaScriptCode(sc, sr, evc);
                                    mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}();\r\n", fec.MethodName));
                                }
                                else
                                {
                                    MethodReturnMethod rmThis = ak.ActionMethod as MethodReturnMethod;
                                    if (rmThis != null)
                                    {
                                        // A return action inside an event handler is flagged as an
                                        // abort before its JavaScript is created.
                                        rmThis.IsAbort = true;
                                    }
                                    ak.CreateJavaScript(mainScript2, localUploads, null, strIndent);
                                    StringCollection hiddenScript = null;
                                    ActionClass actThis = ak as ActionClass;
                                    if (actThis != null
                                        && actThis.JavascriptCodeSegments != null
                                        && actThis.JavascriptCodeSegments.Count > 0)
                                    {
                                        //the first segment of JavascriptCodeSegments of this action is the expression
                                        string formObj = null;
                                        // The first entry of segment 0 names the form object. In a
                                        // Confirm block with a later block, the ShowChildDialog
                                        // method of an IWebPage owner wraps the later block's
                                        // script in formObj.onDialogClose, so that script runs
                                        // when the dialog closes.
                                        if (actThis.JavascriptCodeSegments[0] != null
                                        && actThis.JavascriptCodeSegments[0].Count > 0)
                                        {
                                            formObj = actThis.JavascriptCodeSegments[0][0];
                                            if (blocks[bi].BlockType == EnumWebHandlerBlockType.Confirm)
                                            {
                                                if (nextScript != null
                                                    && ak.ActionMethod != null
                                                    && ak.ActionMethod.Owner != null
                                                    && ak.ActionMethod.Owner.ObjectType != null
                                                    && ak.ActionMethod.Owner.ObjectType.GetInterface("IWebPage") != null)
                                                {
                                                    if (string.CompareOrdinal(ak.ActionMethod.MethodName, "ShowChildDialog") == 0)
                                                    {
                                                        hiddenScript = new StringCollection();
                                                        hiddenScript.Add(strIndent);
                                                        hiddenScript.Add(string.Format(CultureInfo.InvariantCulture, "{0}.onDialogClose=function(){{\r\n", formObj));
                                                        foreach (string s in nextScript)
                                                        {
                                                            hiddenScript.Add(s);
                                                        }
                                                        hiddenScript.Add("\r\n");
                                                        hiddenScript.Add(strIndent);
                                                        hiddenScript.Add("}\r\n");
                                                    }
                                                }
                                            }
                                        }
                                        // Segment 1 lines come first, then the onDialogClose
                                        // wrapper, then the showChild call. The call is emitted
                                        // for any ActionClass that has at least one segment.
                                        if (actThis.JavascriptCodeSegments.Count > 1 && actThis.JavascriptCodeSegments[1] != null)
                                        {
                                            foreach (string s in actThis.JavascriptCodeSegments[1])
                                            {
                                                mainScript2.Add(s);
                                            }
                                        }
                                        if (hiddenScript != null)
                                        {
                                            foreach (string s in hiddenScript)
                                            {
                                                mainScript2.Add(s);
                                            }
                                        }
                                        // When segment 2 holds a condition, showChild runs only if
                                        // it is true. Otherwise a defined onDialogClose is called
                                        // directly, so the continuation still runs without the
                                        // dialog.
                                        if (actThis.JavascriptCodeSegments.Count > 2 && actThis.JavascriptCodeSegments[2] != null && actThis.JavascriptCodeSegments[2].Count > 0)
                                        {//the last segment of JavascriptCodeSegments of this action is the confirmation check condition
                                            mainScript2.Add("if(");
                                            mainScript2.Add(actThis.JavascriptCodeSegments[2][0]);
                                            mainScript2.Add(") {\r\n");
                                        }
                                        mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}JsonDataBinding.showChild({1});\r\n", Indentation.GetIndent(), formObj));
                                        if (actThis.JavascriptCodeSegments.Count > 2 && actThis.JavascriptCodeSegments[2] != null && actThis.JavascriptCodeSegments[2].Count > 0)
                                        {//the last segment of JavascriptCodeSegments of this action is the confirmation check condition
                                            mainScript2.Add("}\r\n");
                                            mainScript2.Add("else {\r\n");
                                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "\tif({0}.onDialogClose) {{\r\n", formObj));
                                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "\t\t{0}.onDialogClose();\r\n", formObj));
                                            mainScript2.Add("\t}\r\n");
                                            mainScript2.Add("}\r\n");
                                        }
                                    }
                                }
                            }
                            VPLUtil.CompilerContext_JS = false;
                        }
                    }
                    #endregion
                    // A block goes to the server when it has values to download, server tasks in
                    // section 1, client tasks in section 2 after the server call, or form
                    // conditions. Otherwise it stays purely client-side.
                    bool blockDone = bDupClient || 0 < lstDownload.Count || 0 < blocks[bi].Sect1.Count || 0 < blocks[bi].Sect2.Count || 0 < localUploads.Count;
                    // The client object passed to the server method gets a name of "u" plus the
                    // hex of a GUID hash, such as "u5a1c02f3".
                    string vTemp = string.Format(CultureInfo.InvariantCulture, "u{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                    if (blockDone)
                    {
                        mainScript2.Add(strIndent);
                        mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "var {0}=new Object();\r\n", vTemp));
                    }
                    if (lstDownload.Count > 0)
                    {
                        StringCollection uploadStatement = new StringCollection();
                        VPLUtil.CompilerContext_JS = true;
                        foreach (ISourceValuePointer vp in lstDownload)
                        {
                            // Each value is turned into a JavaScript expression. Client actions
                            // whose "PCODE" data contains the value receive the expression, and
                            // their owner's currentPrimaryKeyValue is cleared.
                            string s = vp.CreateJavaScript(sc);
                            if (actionsAtClient != null && actionsAtClient.Count > 0)
                            {
                                foreach (ActionClass ac in actionsAtClient)
                                {
                                    Dictionary<ISourceValuePointer, string> values = ac.GetUserData("PCODE") as Dictionary<ISourceValuePointer, string>;
                                    if (values != null && values.ContainsKey(vp))
                                    {
                                        values[vp] = s;
                                        mainScript2.Add(strIndent);
                                        mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.currentPrimaryKeyValue=null;\r\n", ac.MethodOwner.CodeName));
                                    }
                                }
                            }
                            // A data-passing name is assigned only once per block. When two values
                            // share a name, only the first expression is sent, as in u5a1c02f3.qty
                            // = expr1.
                            if (!uploadStatement.Contains(vp.DataPassingCodeName))
                            {
                                uploadStatement.Add(vp.DataPassingCodeName);
                                mainScript2.Add(strIndent);
                                mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} = {2};\r\n", vTemp, vp.DataPassingCodeName, s));
                            }
                        }
                        VPLUtil.CompilerContext_JS = false;
                    }

                    if (blockDone)
                    {
                        // The server method is named "s" plus the hex of a GUID hash. The client
                        // calls it through executeServerMethod with this name.
                        string idMethod = string.Format(CultureInfo.InvariantCulture, "s{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                        MethodClass serverMethod = new MethodClass(_rootClassId);
                        serverMethod.SetCompilerData(this);
                        serverMethod.MethodID = (uint)Guid.NewGuid().GetHashCode();
                        serverMethod.Parameters = new List<ParameterClass>();
                        serverMethod.Name = idMethod;
                        SortedDictionary<int, CodeMemberMethod> sectionMethods = null;
                        SortedDictionary<int, StringCollection> phpSectionMethods = null;
                        JsMethodCompiler phpc = null;
                        // For WebPage projects, server statements are gathered by section key. Key
                        // -2 holds the upload statements, key -1 the main method, the task orders
                        // come next and the client-script section comes last. Because
                        // SortedDictionary enumerates in ascending key order, the sections are
                        // concatenated in that order.
                        if (_project.ProjectType == EnumProjectType.WebPage)
                        {
                            //assume run on ASP server
                            sectionMethods = new SortedDictionary<int, CodeMemberMethod>();
                            if (cmUpload.Statements.Count > 0)
                            {
                                sectionMethods.Add(-2, cmUpload);
                            }
                            CodeMemberMethod cmMain = new CodeMemberMethod();
                            cmMain.Attributes = MemberAttributes.Public;
                            cmMain.Name = idMethod;
                            serverMethod.MethodCode = cmMain;
                            sectionMethods.Add(-1, cmMain);
                            serverMethod.ExportCode(this, cmMain, true);
                        }
                        else if (_project.ProjectType == EnumProjectType.WebPhp)
                        {
                            // For WebPhp projects, the sections are PHP text lines. Key 0 holds
                            // the upload values when there are any, so a task whose order is 0
                            // appends to that same collection.
                            phpSectionMethods = new SortedDictionary<int, StringCollection>();
                            phpc = new JsMethodCompiler(serverMethod, _rootClassId, Debug, localUploads, true);
                            if (sbValues.Count > 0)
                            {
                                phpSectionMethods.Add(0, sbValues);
                            }
                        }
                        // Section 1 holds the server-side tasks. Each one adds to the section
                        // keyed by its task order and creates that section on first use.
                        foreach (TaskID t in blocks[bi].Sect1)
                        {
                            HandlerMethodID hm = t as HandlerMethodID;
                            if (hm != null)
                            {
                                WebClientEventHandlerMethodServerActions ms = hm.HandlerMethod as WebClientEventHandlerMethodServerActions;
                                if (ms != null)
                                {
                                    if (_project.ProjectType == EnumProjectType.WebPage)
                                    {
                                        // ASP.NET server actions export CodeDom statements into
                                        // their section's method. All section methods share the
                                        // name idMethod because they are merged into one method at
                                        // the end.
                                        if (!sectionMethods.TryGetValue(t.TaskOrder, out CodeMemberMethod cm))
                                        {
                                            cm = new CodeMemberMethod();
                                            cm.Attributes = MemberAttributes.Public;
                                            cm.Name = idMethod;
                                            sectionMethods.Add(t.TaskOrder, cm);
                                        }
                                        ms.MethodCode = cm;
                                        ms.SetCompilerData(this);
                                        ms.ExportCode(this, cm, true);

                                    }
                                    else if (_project.ProjectType == EnumProjectType.WebPhp)
                                    {
                                        if (!phpSectionMethods.TryGetValue(t.TaskOrder, out StringCollection sbm))
                                        {
                                            sbm = new StringCollection();
                                            phpSectionMethods.Add(t.TaskOrder, sbm);
                                        }
                                        VPLUtil.CompilerContext_PHP = true;
                                        JsMethodCompiler evc = new JsMethodCompiler(ms, _rootClassId, Debug, localUploads, true);
                                        // The PHP method is defined in serverCode.Methods, and its
                                        // section receives a call that passes client values by
                                        // data-passing name. For example, parameters p1 and p2
                                        // give
                                        // $this->m($this->jsonFromClient->values->p1,$this->jsonFromClient->values->p2);
                                        ms.ExportPhpScriptCode(serverCode.Methods, serverCode.Methods, evc);
                                        sbm.Add(string.Format(CultureInfo.InvariantCulture, "$this->{0}(", ms.CodeName));
                                        if (ms.ParameterCount > 0)
                                        {
                                            sbm.Add(string.Format(CultureInfo.InvariantCulture, "$this->jsonFromClient->values->{0}", ms.Parameters[0].DataPassingCodeName));
                                            for (int i = 1; i < ms.ParameterCount; i++)
                                            {
                                                sbm.Add(",");
                                                sbm.Add(string.Format(CultureInfo.InvariantCulture, "$this->jsonFromClient->values->{0}", ms.Parameters[i].DataPassingCodeName));
                                            }
                                        }
                                        sbm.Add(");\r\n");
                                        VPLUtil.CompilerContext_PHP = false;
                                    }
                                }
                            }
                            else
                            {
                                IAction actThis = GetPublicAction(t);
                                if (actThis != null)
                                {
                                    if (_project.ProjectType == EnumProjectType.WebPage)
                                    {

                                        if (!sectionMethods.TryGetValue(t.TaskOrder, out CodeMemberMethod cm))
                                        {
                                            cm = new CodeMemberMethod();
                                            cm.Attributes = MemberAttributes.Public;
                                            cm.Name = idMethod;
                                            sectionMethods.Add(t.TaskOrder, cm);
                                        }
                                        // A server-side foreach action exports into its section's
                                        // method directly.
                                        MethodActionForeachAtServer af = actThis as MethodActionForeachAtServer;
                                        if (af != null)
                                        {
                                            af.MethodCode = cm;
                                            af.SetCompilerData(this);
                                            af.ExportCode(this, cm, true);
                                        }
                                        else
                                        {
                                            bool compiled = false;
                                            ActionClass actp = actThis as ActionClass;
                                            // A tree-view action gets one loader method, whose
                                            // name is stored in the action's "htmlTreeViewLoad"
                                            // data and in the tree view's Loadername, so later
                                            // visits reuse it. The section only receives a call to
                                            // the loader.
                                            if (actp != null && actionsAtClient.Contains(actp))
                                            {
                                                //such as tree view actions
                                                compiled = true;
                                                string vloadmethod = actp.GetUserData("htmlTreeViewLoad") as string;
                                                if (string.IsNullOrEmpty(vloadmethod))
                                                {
                                                    vloadmethod = string.Format(CultureInfo.InvariantCulture, "htv_{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                                                    actp.SetUserData("htmlTreeViewLoad", vloadmethod);

                                                    MethodClass mc0 = new MethodClass(_rootClassId);
                                                    mc0.SetCompilerData(this);
                                                    mc0.MethodID = (uint)Guid.NewGuid().GetHashCode();
                                                    mc0.Parameters = new List<ParameterClass>();
                                                    mc0.Name = vloadmethod;
                                                    CodeMemberMethod cmLoadNodes = new CodeMemberMethod();
                                                    cmLoadNodes.Attributes = MemberAttributes.Public;
                                                    cmLoadNodes.Name = mc0.Name;
                                                    td.Members.Add(cmLoadNodes);
                                                    actThis.ExportCode(null, null, this, mc0, cmLoadNodes, cmLoadNodes.Statements, false);
                                                    HtmlTreeView tvc = (actp.MethodOwner as IVplObjectPointer).ObjectInstance as HtmlTreeView;
                                                    tvc.Loadername = vloadmethod;
                                                }
                                                CodeMethodInvokeExpression cmie = new CodeMethodInvokeExpression();
                                                cmie.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), vloadmethod);
                                                cm.Statements.Add(cmie);
                                            }
                                            if (!compiled)
                                            {
                                                // Every other server action writes its statements
                                                // into the section, in the context of the block's
                                                // server method.
                                                actThis.ExportCode(null, null, this, serverMethod, cm, cm.Statements, false);
                                            }
                                        }
                                    }
                                    else if (_project.ProjectType == EnumProjectType.WebPhp)
                                    {
                                        if (!phpSectionMethods.TryGetValue(t.TaskOrder, out StringCollection sbm))
                                        {
                                            sbm = new StringCollection();
                                            phpSectionMethods.Add(t.TaskOrder, sbm);
                                        }
                                        VPLUtil.CompilerContext_PHP = true;
                                        MethodActionForeachAtServer af = actThis as MethodActionForeachAtServer;
                                        if (af != null)
                                        {
                                            JsMethodCompiler evc = new JsMethodCompiler(af, _rootClassId, Debug, localUploads, true);
                                            af.ExportPhpScriptCode(serverCode.Methods, sbm, evc);
                                        }
                                        else
                                        {
                                            IFormSubmitter fc = null;
                                            if (actThis.ActionMethod != null && actThis.ActionMethod.Owner != null)
                                            {
                                                fc = ((IVplObjectPointer)actThis.ActionMethod.Owner).ObjectInstance as IFormSubmitter;
                                            }
                                            // A form submission action adds its JavaScript
                                            // condition to the form's entry in localUploads and is
                                            // not compiled as PHP. This makes the client call
                                            // executeServerMethod together with the form.
                                            if (fc != null && fc.IsSubmissionMethod(actThis.ActionMethod.MethodName))
                                            {
                                                if (!localUploads.TryGetValue(fc.FormName, out StringCollection bo))
                                                {
                                                    bo = new StringCollection();
                                                    localUploads.Add(fc.FormName, bo);
                                                }
                                                bo.Add(actThis.ActionCondition.CreateJavaScriptCode(mainScript2));
                                            }
                                            else
                                            {
                                                // An action that requires a form submission also
                                                // records its condition, and it is then compiled as
                                                // PHP like any other action.
                                                if (fc != null && fc.RequireSubmissionMethod(actThis.ActionMethod.MethodName))
                                                {
                                                    if (!localUploads.TryGetValue(fc.FormName, out StringCollection bo))
                                                    {
                                                        bo = new StringCollection();
                                                        localUploads.Add(fc.FormName, bo);
                                                    }
                                                    bo.Add(actThis.ActionCondition.CreateJavaScriptCode(mainScript2));
                                                }
                                                bool compiled = false;
                                                ActionClass actp = actThis as ActionClass;
                                                if (actp != null && actionsAtClient.Contains(actp))
                                                {
                                                    //such as tree view actions
                                                    compiled = true;
                                                    string vloadmethod = actp.GetUserData("htmlTreeViewLoad") as string;
                                                    if (string.IsNullOrEmpty(vloadmethod))
                                                    {
                                                        vloadmethod = string.Format(CultureInfo.InvariantCulture, "htv_{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                                                        actp.SetUserData("htmlTreeViewLoad", vloadmethod);

                                                        MethodClass mc0 = new MethodClass(_rootClassId);
                                                        mc0.SetCompilerData(this);
                                                        mc0.MethodID = (uint)Guid.NewGuid().GetHashCode();
                                                        mc0.Parameters = new List<ParameterClass>();
                                                        mc0.Name = vloadmethod;
                                                        JsMethodCompiler evc = new JsMethodCompiler(mc0, _rootClassId, Debug, localUploads, true);
                                                        StringCollection sbLoader = new StringCollection();
                                                        // The PHP tree-view loader is defined once as
                                                        // "function htv_x() {...}". Each section that uses
                                                        // it calls $this->htv_x(), and a dispatch line runs
                                                        // it when the request's $method names it.
                                                        actThis.ExportPhpScriptCode(null, null, serverCode.Methods, sbLoader, evc);
                                                        serverCode.Methods.Add("function ");
                                                        serverCode.Methods.Add(vloadmethod);
                                                        serverCode.Methods.Add("()\r\n{\r\n");
                                                        for (int i = 0; i < sbLoader.Count; i++)
                                                        {
                                                            serverCode.Methods.Add(sbLoader[i]);
                                                        }
                                                        serverCode.Methods.Add("\r\n}\r\n");
                                                        HtmlTreeView tvc = (actp.MethodOwner as IVplObjectPointer).ObjectInstance as HtmlTreeView;
                                                        tvc.Loadername = vloadmethod;
                                                    }
                                                    sbm.Add(string.Format(CultureInfo.InvariantCulture, "$this->{0}();\r\n", vloadmethod));
                                                    serverCode.OnRequestExecution.Add(string.Format(CultureInfo.InvariantCulture, "if($method == '{0}') $this->{0}();\r\n", vloadmethod));
                                                }
                                                if (!compiled)
                                                {
                                                    actThis.ExportPhpScriptCode(null, null, serverCode.Methods, sbm, phpc);
                                                }
                                            }
                                        }
                                        VPLUtil.CompilerContext_PHP = false;
                                    }
                                }
                            }
                        }
                        // Each tree view that has a loader gets a client nodesloader function. It
                        // packs the action's "PCODE" values, with null where there is no
                        // expression, and calls the loader through
                        // JsonDataBinding.executeServerMethod.
                        if (actionsAtClient.Count > 0)
                        {
                            foreach (ActionClass actThis in actionsAtClient)
                            {
                                string vloadmethod = actThis.GetUserData("htmlTreeViewLoad") as string;
                                if (!string.IsNullOrEmpty(vloadmethod))
                                {
                                    mainScript2.Add(Indentation.GetIndent());
                                    mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.nodesloader=function() {{\r\n", actThis.MethodOwner.CodeName));
                                    Indentation.IndentIncrease();
                                    mainScript2.Add(Indentation.GetIndent());
                                    string vdata = string.Format(CultureInfo.InvariantCulture, "u{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                                    mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "var {0} = new Object();\r\n", vdata));
                                    Dictionary<ISourceValuePointer, string> values = actThis.GetUserData("PCODE") as Dictionary<ISourceValuePointer, string>;
                                    if (values != null)
                                    {
                                        foreach (KeyValuePair<ISourceValuePointer, string> k in values)
                                        {
                                            mainScript2.Add(Indentation.GetIndent());
                                            if (k.Value == null)
                                            {
                                                mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} = null;\r\n", vdata, k.Key.DataPassingCodeName));
                                            }
                                            else
                                            {
                                                mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.{1} = {2};\r\n", vdata, k.Key.DataPassingCodeName, k.Value));
                                            }
                                        }
                                    }
                                    mainScript2.Add(Indentation.GetIndent());
                                    mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.executeServerMethod('{0}',{1});", vloadmethod, vdata));
                                    Indentation.IndentDecrease();
                                    mainScript2.Add(Indentation.GetIndent());
                                    mainScript2.Add("};\r\n");
                                    // When the tree view has a data source, its streaming is reset
                                    // and its table is marked with isFisrtTime, right after the
                                    // loader is defined.
                                    IDataSetSourceHolder ids = (actThis.MethodOwner as IVplObjectPointer).ObjectInstance as IDataSetSourceHolder;
                                    if (ids != null)
                                    {
                                        IDataSetSource ds = ids.GetDataSource();
                                        if (ds != null)
                                        {
                                            mainScript2.Add(Indentation.GetIndent());
                                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.resetDataStreaming('{0}');\r\n", ds.TableName));
                                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.setTableAttribute('{0}', 'isFisrtTime', true);\r\n", ds.TableName));
                                        }
                                    }
                                }
                            }
                        }
                        // The later block's script is attached to the upload object as its
                        // nextBlock function, so it travels with this block's server call.
                        if (nextScript != null)
                        {
                            mainScript2.Add(strIndent);
                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "{0}.nextBlock=function(){{\r\n", vTemp));
                            foreach (string s in nextScript)
                            {
                                mainScript2.Add(s);
                            }
                            mainScript2.Add("\r\n");
                            mainScript2.Add(strIndent);
                            mainScript2.Add("}\r\n");
                        }
                        //add an extra layer of function for form submittion.
                        if (localUploads.Count > 0)
                        {
                            // At most one form may be submitted per event; a second form name
                            // stops compilation with a DesignerException.
                            if (localUploads.Count > 1)
                            {
                                throw new DesignerException("Cannot submit more than one form in one event");
                            }
                            IEnumerator<KeyValuePair<string, StringCollection>> iter_local = localUploads.GetEnumerator();
                            iter_local.MoveNext();
                            string sFormName = iter_local.Current.Key;
                            StringCollection ifs = iter_local.Current.Value;
                            StringCollection ifs2 = new StringCollection();
                            if (ifs.Count > 0)
                            {
                                foreach (string s in ifs)
                                {
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        ifs2.Add(s);
                                    }
                                }
                            }
                            // Empty conditions are dropped. If none remain, the form is submitted
                            // without a guard. Otherwise the conditions are joined with &&, e.g.
                            // "a>0" and "b" give if((a>0) && (b)) {.
                            if (ifs2.Count == 0)
                            {
                                mainScript2.Add(strIndent);
                                mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.executeServerMethod('{0}',{1},{2});\r\n", idMethod, vTemp, sFormName));
                            }
                            else
                            {
                                mainScript2.Add(strIndent);
                                mainScript2.Add("if(");
                                for (int j = 0; j < ifs2.Count; j++)
                                {
                                    if (j > 0)
                                    {
                                        mainScript2.Add(" && ");
                                    }
                                    mainScript2.Add("(");
                                    mainScript2.Add(ifs2[j]);
                                    mainScript2.Add(")");
                                }
                                mainScript2.Add(") {\r\n");
                                mainScript2.Add(strIndent);
                                mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.executeServerMethod('{0}',{1},{2});\r\n", idMethod, vTemp, sFormName));
                                mainScript2.Add("\r\n");
                                mainScript2.Add(strIndent);
                                mainScript2.Add("}\r\n");
                            }
                        }
                        else
                        {
                            // Without a form, the server method is called with only its name and
                            // the upload object.
                            mainScript2.Add(strIndent);
                            mainScript2.Add(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.executeServerMethod('{0}',{1});\r\n", idMethod, vTemp));
                        }
                        //finish event
                        if (bi == 0 && !bJsOwnedEvent)
                        {
                            // Only block 0 closes the handler, because its script is the outermost
                            // one. The owner may add finishing code through IWebEventProcess
                            // before the closing brace.
                            IWebEventProcess iep = (ea.Event.Owner as IVplObjectPointer).ObjectInstance as IWebEventProcess;
                            if (iep != null)
                            {
                                iep.OnFinishEvent(ea.Event.Name, mainScript2);
                            }
                            mainScript2.Add("\t");
                            mainScript2.Add("}\r\n");
                        }
                        // Client tasks after the server call, and values to download, need a
                        // client function that the server schedules. Form conditions gathered so
                        // far are discarded so that section 2 starts empty.
                        if (blocks[bi].Sect2.Count > 0 || svs.Count > 0)
                        {
                            localUploads = new Dictionary<string, StringCollection>();
                            // The client function is named after the event plus a hex GUID hash,
                            // e.g. "onclick_7be0".
                            string idClientMethod = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", ea.Event.Name, Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                            if (_project.ProjectType == EnumProjectType.WebPage)
                            {
                                if (svs.Count > 0)
                                {
                                    // Each download value is evaluated in its svs section and sent
                                    // back through AddDownloadValue under its data-passing name.
                                    // Math expression roots are prepared for compilation first.
                                    foreach (KeyValuePair<int, PropertyPointerList> k in svs)
                                    {
                                        if (!sectionMethods.TryGetValue(k.Key, out CodeMemberMethod cm))
                                        {
                                            cm = new CodeMemberMethod();
                                            cm.Attributes = MemberAttributes.Public;
                                            cm.Name = idMethod;
                                            sectionMethods.Add(k.Key, cm);
                                        }
                                        for (int i = 0; i < k.Value.Count; i++)
                                        {
                                            MathNode mn = k.Value[i] as MathNode;
                                            if (mn != null)
                                            {
                                                MathNodeRoot root = mn.root;
                                                if (root != null)
                                                {
                                                    root.PrepareForCompile(serverMethod);
                                                    root.ReturnCodeExpression(serverMethod);
                                                }
                                            }
                                            CodeExpression ce = k.Value[i].GetReferenceCode(serverMethod, cm.Statements, false);
                                            CodeMethodInvokeExpression cmie = new CodeMethodInvokeExpression();
                                            cmie.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "AddDownloadValue");
                                            cmie.Parameters.Add(new CodePrimitiveExpression(k.Value[i].DataPassingCodeName));
                                            cmie.Parameters.Add(ce);
                                            cm.Statements.Add(new CodeExpressionStatement(cmie));
                                        }
                                    }
                                }
                                // The section that schedules the client function is keyed ten
                                // above the task count. With 5 tasks it is key 15, so it sorts
                                // after the task-order sections.
                                int idClient = taskList.Count + 10;
                                CodeMemberMethod cm_ = new CodeMemberMethod();
                                cm_.Attributes = MemberAttributes.Public;
                                cm_.Name = idMethod;
                                sectionMethods.Add(idClient, cm_);
                                CodeMethodInvokeExpression cmie_ = new CodeMethodInvokeExpression();
                                cmie_.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "AddClientScript");
                                cmie_.Parameters.Add(new CodePrimitiveExpression(string.Format(CultureInfo.InvariantCulture, "{0}();", idClientMethod)));
                                cm_.Statements.Add(new CodeExpressionStatement(cmie_));
                            }
                            else if (_project.ProjectType == EnumProjectType.WebPhp)
                            {
                                // In PHP, the download values are collected separately and
                                // appended after the AddClientScript line of the same section.
                                StringCollection phpUploads = new StringCollection();
                                if (svs.Count > 0)
                                {
                                    VPLUtil.CompilerContext_PHP = true;
                                    foreach (KeyValuePair<int, PropertyPointerList> k in svs)
                                    {
                                        for (int i = 0; i < k.Value.Count; i++)
                                        {
                                            string s = k.Value[i].CreatePhpScript(phpUploads);
                                            phpUploads.Add(string.Format(CultureInfo.InvariantCulture, "$this->AddDownloadValue('{0}',{1});\r\n", k.Value[i].DataPassingCodeName, s));
                                        }
                                    }
                                    VPLUtil.CompilerContext_PHP = false;
                                }
                                int idClient = taskList.Count + 10;
                                StringBuilder sbArgs = new StringBuilder();
                                StringCollection serverScript = new StringCollection();
                                // For custom events, each event parameter is echoed back through
                                // AddDownloadValue under its JavaScript code name and passed to
                                // the client function as JsonDataBinding.values.name. For example,
                                // parameters a and b give
                                // AddClientScript('onclick_7be0(JsonDataBinding.values.a,JsonDataBinding.values.b);').
                                CustomEventPointer ep = ea.Event as CustomEventPointer;
                                if (ep != null)
                                {
                                    List<ParameterClass> eps = ep.Event.GetParameters(serverMethod);
                                    if (eps != null && eps.Count > 0)
                                    {
                                        for (int i = 0; i < eps.Count; i++)
                                        {
                                            if (i > 0)
                                            {
                                                sbArgs.Append(",");
                                            }
                                            string sName = CompilerUtil.CreateJsCodeName(ea.Event, eps[i].Name);
                                            sbArgs.Append(string.Format(CultureInfo.InvariantCulture, "JsonDataBinding.values.{0}", sName));
                                            serverScript.Add(string.Format(CultureInfo.InvariantCulture, "$this->AddDownloadValue('{0}',$this->jsonFromClient->values->{0});\r\n", sName));
                                        }
                                    }
                                }
                                serverScript.Add(string.Format(CultureInfo.InvariantCulture, "$this->AddClientScript('{0}({1});');\r\n", idClientMethod, sbArgs.ToString()));
                                if (phpUploads != null)
                                {
                                    foreach (string s in phpUploads)
                                    {
                                        serverScript.Add(s);
                                    }
                                }
                                phpSectionMethods.Add(idClient, serverScript);
                            }
                            // The section 2 client function is declared in sc0 with no parameters.
                            // For custom events it reads each event parameter from
                            // JsonDataBinding.values into a local variable named after the
                            // parameter.
                            if (blocks[bi].Sect2.Count > 0)
                            {
                                //client method
                                sc0.Add("function ");
                                sc0.Add(idClientMethod);
                                sc0.Add("() {\r\n");
                                VPLUtil.CompilerContext_JS = true;
                                CustomEventPointer cei = ea.Event as CustomEventPointer;
                                if (cei != null)
                                {
                                    List<ParameterClass> eps = cei.Event.GetParameters(serverMethod);
                                    if (eps != null && eps.Count > 0)
                                    {
                                        //create parameters:
                                        for (int i = 0; i < eps.Count; i++)
                                        {
                                            string sName = CompilerUtil.CreateJsCodeName(ea.Event, eps[i].Name);
                                            sc0.Add(string.Format(CultureInfo.InvariantCulture, "var {0}=JsonDataBinding.values.{1};\r\n", eps[i].Name, sName));
                                        }
                                    }
                                }
                                // Section 2 tasks are emitted like those of section 0. Inline
                                // code, foreach functions and dialog wrappers go to sc0 with a tab
                                // indent, while handler-method definitions still go to sc and
                                // descriptions to mainScript2.
                                foreach (TaskID t in blocks[bi].Sect2)
                                {
                                    HandlerMethodID hm = t as HandlerMethodID;
                                    if (hm != null)
                                    {
                                        TraceLog.TraceLogClass.TraceLog.Trace("Compile event method {0}", hm.HandlerMethod.Name);
                                        if (!string.IsNullOrEmpty(hm.HandlerMethod.Description))
                                        {
                                            mainScript2.Add("\t/*\r\n\t");
                                            mainScript2.Add(hm.HandlerMethod.Description);
                                            mainScript2.Add("\r\n\t*/\r\n");
                                        }
                                        TraceLog.TraceLogClass.TraceLog.IndentIncrement();
                                        JsMethodCompiler evc = new JsMethodCompiler(hm.HandlerMethod, _rootClassId, Debug, localUploads, false);
                                        StringCollection sr = new StringCollection();
                                        hm.HandlerMethod.ExportJavaScriptCode(sc, sr, evc);
                                        for (int i = 0; i < sr.Count; i++)
                                        {
                                            sc0.Add("\t");
                                            sc0.Add(sr[i]);
                                        }
                                        TraceLog.TraceLogClass.TraceLog.IndentDecrement();
                                        TraceLog.TraceLogClass.TraceLog.Trace("End of compile event method {0}", hm.HandlerMethod.Name);
                                    }
                                    else
                                    {
                                        //it is an action
                                        IAction ak = GetPublicAction(t);
                                        if (ak == null)
                                        {
                                            _classCompiler.LogError("Action {0} not found from {1}", t.ToString(), _xmlFile);
                                        }
                                        else
                                        {
                                            MethodReturnMethod rmThis = ak.ActionMethod as MethodReturnMethod;
                                            if (rmThis != null)
                                            {
                                                rmThis.IsAbort = true;
                                            }
                                            MethodActionForeachAtClient fec = ak as MethodActionForeachAtClient;
                                            if (fec != null)
                                            {
                                                JsMethodCompiler evc = new JsMethodCompiler(fec, _rootClassId, Debug, localUploads, false);
                                                StringCollection sr = new StringCollection();
                                                fec.ExportJavaScriptCode(sc0, sr, evc);
                                                sc0.Add(string.Format(CultureInfo.InvariantCulture, "{0}();\r\n", fec.MethodName));
                                            }
                                            else
                                            {
                                                ak.CreateJavaScript(sc0, localUploads, null, "\t");
                                                StringCollection hiddenScript = null;
                                                ActionClass actThis = ak as ActionClass;
                                                // As in the first section, each of segments 0 to 2
                                                // is used only when the action provides it.
                                                if (actThis != null && actThis.JavascriptCodeSegments != null && actThis.JavascriptCodeSegments.Count > 0)
                                                {
                                                    //the first segment of JavascriptCodeSegments of this action is the expression
                                                    string formObj = actThis.JavascriptCodeSegments[0] != null && actThis.JavascriptCodeSegments[0].Count > 0 ? actThis.JavascriptCodeSegments[0][0] : null;
                                                    if (formObj != null && blocks[bi].BlockType == EnumWebHandlerBlockType.Confirm)
                                                    {
                                                        if (nextScript != null
                                                            && ak.ActionMethod != null
                                                            && ak.ActionMethod.Owner != null
                                                            && ak.ActionMethod.Owner.ObjectType != null
                                                            && ak.ActionMethod.Owner.ObjectType.GetInterface("IWebPage") != null)
                                                        {
                                                            if (string.CompareOrdinal(ak.ActionMethod.MethodName, "ShowChildDialog") == 0)
                                                            {
                                                                hiddenScript = new StringCollection();
                                                                hiddenScript.Add(string.Format(CultureInfo.InvariantCulture, "\t{0}.onDialogClose=function() {{\r\n", formObj));
                                                                foreach (string s in nextScript)
                                                                {
                                                                    hiddenScript.Add("\t\t");
                                                                    hiddenScript.Add(s);
                                                                }
                                                                hiddenScript.Add("\r\n\t}\r\n");
                                                            }
                                                        }
                                                    }
                                                    if (actThis.JavascriptCodeSegments.Count > 1 && actThis.JavascriptCodeSegments[1] != null)
                                                    {
                                                        foreach (string s in actThis.JavascriptCodeSegments[1])
                                                        {
                                                            sc0.Add(s);
                                                        }
                                                    }
                                                    if (hiddenScript != null)
                                                    {
                                                        foreach (string s in hiddenScript)
                                                        {
                                                            sc0.Add(s);
                                                        }
                                                    }
                                                    if (actThis.JavascriptCodeSegments.Count > 2 && actThis.JavascriptCodeSegments[2] != null && actThis.JavascriptCodeSegments[2].Count > 0)
                                                    {//the last segment of JavascriptCodeSegments of this action is the confirmation check condition
                                                        sc0.Add("if(");
                                                        sc0.Add(actThis.JavascriptCodeSegments[2][0]);
                                                        sc0.Add(") {\r\n");
                                                    }
                                                    sc0.Add(string.Format(CultureInfo.InvariantCulture, "{0}JsonDataBinding.showChild({1});\r\n", Indentation.GetIndent(), formObj));
                                                    if (actThis.JavascriptCodeSegments.Count > 2 && actThis.JavascriptCodeSegments[2] != null && actThis.JavascriptCodeSegments[2].Count > 0)
                                                    {//the last segment of JavascriptCodeSegments of this action is the confirmation check condition
                                                        sc0.Add("}\r\n");
                                                        sc0.Add("else {\r\n");
                                                        sc0.Add(string.Format(CultureInfo.InvariantCulture, "\tif({0}.onDialogClose) {{\r\n", formObj));
                                                        sc0.Add(string.Format(CultureInfo.InvariantCulture, "\t\t{0}.onDialogClose();\r\n", formObj));
                                                        sc0.Add("\t}\r\n");
                                                        sc0.Add("}\r\n");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                VPLUtil.CompilerContext_JS = false;
                                sc0.Add("}\r\n");
                            }
                        }
                        #region asp.net server method
                        // The statements of all section methods are copied in ascending key order
                        // into one public method named idMethod, and only that merged method is
                        // added to td.Members.
                        if (_project.ProjectType == EnumProjectType.WebPage)
                        {
                            CodeMemberMethod cmUser = new CodeMemberMethod();
                            cmUser.Attributes = MemberAttributes.Public;
                            cmUser.Name = idMethod;
                            var ie = sectionMethods.GetEnumerator();
                            while (ie.MoveNext())
                            {
                                for (int i = 0; i < ie.Current.Value.Statements.Count; i++)
                                {
                                    cmUser.Statements.Add(ie.Current.Value.Statements[i]);
                                }
                            }
                            td.Members.Add(cmUser);
                        }
                        #endregion
                        else
                        {
                            // The PHP sections are concatenated in ascending key order into one
                            // function named after the server method. A dispatch line runs it when
                            // the request's $method matches.
                            serverCode.Methods.Add("function ");
                            serverCode.Methods.Add(serverMethod.Name);
                            serverCode.Methods.Add("()\r\n{\r\n");
                            var iep = phpSectionMethods.GetEnumerator();
                            while (iep.MoveNext())
                            {
                                for (int i = 0; i < iep.Current.Value.Count; i++)
                                {
                                    serverCode.Methods.Add(iep.Current.Value[i]);
                                }
                            }
                            serverCode.Methods.Add("\r\n}\r\n");
                            serverCode.OnRequestExecution.Add(string.Format(CultureInfo.InvariantCulture, "if($method == '{0}') $this->{0}();\r\n", serverMethod.Name));
                        }
                    }
                    else
                    {
                        // A block that never calls the server still closes the handler when it is
                        // block 0. Here the indentation is lowered first, so the brace lines up
                        // with the function opening.
                        if (bi == 0 && !bJsOwnedEvent)
                        {
                            IWebEventProcess iep = (ea.Event.Owner as IVplObjectPointer).ObjectInstance as IWebEventProcess;
                            if (iep != null)
                            {
                                iep.OnFinishEvent(ea.Event.Name, mainScript2);
                            }
                            Indentation.IndentDecrease();
                            mainScript2.Add(Indentation.GetIndent());
                            mainScript2.Add("}\r\n");
                        }
                    }
                    // The first parameter value is removed from each tree-view action after its
                    // block is generated, so it is not carried into the next block processed.
                    foreach (ActionClass ac in actionsAtClient)
                    {
                        ac.RemoveParameterValue(0);
                    }
                }
                // Only block 0's script is copied into the handler buffer; the other blocks were
                // already nested inside it.
                foreach (string s in mainScript2)
                {
                    mainScript.Add(s);
                }
            }

            // The attachExtendedEvent statement is appended only now, after the handler function
            // is complete.
            if (uAssignId == 0 && ea.IsExtendWebClientEvent())
            {
                mainScript.Add(sComposit);
            }

            #region elementevent handler
            //attach the event to the data repeater if
            //the event is attached to an html element
            //and the html element is defined inside a datarepeater
            do //flow control
            {
                // An element event inside an HtmlDataRepeater is attached through the repeater's
                // jsData. The search walks up the control parents to the nearest repeater, e.g.
                // repeater1.jsData.attachElementEvent('btn1','onclick').
                if (ea.Event != null && ea.Event.Owner != null)
                {
                    System.Windows.Forms.Control ctrl = (ea.Event.Owner as IVplObjectPointer).ObjectInstance as System.Windows.Forms.Control;
                    if (ctrl != null)
                    {
                        System.Windows.Forms.Control cm = ctrl.Parent;
                        HtmlDataRepeater hdr = null;
                        while (cm != null)
                        {
                            hdr = cm as HtmlDataRepeater;
                            if (hdr != null)
                            {
                                break;
                            }
                            cm = cm.Parent;
                        }
                        if (hdr != null)
                        {
                            mainScript.Add(strIndent);
                            mainScript.Add(string.Format(CultureInfo.InvariantCulture, "{0}.jsData.attachElementEvent('{1}','{2}');\r\n", hdr.CodeName, ea.Event.Owner.CodeName, ea.EventName));
                        }
                    }
                    else
                    {
                        if (_htmlDoc != null)
                        {
                            HtmlElement_BodyBase hb = (ea.Event.Owner as IVplObjectPointer).ObjectInstance as HtmlElement_BodyBase;
                            if (hb != null && !string.IsNullOrEmpty(hb.id))
                            {
                                HtmlAgilityPack.HtmlNode eBody = _htmlDoc.DocumentNode.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "//*[@id=\"{0}\"]", hb.id));
                            }
                        }
                    }
                }
            } while (false);
            #endregion
            #region uploadfile support
            // The buffered handler is spliced into sc just before the first entry containing
            // "window.onload=function() {", or at the start when there is none. For example, a
            // match at index 7 and three buffered entries fill indices 7 to 9 and move the onload
            // line to 10.
            if (bInitWebPage)
            {
                int insertAt = 0;
                for (int k = 0; k < sc.Count; k++)
                {
                    if (sc[k].IndexOf("window.onload=function() {", StringComparison.Ordinal) >= 0)
                    {
                        insertAt = k;
                        break;
                    }
                }
                for (int k = 0; k < sb0.Count; k++)
                {
                    sc.Insert(k + insertAt, sb0[k]);
                }
            }
            #endregion
            // The caller's indentation is restored, undoing the level changes made by the handler
            // and block generation.
            Indentation.SetIndentation(recoverLevel);
        }
    }
}
