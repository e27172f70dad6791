/*
 * Starts an external tutorial viewer for one tutorial, passing the tutorial and the folder
 * returned by RegistryData as quoted arguments. Repeated Show calls bring the running viewer to
 * the front instead of starting another copy.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Limnor.Windows;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace Ixnorel.VSMain
{
    class TutorialLoader
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        private System.Diagnostics.Process _process;
        private string _tutorial;
        private bool _started;
        public TutorialLoader(string tutorial)
        {
            _tutorial = tutorial;
            _process = new Process();
            _process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            _process.StartInfo.FileName = "TutorialViewer.exe";
            // The quotes keep each value a single argument even when it contains spaces, and the
            // invariant culture fixes the format regardless of locale.
            _process.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "\"{0}\" \"{1}\"", _tutorial, RegistryData.GetTutorialFolder());
        }
        public string Name
        {
            get
            {
                return _tutorial;
            }
        }
        private void _process_Exited(object sender, EventArgs e)
        {
            _started = false;
        }
        public void Show()
        {
            // A new process starts if it was never started or has exited; _started records whether
            // Start succeeded.
            if (!_started || _process.HasExited)
            {
                _started = _process.Start();
                if (_started)
                {
                    _process.Exited += new EventHandler(_process_Exited);
                }
            }
            else
            {
                // The viewer is still running, so its main window is activated through user32
                // instead.
                SetForegroundWindow(_process.MainWindowHandle);
            }
        }
    }
}
