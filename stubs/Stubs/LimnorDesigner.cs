// Stand-in for the program's designer (LimnorDesigner), which is far larger than its callers here:
// only the members that the parts call. The designer loader loads a .limnor file (an XML element
// with the root component's name and text) as a form on a design surface; the dialogs are plain
// forms. The design model that the code compiler reads is kept plain: a class with its components,
// methods made of actions, and event handlers made of tasks. Actions write their own JavaScript,
// PHP and CodeDOM: a call of their method on its owner, with their parameter values.
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using MathExp;
using VPL;
using VSPrj;
using WindowsUtility;

namespace LimnorDesigner
{
    public class LimnorXmlDesignerLoader : BasicDesignerLoader
    {
        private readonly string _file;
        public LimnorXmlDesignerLoader(string file)
        {
            _file = file;
            ViewerHolder = new ViewerHolder();
        }
        /// <summary>The loader of the document being designed, if any.</summary>
        public static LimnorXmlDesignerLoader ActiveDesignerLoader { get; set; }
        public string DocumentMoniker { get { return _file; } }
        public ViewerHolder ViewerHolder { get; private set; }
        protected override void PerformLoad(IDesignerSerializationManager serializationManager)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_file);
            string name = doc.DocumentElement.GetAttribute("name");
            if (string.IsNullOrEmpty(name))
                name = Path.GetFileNameWithoutExtension(_file);
            Form root = (Form)LoaderHost.CreateComponent(typeof(Form), name);
            root.Text = doc.DocumentElement.HasAttribute("text") ? doc.DocumentElement.GetAttribute("text") : name;
            ActiveDesignerLoader = this;
            LimnorProject.ActiveProject = LimnorSolution.GetProjectByComponentFile(_file);
        }
        /// <summary>
        /// In this stub the flush does nothing, so changes made on the design surface are never
        /// written back to the .limnor file. BasicDesignerLoader calls PerformFlush when the
        /// designer host asks it to persist the design.
        /// </summary>
        protected override void PerformFlush(IDesignerSerializationManager serializationManager)
        {
        }
        public void AddWebService()
        {
            new PlainDialog("Add web service", "Service address").ShowDialog();
        }
        public void ManageWebService()
        {
            new PlainDialog("Manage web services", "Service").ShowDialog();
        }
        public void AddWcfService()
        {
            new PlainDialog("Create WCF proxy", "Service address").ShowDialog();
        }
    }

    /// <summary>The designer views of a document.</summary>
    public class ViewerHolder
    {
        public void AddToolboxItem()
        {
            new PlainDialog("Add toolbox item", "Assembly", "Type").ShowDialog();
        }
        public void onQueryDebugApp(object sender, EventArgs e) { }
        public void DebugAppCallBack(object sender, EventArgs e) { }
        public void onQueryRunApp(object sender, EventArgs e) { }
        public void RunAppCallBack(object sender, EventArgs e) { }
    }

    /// <summary>Lists the designers it is loaded with.</summary>
    public class DlgDesigners : PlainDialog
    {
        private readonly ListBox _list = new ListBox { Left = 12, Top = 12, Width = 380, Height = 100 };
        public DlgDesigners() : base("Designers")
        {
            Height += 110;
            foreach (Control c in Controls)
                c.Top += 110;
            Controls.Add(_list);
        }
        public void LoadData(List<Type> designers)
        {
            foreach (Type t in designers)
                _list.Items.Add(t.FullName);
        }
    }

    public class TreeViewObjectExplorer : TreeView
    {
    }

    public class ObjectExplorerView : UserControl
    {
    }

    public static class DesignUtil
    {
        /// <summary>Set by a host that knows the active project better than LimnorProject.ActiveProject.</summary>
        public static Func<LimnorProject> GetActiveLimnorProject;
    }
}

namespace LimnorDesigner
{
    /// <summary>The class compiler, as the designer's model sees it.</summary>
    public interface ILimnorCodeCompiler
    {
    }

    public class DesignerException : Exception
    {
        public DesignerException(string format, params object[] values)
            : base(string.Format(CultureInfo.InvariantCulture, format, values))
        {
        }
    }

    /// <summary>Marks a property that generated code must not set.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyInProgrammingAttribute : Attribute
    {
    }

    /// <summary>The base of an application class.</summary>
    public class LimnorApp
    {
    }

    /// <summary>A designed class: its components, methods, actions, event handlers and resources.</summary>
    public class ClassPointer
    {
        private readonly Dictionary<uint, IAction> _actions = new Dictionary<uint, IAction>();
        public ClassPointer(uint classId, string name, Type baseClassType)
        {
            ClassId = classId;
            Name = name;
            BaseClassType = baseClassType;
            ResourceMap = new Dictionary<IProperty, uint>();
            CustomMethods = new Dictionary<string, MethodClass>();
            UsedHtmlElements = new List<HtmlElement_BodyBase>();
            EventHandlers = new List<EventAction>();
        }
        public uint ClassId { get; private set; }
        public string Name { get; private set; }
        public string CodeName { get { return Name; } }
        public Type BaseClassType { get; private set; }
        public bool IsStatic { get; set; }
        /// <summary>Properties whose value comes from a project resource, by resource id.</summary>
        public Dictionary<IProperty, uint> ResourceMap { get; private set; }
        public Dictionary<string, MethodClass> CustomMethods { get; private set; }
        public List<HtmlElement_BodyBase> UsedHtmlElements { get; private set; }
        public List<EventAction> EventHandlers { get; private set; }
        /// <summary>The class's actions by action id.</summary>
        public Dictionary<uint, IAction> GetActions()
        {
            return _actions;
        }
    }

    /// <summary>A reference to a class of the project.</summary>
    public interface IClassRef
    {
        string TypeString { get; }
    }

    /// <summary>A component that is an instance of another designed class.</summary>
    public class ClassInstancePointer : IClassRef
    {
        public ClassInstancePointer(ClassPointer definition)
        {
            Definition = definition;
        }
        public ClassPointer Definition { get; private set; }
        public string TypeString { get { return Definition.CodeName; } }
    }

