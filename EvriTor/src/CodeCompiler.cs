/*
 * Prepares a generated CodeDOM class (`td`) and the designer's component map (`_objMap`) for
 * compilation, and adds generated server-side PHP for data sets. For web server compiler holders,
 * `setWebServerCompilerPhp` registers this compiler. For each `EasyDataSet` that has a master, it
 * builds a client-callable method that fetches detail rows and compiles that method into PHP.
 * `collectXTypes` fills `_xtypeList` and `_xtypeClassPointerList` keyed by component site name.
 * `addVirtualPropertyValues` and `adjustXClass` read those dictionaries, so `collectXTypes` must
 * run before them. The other methods edit the initialize method from `getInitializeMethod`: they
 * remove statements, rewrite constructions and IntPtr casts, and move static owner property values
 * into a static constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VSPrj;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Web.UI;
using System.Web;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing.Design;
using Limnor.WebBuilder;
using VPL;
using XmlSerializer;
using LimnorDesigner.Property;
using LimnorDesigner;
using XmlUtility;
using System.Web.Services;
using IxlaNo;
using LimnorDesigner.WebMethod;
using LimnorDesigner.MethodBuilder;
using ProgElements;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Data;
using LimnorDesigner.Action;
using LimnorDesigner.MenuUtil;
using VPL.UndoRedo;
using System.Security.Cryptography;
using Limnor.WebServerBuilder;
using LimnorDesigner.Event;
using IxlaNo.UISupport;
using LimnorDesigner.Interface;
using System.Web.Services.Description;
using Limnor.Kiosk;
using WindowsUtility;
using LimnorDesigner.MenuItemExecuters;
using Limnor.Drawing2D;
using WindowsManager;
using CodeDomHelper;
using HtmlAgilityPack;
using LimnorDesigner.WebPanel;

namespace EvriTor
{
    partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
    {
        /// <summary>
        /// Creates a new `ServerScriptHolder`, so methods generated by an earlier call are dropped.
        /// It then hands this compiler to every `IWebServerCompilerHolder` in the map. For each
        /// `EasyDataSet` with a `Master` and at least one master key column, it builds a
        /// `MethodClass` with one string parameter. That method runs `QueryWithWhereDynamic` on the
        /// server and then sends each master key value back to the client. `createMethodPhp` turns
        /// the method into PHP, and a dispatch line is appended.
        /// </summary>
        private void setWebServerCompilerPhp()
        {
            _serverScripts = new ServerScriptHolder();
            foreach (KeyValuePair<object, uint> kv in _objMap)
            {
                IWebServerCompilerHolder wh = kv.Key as IWebServerCompilerHolder;
                if (wh != null)
                {
                    wh.SetWebServerCompiler(this);
                    EasyDataSet ds = wh as EasyDataSet;
                    if (ds != null)
                    {
                        if (ds.Master != null && ds.MasterKeyColumns != null && ds.MasterKeyColumns.Length > 0)
                        {
                            // The name is "fetchDetail" followed by the lowercase hex of a new
                            // Guid's hash code. A hash of -1 formats as "ffffffff", giving
                            // "fetchDetailffffffff".
                            string method = string.Format(System.Globalization.CultureInfo.InvariantCulture, "fetchDetail{0}", Guid.NewGuid().GetHashCode().ToString("x", System.Globalization.CultureInfo.InvariantCulture));
                            // Maps each master field member name to its `DataPassingCodeName`. It
                            // is filled in the non-"where" branch below and handed to
                            // `SetKeyFieldCode` after the parameter loop.
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            ds.SetMasterFunction(method);
                            ds.QueryDef.PrepareQuery();

                            //create the fetchDetail method
                            MethodClass fetc = new MethodClass(_rootClassId);
                            fetc.MethodName = method;
                            fetc.WebUsage = EnumMethodWebUsage.EnableCallByClient;
                            // This single parameter receives `$value` from the PHP dispatch line
                            // built at the end of this block.
                            fetc.Parameters.Add(new ParameterClass(typeof(string), "value", fetc));
                            ParameterList pl = new ParameterList();
                            // Builds one `EPField` per master key column, using the column index
                            // as position. Its `OleDbType` comes from the first data set field
                            // whose name matches case-insensitively. If no field matches, this
                            // loop leaves the type unset.
                            for (int i = 0; i < ds.MasterKeyColumns.Length; i++)
                            {
                                EPField epf = new EPField(i, ds.MasterKeyColumns[i]);
                                for (int j = 0; j < ds.Field_Name.Length; j++)
                                {
                                    if (string.Compare(ds.MasterKeyColumns[i], ds.Field_Name[j], StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        epf.OleDbType = ds.Field_OleDbType[j];
                                        break;
                                    }
                                }
                                pl.Add(epf);
                            }
                            // `ap` becomes the method's action list. Its only entry, `abMaster`,
                            // is used as an `AB_Squential` below to hold the query action first
                            // and then the download-value scripts.
                            BranchList ap = new BranchList(fetc);
                            AB_ActionString abMaster = new AB_ActionString(fetc);
                            abMaster.ActionList = new BranchList(fetc);
                            ap.Add(abMaster);

                            // The parameter list built from the master key columns becomes the
                            // data set's dynamic parameters before the query action is set up.
                            ds.DynamicParameters = new DbParameterListExt(pl);
                            ActionClass ac = new ActionClass(_rootClassId);
                            MethodInfo miQuery = (typeof(EasyDataSet)).GetMethod("QueryWithWhereDynamic");
                            MethodInfoPointer miptr = new MethodInfoPointer(miQuery);
                            miptr.ReturnType2 = typeof(bool);
                            miptr.MemberName = "QueryWithWhereDynamic";

                            // The action's owner is this data set, identified by its map id
                            // `kv.Value`. The action is scoped to run on the server.
                            MemberComponentId cid = new MemberComponentId(_rootClassId, ds, kv.Value);
                            miptr.Owner = cid;
                            ac.ActionMethod = miptr;
                            ac.ScopeRunAt = EnumWebRunAt.Server;
                            Dictionary<string, PropertyPointer> detailKeys = new Dictionary<string, PropertyPointer>();
                            // Fills every parameter of the query action. The one named "where"
                            // gets a literal SQL condition. Every other parameter points to a
                            // member of the master's `Fields` whose name is the parameter name
                            // without its first character. For example, a parameter "@OrderId"
                            // points to `Fields.OrderId`.
                            for (int i = 0; i < ac.ParameterCount; i++)
                            {
                                ParameterValue pv = ac.ParameterValues[i];
                                // With key columns OrderId and LineNo, the key condition is
                                // "OrderId=@OrderId AND LineNo=@LineNo". Indexing column 0 relies
                                // on the length check made before this block.
                                if (string.CompareOrdinal(pv.Name, "where") == 0)
                                {
                                    //create sql where from master key columns
                                    StringBuilder sbWhere = new StringBuilder(ds.MasterKeyColumns[0]);
                                    sbWhere.Append("=@");
                                    sbWhere.Append(ds.MasterKeyColumns[0]);
                                    for (int i1 = 1; i1 < ds.MasterKeyColumns.Length; i1++)
                                    {
                                        sbWhere.Append(" AND ");
                                        sbWhere.Append(ds.MasterKeyColumns[i1]);
                                        sbWhere.Append("=@");
                                        sbWhere.Append(ds.MasterKeyColumns[i1]);
                                    }
                                    // Trimming before the second emptiness test makes a
                                    // whitespace-only `Where` count as empty, so only the key
                                    // condition is used. A `Where` of " Status=1 " becomes
                                    // "(Status=1) AND OrderId=@OrderId".
                                    string w = ds.Where;
                                    if (!string.IsNullOrEmpty(w))
                                    {
                                        w = w.Trim();
                                    }
                                    if (string.IsNullOrEmpty(w))
                                    {
                                        w = sbWhere.ToString();
                                    }
                                    else
                                    {
                                        w = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "({0}) AND {1}", w, sbWhere.ToString());
                                    }
                                    // The condition is stored as a constant string value of type
                                    // string, not as an expression.
                                    pv.ValueType = EnumValueType.Value;
                                    pv.DataType = new DataTypePointer(typeof(string));
                                    pv.SetValue(w);
                                }
                                else
                                {
                                    // Builds the chain member -> "Fields" -> master component. The
                                    // master's id is looked up in `_objMap`.
                                    PropertyPointer pp = new PropertyPointer();
                                    pp.MemberName = pv.Name.Substring(1);
                                    PropertyPointer pp1 = new PropertyPointer();
                                    pp1.MemberName = "Fields";
                                    MemberComponentId cidp1 = new MemberComponentId(_rootClassId, ds.Master, _objMap.GetObjectID(ds.Master));
                                    pp1.Owner = cidp1;
                                    pp.Owner = pp1;
                                    pv.SetValue(pp);
                                    // Both `Add` calls throw if two parameters reduce to the same
                                    // member name.
                                    detailKeys.Add(pp.MemberName, pp);
                                    dict.Add(pp.MemberName, pp.DataPassingCodeName);
                                }
                            }
                            ds.SetKeyFieldCode(dict);
                            // The query action is added to the sequential list first, so the data
                            // is queried before any master values are sent back.
                            AB_SingleAction absa = new AB_SingleAction(fetc);
                            absa.ActionData = ac;
                            ((AB_Squential)abMaster).ActionList.Add(absa);
                            // Emits, for each master key column, a PHP line such as
                            // `$this->AddDownloadValue('masterfield_Orders_OrderId', ...)`. The
                            // dictionary lookup uses the default case-sensitive comparer, so a
                            // column with no exactly equal parameter-derived name gets no line.
                            for (int i = 0; i < ds.MasterKeyColumns.Length; i++)
                            {
                                absa = new AB_SingleAction(fetc);
                                PropertyPointer pp = null;
                                if (detailKeys.TryGetValue(ds.MasterKeyColumns[i], out pp))
                                {
                                    // `valPasser` is the PHP expression that reads the master
                                    // field value, built against the server script methods.
                                    string valPasser = pp.GetPhpScriptReferenceCode(_serverScripts.Methods);
                                    absa.ActionData = new ActionScript(
                                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "\t$this->AddDownloadValue('masterfield_{0}_{1}',{2});\r\n", ds.TableName, ds.MasterKeyColumns[i], valPasser)
                                        , _rootClassId, fetc, EnumWebActionType.WebServerPhp);
                                    ((AB_Squential)abMaster).ActionList.Add(absa);
                                }
                            }

                            // The action list is attached only after it is filled, and then
                            // `createMethodPhp` generates the method into
                            // `_serverScripts.Methods`.
                            fetc.ActionList = ap;
                            createMethodPhp(_serverScripts.Methods, fetc);
                            StringCollection mapping = new StringCollection();
                            // Adds a dispatch line such as `if($method == 'fetchDetailffffffff')
                            // $this->fetchDetailffffffff($value);` so the method can be called by
                            // name.
                            mapping.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "if($method == '{0}') $this->{0}($value);\r\n", method));
                            AppendServerExecutePhpCode(mapping);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds both X-type dictionaries from scratch, keyed by component site name. Every
        /// `IXType` in the map must be a sited `IComponent`, or reading `Site.Name` throws.
        /// Duplicate site names throw on `Add`. A class reference is stored only when one is found
        /// for the map id, so `_xtypeClassPointerList` can hold fewer entries than `_xtypeList`.
        /// </summary>
        private void collectXTypes()
        {
            _xtypeList = new Dictionary<string, IXType>();
            _xtypeClassPointerList = new Dictionary<string, IClassRef>();
            foreach (KeyValuePair<object, uint> kv in _objMap)
            {
                IXType x = kv.Key as IXType;
                if (x != null)
                {
                    string s = (kv.Key as IComponent).Site.Name;
                    _xtypeList.Add(s, x);
                    IClassRef xref = _objMap.GetClassRefById(kv.Value);
                    if (xref != null)
                    {
                        _xtypeClassPointerList.Add(s, xref);
                    }
                }
            }
        }
        /// <summary>
        /// Adds the design-time property values of each X-type to the initialize method. For each
        /// X-type, it finds the first assignment that creates an object into a property or field
        /// named after the X-type. It then inserts one assignment per property value directly after
        /// that creation. X-types with no such creation statement get no value assignments.
        /// </summary>
        private void addVirtualPropertyValues()
        {
            if (_xtypeList.Count > 0)
            {
                CodeMemberMethod mmInit = getInitializeMethod();
                if (mmInit != null)
                {
                    foreach (KeyValuePair<string, IXType> k in _xtypeList)
                    {
                        Dictionary<string, object> properties = k.Value.GetPropertyValues();
                        if (properties != null && properties.Count > 0)
                        {
                            int iLoc = -1;
                            for (int i = 0; i < mmInit.Statements.Count; i++)
                            {
                                // Only assignments whose right side is an object creation qualify.
                                // A property reference with a different name skips to the next
                                // statement without trying the field check.
                                CodeAssignStatement s = mmInit.Statements[i] as CodeAssignStatement;
                                if (s != null && s.Right is CodeObjectCreateExpression)
                                {
                                    CodePropertyReferenceExpression p = s.Left as CodePropertyReferenceExpression;
                                    if (p != null)
                                    {
                                        if (string.CompareOrdinal(p.PropertyName, k.Key) != 0)
                                        {
                                            continue;
                                        }
                                        iLoc = i;
                                        break;
                                    }
                                    CodeFieldReferenceExpression f = s.Left as CodeFieldReferenceExpression;
                                    if (f != null && string.CompareOrdinal(f.FieldName, k.Key) == 0)
                                    {
                                        iLoc = i;
                                        break;
                                    }
                                }
                            }
                            if (iLoc >= 0)
                            {
                                foreach (KeyValuePair<string, object> v in properties)
                                {
                                    CodeAssignStatement s = new CodeAssignStatement();
                                    // The target is a variable reference named after the X-type,
                                    // so X-type "x1" with property Size yields "x1.Size =
                                    // <creation code>". The value expression comes from
                                    // `ObjectCreationCode`.
                                    s.Left = new CodePropertyReferenceExpression(new CodeVariableReferenceExpression(k.Key), v.Key);
                                    s.Right = VPL.ObjectCreationCodeGen.ObjectCreationCode(v.Value);
                                    // Pre-incrementing keeps the inserted statements in dictionary
                                    // order after the creation. If the creation sits at index 5,
                                    // two values go to 6 and 7.
                                    mmInit.Statements.Insert(++iLoc, s);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Replaces generic X wrapper types in the class with concrete types. When
        /// `baseTypeProcessed` is false, it rewrites the first base type named `XClassName` or
        /// `XControlName`. It then rewrites fields of type `XClassName`. Finally it fixes X-type
        /// creations in the initialize method, removes selected statements, and copies static owner
        /// properties into a static constructor.
        /// </summary>
        private void adjustXClass(bool baseTypeProcessed)
        {
            if (!baseTypeProcessed)
            {
                if (td.BaseTypes != null)
                {
                    foreach (CodeTypeReference c in td.BaseTypes)
                    {
                        if (string.CompareOrdinal(c.BaseType, XClassName) == 0 ||
                            string.CompareOrdinal(c.BaseType, XControlName) == 0)
                        {
                            // The wrapper's first type argument becomes the base type. The type
                            // arguments are then replaced by the generic arguments of the root
                            // class's base type. A non-generic base type has none, so the list
                            // stays empty.
                            c.BaseType = c.TypeArguments[0].BaseType;
                            c.TypeArguments.Clear();
                            Type t = VPLUtil.GetObjectType(_rootClassId.BaseClassType);
                            Type[] tps = t.GetGenericArguments();
                            if (tps != null)
                            {
                                for (int i = 0; i < tps.Length; i++)
                                {
                                    c.TypeArguments.Add(tps[i]);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            // A field whose X-type maps to a `ClassInstancePointer` takes that class's code name.
            // Otherwise the field's first type argument becomes its type, with the X-type's own
            // type parameters appended when the X-type is known.
            foreach (CodeTypeMember m in td.Members)
            {
                CodeMemberField f = m as CodeMemberField;
                if (f != null && string.CompareOrdinal(f.Type.BaseType, XClassName) == 0)
                {
                    //if it is an XType, make it a ClassInstancePointer
                    IXType x = null;
                    ClassInstancePointer cip = null;
                    _xtypeList.TryGetValue(f.Name, out x);
                    if (x != null)
                    {
                        cip = _objMap.GetClassRefByObject(x) as ClassInstancePointer;
                    }
                    if (cip != null)
                    {
                        f.Type.BaseType = cip.Definition.CodeName;
                        f.Type.TypeArguments.Clear();
                    }
                    else
                    {
                        f.Type.BaseType = f.Type.TypeArguments[0].BaseType;
                        f.Type.TypeArguments.Clear();
                        if (x != null)
                        {
                            Type[] tps = x.GetTypeParameters();
                            if (tps != null)
                            {
                                for (int i = 0; i < tps.Length; i++)
                                {
                                    f.Type.TypeArguments.Add(tps[i]);
                                }
                            }
                        }
                    }
                }
            }
            {
                // Statements to drop are gathered in `sc` and removed after the loop, because
                // removing them while enumerating `Statements` would break the enumeration.
                bool isEP = IsEntryPoint;
                CodeMemberMethod mmInit = getInitializeMethod();
                {
                    List<CodeStatement> sc = new List<CodeStatement>();
                    foreach (CodeStatement s in mmInit.Statements)
                    {
                        CodeAssignStatement a = s as CodeAssignStatement;
                        if (a != null)
                        {
                            CodeObjectCreateExpression c = a.Right as CodeObjectCreateExpression;
                            if (c != null)
                            {
                                // The `continue` skips all later checks for this statement,
                                // including the left-side removal tests below.
                                if (string.CompareOrdinal(c.CreateType.BaseType, "LimnorDesigner.ClassInstancePointer") == 0)
                                {
                                    //for Build
                                    continue;
                                }
                                // For an X creation, the name comes from the assigned property or
                                // field. The created type comes from the registered class
                                // reference, or else from the first type argument. Type parameters
                                // are added only when there is no class reference. The X-type's
                                // constructor values are then appended as constructor arguments.
                                if (string.CompareOrdinal(c.CreateType.BaseType, XClassName) == 0)
                                {
                                    string name = null;
                                    CodePropertyReferenceExpression lp = a.Left as CodePropertyReferenceExpression;
                                    if (lp != null)
                                    {
                                        name = lp.PropertyName;
                                    }
                                    else
                                    {
                                        CodeFieldReferenceExpression fp = a.Left as CodeFieldReferenceExpression;
                                        if (fp != null)
                                        {
                                            name = fp.FieldName;
                                        }
                                    }
                                    if (string.IsNullOrEmpty(name))
                                    {
                                        // An X creation assigned to something other than a
                                        // property or field cannot be matched to an X-type, so it
                                        // stops the build.
                                        throw new DesignerException("XType [{0}] not found", c.CreateType.BaseType);
                                    }
                                    IClassRef cRef = null;
                                    if (_xtypeClassPointerList.TryGetValue(name, out cRef))
                                    {
                                        c.CreateType.BaseType = cRef.TypeString;
                                    }
                                    else
                                    {
                                        c.CreateType.BaseType = c.CreateType.TypeArguments[0].BaseType;
                                    }
                                    c.CreateType.TypeArguments.Clear();
                                    object[] consValues = null;
                                    IXType xType;
                                    if (_xtypeList.TryGetValue(name, out xType))
                                    {
                                        if (cRef == null)
                                        {
                                            Type[] tps = xType.GetTypeParameters();
                                            if (tps != null)
                                            {
                                                for (int i = 0; i < tps.Length; i++)
                                                {
                                                    c.CreateType.TypeArguments.Add(tps[i]);
                                                }
                                            }
                                        }
                                        consValues = xType.GetConstructorValues();
                                    }
                                    if (consValues != null && consValues.Length > 0)
                                    {
                                        for (int i = 0; i < consValues.Length; i++)
                                        {
                                            c.Parameters.Add(VPL.ObjectCreationCodeGen.ObjectCreationCode(consValues[i]));
                                        }
                                    }
                                }
                            }
                            // These checks apply to every assignment, not only to object
                            // creations. `OneInstanceOnly` on `this` is removed only in the entry
                            // point class.
                            CodePropertyReferenceExpression p = a.Left as CodePropertyReferenceExpression;
                            if (p != null)
                            {
                                //for Ep files
                                if (isEP && p.TargetObject is CodeThisReferenceExpression && string.Compare(p.PropertyName, "OneInstanceOnly", StringComparison.Ordinal) == 0)
                                {
                                    //Objects are singletons in the entry point class
                                    sc.Add(s);
                                }
                                else if (string.Compare(p.PropertyName, "Name", StringComparison.Ordinal) == 0)
                                {
                                    //remove X-Type name statement
                                    CodeFieldReferenceExpression fe = p.TargetObject as CodeFieldReferenceExpression;
                                    // Only `Name` assignments on X-type fields are removed. `Name`
                                    // set on other components is kept.
                                    if (fe != null && _xtypeList.ContainsKey(fe.FieldName))
                                    {
                                        sc.Add(s);
                                    }
                                }
                            }
                        }
                    }
                    foreach (CodeStatement s in sc)
                    {
                        mmInit.Statements.Remove(s);
                    }
                    {
                        // For each static owner whose value type does not derive from `LimnorApp`,
                        // it adds "Type.Property = value" to the static constructor. Only
                        // properties that are writable, not named `Name`, not serialization-hidden
                        // and not at their default value are included. The code relies on each
                        // value being an `ICustomEventMethodType` and on each property carrying
                        // `DesignerSerializationVisibilityAttribute`.
                        if (VPLUtil.StaticOwnerCount > 0)
                        {
                            CodeTypeConstructor staticConstructor = null;
                            Dictionary<Type, object> owners = VPLUtil.StaticOwners;
                            foreach (var kv in owners)
                            {
                                ICustomEventMethodType m = kv.Value as ICustomEventMethodType;
                                //for LimnorApp, it is cctor in the main module during runtime
                                if (m.ValueType.IsSubclassOf(typeof(LimnorDesigner.LimnorApp)))
                                {
                                    continue;
                                }
                                PropertyDescriptorCollection props = m.GetProperties(EnumReflectionMemberInfoSelectScope.None, false, true, true);
                                foreach (PropertyDescriptor pd in props)
                                {
                                    if (string.CompareOrdinal(pd.Name, "Name") == 0)
                                    {
                                        continue;//if IsReadOnly is false, Name is not readonly
                                    }
                                    if (pd.IsReadOnly)
                                    {
                                        continue;
                                    }
                                    DesignerSerializationVisibilityAttribute ds = pd.Attributes[typeof(DesignerSerializationVisibilityAttribute)] as DesignerSerializationVisibilityAttribute;
                                    if (ds.Visibility == DesignerSerializationVisibility.Hidden)
                                    {
                                        continue;
                                    }
                                    object v = null;
                                    // A getter that throws causes the property to be skipped
                                    // rather than failing the build.
                                    try
                                    {
                                        v = pd.GetValue(m);
                                        if (VPLUtil.IsDefaultValue(v))
                                        {
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                    Type t = v.GetType();
                                    CodeExpression exe;
                                    // Primitives and strings become literals, and other values go
                                    // through `ObjectCreationCode`. For example, an int 3 becomes
                                    // the literal 3.
                                    if (t.IsPrimitive || t.Equals(typeof(string)))
                                    {
                                        exe = new CodePrimitiveExpression(v);
                                    }
                                    else
                                    {
                                        exe = VPL.ObjectCreationCodeGen.ObjectCreationCode(v);
                                    }
                                    CodeAssignStatement cas = new CodeAssignStatement(
                                        new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(m.ValueType), pd.Name),
                                        exe);
                                    // The static constructor is requested only when the first
                                    // assignment is ready, so none is asked for when no property
                                    // qualifies.
                                    if (staticConstructor == null)
                                    {
                                        staticConstructor = getStaticConstructor();
                                    }
                                    staticConstructor.Statements.Add(cas);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Acts only for WebPage projects, where it always creates a new `ServerDotNetCodeHolder`.
        /// For web apps it also removes every constructor that takes parameters, then makes the
        /// initialize method static and clears its statements.
        /// </summary>
        private void adjustWebObjects()
        {
            if (_project.ProjectType == EnumProjectType.WebPage)
            {
                _serverPageCode = new ServerDotNetCodeHolder();
                if (IsWebApp)
                {
                    //remove constructors for web objects
                    List<CodeTypeMember> ptr = new List<CodeTypeMember>();
                    // Constructors are collected first and removed afterwards, so `td.Members` is
                    // not changed during enumeration.
                    foreach (CodeTypeMember m in td.Members)
                    {
                        CodeConstructor cc = m as CodeConstructor;
                        if (cc != null && cc.Parameters.Count > 0)
                        {
                            ptr.Add(m);
                        }
                    }
                    foreach (CodeTypeMember m in ptr)
                    {
                        td.Members.Remove(m);
                    }
                    CodeMemberMethod mm = getInitializeMethod();
                    if (mm != null)
                    {
                        // OR-ing in `Static` keeps the method's other attribute bits.
                        mm.Attributes = mm.Attributes | MemberAttributes.Static;
                        mm.Statements.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Removes from the initialize method any assignment "this.field.Prop = ..." where the
        /// component whose site name equals the field name has a property `Prop` marked with
        /// `ReadOnlyInProgrammingAttribute`.
        /// </summary>
        private void removeReadOnlyProperties()
        {
            CodeMemberMethod initMM = getInitializeMethod();
            if (initMM != null)
            {
                Dictionary<string, object> components = new Dictionary<string, object>();
                foreach (object obj in _objMap.Keys)
                {
                    IComponent comp = obj as IComponent;
                    // Unsited or unnamed components are ignored. For duplicate site names the
                    // first object found is kept.
                    if (comp != null && comp.Site != null && !string.IsNullOrEmpty(comp.Site.Name) && !components.ContainsKey(comp.Site.Name))
                        components.Add(comp.Site.Name, obj);
                }
                List<CodeStatement> sc = new List<CodeStatement>();
                foreach (CodeStatement s in initMM.Statements)
                {
                    CodeAssignStatement a = s as CodeAssignStatement;
                    if (a != null)
                    {
                        CodePropertyReferenceExpression p = a.Left as CodePropertyReferenceExpression;
                        if (p != null)
                        {
                            CodeFieldReferenceExpression fExe = p.TargetObject as CodeFieldReferenceExpression;
                            if (fExe != null)
                            {
                                // Only fields reached from `this` are checked. For example,
                                // "this.button1.Text = ..." is checked and "x.Text = ..." is not.
                                if (fExe.TargetObject is CodeThisReferenceExpression)
                                {
                                    //property of a component
                                    object obj;
                                    if (components.TryGetValue(fExe.FieldName, out obj))
                                    {
                                        PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(obj, false);
                                        foreach (PropertyDescriptor pd in pdc)
                                        {
                                            if (string.CompareOrdinal(pd.Name, p.PropertyName) == 0)
                                            {
                                                if (pd.Attributes != null)
                                                {
                                                    foreach (Attribute at in pd.Attributes)
                                                    {
                                                        ReadOnlyInProgrammingAttribute sa = at as ReadOnlyInProgrammingAttribute;
                                                        if (sa != null)
                                                        {
                                                            sc.Add(s);
                                                            break;
                                                        }
                                                    }
                                                }
                                                // The search stops at the first property with the
                                                // matching name, whether or not it carries the
                                                // attribute.
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                foreach (CodeStatement s in sc)
                {
                    initMM.Statements.Remove(s);
                }
            }
        }
        /// <summary>
        /// Rewrites every "(IntPtr)literal" right side in the initialize method, in place. For
        /// example, "(IntPtr)0" becomes "IntPtr.Zero" and "(IntPtr)1234" becomes "new
        /// IntPtr(1234L)". Only `a.Right` is replaced, so enumerating `Statements` stays valid.
        /// Array casts and non-literal operands are left unchanged.
        /// </summary>
        private void adjustIntPtrCast(CodeMemberMethod initMM)
        {
            foreach (CodeStatement s in initMM.Statements)
            {
                CodeAssignStatement a = s as CodeAssignStatement;
                if (a != null)
                {
                    CodeCastExpression c = a.Right as CodeCastExpression;
                    if (c != null && string.CompareOrdinal(c.TargetType.BaseType, "System.IntPtr") == 0 && c.TargetType.ArrayRank == 0)
                    {
                        //it is casting an expression to IntPtr
                        CodePrimitiveExpression p = c.Expression as CodePrimitiveExpression;
                        if (p != null)
                        {
                            //a compile-time constant
                            if (p.Value == null)
                            {
                                // A null literal is treated as zero.
                                a.Right = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(IntPtr)), "Zero");
                            }
                            else if (p.Value.GetType().Equals(typeof(IntPtr)))
                            {
                                IntPtr ip = (IntPtr)p.Value;
                                if (ip == IntPtr.Zero)
                                {
                                    a.Right = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(IntPtr)), "Zero");
                                }
                                else
                                {
                                    // A non-zero `IntPtr` value is written through its 64-bit
                                    // value.
                                    a.Right = new CodeObjectCreateExpression(typeof(IntPtr), new CodePrimitiveExpression(ip.ToInt64()));
                                }
                            }
                            else
                            {
                                // Any other literal goes through `Convert.ToInt64`, which throws
                                // for values it can't convert, such as non-numeric strings.
                                Int64 n = Convert.ToInt64(p.Value);
                                if (n == 0)
                                {
                                    a.Right = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(IntPtr)), "Zero");
                                }
                                else
                                {
                                    a.Right = new CodeObjectCreateExpression(typeof(IntPtr), new CodePrimitiveExpression(n));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
