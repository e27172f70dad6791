/*
 * Rewrites the generated CodeDom class `td` of a designed page so that it compiles as a
 * server-side ASPX page processor. It scans the components in `_objMap` and finds client controls
 * that do not support the AspxPage processor. It removes their members and initializer statements,
 * along with some page-level property settings. Wiring calls are then appended to the initializer,
 * and file-upload override methods are added. Finally, the base types are replaced with
 * JsonWebServerProcessor, and statements are queued into the start, put-data and finish statement
 * lists of `_serverPageCode`. All removals are done before anything is appended, so the added
 * statements never pass through the filters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using System.Reflection;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Globalization;
using System.Collections;
using XmlSerializer;
using LimnorDesigner.Web;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using LimnorDesigner;
using VSPrj;
using VPL;
using ProgElements;
using WebServerProcessor;

namespace EvriTor
{
	partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
	{
        #region Private methods
        /// <summary>
        /// Works by mutating `td`, the initializer returned by getInitializeMethod and the
        /// `_serverPageCode` lists in place. Each run appends members and statements again, so it
        /// is meant to run once per generated class.
        /// </summary>
        private void convertToAspxWebPage()
        {
            // Maps a component's site name to the component, for components that can decide which
            // of their own initializer property assignments to drop.
            Dictionary<string, IWebServerComponentCreatorBase> cms = new Dictionary<string, IWebServerComponentCreatorBase>();
            // Holds the site names of client controls that have no ASPX server support; code that
            // touches these names is stripped from the server class.
            StringCollection sc = new StringCollection();
            foreach (object obj in _objMap.Keys)
            {
                IWebServerComponentCreatorBase cm = obj as IWebServerComponentCreatorBase;
                if (cm != null)
                {
                    // Dictionary.Add throws on a repeated key, so site names must be unique; every
                    // object in `_objMap` that matches is cast to IComponent and needs a non-null
                    // Site.
                    cms.Add(((IComponent)obj).Site.Name, cm);
                }
                if (obj is IWebClientControl)
                {
                    IWebServerProgrammingSupport ws = obj as IWebServerProgrammingSupport;
                    // A client control survives only if it reports support for
                    // EnumWebServerProcessor.AspxPage. For example, an IWebClientControl that does
                    // not implement IWebServerProgrammingSupport at all ends up in `sc`.
                    if (ws == null || !ws.IsWebServerProgrammingSupported(EnumWebServerProcessor.AspxPage))
                    {
                        // IAspxPageUser controls are kept even without server support, because
                        // they later receive a SetAspxPage call that needs their field to exist.
                        if (!(obj is IAspxPageUser))
                        {
                            sc.Add(((IComponent)obj).Site.Name);
                        }
                    }
                }
            }
            {
                //fill control initializer method
                List<CodeTypeMember> mmbs = new List<CodeTypeMember>();
                //remove members of web client controls
                foreach (CodeTypeMember mm in td.Members)
                {
                    // Matching is by name alone, so any member kind (field, property or method)
                    // whose name equals an excluded control's site name is removed.
                    if (sc.Contains(mm.Name))
                    {
                        mmbs.Add(mm);
                    }
                }
                // Removal happens in a second pass because changing the collection while a foreach
                // enumerates it would throw.
                foreach (CodeTypeMember mm in mmbs)
                {
                    td.Members.Remove(mm);
                }
                //
                CodeMemberMethod f = getInitializeMethod();
                // When there is no initializer, statement filtering and the
                // SetCurrentPage/SetAspxPage wiring are skipped, but the file-upload methods and
                // base-type changes below still happen.
                if (f != null)
                {
                    List<CodeStatement> mmbs2 = new List<CodeStatement>();
                    // Only top-level statements are inspected; statements nested inside conditions
                    // or loops are left as they are.
                    for (int i = 0; i < f.Statements.Count; i++)
                    {
                        if (f.Statements[i] is CodeAssignStatement)
                        {
                            CodeAssignStatement setp = (CodeAssignStatement)(f.Statements[i]);
                            if (setp.Left is CodePropertyReferenceExpression)
                            {
                                CodePropertyReferenceExpression setl = (CodePropertyReferenceExpression)(setp.Left);
                                if (setl.TargetObject is CodeFieldReferenceExpression)
                                {
                                    CodeFieldReferenceExpression fal = (CodeFieldReferenceExpression)(setl.TargetObject);
                                    // For example, `this.button1.Text = ...` with `button1` in
                                    // `sc` is removed outright.
                                    if (sc.Contains(fal.FieldName))
                                    {
                                        mmbs2.Add(setp);
                                    }
                                    else
                                    {
                                        IWebServerComponentCreatorBase cm;
                                        if (cms.TryGetValue(fal.FieldName, out cm))
                                        {
                                            // The component decides per property name; a true
                                            // result drops that assignment from the server-side
                                            // initializer.
                                            if (cm.RemoveFromComponentInitializer(setl.PropertyName))
                                            {
                                                mmbs2.Add(setp);
                                            }
                                        }
                                    }
                                }
                                else if (setl.TargetObject is CodeThisReferenceExpression)
                                {
                                    bool notRemove = false;
                                    // On web pages, a property found on the root base type without
                                    // WebClientMemberAttribute is dropped here. If the property is
                                    // missing or carries the attribute, the check falls through to
                                    // the fixed name list below.
                                    if (_isWebPage)
                                    {
                                        //websetting
                                        PropertyInfo pi = _rootClassId.BaseClassType.GetProperty(setl.PropertyName);
                                        if (pi != null)
                                        {
                                            object[] cas = pi.GetCustomAttributes(typeof(WebClientMemberAttribute), false);
                                            if (cas == null || cas.Length == 0)
                                            {
                                                mmbs2.Add(setp);
                                                notRemove = true;
                                            }
                                        }
                                    }
                                    if (!notRemove)
                                    {
                                        // A fixed set of page-level property assignments is always
                                        // dropped when the step above did not already handle it.
                                        // The ordinal comparison means the names must match case
                                        // exactly.
                                        if (string.CompareOrdinal(setl.PropertyName, "LoginPageId") == 0
                                            || string.CompareOrdinal(setl.PropertyName, "LoginPage") == 0
                                            || string.CompareOrdinal(setl.PropertyName, "Cursor") == 0
                                            || string.CompareOrdinal(setl.PropertyName, "MaximumSize") == 0
                                            || string.CompareOrdinal(setl.PropertyName, "BackColor") == 0
                                            )
                                        {
                                            mmbs2.Add(setp);
                                        }
                                    }
                                }
                            }
                            else if (setp.Left is CodeFieldReferenceExpression)
                            {
                                // Catches direct field assignments such as creating an excluded
                                // control (`this.label1 = new ...`), so that no instance of it is
                                // built on the server.
                                CodeFieldReferenceExpression fal = (CodeFieldReferenceExpression)(setp.Left);
                                if (sc.Contains(fal.FieldName))
                                {
                                    mmbs2.Add(setp);
                                }
                            }
                        }
                        else if (f.Statements[i] is CodeExpressionStatement)
                        {
                            CodeExpressionStatement exp = (CodeExpressionStatement)(f.Statements[i]);
                            if (exp.Expression is CodeMethodInvokeExpression)
                            {
                                CodeMethodInvokeExpression mix = (CodeMethodInvokeExpression)(exp.Expression);
                                // Every method call made directly on the page object in the
                                // initializer is removed, whatever the method is.
                                if (mix.Method.TargetObject is CodeThisReferenceExpression)
                                {
                                    mmbs2.Add(exp);
                                }
                                else
                                {
                                    CodePropertyReferenceExpression mmm = mix.Method.TargetObject as CodePropertyReferenceExpression;
                                    if (mmm != null)
                                    {
                                        // Calls on any property named Controls are removed
                                        // regardless of its owner, so both `this.Controls.Add(x)`
                                        // and `panel1.Controls.Add(x)` go.
                                        if (string.CompareOrdinal(mmm.PropertyName, "Controls") == 0)
                                        {
                                            mmbs2.Add(exp);
                                        }
                                        else
                                        {
                                            // Otherwise, a call through a property of an excluded
                                            // control, such as `label1.Font.M()` with `label1` in
                                            // `sc`, is removed.
                                            CodeFieldReferenceExpression mm2 = mmm.TargetObject as CodeFieldReferenceExpression;
                                            if (mm2 != null)
                                            {
                                                if (sc.Contains(mm2.FieldName))
                                                {
                                                    mmbs2.Add(exp);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Calls made straight on an excluded control's field are
                                        // removed as well.
                                        CodeFieldReferenceExpression mmm2 = mix.Method.TargetObject as CodeFieldReferenceExpression;
                                        if (mmm2 != null)
                                        {
                                            if (sc.Contains(mmm2.FieldName))
                                            {
                                                mmbs2.Add(exp);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Deferred removal, as with the members above. The statements appended after
                    // this point are never filtered.
                    foreach (CodeStatement mmbr in mmbs2)
                    {
                        f.Statements.Remove(mmbr);
                    }
                    //add calling to SetCurrentPage
                    CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                    mik.Method = new CodeMethodReferenceExpression();
                    mik.Method.MethodName = "SetCurrentPage";
                    // Appends a static `WebAppAspx.SetCurrentPage(this)` call after all remaining
                    // initialization statements have run.
                    mik.Method.TargetObject = new CodeTypeReferenceExpression(typeof(WebAppAspx));
                    mik.Parameters.Add(new CodeThisReferenceExpression());
                    f.Statements.Add(new CodeExpressionStatement(mik));
                    //
                    foreach (object obj in _objMap.Keys)
                    {
                        IAspxPageUser mu = obj as IAspxPageUser;
                        if (mu != null)
                        {
                            //must set aspx page
                            mik = new CodeMethodInvokeExpression();
                            mik.Method = new CodeMethodReferenceExpression();
                            mik.Method.MethodName = "SetAspxPage";
                            // The target is a bare variable reference by site name, so the emitted
                            // code resolves it to the component field of the same name.
                            mik.Method.TargetObject = new CodeVariableReferenceExpression(((IComponent)obj).Site.Name);
                            mik.Parameters.Add(new CodeThisReferenceExpression());
                            f.Statements.Add(new CodeExpressionStatement(mik));
                        }
                    }
                    // The foreach casts each used HTML element to HtmlElement_BodyBase, and an
                    // element of another type would throw InvalidCastException. These elements are
                    // named by CodeName rather than by a site name.
                    foreach (HtmlElement_BodyBase obj in _rootClassId.UsedHtmlElements)
                    {
                        IAspxPageUser mu = obj as IAspxPageUser;
                        if (mu != null)
                        {
                            //must set aspx page
                            mik = new CodeMethodInvokeExpression();
                            mik.Method = new CodeMethodReferenceExpression();
                            mik.Method.MethodName = "SetAspxPage";
                            mik.Method.TargetObject = new CodeVariableReferenceExpression(((HtmlElement_Base)obj).CodeName);
                            mik.Parameters.Add(new CodeThisReferenceExpression());
                            f.Statements.Add(new CodeExpressionStatement(mik));
                        }
                    }
                }
                {
                    // Collects file-uploading components from both `_objMap` and the page's used
                    // HTML elements, by the name each is referenced by in code.
                    StringCollection sfileupload = new StringCollection();
                    foreach (object obj in _objMap.Keys)
                    {
                        IFileUploador fr = obj as IFileUploador;
                        if (fr != null)
                        {
                            sfileupload.Add(((IComponent)obj).Site.Name);
                        }
                    }
                    foreach (HtmlElement_BodyBase obj in _rootClassId.UsedHtmlElements)
                    {
                        IFileUploador fr = obj as IFileUploador;
                        if (fr != null)
                        {
                            sfileupload.Add(((HtmlElement_Base)obj).CodeName);
                        }
                    }
                    // GetFileUploador is emitted only when at least one uploader exists. Its body
                    // creates a list, adds each uploader in collection order and returns the list.
                    if (sfileupload.Count > 0)
                    {
                        CodeMemberMethod cmmFU = new CodeMemberMethod();
                        cmmFU.Attributes = MemberAttributes.Family | MemberAttributes.Override;
                        cmmFU.Name = "GetFileUploador";
                        cmmFU.ReturnType = new CodeTypeReference(typeof(IList<IFileUploador>));
                        // The local variable name is "x" followed by the hex form of a fresh
                        // Guid's hash code, for example "x3fa91c02". This keeps it unlikely to
                        // clash with component names used in the same method.
                        string vName = string.Format(CultureInfo.InvariantCulture, "x{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                        CodeVariableDeclarationStatement vd = new CodeVariableDeclarationStatement(typeof(List<IFileUploador>), vName, new CodeObjectCreateExpression(typeof(List<IFileUploador>)));
                        cmmFU.Statements.Add(vd);
                        for (int i = 0; i < sfileupload.Count; i++)
                        {
                            CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                            mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression(vName), "Add");
                            mik.Parameters.Add(new CodeVariableReferenceExpression(sfileupload[i]));
                            // CodeStatementCollection.Add accepts an expression and wraps it in a
                            // CodeExpressionStatement, so the invoke needs no explicit wrapper
                            // here.
                            cmmFU.Statements.Add(mik);
                        }
                        cmmFU.Statements.Add(new CodeMethodReturnStatement(new CodeVariableReferenceExpression(vName)));
                        td.Members.Add(cmmFU);
                    }
                    //
                    CodeMemberMethod cmmCF = new CodeMemberMethod();
                    cmmCF.Attributes = MemberAttributes.Family | MemberAttributes.Override;
                    cmmCF.Name = "CreateFileUploader";
                    cmmCF.ReturnType = new CodeTypeReference(typeof(IFileUploador));
                    cmmCF.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.Web.HttpPostedFile), "f"));
                    string vName2 = string.Format(CultureInfo.InvariantCulture, "x{0}", Guid.NewGuid().GetHashCode().ToString("x", CultureInfo.InvariantCulture));
                    CodeVariableDeclarationStatement vd2 = new CodeVariableDeclarationStatement(typeof(HtmlFileUpload), vName2, new CodeObjectCreateExpression(typeof(HtmlFileUpload)));
                    cmmCF.Statements.Add(vd2);
                    {
                        CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                        mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression(vName2), "SetPostedFile");
                        mik.Parameters.Add(new CodeVariableReferenceExpression("f"));
                        cmmCF.Statements.Add(mik);
                    }
                    cmmCF.Statements.Add(new CodeMethodReturnStatement(new CodeVariableReferenceExpression(vName2)));
                    td.Members.Add(cmmCF);
                }
                {
                    // Discards every base type listed so far, interfaces included, leaving
                    // JsonWebServerProcessor as the only base of the generated class.
                    td.BaseTypes.Clear();
                    td.BaseTypes.Add(typeof(JsonWebServerProcessor));
                    foreach (object obj in _objMap.Keys)
                    {
                        IDataSetSource dsc = obj as IDataSetSource;
                        if (dsc != null)
                        {
                            //then need to transfer data
                            CodeConditionStatement cs = new CodeConditionStatement();
                            // For each data-set source, the finish handler gets `if
                            // (name.IsQueryOK) this.SetData(name.DataStorage);`, so data is passed
                            // on only after a query that succeeded.
                            cs.Condition = new CodePropertyReferenceExpression(new CodeVariableReferenceExpression(((IComponent)obj).Site.Name), "IsQueryOK");
                            CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                            mik.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "SetData");
                            mik.Parameters.Add(new CodePropertyReferenceExpression(new CodeVariableReferenceExpression(((IComponent)obj).Site.Name), "DataStorage"));
                            cs.TrueStatements.Add(mik);
                            _serverPageCode.OnRequestFinish.Add(cs);
                        }
                    }
                    {
                        CodeConditionStatement cs = new CodeConditionStatement();
                        // A single debug block guarded by `this.DEBUG` gathers the message dumps
                        // for all data-set sources.
                        cs.Condition = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "DEBUG");
                        foreach (object obj in _objMap.Keys)
                        {
                            IDataSetSource dsc = obj as IDataSetSource;
                            if (dsc != null)
                            {
                                CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                                mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression("Response"), "Write");
                                // The header text is built now, at generation time, with the
                                // source's site name embedded; for example, "dataSet1" yields
                                // "\r\ndataSet1.Messages ========\r\n".
                                mik.Parameters.Add(new CodePrimitiveExpression(string.Format(CultureInfo.InvariantCulture, "\r\n{0}.Messages ========\r\n", ((IComponent)obj).Site.Name)));
                                cs.TrueStatements.Add(mik);
                                mik = new CodeMethodInvokeExpression();
                                mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression("Response"), "Write");
                                mik.Parameters.Add(new CodePropertyReferenceExpression(new CodeVariableReferenceExpression(((IComponent)obj).Site.Name), "Messages"));
                                cs.TrueStatements.Add(mik);
                                mik = new CodeMethodInvokeExpression();
                                mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression("Response"), "Write");
                                mik.Parameters.Add(new CodePrimitiveExpression("\r\n===============================\r\n"));
                                cs.TrueStatements.Add(mik);

                                // Each data-set source also gets `this.UpdateData(name, value)` in
                                // the put-data list. The name `value` is not declared here, so the
                                // handler that receives these statements must supply it.
                                mik = new CodeMethodInvokeExpression();
                                mik.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "UpdateData");
                                mik.Parameters.Add(new CodeVariableReferenceExpression(((IComponent)obj).Site.Name));
                                mik.Parameters.Add(new CodeVariableReferenceExpression("value"));
                                _serverPageCode.OnRequestPutData.Add(mik);
                            }
                        }
                        // The debug block is added only when at least one data-set source wrote
                        // into it, which avoids an empty conditional in the finish handler.
                        if (cs.TrueStatements.Count > 0)
                        {
                            _serverPageCode.OnRequestFinish.Add(cs);
                        }
                    }
                    foreach (object obj in _objMap.Keys)
                    {
                        // This test uses IWebClientComponent, not the IWebClientControl used
                        // earlier. Components that are not client components and do support server
                        // programming get `name.OnRequestStart(this)` in the request-start list.
                        if (!(obj is IWebClientComponent))
                        {
                            IWebServerProgrammingSupport ws = obj as IWebServerProgrammingSupport;
                            if (ws != null)
                            {
                                //call _component.OnRequestStart(this);
                                CodeMethodInvokeExpression mik = new CodeMethodInvokeExpression();
                                mik.Method = new CodeMethodReferenceExpression(new CodeVariableReferenceExpression(((IComponent)obj).Site.Name), "OnRequestStart");
                                mik.Parameters.Add(new CodeThisReferenceExpression());
                                _serverPageCode.OnRequestStart.Add(mik);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