    /// <summary>The components of a designed class, by object id, and the classes some of them are instances of.</summary>
    public class ObjectIDmap : Dictionary<object, uint>
    {
        public ObjectIDmap()
        {
            ClassRefs = new Dictionary<uint, IClassRef>();
        }
        public Dictionary<uint, IClassRef> ClassRefs { get; private set; }
        public uint GetObjectID(object obj)
        {
            uint id;
            return obj != null && TryGetValue(obj, out id) ? id : 0;
        }
        public IClassRef GetClassRefById(uint id)
        {
            IClassRef r;
            return ClassRefs.TryGetValue(id, out r) ? r : null;
        }
        public IClassRef GetClassRefByObject(object obj)
        {
            return GetClassRefById(GetObjectID(obj));
        }
    }

    /// <summary>A component that stands for a type chosen in the designer (an X-Type).</summary>
    public interface IXType
    {
        Dictionary<string, object> GetPropertyValues();
        Type[] GetTypeParameters();
        object[] GetConstructorValues();
    }

    /// <summary>The designer's wrapper for an X-Type component; T is the type it stands for.</summary>
    public class XClass<T> : Component, IXType
    {
        public XClass()
        {
            PropertyValues = new Dictionary<string, object>();
        }
        public Dictionary<string, object> PropertyValues { get; private set; }
        public Type[] TypeParameters { get; set; }
        public object[] ConstructorValues { get; set; }
        public Dictionary<string, object> GetPropertyValues() { return PropertyValues; }
        public Type[] GetTypeParameters() { return TypeParameters; }
        public object[] GetConstructorValues() { return ConstructorValues; }
    }

    /// <summary>The wrapper of an X-Type that is a control.</summary>
    public class XControl<T> : XClass<T>
    {
    }

    /// <summary>Describes the static members of a type as properties.</summary>
    public interface ICustomEventMethodType
    {
        Type ValueType { get; }
        PropertyDescriptorCollection GetProperties(EnumReflectionMemberInfoSelectScope scope, bool includeEvents, bool includeStatic, bool browsableOnly);
    }

    public enum EnumReflectionMemberInfoSelectScope { None }

    /// <summary>A type whose static properties the design sets (see VPLUtil.StaticOwners).</summary>
    public class StaticTypePointer : ICustomEventMethodType
    {
        public StaticTypePointer(Type type)
        {
            ValueType = type;
        }
        public Type ValueType { get; private set; }
        public PropertyDescriptorCollection GetProperties(EnumReflectionMemberInfoSelectScope scope, bool includeEvents, bool includeStatic, bool browsableOnly)
        {
            List<PropertyDescriptor> l = new List<PropertyDescriptor>();
            foreach (PropertyInfo p in ValueType.GetProperties(BindingFlags.Public | BindingFlags.Static))
                l.Add(new StaticPropertyDescriptor(p));
            return new PropertyDescriptorCollection(l.ToArray());
        }

