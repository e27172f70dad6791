// Stand-in for the IDE (Visual Studio), which no registry serves: a short host that does the
// IDE's part for LimnorStudioPackage and no more. It creates the package and sites it with
// stand-in services (activity log, proffer, register-editors, and a UI shell whose tool-window
// frames show their pane in a form), then works through its command line in order:
//   about        opens a window titled "About Limnor Studio", for the package's About timer
//   open FILE    opens FILE through the editor factory registered for its extension, or says
//                that it could not
//   NUMBER       prints that command's state (visible, enabled, text) and runs it
//   --close      from here on, closes each window it reports (answering OK), for unattended runs
// Every window that opens is reported on standard output with its title and contents.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ixnorel.VSMain;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VSHost
{
    /// <summary>
    /// Host differs from the IDE in what it offers the package: a command line of steps in place of
    /// menus, and only the services and window handling that Site, Frame and UIShell supply.
    /// </summary>
    public static class Host
    {
        static readonly Guid CmdSet = new Guid("d2aa526b-b40b-4dc8-a441-b92790f4b39a");
        static readonly HashSet<Form> Reported = new HashSet<Form>();
        static bool _close;

        [DllImport("libuser32.so")]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int size);
        [DllImport("libuser32.so")]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string windowName);

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Site site = new Site();
            LimnorStudioPackage package = new LimnorStudioPackage();
            ((IVsPackage)package).SetSite(site);
            OleMenuCommandService mcs = (OleMenuCommandService)((System.IServiceProvider)package).GetService(typeof(IMenuCommandService));
            System.Windows.Forms.Timer reporter = new System.Windows.Forms.Timer { Interval = 300 };
            reporter.Tick += delegate { Report(); };
            reporter.Start();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--close")
                    _close = true;
                else if (args[i] == "about")
                    About();
                else if (args[i] == "open")
                    Open(site, package, args[++i]);
                else
                    Run(mcs, int.Parse(args[i]));
                Pump(600);
            }
            // the host ends when its last window closes (a closed tool window is only hidden)
            while (new List<Form>(GetForms()).Exists(f => f.Visible))
                Pump(300);
            return 0;
        }

        static void Pump(int ms)
        {
            for (int t = 0; t < ms; t += 50)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Report();
        }

        static void Run(OleMenuCommandService mcs, int id)
        {
            OleMenuCommand cmd = (OleMenuCommand)mcs.FindCommand(new CommandID(CmdSet, id));
            OLECMD[] state = { new OLECMD { cmdID = (uint)id } };
            Guid g = CmdSet;
            ((IOleCommandTarget)mcs).QueryStatus(ref g, 1, state, IntPtr.Zero);
            Console.WriteLine("command {0}: visible={1} enabled={2} text={3}", id, cmd.Visible, cmd.Enabled, cmd.Text);
            cmd.Invoke();
        }

        /// <summary>Opens a window titled as the package's About timer looks for, and reports its retitling.</summary>
        static void About()
        {
            Form about = new Form { Text = "About Limnor Studio", Width = 300, Height = 100 };
            Reported.Add(about);
            about.Show();
            Application.DoEvents();
            IntPtr h = IntPtr.Zero;
            StringBuilder title = new StringBuilder(256);
            for (int t = 0; t < 50; t++)
            {
                if (h == IntPtr.Zero)
                    h = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, about.Text);
                if (h != IntPtr.Zero && GetWindowText(h, title, title.Capacity) > 0 && title.ToString() != about.Text)
                    break;
                Pump(100);
            }
            Console.WriteLine("window: {0}", title);
            if (_close)
                about.Close();
        }

        static void Open(Site site, LimnorStudioPackage package, string file)
        {
            string ext = System.IO.Path.GetExtension(file);
            foreach (ProvideEditorExtensionAttribute a in package.GetType().GetCustomAttributes(typeof(ProvideEditorExtensionAttribute), true))
            {
                IVsEditorFactory f;
                if (string.Equals(a.Extension, ext, StringComparison.OrdinalIgnoreCase) && site.Editors.TryGetValue(a.Factory, out f))
                {
                    f.SetSite(site);
                    Guid logical = VSConstants.LOGVIEWID_Designer;
                    string physical;
                    f.MapLogicalView(ref logical, out physical);
                    IntPtr view, data;
                    string caption;
                    Guid cmdUI;
                    int flags;
                    int hr = f.CreateEditorInstance(VSConstants.CEF_OPENFILE, System.IO.Path.GetFullPath(file), physical, null, 0, IntPtr.Zero,
                        out view, out data, out caption, out cmdUI, out flags);
                    if (ErrorHandler.Failed(hr))
                    {
                        Console.WriteLine("could not open {0} (0x{1:X8})", file, hr);
                        return;
                    }
                    Form doc = new Form { Text = System.IO.Path.GetFileName(file) + caption, Width = 600, Height = 450 };
                    Control c = (Control)Marshal.GetObjectForIUnknown(view);
                    c.Dock = DockStyle.Fill;
                    doc.Controls.Add(c);
                    Console.WriteLine("document: {0} ({1} view)", doc.Text, physical);
                    Reported.Add(doc);
                    doc.Show();
                    if (_close)
                        doc.Close();
                    return;
                }
            }
            Console.WriteLine("no editor for {0}", file);
        }

        /// <summary>Prints each window not seen before, or shown again after it was hidden: its title and what it shows.</summary>
        static void Report()
        {
            foreach (Form f in new List<Form>(GetForms()))
            {
                if (!f.Visible)
                {
                    Reported.Remove(f);
                    continue;
                }
                if (!Reported.Add(f))
                    continue;
                StringBuilder sb = new StringBuilder("window: " + f.Text);
                var msg = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (msg != null)
                    sb.Append(" | " + msg.GetValue(f));
                Describe(f, sb);
                Console.WriteLine(sb);
                if (_close)
                {
                    f.DialogResult = DialogResult.OK;
                    f.Close();
                }
            }
        }

        static IEnumerable<Form> GetForms()
        {
            foreach (Form f in Application.OpenForms)
                yield return f;
        }

        static void Describe(Control c, StringBuilder sb)
        {
            foreach (Control x in c.Controls)
            {
                if (x is TextBox && x.Text.Length > 0)
                    sb.Append(" | " + x.Name + "=" + x.Text);
                else if (x is LinkLabel)
                    sb.Append(" | link " + x.Text);
                else if (x is ListBox)
                    foreach (object o in ((ListBox)x).Items)
                        sb.Append(" | " + o);
                Describe(x, sb);
            }
        }
    }

    /// <summary>The IDE's service provider as the package sees it.</summary>
    class Site : IOleServiceProvider, IVsActivityLog, IProfferService, IVsRegisterEditors
    {
        public readonly Dictionary<Guid, IVsEditorFactory> Editors = new Dictionary<Guid, IVsEditorFactory>();
        readonly UIShell _shell = new UIShell();

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object svc = null;
            // Only the activity log, proffer, register-editors and UI shell services are answered
            // here; every other service guid gives E_NOINTERFACE, whereas the IDE serves many
            // more.
            if (guidService == typeof(SVsActivityLog).GUID || guidService == typeof(SProfferService).GUID || guidService == typeof(SVsRegisterEditors).GUID)
                svc = this;
            else if (guidService == typeof(SVsUIShell).GUID)
                svc = _shell;
            ppvObject = IntPtr.Zero;
            if (svc == null)
                return VSConstants.E_NOINTERFACE;
            IntPtr unk = Marshal.GetIUnknownForObject(svc);
            if (riid == VSConstants.IID_IUnknown)
            {
                ppvObject = unk;
                return VSConstants.S_OK;
            }
            int hr = Marshal.QueryInterface(unk, ref riid, out ppvObject);
            Marshal.Release(unk);
            return hr;
        }

        /// <summary>
        /// ProfferService hands back cookie 1 and keeps nothing, so a proffered service never
        /// becomes reachable through QueryService, unlike the IDE, which registers it for later
        /// queries.
        /// </summary>
        public int ProfferService(ref Guid rguidService, IOleServiceProvider psp, out uint pdwCookie) { pdwCookie = 1; return VSConstants.S_OK; }
        public int RevokeService(uint dwCookie) { return VSConstants.S_OK; }
        public int RegisterEditor(ref Guid rguidEditor, IVsEditorFactory pVsPF, out uint pdwCookie)
        {
            // UnregisterEditor ignores its cookie and leaves the factory registered, unlike the
            // IDE, which removes it. Registering a guid a second time replaces its factory without
            // raising Count.
            Editors[rguidEditor] = pVsPF;
            pdwCookie = (uint)Editors.Count;
            return VSConstants.S_OK;
        }
        public int UnregisterEditor(uint dwCookie) { return VSConstants.S_OK; }
        /// <summary>
        /// Each LogEntry method discards its entry and returns S_OK, whereas the IDE records
        /// entries in its activity log.
        /// </summary>
        public int LogEntry(uint actType, string pszSource, string pszDescription) { return VSConstants.S_OK; }
        public int LogEntryGuid(uint actType, string pszSource, string pszDescription, Guid guid) { return VSConstants.S_OK; }
        public int LogEntryHr(uint actType, string pszSource, string pszDescription, int hr) { return VSConstants.S_OK; }
        public int LogEntryGuidHr(uint actType, string pszSource, string pszDescription, Guid guid, int hr) { return VSConstants.S_OK; }
        public int LogEntryPath(uint actType, string pszSource, string pszDescription, string pszPath) { return VSConstants.S_OK; }
        public int LogEntryGuidPath(uint actType, string pszSource, string pszDescription, Guid guid, string pszPath) { return VSConstants.S_OK; }
        public int LogEntryHrPath(uint actType, string pszSource, string pszDescription, int hr, string pszPath) { return VSConstants.S_OK; }
        public int LogEntryGuidHrPath(uint actType, string pszSource, string pszDescription, Guid guid, int hr, string pszPath) { return VSConstants.S_OK; }
    }

    /// <summary>A tool-window frame: a form holding the pane's window.</summary>
    class Frame : IVsWindowFrame, IVsWindowFrame2
    {
        readonly object _pane;
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        Form _form;
        public Frame(object pane, string caption)
        {
            _pane = pane;
            _props[(int)__VSFPROPID.VSFPROPID_Caption] = caption;
            _props[(int)__VSFPROPID.VSFPROPID_DocView] = pane;
        }
        public int Show()
        {
            if (_form == null)
            {
                _form = new Form { Width = 600, Height = 450 };
                Control c = (Control)((WindowPane)_pane).Window;
                c.Dock = DockStyle.Fill;
                _form.Controls.Add(c);
                // the IDE only hides a closed tool window; its pane stays for the next Show
                _form.FormClosing += (s, e) => { e.Cancel = true; _form.Hide(); };
            }
            _form.Text = (string)_props[(int)__VSFPROPID.VSFPROPID_Caption];
            _form.Show();
            return VSConstants.S_OK;
        }
        /// <summary>
        /// ShowNoActivate is the same as Show here, so the form is activated, unlike the IDE, which
        /// shows the frame without activating it.
        /// </summary>
        public int ShowNoActivate() { return Show(); }
        public int Hide() { if (_form != null) _form.Hide(); return VSConstants.S_OK; }
        public int IsVisible() { return _form != null && _form.Visible ? VSConstants.S_OK : VSConstants.S_FALSE; }
        public int IsOnScreen(out int pfOnScreen) { pfOnScreen = IsVisible() == VSConstants.S_OK ? 1 : 0; return VSConstants.S_OK; }
        public int CloseFrame(uint grfSaveOptions) { if (_form != null) _form.Close(); return VSConstants.S_OK; }
        /// <summary>
        /// Only the properties set in the constructor or through SetProperty are known; any other
        /// property id gives E_NOTIMPL, whereas the IDE supplies many frame properties itself.
        /// </summary>
        public int GetProperty(int propid, out object pvar) { return _props.TryGetValue(propid, out pvar) ? VSConstants.S_OK : VSConstants.E_NOTIMPL; }
        public int SetProperty(int propid, object var) { _props[propid] = var; if (_form != null && propid == (int)__VSFPROPID.VSFPROPID_Caption) _form.Text = (string)var; return VSConstants.S_OK; }
        public int GetGuidProperty(int propid, out Guid pguid) { pguid = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int SetGuidProperty(int propid, ref Guid rguid) { return VSConstants.S_OK; }
        public int GetFramePos(VSSETFRAMEPOS[] pdwSFP, out Guid pguidRelativeTo, out int px, out int py, out int pcx, out int pcy) { pguidRelativeTo = Guid.Empty; px = py = pcx = pcy = 0; return VSConstants.E_NOTIMPL; }
        public int SetFramePos(VSSETFRAMEPOS dwSFP, ref Guid rguidRelativeTo, int x, int y, int cx, int cy) { return VSConstants.S_OK; }
        public int QueryViewInterface(ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return VSConstants.E_NOINTERFACE; }
        /// <summary>
        /// Advise keeps no sink, so the package never hears of show, move or close events, unlike
        /// the IDE, which calls the sink back.
        /// </summary>
        public int Advise(IVsWindowFrameNotify pNotify, out uint pdwCookie) { pdwCookie = 1; return VSConstants.S_OK; }
        public int Unadvise(uint dwCookie) { return VSConstants.S_OK; }
        public int ActivateOwnerDockedWindow() { return VSConstants.S_OK; }
    }

    /// <summary>The IDE's UI shell: creates tool-window frames; the rest is not this host's part.</summary>
    class UIShell : IVsUIShell
    {
        const int NotImpl = VSConstants.E_NOTIMPL;
        public int CreateToolWindow(uint grfCTW, uint dwToolWindowId, object punkTool, ref Guid rclsidTool, ref Guid rguidPersistenceSlot, ref Guid rguidAutoActivate, IOleServiceProvider psp, string pszCaption, int[] pfDefaultPosition, out IVsWindowFrame ppWindowFrame)
        {
            // CreateToolWindow keeps no record of the frame it makes, so FindToolWindow and
            // FindToolWindowEx below never find it, unlike the IDE, which returns the frame
            // already created for that persistence slot.
            ppWindowFrame = new Frame(punkTool, pszCaption);
            return VSConstants.S_OK;
        }
        public int FindToolWindow(uint grfFTW, ref Guid rguidPersistenceSlot, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.S_FALSE; }
        public int FindToolWindowEx(uint grfFTW, ref Guid rguidPersistenceSlot, uint dwToolWinId, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.S_FALSE; }
        public int GetAppName(out string pbstrAppName) { pbstrAppName = "VSHost"; return VSConstants.S_OK; }
        /// <summary>
        /// The owner handle is always zero, whereas the IDE gives its main window, so dialogs
        /// opened here have no owner.
        /// </summary>
        public int GetDialogOwnerHwnd(out IntPtr phwnd) { phwnd = IntPtr.Zero; return VSConstants.S_OK; }
        public int EnableModeless(int fEnable) { return VSConstants.S_OK; }
        public int SetWaitCursor() { return VSConstants.S_OK; }
        public int UpdateCommandUI(int fImmediateUpdate) { return VSConstants.S_OK; }
        public int RefreshPropertyBrowser(int dispid) { return VSConstants.S_OK; }
        public int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile, uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult)
        {
            // The requested buttons, default button and icon are ignored, so every box shows only
            // OK, unlike the IDE, which shows what is asked. The result is DialogResult cast to
            // int, and DialogResult.OK is 1, the same value as IDOK.
            pnResult = (int)MessageBox.Show(pszText, pszTitle);
            return VSConstants.S_OK;
        }
        public int AddNewBFNavigationItem(IVsWindowFrame pWindowFrame, string bstrData, object punk, int fReplaceCurrent) { return NotImpl; }
        public int CenterDialogOnWindow(IntPtr hwndDialog, IntPtr hwndParent) { return NotImpl; }
        public int CreateDocumentWindow(uint grfCDW, string pszMkDocument, IVsUIHierarchy pUIH, uint itemid, IntPtr punkDocView, IntPtr punkDocData, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidCmdUI, IOleServiceProvider psp, string pszOwnerCaption, string pszEditorCaption, int[] pfDefaultPosition, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return NotImpl; }
        public int GetCurrentBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return NotImpl; }
        public int GetDirectoryViaBrowseDlg(VSBROWSEINFOW[] pBrowse) { return NotImpl; }
        public int GetDocumentWindowEnum(out IEnumWindowFrames ppenum) { ppenum = null; return NotImpl; }
        public int GetErrorInfo(out string pbstrErrText) { pbstrErrText = null; return NotImpl; }
        public int GetNextBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return NotImpl; }
        public int GetOpenFileNameViaDlg(VSOPENFILENAMEW[] pOpenFileName) { return NotImpl; }
        public int GetPreviousBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return NotImpl; }
        public int GetSaveFileNameViaDlg(VSSAVEFILENAMEW[] pSaveFileName) { return NotImpl; }
        public int GetToolWindowEnum(out IEnumWindowFrames ppenum) { ppenum = null; return NotImpl; }
        public int GetURLViaDlg(string pszDlgTitle, string pszStaticLabel, string pszHelpTopic, out string pbstrURL) { pbstrURL = null; return NotImpl; }
        public int GetVSSysColor(VSSYSCOLOR dwSysColIndex, out uint pdwRGBval) { pdwRGBval = 0; return NotImpl; }
        public int OnModeChange(DBGMODE dbgmodeNew) { return NotImpl; }
        public int PostExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, ref object pvaIn) { return NotImpl; }
        public int PostSetFocusMenuCommand(ref Guid pguidCmdGroup, uint nCmdID) { return NotImpl; }
        public int RemoveAdjacentBFNavigationItem(RemoveBFDirection rdDir) { return NotImpl; }
        public int RemoveCurrentNavigationDupes(RemoveBFDirection rdDir) { return NotImpl; }
        public int ReportErrorInfo(int hr) { return NotImpl; }
        public int SaveDocDataToFile(VSSAVEFLAGS grfSave, object pUnk, string pszUntitledPath, out string pbstrDocumentNew, out int pfCanceled) { pbstrDocumentNew = null; pfCanceled = 0; return NotImpl; }
        public int SetErrorInfo(int hr, string pszDescription, uint dwReserved, string pszHelpKeyword, string pszSource) { return NotImpl; }
        public int SetForegroundWindow() { return NotImpl; }
        public int SetMRUComboText(ref Guid pguidCmdGroup, uint dwCmdID, string lpszText, int fAddToList) { return NotImpl; }
        public int SetMRUComboTextW(Guid[] pguidCmdGroup, uint dwCmdID, string pwszText, int fAddToList) { return NotImpl; }
        public int SetToolbarVisibleInFullScreen(Guid[] pguidCmdGroup, uint dwToolbarId, int fVisibleInFullScreen) { return NotImpl; }
        public int SetupToolbar(IntPtr hwnd, IVsToolWindowToolbar ptwt, out IVsToolWindowToolbarHost pptwth) { pptwth = null; return NotImpl; }
        public int ShowContextMenu(uint dwCompRole, ref Guid rclsidActive, int nMenuId, POINTS[] pos, IOleCommandTarget pCmdTrgtActive) { return NotImpl; }
        public int TranslateAcceleratorAsACmd(MSG[] pMsg) { return NotImpl; }
        public int UpdateDocDataIsDirtyFeedback(uint docCookie, int fDirty) { return NotImpl; }
    }
}
