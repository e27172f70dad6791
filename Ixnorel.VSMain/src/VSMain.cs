/*
 * Hosts a visual-programming designer inside Visual Studio as a package. It registers an editor
 * factory for the .limnor extension, a tutorial tool window and a set of menu commands, and sends
 * each command either to a dialog or to the currently active designer loader. A static constructor
 * runs once per type load: it registers the built-in designers and starts a one-second timer that
 * adds the designer assembly's file version to the About window's caption. Initialize must run
 * after the package is sited, because SetupCommandHandlers asks the shell for IMenuCommandService.
 * Each registered command gets an execute handler and a BeforeQueryStatus handler. Most handlers
 * read shared static state: LimnorXmlDesignerLoader.ActiveDesignerLoader and the active project.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using EnvDTE;
using LimnorDesigner;
using WindowsUtility;
using System.Windows.Forms.Design;
using XmlUtility;
using VPL;
using System.Collections.Generic;
using System.Reflection;
using MathExp;
using IxlaNo;
using IxlaNo.Designer;
using WindowsManager;
using LimnorDesigner.WindowsManager;
using FormComponents;
using ApplicationConfig;
using VSPrj;
using LimnorDesigner.Property;
using LimnorDesigner._Build;
using FormComponents.WindowsManager;
using LimnorDesigner.Web;
namespace Ixnorel.VSMain
{
    /// <summary>
    /// Connects IDesignerSerializationService to whatever ComponentSerializationService the given
    /// provider supplies. The service is looked up on every call rather than cached, so the
    /// provider must be able to supply it whenever Serialize or Deserialize runs.
    /// </summary>
    public class DesignerSerializationService : IDesignerSerializationService
    {
        private System.IServiceProvider serviceProvider;
        public DesignerSerializationService(System.IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }
        /// <summary>
        /// Accepts only a SerializationStore, such as one returned by Serialize below, and hands it
        /// to the component serialization service to recreate the objects. Any other input,
        /// including null, yields an empty array.
        /// </summary>
        public ICollection Deserialize(object serializationData)
        {
            SerializationStore data = serializationData as SerializationStore;
            if (data != null)
            {
                ComponentSerializationService componentSerializationService = serviceProvider.GetService(typeof(ComponentSerializationService)) as ComponentSerializationService;
                return componentSerializationService.Deserialize(data);
            }

            return new object[0];
        }

        /// <summary>
        /// Serializes only the Control instances in objects and skips every other component. A
        /// collection with no controls therefore produces a store with nothing written into it. The
        /// store comes from the serializer's CreateStore, and the same instance that the using
        /// block wraps is the one returned.
        /// </summary>
        public object Serialize(System.Collections.ICollection objects)
        {
            ComponentSerializationService serializer = serviceProvider.GetService(typeof(ComponentSerializationService)) as ComponentSerializationService;
            SerializationStore store = null;
            using (SerializationStore serializationStore = serializer.CreateStore())
            {
                foreach (object comp in objects)
                    if (comp is Control)
                    {
                        serializer.Serialize(serializationStore, comp);
                    }
                store = serializationStore;
            }
            return store;
        }
    }
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF) to do it:
    /// it derives from the Package class that provides the implementation of the IVsPackage interface
    /// and uses the registration attributes defined in the framework to register itself and its
    /// components with the shell. These attributes tell the pkgdef creation utility what data to put
    /// into .pkgdef file.</para>
    /// <para>To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.</para>
    /// </remarks>
    [DefaultRegistryRoot(@"Software\Microsoft\AppEnv\9.0\Apps\Limnor")]
    [ProvideLoadKey("Standard", "1.0.0.0", "Limnor Studio", "Ixnorel Enterprises", 97)]
    [ProvideMenuResource(1000, 1)]
    [ProvideEditorExtension(typeof(EditorFactory), ".limnor", 50, ProjectGuid = "{A2FE74E1-B743-11d0-AE1A-00A0C90FFFC3}", TemplateDir = "..\\..\\Templates", NameResourceID = 105, DefaultName = "VSMain")]
    [ProvideKeyBindingTable(GuidList.guidVSMainEditorFactoryString, 102)]
    [ProvideEditorLogicalView(typeof(EditorFactory), "{7651a702-06e5-11d1-8ebd-00a0c90f26ea}")]
    [Guid(GuidList.guidVSMainPkgString)]
    [InstalledProductRegistration(false, "#110", "#112", "5.0", IconResourceID = 400)]//this is required so "Extensions Manager" can see this extension
    [ProvideToolWindow(typeof(TutorialPane), Style = VsDockStyle.Linked, Window = "AE98D1AC-6CCC-4b5f-91E2-DDD3EC10011F")]
    //Registers a new tool window with the shell.
    [PackageRegistration(UseManagedResourcesOnly = true)]
    public sealed class LimnorStudioPackage : Package
    {
        #region About box
        /// <summary>
        /// Caption that onCheckAbout looks for among top-level windows. It must equal the About
        /// window's title, because FindWindowEx matches the whole caption rather than part of it.
        /// </summary>
        private const string LimnorTitle = "About Limnor Studio";
        /// <summary>
        /// Handle of the About window most recently retitled. It is shared by all timer ticks so
        /// the same handle is not retitled twice. An About window opened later gets a new handle
        /// and is updated once.
        /// </summary>
        private static IntPtr _hAbout = IntPtr.Zero;
        /// <summary>
        /// One-second polling timer started in the static constructor. Holding it in a static field
        /// keeps it referenced for the life of the type, so it is not collected while it should
        /// still fire.
        /// </summary>
        private static System.Threading.Timer _tmWatchAbout;
        /// <summary>
        /// Timer callback, run on a thread-pool thread. A null parent and null child-after make
        /// FindWindowEx search top-level windows for the exact caption LimnorTitle. After a window
        /// is retitled, its caption no longer equals LimnorTitle, so later ticks find nothing until
        /// another window carries that caption again.
        /// </summary>
        private static void onCheckAbout(object v)
        {
            IntPtr h = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, LimnorTitle);
            if (h != IntPtr.Zero && h != _hAbout)
            {
                _hAbout = h;
                string ver = "?";
                Assembly a = typeof(TreeViewObjectExplorer).Assembly;
                // Only the first AssemblyFileVersionAttribute is read, taken from the assembly
                // that defines TreeViewObjectExplorer. If there is none, ver stays "?", so the
                // caption ends in "build# ?".
                object[] atts = a.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                if (atts != null)
                {
                    if (atts.Length > 0)
                    {
                        AssemblyFileVersionAttribute att = (AssemblyFileVersionAttribute)atts[0];
                        ver = att.Version;
                    }
                }
                // The new caption is LimnorTitle, then " - 5.0 build# ", then ver. The invariant
                // culture keeps that text independent of the user's locale settings.
                NativeMethods.SetWindowText(h, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} - 5.0 build# {1}", LimnorTitle, ver));
            }
        }
        #endregion
        #region Designers
        /// <summary>
        /// Runs once, before the first instance is created or any static member is used. The
        /// excluded designer name is registered before LoadDesigners receives the built-in list. A
        /// due time of 0 makes the first About check run immediately, then every 1000 ms.
        /// </summary>
        static LimnorStudioPackage()
        {
            VisualProgrammingDesigner.AddExcludedDesigner("XHost.FormViewer");
            _tmWatchAbout = new System.Threading.Timer(onCheckAbout, null, 0, 1000);
            VisualProgrammingDesigner.LoadDesigners(BuiltInDesigners);
        }
        /// <summary>
        /// Builds a new list of the three built-in designer types on each read. Both the static
        /// constructor and cmdidManVPSCallBack use it, so adding a type here changes both the
        /// loaded designers and the designer dialog.
        /// </summary>
        private static List<Type> BuiltInDesigners
        {
            get
            {
                List<Type> lst = new List<Type>();
                lst.Add(typeof(FormViewer));
                lst.Add(typeof(ObjectExplorerView));
                lst.Add(typeof(LimnorDesigner.EventMap.EventPathHolder));
                return lst;
            }
        }
        #endregion

        /// <summary>
        /// Uses the DesignUtil.GetActiveLimnorProject delegate when one is assigned; otherwise it
        /// falls back to the static LimnorProject.ActiveProject. It can return null, and every
        /// caller in this class checks for that. Status handlers that read
        /// LimnorProject.ActiveProject directly do not consult the delegate, so their answer can
        /// differ from this method's.
        /// </summary>
        public static LimnorProject GetActiveProject()
        {
            if (DesignUtil.GetActiveLimnorProject != null)
            {
                return DesignUtil.GetActiveLimnorProject();
            }
            return LimnorProject.ActiveProject;
        }

        #region Fields
        /// <summary>
        /// Created and registered in Initialize. The package keeps this reference for as long as it
        /// exists.
        /// </summary>
        private EditorFactory editorFactory;
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public LimnorStudioPackage()
        {
            // Runs before the package is sited, so only work that needs no shell service belongs
            // in the constructor.
            System.Diagnostics.Trace.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));
            // Array order matters. SetupCommandHandlers gives tutorial i the command ID 2072 + i,
            // and tutorialCallBack maps the ID back to the index, so entry 0 answers ID 2072 and
            // entry 18 answers ID 2090. Changing the length changes how many tutorial commands are
            // registered.
            _tutorials = new TutorialLoader[19];
            _tutorials[0] = new TutorialLoader("Create Windows Application");
            _tutorials[1] = new TutorialLoader("Create and Use Actions");
            _tutorials[2] = new TutorialLoader("Use Property in Actions");
            _tutorials[3] = new TutorialLoader("Use Expression in Actions");
            _tutorials[4] = new TutorialLoader("Create Method Execution Actions");
            _tutorials[5] = new TutorialLoader("Use Event Parameters in Actions");
            _tutorials[6] = new TutorialLoader("Math Expression");
            _tutorials[7] = new TutorialLoader("Create and Use New Pages");
            _tutorials[8] = new TutorialLoader("Create Kiosk Application");
            _tutorials[9] = new TutorialLoader("Create Properties");
            _tutorials[10] = new TutorialLoader("Create Methods");
            _tutorials[11] = new TutorialLoader("Create Events");
            _tutorials[12] = new TutorialLoader("Multi-Threads");
            _tutorials[13] = new TutorialLoader("Use Drawings");
            _tutorials[14] = new TutorialLoader("Use Databases");
            _tutorials[15] = new TutorialLoader("Use Data Binding");
            _tutorials[16] = new TutorialLoader("Create Library");
            _tutorials[17] = new TutorialLoader("Use .Net and ActiveX Libraries");
            _tutorials[18] = new TutorialLoader("Use Static Members");
        }
        #endregion

        #region Package Members

        /// <summary>
        /// The shell calls this after siting the package. base.Initialize must come first so that
        /// GetService can reach shell services, including the IMenuCommandService that
        /// SetupCommandHandlers needs.
        /// </summary>
        protected override void Initialize()
        {
            System.Diagnostics.Trace.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));

            base.Initialize();

            // Add our command handlers for menu (commands must exist in the .vsct file)
            editorFactory = new EditorFactory(this);
            // Registering the factory lets the shell open files with the registered extension in
            // this package's editor.
            this.RegisterEditorFactory(editorFactory);
            SetupCommandHandlers();
        }
        #endregion
        #region Command handlers

        /// <summary>
        /// Opens the resource editor for the active project, with null as the first argument. Does
        /// nothing when GetActiveProject returns null.
        /// </summary>
        private void cmdidResourcesManagerCallBack(object sender, EventArgs e)
        {
            LimnorProject prj = GetActiveProject();
            if (prj != null)
            {
                LimnorDesigner.ResourcesManager.DlgResMan.EditResources(null, prj);
            }
        }
        /// <summary>
        /// Asks the active designer loader to add a WCF service, and does nothing when no loader is
        /// active. Its status handler, onQueryLicenseManagerCallBack, enables the command from the
        /// active project rather than from the loader.
        /// </summary>
        private void cmdidCreateWcfProxyCallBack(object sender, EventArgs e)
        {
            if (LimnorXmlDesignerLoader.ActiveDesignerLoader != null)
                LimnorXmlDesignerLoader.ActiveDesignerLoader.AddWcfService();
        }

        /// <summary>
        /// Passes the active project's GUID and name to a new CopyProtector before calling
        /// IssueLicense with a null argument. Does nothing when no project is active.
        /// </summary>
        private void cmdidLicenseManagerCallBack(object sender, EventArgs e)
        {
            LimnorProject prj = GetActiveProject();
            if (prj != null)
            {
                Limnor.CopyProtection.CopyProtector copy = new Limnor.CopyProtection.CopyProtector();
                copy.SetApplicationGuid(prj.ProjectGuid);
                copy.SetApplicationName(prj.ProjectName);
                copy.IssueLicense(null);
            }
        }
        /// <summary>
        /// Needs both an active project and an active designer loader before adding the item
        /// through that loader's ViewerHolder. These are the same two conditions
        /// onAddToolboxItemCallBack checks to enable the command.
        /// </summary>
        private void cmdidAddToolboxItemCallBack(object sender, EventArgs e)
        {
            LimnorProject prj = GetActiveProject();
            if (prj != null)
            {
                LimnorXmlDesignerLoader dl = LimnorXmlDesignerLoader.ActiveDesignerLoader;
                if (dl != null)
                {
                    dl.ViewerHolder.AddToolboxItem();
                }
            }
        }

        /// <summary>
        /// Opens the source compiler dialog. It needs no project, and its status handler always
        /// enables it.
        /// </summary>
        private void cmdidSourceCompilerCallBack(object sender, EventArgs e)
        {
            DialogCompileCode.StartSourceCompiler();
        }

        /// <summary>
        /// Opens the DLL copy dialog. It shares the always-enabled status handler with the source
        /// compiler command.
        /// </summary>
        private void cmdidUpdateDLLCallBack(object sender, EventArgs e)
        {
            DialogCopyDLL.StartDialogue();
        }

        /// <summary>
        /// When a project is active, shows the connection manager in project scope with its cancel
        /// option disabled. The ShowDialog result is not read.
        /// </summary>
        private void cmdidDatabaseConnectionsCallBack(object sender, EventArgs e)
        {
            LimnorProject prj = GetActiveProject();
            if (prj != null)
            {
                DlgConnectionManager dlg = new DlgConnectionManager();
                dlg.UseProjectScope = true;
                dlg.EnableCancel(false);
                dlg.ShowDialog();
            }
        }
        /// <summary>
        /// Loads the designers dialog from BuiltInDesigners, which builds a fresh list for this
        /// call.
        /// </summary>
        private void cmdidManVPSCallBack(object sender, EventArgs e)
        {
            LimnorDesigner.DlgDesigners dlg = new LimnorDesigner.DlgDesigners();
            dlg.LoadData(BuiltInDesigners);
            dlg.ShowDialog();
        }
        /// <summary>
        /// Unlike the add and remove web service commands, this acts only when no designer loader
        /// is active. That matches onQueryUpdateWebServiceCallBack, which enables it only in that
        /// state.
        /// </summary>
        private void updateWebServiceCallBack(object sender, EventArgs e)
        {
            if (LimnorXmlDesignerLoader.ActiveDesignerLoader == null)
            {
                LimnorDesigner.Remoting.DlgUpdateWebServices dlg = new LimnorDesigner.Remoting.DlgUpdateWebServices();
                dlg.ShowDialog();
            }
        }
        /// <summary>
        /// Commands 16 and 17 share onQueryAddWebServiceCallBack, so this is enabled exactly when a
        /// designer loader is active.
        /// </summary>
        private void removeWebServiceCallBack(object sender, EventArgs e)
        {
            if (LimnorXmlDesignerLoader.ActiveDesignerLoader != null)
                LimnorXmlDesignerLoader.ActiveDesignerLoader.ManageWebService();
        }
        /// <summary>
        /// Adds a web service through the active designer loader, and does nothing when no loader
        /// is active.
        /// </summary>
        private void addWebServiceCallBack(object sender, EventArgs e)
        {
            if (LimnorXmlDesignerLoader.ActiveDesignerLoader != null)
            {
                LimnorXmlDesignerLoader.ActiveDesignerLoader.AddWebService();
            }
        }

        /// <summary>
        /// click event handler for Manage MySQL menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void manageMySQLCallBack(object sender, EventArgs e)
        {
            // The Connection is filled only after the dialog returns OK, taking both its
            // connection string and its type from the dialog before dlgDatabase loads it. On any
            // other result the Connection is left unused.
            Connection c = new Connection();
            DlgMySQL d = new DlgMySQL();
            if (d.ShowDialog() == DialogResult.OK)
            {
                dlgDatabase db = new dlgDatabase();
                c.ConnectionString = d.ConnectionString;
                c.DatabaseType = d.ConnectionType;
                db.LoadData(c);
                db.ShowDialog();
            }
        }

        private void manageAccessCallBack(object sender, EventArgs e)
        {
            dlgDBAccess dlg = new dlgDBAccess();
            // Switches the dialog into database-edit mode before it is shown. On OK, its values
            // sRet, sDBPass, sUser and sPass are passed in that order to LoadAccess, so the order
            // must match that method's parameters.
            dlg.SetForDatabaseEdit();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                dlgDatabase ddb = new dlgDatabase();
                ddb.LoadAccess(dlg.sRet, dlg.sDBPass, dlg.sUser, dlg.sPass);
                ddb.ShowDialog();
            }
        }
        /// <summary>
        /// before query event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onQueryLicenseManagerCallBack(object sender, EventArgs e)
        {
            // The cast relies on the sender being the OleMenuCommand created in addCommand. This
            // handler serves commands 21, 22 and 25, enabling them whenever
            // LimnorProject.ActiveProject is set.
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Enabled = (LimnorProject.ActiveProject != null);
        }
        private void onQuerySourceCompilerCallBack(object sender, EventArgs e)
        {
            // Always enabled; serves commands 23 and 24.
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Enabled = true;
        }

        /// <summary>
        /// before query event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onAddToolboxItemCallBack(object sender, EventArgs e)
        {
            // Enabled only when there is both an active project and an active designer loader, the
            // same checks cmdidAddToolboxItemCallBack makes before acting.
            bool enable = false;
            LimnorProject prj = GetActiveProject();
            if (prj != null)
            {
                LimnorXmlDesignerLoader dl = LimnorXmlDesignerLoader.ActiveDesignerLoader;
                enable = (dl != null);
            }
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Enabled = enable;
        }

        private void onQueryManageAccessCallBack(object sender, EventArgs e)
        {

        }

        private void onQueryManageMySQLCallBack(object sender, EventArgs e)
        {

        }

        private void onQueryAddWebServiceCallBack(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Enabled = (LimnorXmlDesignerLoader.ActiveDesignerLoader != null);
        }
        private void onQueryUpdateWebServiceCallBack(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            // Enabled only while no designer loader is active, which is the opposite of commands
            // 16 and 17.
            mc.Enabled = (LimnorXmlDesignerLoader.ActiveDesignerLoader == null);
        }

        private void onQuerycmdidManVPSCallBack(object sender, EventArgs e)
        {

        }

        private void onQueryDatabaseConnectionsCallBack(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            // Reads LimnorProject.ActiveProject directly, while the matching execute handler uses
            // GetActiveProject.
            mc.Enabled = (LimnorProject.ActiveProject != null);
        }
        #endregion
        #region Helper functions

        /// <summary>
        /// Initialize the command handler
        /// </summary>
        internal void SetupCommandHandlers()
        {
            //set up the handlers for the project and file context menus
            IMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as IMenuCommandService;
            // Without a menu command service, no command in this method is registered.
            if (null != mcs)
            {
                // Each number is combined with guidVSMainCmdSet to form the CommandID. Some status
                // handlers are shared, for example 16 with 17, and 21 with 22 and 25.
                addCommand(mcs, GuidList.guidVSMainCmdSet, 273, viewLogCallBack, onQueryViewLog);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 272, viewErrCallBack, onQueryViewErr);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 8, manageAccessCallBack, onQueryManageAccessCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 7, manageMySQLCallBack, onQueryManageMySQLCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 16, addWebServiceCallBack, onQueryAddWebServiceCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 17, removeWebServiceCallBack, onQueryAddWebServiceCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 18, updateWebServiceCallBack, onQueryUpdateWebServiceCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 19, cmdidManVPSCallBack, onQuerycmdidManVPSCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 20, cmdidDatabaseConnectionsCallBack, onQueryDatabaseConnectionsCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 21, cmdidLicenseManagerCallBack, onQueryLicenseManagerCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 9, cmdidAddToolboxItemCallBack, onAddToolboxItemCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 22, cmdidResourcesManagerCallBack, onQueryLicenseManagerCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 25, cmdidCreateWcfProxyCallBack, onQueryLicenseManagerCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 23, cmdidSourceCompilerCallBack, onQuerySourceCompilerCallBack);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 24, cmdidUpdateDLLCallBack, onQuerySourceCompilerCallBack);
                // Commands 275, 277 and 278 are registered, but their status handlers keep them
                // hidden and disabled.
                addCommand(mcs, GuidList.guidVSMainCmdSet, 275, ProjectExplorerCallBack, onQueryProjectExplorer);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 277, CreateAdminCallBack, onQueryCreateAdmin);
                addCommand(mcs, GuidList.guidVSMainCmdSet, 278, AppMapCallBack, onQueryAppMap);
                // Tutorial IDs start at 2050 + 22 = 2072. With 19 tutorials they run from 2072 to
                // 2090, and tutorialCallBack subtracts the same base.
                int tid = 2050 + 22;
                for (int i = 0; i < _tutorials.Length; i++)
                {
                    // All tutorial commands share one execute handler, which tells them apart by
                    // CommandID.ID.
                    addCommand(mcs, GuidList.guidVSMainCmdSet, tid + i, tutorialCallBack, tutorialQueryCallBack);
                }
            }
        }

        /// <summary>
        /// Opens the log only when MathNode reports that it exists; otherwise it shows a message.
        /// The status handler already disables the command in that case, so the message appears
        /// only if the file's state changes between the status query and the click.
        /// </summary>
        private void viewLogCallBack(object sender, EventArgs e)
        {
            if (MathExp.MathNode.LogFileExist())
            {
                MathExp.MathNode.ViewLog();
            }
            else
            {
                MessageBox.Show("Current log file is empty");
            }
        }

        /// <summary>
        /// Same pattern as viewLogCallBack, applied to the error log file.
        /// </summary>
        private void viewErrCallBack(object sender, EventArgs e)
        {
            if (MathExp.MathNode.ErrorFileExist())
            {
                MathExp.MathNode.ViewErrorLog();
            }
            else
            {
                MessageBox.Show("Current error log file is empty");
            }
        }

        /// <summary>
        /// Builds the CommandID from the group and number, attaches the execute handler, subscribes
        /// the status handler to BeforeQueryStatus only when one is given, and registers the
        /// command with the service. No caller here keeps the returned command.
        /// </summary>
        private static OleMenuCommand addCommand(IMenuCommandService mcs, Guid menuGroup, Int32 cmdID, EventHandler commandEvent, EventHandler queryEvent)
        {
            // Create the handler for the OnMenuCommand event
            CommandID menuCommandID = new CommandID(menuGroup, cmdID);
            OleMenuCommand menuItem = new OleMenuCommand(commandEvent, menuCommandID);

            // Hook the QueryStatus event if there is a handler for it
            if (queryEvent != null) menuItem.BeforeQueryStatus += queryEvent;

            // Add the handler to the list
            mcs.AddCommand(menuItem);
            return menuItem;
        }

        private void ProjectExplorerCallBack(object sender, EventArgs e)
        {

        }
        private void CreateAdminCallBack(object sender, EventArgs e)
        {

        }

        private void AppMapCallBack(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Keeps command 275 hidden and disabled each time the shell queries its status.
        /// </summary>
        private void onQueryProjectExplorer(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Visible = false;
            mc.Enabled = false;
        }

        /// <summary>
        /// Keeps command 277 hidden and disabled each time the shell queries its status.
        /// </summary>
        private void onQueryCreateAdmin(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Visible = false;
            mc.Enabled = false;
        }

        /// <summary>
        /// Keeps command 278 hidden and disabled each time the shell queries its status.
        /// </summary>
        private void onQueryAppMap(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Visible = false;
            mc.Enabled = false;
        }
        /// <summary>
        /// Always visible, but enabled only while MathNode reports that a log file exists.
        /// </summary>
        private void onQueryViewLog(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Visible = true;
            mc.Enabled = MathExp.MathNode.LogFileExist();
        }
        /// <summary>
        /// Always visible, but enabled only while MathNode reports that an error log file exists.
        /// </summary>
        private void onQueryViewErr(object sender, EventArgs e)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            mc.Visible = true;
            mc.Enabled = MathExp.MathNode.ErrorFileExist();
        }

        /// <summary>
        /// Forwards the status query to the ViewerHolder of the active designer loader, which must
        /// be set when this runs.
        /// </summary>
        private void onQueryDebugApp(object sender, EventArgs e)
        {
            LimnorXmlDesignerLoader.ActiveDesignerLoader.ViewerHolder.onQueryDebugApp(sender, e);
        }

        /// <summary>
        /// Forwards execution to the active designer loader's ViewerHolder; a loader must be
        /// active.
        /// </summary>
        private void DebugAppCallBack(object sender, EventArgs e)
        {
            LimnorXmlDesignerLoader.ActiveDesignerLoader.ViewerHolder.DebugAppCallBack(sender, e);
        }

        /// <summary>
        /// Forwards the status query to the active designer loader's ViewerHolder; a loader must be
        /// active.
        /// </summary>
        private void onQueryRunApp(object sender, EventArgs e)
        {
            LimnorXmlDesignerLoader.ActiveDesignerLoader.ViewerHolder.onQueryRunApp(sender, e);
        }

        /// <summary>
        /// Forwards execution to the active designer loader's ViewerHolder; a loader must be
        /// active.
        /// </summary>
        private void RunAppCallBack(object sender, EventArgs e)
        {
            LimnorXmlDesignerLoader.ActiveDesignerLoader.ViewerHolder.RunAppCallBack(sender, e);
        }

        #region Tutorials
        /// <summary>
        /// One loader per tutorial, filled in the constructor. Its length decides how many tutorial
        /// commands SetupCommandHandlers registers.
        /// </summary>
        TutorialLoader[] _tutorials;
        private void tutorialQueryCallBack(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Recovers the tutorial index by subtracting 2072 from the command ID; for example, ID
        /// 2075 gives index 3, "Use Expression in Actions". IDs outside 0 to 18 after subtraction
        /// are ignored. The tutorial is shown only when the tutorial folder read from the registry
        /// exists; otherwise an information box tells the user the tutorials are installed
        /// separately.
        /// </summary>
        private void tutorialCallBack(object sender, EventArgs e)
        {
            OleMenuCommand mc = sender as OleMenuCommand;
            if (mc != null)
            {
                int i = mc.CommandID.ID - 2050 - 22;
                if (i >= 0 && i < _tutorials.Length)
                {
                    string dir = Limnor.Windows.RegistryData.GetTutorialFolder();
                    if (System.IO.Directory.Exists(dir))
                    {
                        _tutorials[i].Show();
                    // Passing true as the create flag makes FindToolWindow create the TutorialPane
                    // with instance ID 33333 if it does not exist yet. Its frame is then shown so
                    // the pane becomes visible.
                    ToolWindowPane window = this.FindToolWindow(typeof(TutorialPane), 33333, true);
                        if ((null != window) && (null != window.Window))
                        {
                            IVsWindowFrame t = window.Frame as IVsWindowFrame;
                            if (t != null)
                            {
                                t.Show();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("To reduce download size, the Tutorials have been moved from the Limnor Studio installation into a separate installation. It can be downloaded from http://www.tutorials-download.example/studio/setuptutorials.msi", "Tutorials", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
    #region LimnorBuild
    /// <summary>
    /// Static status and execute handlers for build commands. The caller passes a BuildType and a
    /// BuildContext along with the OleMenuCommand sender.
    /// </summary>
    public sealed class LimnorBuild
    {
        #region Query a command
        /// <summary>
        /// The first switch enables the command. For the four selection types it also sets a
        /// caption made of a verb and the project that owns the active designer's document, for
        /// example "Build " followed by that project's ToString(), so an active designer loader is
        /// required there. The context-menu, cancel and batch types are left unchanged by this
        /// switch.
        /// </summary>
        public static void onQuery(object sender, EventArgs e, BuildType buildType, BuildContext context)
        {
            OleMenuCommand mc = (OleMenuCommand)sender;
            switch (buildType)
            {
                case BuildType.BuildSln:
                case BuildType.RebuildSln:
                case BuildType.DeploySln:
                case BuildType.CleanSln:
                    mc.Enabled = true;
                    break;
                case BuildType.BuildSel:
                    mc.Enabled = true;
                    mc.Text = "Build " + LimnorSolution.GetProjectByComponentFile(LimnorXmlDesignerLoader.ActiveDesignerLoader.DocumentMoniker).ToString();
                    break;
                case BuildType.RebuildSel:
                    mc.Enabled = true;
                    mc.Text = "Rebuild " + LimnorSolution.GetProjectByComponentFile(LimnorXmlDesignerLoader.ActiveDesignerLoader.DocumentMoniker).ToString();
                    break;
                case BuildType.DeploySel:
                    mc.Enabled = true;
                    mc.Text = "Deploy " + LimnorSolution.GetProjectByComponentFile(LimnorXmlDesignerLoader.ActiveDesignerLoader.DocumentMoniker).ToString();
                    break;
                case BuildType.CleanSel:
                    mc.Enabled = true;
                    mc.Text = "Clean " + LimnorSolution.GetProjectByComponentFile(LimnorXmlDesignerLoader.ActiveDesignerLoader.DocumentMoniker).ToString();
                    break;
                case BuildType.BuildCtx:
                case BuildType.RebuildCtx:
                case BuildType.DeployCtx:
                case BuildType.CleanCtx:
                case BuildType.CancelBuild:
                case BuildType.BatchBuildDlg:
                    break;
            }
            // Runs after the type switch, so the Designer and SolutionTree contexts enable the
            // command whatever its build type. Other contexts keep whatever the first switch set.
            switch (context)
            {
                case BuildContext.Designer:
                    mc.Enabled = true;
                    break;
                case BuildContext.SolutionTree:
                    mc.Enabled = true;
                    break;
            }
        }
        #endregion
        #region Execute a command
        /// <summary>
        /// Every build command shows a message that names its build type and calling context;
        /// nothing is built.
        /// </summary>
        public static void onExec(object sender, EventArgs e, BuildType buildType, BuildContext context)
        {
            MessageBox.Show(string.Format("Command not implemented: {0}; called from: {1}", buildType.ToString(), context.ToString()));
        }
        #endregion
    }
    #endregion
}