        private class StaticPropertyDescriptor : PropertyDescriptor
        {
            private readonly PropertyInfo _p;
            public StaticPropertyDescriptor(PropertyInfo p) : base(p.Name, (Attribute[])p.GetCustomAttributes(typeof(Attribute), true))
            {
                _p = p;
            }
            public override Type ComponentType { get { return _p.DeclaringType; } }
            public override bool IsReadOnly { get { return !_p.CanWrite; } }
            public override Type PropertyType { get { return _p.PropertyType; } }
            public override object GetValue(object component) { return _p.GetValue(null, null); }
            public override void SetValue(object component, object value) { _p.SetValue(null, value, null); }
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return true; }
        }
    }

    /// <summary>A component that declares events of its own, fired through an event holder.</summary>
    public interface ICustomEventDescriptor
    {
        bool IsCustomEvent(string eventName);
    }

    public interface ICustomEventMethodDescriptor : ICustomEventDescriptor
    {
    }

    public interface IProperty
    {
    }

    public interface IPropertyPointer
    {
        Type ObjectType { get; }
    }

    /// <summary>Something the design refers to: a component, a property, an HTML element...</summary>
    public interface IObjectPointer : IVplObjectPointer, IObjectIdentity
    {
        string CodeName { get; }
        Type ObjectType { get; }
        string ObjectKey { get; }
        bool IsSameObjectRef(IObjectIdentity other);
        CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue);
        string GetPhpScriptReferenceCode(StringCollection code);
    }

    /// <summary>A component of the designed class.</summary>
    public class MemberComponentId : IObjectPointer
    {
        public MemberComponentId(ClassPointer owner, object component, uint id)
        {
            Owner = owner;
            ObjectInstance = component;
            ObjectId = id;
        }
        public ClassPointer Owner { get; private set; }
        public uint ObjectId { get; private set; }
        public object ObjectInstance { get; private set; }
        public string CodeName
        {
            get
            {
                IComponent c = ObjectInstance as IComponent;
                return c != null && c.Site != null ? c.Site.Name : Owner.CodeName;
            }
        }
        public Type ObjectType { get { return ObjectInstance.GetType(); } }
        public string ObjectKey { get { return CodeName; } }
        public bool IsSameObjectRef(IObjectIdentity other)
        {
            IObjectPointer p = other as IObjectPointer;
            return p != null && ReferenceEquals(p.ObjectInstance, ObjectInstance);
        }
        public CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue)
        {
            return CodeName == Owner.CodeName ? (CodeExpression)new CodeThisReferenceExpression() : new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), CodeName);
        }
        public string GetPhpScriptReferenceCode(StringCollection code)
        {
            return CodeName == Owner.CodeName ? "$this" : "$this->" + CodeName;
        }
    }

    /// <summary>A property of something the design refers to; a value that web events pass along.</summary>
    public class PropertyPointer : IObjectPointer, ISourceValuePointer, IProperty, IPropertyPointer
    {
        private uint _taskId;
        public string MemberName { get; set; }
        public IObjectPointer Owner { get; set; }
        public string CodeName { get { return Owner.CodeName + "." + MemberName; } }
        public string ObjectKey { get { return Owner.ObjectKey + "." + MemberName; } }
        public object ObjectInstance
        {
            get
            {
                object o = Owner.ObjectInstance;
                PropertyInfo p = o == null ? null : o.GetType().GetProperty(MemberName);
                return p == null ? null : p.GetValue(o, null);
            }
        }
        public Type ObjectType
        {
            get
            {
                PropertyInfo p = Owner.ObjectType == null ? null : Owner.ObjectType.GetProperty(MemberName);
                return p == null ? typeof(object) : p.PropertyType;
            }
        }
        public string DataPassingCodeName { get { return Owner.CodeName.Replace('.', '_') + "_" + MemberName; } }
        /// <summary>The component that holds the value, at the root of the owner chain.</summary>
        private object Holder
        {
            get
            {
                IObjectPointer o = Owner;
                while (o is PropertyPointer)
                    o = ((PropertyPointer)o).Owner;
                return o.ObjectInstance;
            }
        }
        public bool IsWebClientValue()
        {
            object h = Holder;
            return h is IWebClientComponent || h is IWebPage;
        }
        public bool IsWebServerValue()
        {
            return !IsWebClientValue();
        }
        public bool IsSameProperty(ISourceValuePointer v)
        {
            PropertyPointer p = v as PropertyPointer;
            return p != null && p.ObjectKey == ObjectKey;
        }
        public bool IsSameObjectRef(IObjectIdentity other)
        {
            PropertyPointer p = other as PropertyPointer;
            return p != null && p.ObjectKey == ObjectKey;
        }
        public void SetTaskId(uint taskId)
        {
            _taskId = taskId;
        }
        /// <summary>In the browser a server value is read from what the server sent back.</summary>
        public string CreateJavaScript(StringCollection code)
        {
            return IsWebClientValue() ? JavaScriptReference(this) : "JsonDataBinding.values." + DataPassingCodeName;
        }
        /// <summary>How the browser reaches something: an HTML control by its id.</summary>
        internal static string JavaScriptReference(IObjectPointer p)
        {
            PropertyPointer pp = p as PropertyPointer;
            if (pp != null)
                return JavaScriptReference(pp.Owner) + "." + pp.MemberName;
            return p is MemberComponentId && p.ObjectInstance is IWebClientControl ? "document.getElementById('" + p.CodeName + "')" : p.CodeName;
        }
        public string CreatePhpScript(StringCollection code)
        {
            return GetPhpScriptReferenceCode(code);
        }
        /// <summary>On the server a browser value is kept among the values that the browser
        /// uploaded: read from there, assigned there, and sent back from there.</summary>
        public string GetPhpScriptReferenceCode(StringCollection code)
        {
            return IsWebClientValue() ? "$this->jsonFromClient->values->" + DataPassingCodeName : Owner.GetPhpScriptReferenceCode(code) + "->" + MemberName;
        }
        /// <summary>On the server a browser value is kept among the values that the browser
        /// uploaded: read as its uploaded string, assigned and sent back through the values.</summary>
        public CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue)
        {
            if (IsWebClientValue())
            {
                CodeExpression request = new CodeVariableReferenceExpression("clientRequest");
                CodeExpression name = new CodePrimitiveExpression(DataPassingCodeName);
                return forValue ? (CodeExpression)new CodeMethodInvokeExpression(request, "GetStringValue", name) : new CodeIndexerExpression(new CodeFieldReferenceExpression(request, "values"), name);
            }
            return new CodePropertyReferenceExpression(Owner.GetReferenceCode(method, statements, forValue), MemberName);
        }
    }

    /// <summary>A local variable of a handler.</summary>
    public class LocalVariable : IObjectPointer
    {
        public LocalVariable(Type type, string name)
        {
            ObjectType = type;
            CodeName = name;
        }
        public string CodeName { get; private set; }
        public Type ObjectType { get; private set; }
        public string ObjectKey { get { return CodeName; } }
        public object ObjectInstance { get { return null; } }
        public bool IsSameObjectRef(IObjectIdentity other) { return ReferenceEquals(this, other); }
        public CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue) { return new CodeVariableReferenceExpression(CodeName); }
        public string GetPhpScriptReferenceCode(StringCollection code) { return "$" + CodeName; }
    }

    public class DataTypePointer
    {
        public DataTypePointer(Type t)
        {
            BaseClassType = t;
        }
        public Type BaseClassType { get; private set; }
    }

    public class NamedDataType
    {
        public NamedDataType(Type t, string name)
        {
            DataType = t;
            Name = name;
        }
        public Type DataType { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>A parameter of a method; in a handler, a value that comes from the browser.</summary>
    public class ParameterClass : ISourceValuePointer
    {
        private readonly MethodClass _method;
        public ParameterClass(Type type, string name, MethodClass method)
        {
            ParameterType = type;
            Name = name;
            _method = method;
        }
        public Type ParameterType { get; private set; }
        public string Name { get; private set; }
        /// <summary>In PHP code, the parameter's variable.</summary>
        public string CodeName { get { return VPLUtil.CompilerContext_PHP ? "$" + Name : Name; } }
        public string DataPassingCodeName { get { return _method.MethodName + "_" + Name; } }
        public bool IsSameProperty(ISourceValuePointer v)
        {
            ParameterClass p = v as ParameterClass;
            return p != null && p.DataPassingCodeName == DataPassingCodeName;
        }
        public bool IsWebServerValue() { return false; }
        public bool IsWebClientValue() { return true; }
        public void SetTaskId(uint taskId) { }
        public string CreateJavaScript(StringCollection code) { return Name; }
        /// <summary>In a method that runs on the server, its PHP function's variable; else the value the browser uploaded.</summary>
        public string CreatePhpScript(StringCollection code) { return _method.RunsAtServer ? "$" + Name : "$this->jsonFromClient->values->" + DataPassingCodeName; }
        public CodeExpression GetReferenceCode(IMethodCompile method, CodeStatementCollection statements, bool forValue) { return new CodeArgumentReferenceExpression(Name); }
    }

    public enum EnumValueType { Value, Property }

    /// <summary>A parameter of an action: a constant or a pointer to a value.</summary>
    public class ParameterValue
    {
        public ParameterValue(string name, Type type)
        {
            Name = name;
            DataType = new DataTypePointer(type);
        }
        public string Name { get; private set; }
        public EnumValueType ValueType { get; set; }
        public DataTypePointer DataType { get; set; }
        public object Value { get; private set; }
        public void SetValue(object v)
        {
            Value = v;
            ValueType = v is ISourceValuePointer ? EnumValueType.Property : EnumValueType.Value;
        }
        internal ISourceValuePointer Pointer { get { return Value as ISourceValuePointer; } }
        internal string JavaScript(StringCollection code)
        {
            return Pointer != null ? Pointer.CreateJavaScript(code) : Literal;
        }
        internal string Php(StringCollection code)
        {
            return Pointer != null ? Pointer.CreatePhpScript(code) : Literal;
        }
        /// <summary>The constant as JavaScript and PHP write it: strings in single quotes.</summary>
        private string Literal
        {
            get { return Value is string ? "'" + ((string)Value).Replace("\\", "\\\\").Replace("'", "\\'") + "'" : Value == null ? "null" : Convert.ToString(Value, CultureInfo.InvariantCulture); }
        }
        internal CodeExpression Code(IMethodCompile method, CodeStatementCollection statements)
        {
            return Pointer != null ? Pointer.GetReferenceCode(method, statements, true) : ObjectCreationCodeGen.ObjectCreationCode(Value);
        }
    }

    public enum EnumWebRunAt { Inherit, Client, Server }
    public enum EnumMethodWebUsage { None, EnableCallByClient }
    public enum EnumWebActionType { WebServerPhp }

    /// <summary>What an action calls: a method of an owner.</summary>
    public interface IActionMethodPointer
    {
        IObjectPointer Owner { get; }
        string MethodName { get; }
    }

    public class MethodInfoPointer : IActionMethodPointer
    {
        private string _name;
        public MethodInfoPointer(MethodInfo method)
        {
            MethodInfo = method;
        }
        public MethodInfo MethodInfo { get; private set; }
        public IObjectPointer Owner { get; set; }
        public Type ReturnType2 { get; set; }
        public string MemberName { get { return _name ?? MethodInfo.Name; } set { _name = value; } }
        public string MethodName { get { return MemberName; } }
    }

    /// <summary>Sets a property to the value of an expression.</summary>
    public class SetterPointer : IActionMethodPointer
    {
        public PropertyPointer SetProperty { get; set; }
        public MathNodeRoot Value { get; set; }
        public IObjectPointer Owner { get { return SetProperty.Owner; } }
        public string MethodName { get { return "set_" + SetProperty.MemberName; } }
    }

    /// <summary>Returns from the method; in an event handler, aborts the event.</summary>
    public class MethodReturnMethod : IActionMethodPointer
    {
        public bool IsAbort { get; set; }
        public IObjectPointer Owner { get { return null; } }
        public string MethodName { get { return "return"; } }
    }

    /// <summary>A step of a method: a single action, or a sequence of steps.</summary>
    public abstract class ActionBranch
    {
        protected ActionBranch(MethodClass method)
        {
            Method = method;
        }
        public MethodClass Method { get; private set; }
        internal abstract void CollectActions(List<IAction> actions);
    }

    public class BranchList : List<ActionBranch>
    {
        public BranchList(MethodClass method)
        {
        }
    }

    public class AB_Squential : ActionBranch
    {
        public AB_Squential(MethodClass method) : base(method)
        {
            ActionList = new BranchList(method);
        }
        public BranchList ActionList { get; set; }
        internal override void CollectActions(List<IAction> actions)
        {
            foreach (ActionBranch b in ActionList)
                b.CollectActions(actions);
        }
    }

    /// <summary>A sequence of actions.</summary>
    public class AB_ActionString : AB_Squential
    {
        public AB_ActionString(MethodClass method) : base(method) { }
    }

    public class AB_SingleAction : ActionBranch
    {
        public AB_SingleAction(MethodClass method) : base(method) { }
        public IAction ActionData { get; set; }
        internal override void CollectActions(List<IAction> actions)
        {
            if (ActionData != null)
                actions.Add(ActionData);
        }
    }

    /// <summary>An action: a call the design makes, with its parameter values.</summary>
    public interface IAction
    {
        EnumWebRunAt ScopeRunAt { get; set; }
        IActionMethodPointer ActionMethod { get; }
        IObjectPointer ReturnReceiver { get; }
        MathNodeRoot ActionCondition { get; }
        /// <summary>Browser values the action reads.</summary>
        IList<ISourceValuePointer> GetClientProperties(uint eventHandlerId);
        /// <summary>Server values the action reads.</summary>
        IList<ISourceValuePointer> GetServerProperties(uint eventHandlerId);
        IList<ISourceValuePointer> GetUploadProperties(uint taskId);
        void CreateJavaScript(StringCollection code, Dictionary<string, StringCollection> formSubmissions, string nextAction, string indent);
        void ExportCode(ActionBranch current, ActionBranch next, ILimnorCodeCompiler compiler, IMethodCompile method, CodeMemberMethod cm, CodeStatementCollection statements, bool debug);
        void ExportPhpScriptCode(ActionBranch current, ActionBranch next, StringCollection methods, StringCollection code, JsMethodCompiler compiler);
    }

    /// <summary>A call of a method of an owner (or a property set), with parameter values.</summary>
    public class ActionClass : IAction
    {
        private IActionMethodPointer _method;
        private readonly Dictionary<string, object> _userData = new Dictionary<string, object>();
        public ActionClass(ClassPointer owner)
        {
            Class = owner;
            ParameterValues = new List<ParameterValue>();
            ActionCondition = new MathNodeRoot(string.Empty);
        }
        public ClassPointer Class { get; private set; }
        public EnumWebRunAt ScopeRunAt { get; set; }
        public IObjectPointer ReturnReceiver { get; set; }
        public MathNodeRoot ActionCondition { get; set; }
        public List<StringCollection> JavascriptCodeSegments { get; set; }
        public List<ParameterValue> ParameterValues { get; private set; }
        public int ParameterCount { get { return ParameterValues.Count; } }
        public IObjectPointer MethodOwner { get { return _method.Owner; } }
        /// <summary>Setting the method makes a parameter value for each of its parameters; a
        /// params array takes the owner's dynamic parameters.</summary>
        public IActionMethodPointer ActionMethod
        {
            get { return _method; }
            set
            {
                _method = value;
                ParameterValues.Clear();
                MethodInfoPointer mp = value as MethodInfoPointer;
                if (mp != null)
                {
                    foreach (ParameterInfo p in mp.MethodInfo.GetParameters())
                    {
                        EasyDataSet ds = mp.Owner == null ? null : mp.Owner.ObjectInstance as EasyDataSet;
                        if (p.IsDefined(typeof(ParamArrayAttribute), false))
                        {
                            if (ds != null && ds.DynamicParameters != null)
                                foreach (DbParameterExt d in ds.DynamicParameters)
                                    ParameterValues.Add(new ParameterValue(d.ParameterName, typeof(string)));
                        }
                        else
                        {
                            ParameterValues.Add(new ParameterValue(p.Name, p.ParameterType));
                        }
                    }
                }
                else if (value is SetterPointer)
                {
                    ParameterValues.Add(new ParameterValue("value", typeof(object)));
                }
            }
        }
        public object GetUserData(string key)
        {
            object v;
            return _userData.TryGetValue(key, out v) ? v : null;
        }
        public void SetUserData(string key, object value)
        {
            _userData[key] = value;
        }
        /// <summary>Clears the value given for a parameter.</summary>
        public void RemoveParameterValue(int index)
        {
            if (index < ParameterValues.Count)
                ParameterValues[index].SetValue(null);
        }
        private IList<ISourceValuePointer> Values(bool client)
        {
            List<ISourceValuePointer> l = new List<ISourceValuePointer>();
            foreach (ParameterValue v in ParameterValues)
            {
                if (v.Pointer != null && v.Pointer.IsWebClientValue() == client)
                    l.Add(v.Pointer);
            }
            SetterPointer sp = _method as SetterPointer;
            if (sp != null && sp.Value != null)
            {
                foreach (ISourceValuePointer p in sp.Value.GetValueSources())
                    if (p.IsWebClientValue() == client)
                        l.Add(p);
            }
            return l;
        }
        public IList<ISourceValuePointer> GetClientProperties(uint eventHandlerId) { return Values(true); }
        public IList<ISourceValuePointer> GetServerProperties(uint eventHandlerId) { return Values(false); }
        public IList<ISourceValuePointer> GetUploadProperties(uint taskId) { return Values(true); }
        private static string Join(List<string> args)
        {
            return string.Join(",", args.ToArray());
        }
        public virtual void CreateJavaScript(StringCollection code, Dictionary<string, StringCollection> formSubmissions, string nextAction, string indent)
        {
            List<string> args = new List<string>();
            foreach (ParameterValue v in ParameterValues)
                args.Add(v.JavaScript(code));
            StringBuilder sb = new StringBuilder(indent);
            if (ActionCondition != null && !string.IsNullOrEmpty(ActionCondition.Expression))
                sb.Append("if(").Append(ActionCondition.CreateJavaScriptCode(code)).Append(") ");
            if (_method is MethodReturnMethod)
                sb.Append(((MethodReturnMethod)_method).IsAbort ? "{ JsonDataBinding.AbortEvent = true; return; }" : "return;");
            else if (_method is SetterPointer)
                sb.Append(((SetterPointer)_method).SetProperty.CreateJavaScript(code)).Append("=").Append(((SetterPointer)_method).Value.CreateJavaScriptCode(code)).Append(";");
            else
            {
                if (ReturnReceiver is ISourceValuePointer)
                    sb.Append(((ISourceValuePointer)ReturnReceiver).CreateJavaScript(code)).Append("=");
                sb.Append(PropertyPointer.JavaScriptReference(MethodOwner)).Append(".").Append(_method.MethodName).Append("(").Append(Join(args)).Append(");");
            }
            code.Add(sb.Append("\r\n").ToString());
        }
        public virtual void ExportPhpScriptCode(ActionBranch current, ActionBranch next, StringCollection methods, StringCollection code, JsMethodCompiler compiler)
        {
            List<string> args = new List<string>();
            foreach (ParameterValue v in ParameterValues)
                args.Add(v.Php(code));
            StringBuilder sb = new StringBuilder("\t");
            if (_method is SetterPointer)
                sb.Append(((SetterPointer)_method).SetProperty.GetPhpScriptReferenceCode(code)).Append("=").Append(args[0]).Append(";");
            else
            {
                if (ReturnReceiver != null)
                    sb.Append(ReturnReceiver.GetPhpScriptReferenceCode(code)).Append("=");
                sb.Append(MethodOwner.GetPhpScriptReferenceCode(code)).Append("->").Append(_method.MethodName).Append("(").Append(Join(args)).Append(");");
            }
            code.Add(sb.Append("\r\n").ToString());
        }
        public virtual void ExportCode(ActionBranch current, ActionBranch next, ILimnorCodeCompiler compiler, IMethodCompile method, CodeMemberMethod cm, CodeStatementCollection statements, bool debug)
        {
            List<CodeExpression> args = new List<CodeExpression>();
            foreach (ParameterValue v in ParameterValues)
                args.Add(v.Code(method, statements));
            if (_method is SetterPointer)
            {
                statements.Add(new CodeAssignStatement(((SetterPointer)_method).SetProperty.GetReferenceCode(method, statements, false), args[0]));
                return;
            }
            CodeExpression call = new CodeMethodInvokeExpression(MethodOwner.GetReferenceCode(method, statements, false), _method.MethodName, args.ToArray());
            if (ReturnReceiver != null)
                statements.Add(new CodeAssignStatement(ReturnReceiver.GetReferenceCode(method, statements, false), call));
            else
                statements.Add(call);
        }
    }

    /// <summary>An action that is a piece of script written as it is.</summary>
    public class ActionScript : IAction
    {
        private readonly string _script;
        private readonly EnumWebActionType _type;
        public ActionScript(string script, ClassPointer owner, MethodClass method, EnumWebActionType type)
        {
            _script = script;
            _type = type;
        }
        public EnumWebRunAt ScopeRunAt { get; set; }
        public IActionMethodPointer ActionMethod { get { return null; } }
        public IObjectPointer ReturnReceiver { get { return null; } }
        public MathNodeRoot ActionCondition { get { return null; } }
        public IList<ISourceValuePointer> GetClientProperties(uint eventHandlerId) { return new ISourceValuePointer[0]; }
        public IList<ISourceValuePointer> GetServerProperties(uint eventHandlerId) { return new ISourceValuePointer[0]; }
        public IList<ISourceValuePointer> GetUploadProperties(uint taskId) { return new ISourceValuePointer[0]; }
        public void CreateJavaScript(StringCollection code, Dictionary<string, StringCollection> formSubmissions, string nextAction, string indent) { }
        public void ExportCode(ActionBranch current, ActionBranch next, ILimnorCodeCompiler compiler, IMethodCompile method, CodeMemberMethod cm, CodeStatementCollection statements, bool debug) { }
        public void ExportPhpScriptCode(ActionBranch current, ActionBranch next, StringCollection methods, StringCollection code, JsMethodCompiler compiler)
        {
            if (_type == EnumWebActionType.WebServerPhp)
                code.Add(_script);
        }
    }

    /// <summary>Runs its actions for each item of a list, in the browser.</summary>
    public class MethodActionForeachAtClient : ActionClass, IMethodCompile
    {
        public MethodActionForeachAtClient(ClassPointer owner) : base(owner)
        {
            Actions = new List<IAction>();
        }
        public string MethodName { get; set; }
        public ISourceValuePointer Items { get; set; }
        public List<IAction> Actions { get; private set; }
        public void ExportJavaScriptCode(StringCollection code, StringCollection inline, JsMethodCompiler compiler)
        {
            code.Add("function " + MethodName + "() {\r\n\tvar items=" + Items.CreateJavaScript(code) + ";\r\n\tfor(var i=0;i<items.length;i++) {\r\n\t\tvar item=items[i];\r\n");
            foreach (IAction a in Actions)
                a.CreateJavaScript(code, compiler.FormSubmissions, null, "\t\t");
            code.Add("\t}\r\n}\r\n");
        }
    }

    /// <summary>Runs its actions for each item of a list, on the server.</summary>
    public class MethodActionForeachAtServer : ActionClass, IMethodCompile
    {
        public MethodActionForeachAtServer(ClassPointer owner) : base(owner)
        {
            Actions = new List<IAction>();
        }
        public string MethodName { get; set; }
        public PropertyPointer Items { get; set; }
        public List<IAction> Actions { get; private set; }
        public CodeMemberMethod MethodCode { get; set; }
        public void SetCompilerData(ILimnorCodeCompiler compiler) { }
        public void ExportCode(ILimnorCodeCompiler compiler, CodeMemberMethod cm, bool isServer)
        {
            CodeStatementCollection body = new CodeStatementCollection();
            foreach (IAction a in Actions)
                a.ExportCode(null, null, compiler, this, cm, body, false);
            CodeStatement[] inner = new CodeStatement[body.Count];
            body.CopyTo(inner, 0);
            cm.Statements.Add(new CodeSnippetStatement("foreach (var item in " + Items.CodeName + ") {"));
            cm.Statements.AddRange(inner);
            cm.Statements.Add(new CodeSnippetStatement("}"));
        }
        public void ExportPhpScriptCode(StringCollection methods, StringCollection code, JsMethodCompiler compiler)
        {
            code.Add("\tforeach(" + Items.GetPhpScriptReferenceCode(code) + " as $item) {\r\n");
            foreach (IAction a in Actions)
                a.ExportPhpScriptCode(null, null, methods, code, compiler);
            code.Add("\t}\r\n");
        }
    }

    /// <summary>A method of the designed class: a list of steps.</summary>
    public class MethodClass : IMethodCompile, IActionMethodPointer
    {
        private Dictionary<uint, IAction> _actions;
        private List<ISourceValuePointer> _uploads = new List<ISourceValuePointer>();
        private List<ISourceValuePointer> _downloads = new List<ISourceValuePointer>();
        public MethodClass(ClassPointer owner)
        {
            Class = owner;
            Parameters = new List<ParameterClass>();
            ActionList = new BranchList(this);
        }
        public ClassPointer Class { get; private set; }
        public string MethodName { get; set; }
        public string Name { get { return MethodName; } set { MethodName = value; } }
        public string CodeName { get { return MethodName; } }
        public string Description { get; set; }
        public uint MethodID { get; set; }
        public EnumMethodWebUsage WebUsage { get; set; }
        public List<ParameterClass> Parameters { get; set; }
        public int ParameterCount { get { return Parameters.Count; } }
        public Type ReturnType { get; set; }
        public BranchList ActionList { get; set; }
        public CodeMemberMethod MethodCode { get; set; }
        public bool DoNotCompile { get; set; }
        public bool IsRemotingServiceMethod { get; set; }
        /// <summary>As an action's method: a call of this method of the class.</summary>
        public IObjectPointer Owner { get; set; }
        public void SetCompilerData(ILimnorCodeCompiler compiler) { }
        public void LoadActionInstances() { }
        public void SetActions(Dictionary<uint, IAction> actions)
        {
            _actions = actions;
        }
        public List<IAction> GetActions()
        {
            List<IAction> l = new List<IAction>();
            foreach (ActionBranch b in ActionList)
                b.CollectActions(l);
            return l;
        }
        /// <summary>The methods of the class that this method's actions call.</summary>
        public void GetCustomMethods(List<MethodClass> methods)
        {
            foreach (IAction a in GetActions())
            {
                MethodClass m = a.ActionMethod as MethodClass;
                if (m != null && !methods.Contains(m))
                    methods.Add(m);
            }
        }
        /// <summary>Finds the browser values its server actions read (uploads) and the server values its browser actions read (downloads).</summary>
        public void CollectSourceValues(uint taskId)
        {
            _uploads = new List<ISourceValuePointer>();
            _downloads = new List<ISourceValuePointer>();
            bool server = RunsAtServer;
            foreach (IAction a in GetActions())
            {
                if (server)
                    _uploads.AddRange(a.GetClientProperties(taskId));
                else
                    _downloads.AddRange(a.GetServerProperties(taskId));
            }
        }
        protected internal virtual bool RunsAtServer { get { return false; } }
        public IList<ISourceValuePointer> UploadProperties { get { return _uploads; } }
        public IList<ISourceValuePointer> DownloadProperties { get { return _downloads; } }
        private string ParameterList(string prefix)
        {
            List<string> l = new List<string>();
            foreach (ParameterClass p in Parameters)
                l.Add(prefix + p.Name);
            return string.Join(",", l.ToArray());
        }
        /// <summary>The method's browser code: its statements go inline.</summary>
        public virtual void ExportJavaScriptCode(StringCollection code, StringCollection inline, JsMethodCompiler compiler)
        {
            foreach (IAction a in GetActions())
                a.CreateJavaScript(inline, compiler.FormSubmissions, null, Indentation.GetIndent());
        }
        /// <summary>The method as a PHP function, written into methods.</summary>
        public virtual void ExportPhpScriptCode(StringCollection methods, StringCollection code, JsMethodCompiler compiler)
        {
            StringCollection body = new StringCollection();
            foreach (IAction a in GetActions())
                a.ExportPhpScriptCode(null, null, methods, body, compiler);
            methods.Add("function " + CodeName + "(" + ParameterList("$") + ")\r\n{\r\n");
            foreach (string s in body)
                methods.Add(s);
            methods.Add("}\r\n");
        }
        /// <summary>The method's statements, added to cm.</summary>
        public virtual void ExportCode(ILimnorCodeCompiler compiler, CodeMemberMethod cm, bool isServer)
        {
            foreach (IAction a in GetActions())
                a.ExportCode(null, null, compiler, this, cm, cm.Statements, false);
        }
    }

    /// <summary>Compiles a method into JavaScript or PHP.</summary>
    public class JsMethodCompiler
    {
        public JsMethodCompiler(IMethodCompile method, ClassPointer owner, bool debug, Dictionary<string, StringCollection> formSubmissions, bool forServer)
        {
            Method = method;
            Debug = debug;
            FormSubmissions = formSubmissions;
            ForServer = forServer;
        }
        public IMethodCompile Method { get; private set; }
        public bool Debug { get; private set; }
        public Dictionary<string, StringCollection> FormSubmissions { get; private set; }
        public bool ForServer { get; private set; }
    }

    /// <summary>The indentation of generated script.</summary>
    public static class Indentation
    {
        private static int _level;
        public static int GetIndentation() { return _level; }
        public static void SetIndentation(int level) { _level = level; }
        public static void IndentIncrease() { _level++; }
        public static void IndentDecrease() { if (_level > 0) _level--; }
        public static string GetIndent() { return new string('\t', _level); }
    }

    /// <summary>An event of something the design refers to.</summary>
    public interface IEvent
    {
        IObjectPointer Owner { get; }
        string Name { get; }
        DataTypePointer EventHandlerType { get; }
        List<NamedDataType> GetEventParameters();
        List<ParameterClass> GetParameters(MethodClass method);
    }

    /// <summary>An event described in the program's event tree, with its id.</summary>
    public interface IEventInfoTree
    {
        int GetEventId();
    }

    /// <summary>An event that a type declares.</summary>
    public class EventPointer : IEvent
    {
        public EventPointer(IObjectPointer owner, EventInfo info)
        {
            Owner = owner;
            Info = info;
        }
        public IObjectPointer Owner { get; private set; }
        public EventInfo Info { get; private set; }
        public string Name { get { return Info.Name; } }
        public DataTypePointer EventHandlerType { get { return new DataTypePointer(Info.EventHandlerType); } }
        public ParameterInfo[] Parameters { get { return Info.EventHandlerType.GetMethod("Invoke").GetParameters(); } }
        public List<NamedDataType> GetEventParameters()
        {
            List<NamedDataType> l = new List<NamedDataType>();
            foreach (ParameterInfo p in Parameters)
                l.Add(new NamedDataType(p.ParameterType, p.Name));
            return l;
        }
        public List<ParameterClass> GetParameters(MethodClass method)
        {
            return new EventClass(Name, GetEventParameters().ToArray()).GetParameters(method);
        }
    }

    /// <summary>An event that the designed class declares.</summary>
    public class EventClass
    {
        public EventClass(string name, params NamedDataType[] parameters)
        {
            Name = name;
            Parameters = new List<NamedDataType>(parameters);
        }
        public string Name { get; private set; }
        public List<NamedDataType> Parameters { get; private set; }
        public List<ParameterClass> GetParameters(MethodClass method)
        {
            List<ParameterClass> l = new List<ParameterClass>();
            foreach (NamedDataType p in Parameters)
                l.Add(new ParameterClass(p.DataType, p.Name, method));
            return l;
        }
    }

    public class CustomEventPointer : IEvent
    {
        public CustomEventPointer(IObjectPointer owner, EventClass e)
        {
            Owner = owner;
            Event = e;
        }
        public IObjectPointer Owner { get; private set; }
        public EventClass Event { get; private set; }
        public string Name { get { return Event.Name; } }
        public DataTypePointer EventHandlerType { get { return new DataTypePointer(typeof(EventHandler)); } }
        public List<NamedDataType> GetEventParameters() { return Event.Parameters; }
        public List<ParameterClass> GetParameters(MethodClass method) { return Event.GetParameters(method); }
    }

    /// <summary>A step of an event handler: an action of the class, by id.</summary>
    public class TaskID
    {
        public TaskID(uint taskId)
        {
            TaskId = taskId;
        }
        public uint TaskId { get; private set; }
        public int TaskOrder { get; set; }
        public override string ToString()
        {
            return "task " + TaskId.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A step of an event handler that is a handler method.</summary>
    public class HandlerMethodID : TaskID
    {
        public HandlerMethodID(MethodClass method) : base(method.MethodID)
        {
            HandlerMethod = method;
        }
        public MethodClass HandlerMethod { get; private set; }
    }

    public class TaskIdList : List<TaskID>
    {
        /// <summary>Numbers the steps in list order.</summary>
        public void SetTaskOrder()
        {
            for (int i = 0; i < Count; i++)
                this[i].TaskOrder = i;
        }
    }

    [Flags]
    public enum EnumBlockProcess { None = 0, Upload = 1 }
    public enum EnumWebHandlerBlockType { Normal, Confirm }

    /// <summary>
    /// One round trip of a web event: browser steps (Sect0), server steps (Sect1), then browser
    /// steps that use what the server sent back (Sect2).
    /// </summary>
    public class WebHandlerBlock
    {
        public WebHandlerBlock()
        {
            Sect0 = new List<TaskID>();
            Sect1 = new List<TaskID>();
            Sect2 = new List<TaskID>();
        }
        public List<TaskID> Sect0 { get; private set; }
        public List<TaskID> Sect1 { get; private set; }
        public List<TaskID> Sect2 { get; private set; }
        public EnumBlockProcess BlockProcess { get; set; }
        public EnumWebHandlerBlockType BlockType { get; set; }
    }

    public class WebHandlerBlockList : List<WebHandlerBlock>
    {
        public WebHandlerBlockList()
        {
            ServerStates = new PropertyPointerList();
        }
        /// <summary>Server values that every round trip sends back.</summary>
        public PropertyPointerList ServerStates { get; private set; }
    }

    /// <summary>The handler of one event: its steps.</summary>
    public class EventAction
    {
        public EventAction(IEvent e, uint handlerId)
        {
            Event = e;
            EventHandlerId = handlerId;
            TaskIDList = new TaskIdList();
        }
        public IEvent Event { get; private set; }
        public uint EventHandlerId { get; private set; }
        public TaskIdList TaskIDList { get; private set; }
        public bool CompileToFunction { get; set; }
        /// <summary>The action that attaches this handler to an event at run time, if any.</summary>
        public uint AssignActionId { get; set; }
        public uint GetAssignActionId() { return AssignActionId; }
        public string EventName { get { return Event.Name; } }
        public string EventHandlerName { get { return Event.Owner.CodeName + "_" + Event.Name; } }
        public string GetLocalHandlerName()
        {
            return AssignActionId != 0 ? GetAttachFunctionName(AssignActionId) : "f_" + EventHandlerName;
        }
        public static string GetAttachFunctionName(uint actionId)
        {
            return "a" + actionId.ToString("x", CultureInfo.InvariantCulture);
        }
        /// <summary>An event of something that is not an HTML element (a data set's, say).</summary>
        public bool IsExtendWebClientEvent()
        {
            object o = Event.Owner.ObjectInstance;
            return !(o is IWebClientControl || o is IWebPage || Event.Owner is HtmlElement_Base);
        }
        public bool IsWebMouseKeyboardEvent()
        {
            string n = Event.Name;
            return n == "onclick" || n == "ondblclick" || n.StartsWith("onmouse", StringComparison.Ordinal) || n.StartsWith("onkey", StringComparison.Ordinal) || n == "onenterkey";
        }
        private static bool AtServer(TaskID t, ClassPointer owner)
        {
            HandlerMethodID h = t as HandlerMethodID;
            if (h != null)
                return h.HandlerMethod is LimnorDesigner.Event.WebClientEventHandlerMethodServerActions;
            IAction a;
            return owner.GetActions().TryGetValue(t.TaskId, out a) && a.ScopeRunAt == EnumWebRunAt.Server;
        }
        /// <summary>Splits the steps into round trips: browser steps until the first server
        /// step, the server steps, then browser steps until the next server step.</summary>
        public WebHandlerBlockList CreateWebClientHandlerActionBlocks(ClassPointer owner)
        {
            WebHandlerBlockList blocks = new WebHandlerBlockList();
            WebHandlerBlock b = null;
            foreach (TaskID t in TaskIDList)
            {
                bool server = AtServer(t, owner);
                if (b == null || (server && b.Sect2.Count > 0))
                {
                    b = new WebHandlerBlock();
                    blocks.Add(b);
                }
                if (server)
                {
                    b.Sect1.Add(t);
                    b.BlockProcess = EnumBlockProcess.Upload;
                }
                else if (b.Sect1.Count > 0)
                    b.Sect2.Add(t);
                else
                    b.Sect0.Add(t);
            }
            return blocks;
        }
    }

    public static class CompilerUtil
    {
        /// <summary>The name under which an event parameter travels between browser and server.</summary>
        public static string CreateJsCodeName(IEvent e, string name)
        {
            return e.Owner.CodeName + "_" + e.Name + "_" + name;
        }
    }
}
