/*
 * Provides a Visual Studio tool window captioned Tutorials whose content is a
 * UserControlTutorialPane. Construction points that control at the viewer executable and
 * Tutorial.cfg in the application base directory, and at the tutorial folder from RegistryData. If
 * Tutorial.cfg exists, each non-empty line becomes a HelpLink placed on the control in columns.
 * HelpFolder and Exe only forward to the control.
 */
using System;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using Limnor.Windows;
using System.Globalization;

namespace Ixnorel.VSMain
{
    /// <summary>
    /// The Guid attribute identifies this tool window class to the shell.
    /// </summary>
    [Guid("3ADAE08A-0A81-4812-A439-DF6C9855A3D1")]
    class TutorialPane : ToolWindowPane
    {
        private IServiceProvider _services;
        private UserControlTutorialPane _ctrl;
        public TutorialPane(IServiceProvider p)
            : base(p)
        {
            init();
            _services = p;
        }
        /// <summary>
        /// The parameterless form passes no service provider to the base and leaves _services null.
        /// </summary>
        public TutorialPane()
            : base(null)
        {
            init();
        }
        private void init()
        {
            _ctrl = new UserControlTutorialPane();
            this.Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TutorialViewer.exe");
            this.HelpFolder = RegistryData.GetTutorialFolder();
            string sf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tutorial.cfg");
            if (File.Exists(sf))
            {
                addHelps(_ctrl, sf);
            }
        }
        private void addHelps(Control c, string file)
        {
            StreamReader sr = null;
            try
            {
                int y = 30;
                int x = 30;
                int count = 0;
                sr = new StreamReader(file);
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // The first field after splitting on ';' goes to the HelpLink constructor;
                        // the second, if present, is the visible text, otherwise the first is
                        // shown; further fields are ignored.
                        string[] s = line.Split(';');
                        HelpLink h = new HelpLink(s[0]);
                        if (s.Length > 1)
                        {
                            h.Text = s[1];
                        }
                        else
                        {
                            h.Text = s[0];
                        }
                        h.TextLocation = new Point(x, y);
                        h.Location = h.TextLocation;
                        // Each link spans the control's client width at the time it is added.
                        h.Width = c.ClientSize.Width;
                        h.Height = 33;
                        h.Parent = c;
                        h.Visible = true;
                        count++;
                        // Links stack 33 pixels apart from (30,30); an eleventh link in a column
                        // whose line has no caption starts a new column 270 pixels right. Example:
                        // twelve caption-less lines put links one to eleven at x=30, y=30 to 360,
                        // and the twelfth at x=300, y=30.
                        if (count > 10 && s.Length < 2)
                        {
                            count = 0;
                            y = 30;
                            x = x + 270;
                        }
                        else
                        {
                            y = y + 33;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // Any failure is reported in a message box; links added before the failure remain.
                MessageBox.Show(_ctrl.FindForm(), string.Format(CultureInfo.InvariantCulture, "Error loading configuration file [{0}]. {1}", file, er.Message), "Tutorial", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The reader is closed after the try, whether reading finished or failed.
            if (sr != null)
            {
                sr.Close();
            }
        }
        public override IWin32Window Window
        {
            get { return _ctrl; }
        }
        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            this.Caption = "Tutorials";
        }
        public string HelpFolder
        {
            get
            {
                return _ctrl.HelpFolder;
            }
            set
            {
                _ctrl.HelpFolder = value;
            }
        }
        public string Exe
        {
            get
            {
                return _ctrl.Exe;
            }
            set
            {
                _ctrl.Exe = value;
            }
        }
    }

}
