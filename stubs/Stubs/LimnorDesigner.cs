// Stand-in for the program's designer (LimnorDesigner), which is far larger than its callers here:
// only the members that the parts call. The designer loader loads a .limnor file (an XML element
// with the root component's name and text) as a form on a design surface; the dialogs are plain
// forms.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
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

namespace LimnorDesigner.ResourcesManager
{
    public static class DlgResMan
    {
        public static void EditResources(IWin32Window owner, LimnorProject project)
        {
            new PlainDialog("Resources of " + project.ProjectName, "Resource").ShowDialog(owner);
        }
    }
}

namespace LimnorDesigner.Remoting
{
    public class DlgUpdateWebServices : PlainDialog
    {
        public DlgUpdateWebServices() : base("Update web services", "Service") { }
    }
}

namespace LimnorDesigner.EventMap
{
    public class EventPathHolder : UserControl
    {
    }
}
