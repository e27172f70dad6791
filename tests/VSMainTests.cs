/*
 * Tests the package's command handlers in two ways. Host runs VSHost.exe under mono with --close
 * and matches the lines it prints, such as command states, window contents and opened documents.
 * HostAnswering calls VSHost.Host.Main in this process while a timer fills in and confirms each
 * window. Parallel runs are disabled for the whole assembly because the tests share Console.Out,
 * Application.OpenForms, the static active designer loader and the MathNode log files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LimnorDesigner;
using LimnorDesigner._Build;
using Microsoft.VisualStudio.Shell;
using VSPrj;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test runs the IDE stand-in host as the README does, closing each window it reports,
    /// and reads what it prints.
    /// </summary>
    public class VSMainTests
    {
        /// <summary>
        /// tutorials becomes TUTORIAL_FOLDER only when it is not null; the output is gathered
        /// asynchronously and then returned as one string.
        /// </summary>
        static string Host(string tutorials, params string[] args)
        {
            // Each argument is wrapped in quotes and the quoted arguments are joined by spaces, so
            // open and /tmp/a become "open" "/tmp/a".
            ProcessStartInfo si = new ProcessStartInfo("mono", "VSHost.exe --close \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            if (tutorials != null)
                si.EnvironmentVariables["TUTORIAL_FOLDER"] = tutorials;
            // marks this run's processes: the host and the tutorial viewers it starts
            string run = Guid.NewGuid().ToString("N");
            si.EnvironmentVariables["VSMAINTESTS_RUN"] = run;
            StringBuilder o = new StringBuilder();
            Process p = new Process { StartInfo = si };
            // Output events arrive on another thread, hence the lock; the final event has null
            // Data and adds an empty line.
            p.OutputDataReceived += (s, e) => { lock (o) o.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            // a tutorial viewer that the host started keeps the output open: the viewers of this
            // run are ended by their ids once the host is done
            if (!p.WaitForExit(120000))
                p.Kill();
            foreach (Process v in Process.GetProcesses())
            {
                try
                {
                    // A process whose environment cannot be read, because it has ended or belongs
                    // to another user, is skipped. The host carries the marker too, so it is also
                    // ended if it is still running.
                    if (File.ReadAllText("/proc/" + v.Id + "/environ").Contains("VSMAINTESTS_RUN=" + run))
                        v.Kill();
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Waiting with no timeout after the kills lets the asynchronous output finish before
            // it is read.
            p.WaitForExit();
            lock (o) return o.ToString();
        }

        /// <summary>
        /// Runs the host in this process, answering each window as a user would: a while after it
        /// opens, the named fields are filled and the window is closed with OK.
        /// </summary>
        static string HostAnswering(Dictionary<string, string> fields, params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            // A form seen for the first time is only recorded, so each window is answered on a
            // later tick, at least 900 ms after it is first noticed, and only while it is visible.
            HashSet<Form> seen = new HashSet<Form>();
            using (Timer answer = new Timer { Interval = 900 })
            {
                answer.Tick += delegate
                {
                    // The open forms are copied first, because closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form f in new List<Form>(Forms()))
                    {
                        if (seen.Add(f) || !f.Visible)
                            continue;
                        foreach (KeyValuePair<string, string> kv in fields)
                            foreach (Control c in f.Controls.Find(kv.Key, true))
                                c.Text = kv.Value;
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                };
                answer.Start();
                try
                {
                    // Main runs on this thread, so the timer ticks inside the message loops of the
                    // windows that Main shows.
                    VSHost.Host.Main(args);
                }
                finally
                {
                    // Console output is restored even when Main throws.
                    Console.SetOut(old);
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Application.OpenForms is enumerated lazily, so callers that close forms must copy the
        /// sequence first.
        /// </summary>
        static IEnumerable<Form> Forms()
        {
            foreach (Form f in Application.OpenForms)
                yield return f;
        }

        /// <summary>
        /// Each call makes its own folder whose name starts with demo, and writes a Form1.limnor
        /// holding one Class element.
        /// </summary>
        static string Limnor()
        {
            string dir = Path.Combine(Path.GetTempPath(), "demo" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "Form1.limnor");
            File.WriteAllText(file, "<Class name=\"Form1\" text=\"Hello designer\" />");
            return file;
        }

        [Fact]
        public void ViewLogIsEnabledByTheLogFileAndOpensIt()
        {
            // With the log file absent and the error file present, command 273 is disabled and
            // reports an empty log, while 272 is enabled and shows the error file.
            File.Delete(MathExp.MathNode.LogFile);
            File.WriteAllText(MathExp.MathNode.ErrorFile, "error 1");
            string o = Host(null, "273", "272");
            Assert.Contains("command 273: visible=True enabled=False", o);
            Assert.Contains("| Current log file is empty", o);
            Assert.Contains("command 272: visible=True enabled=True", o);
            Assert.Contains("window: " + MathExp.MathNode.ErrorFile + " | =error 1", o);
            File.Delete(MathExp.MathNode.ErrorFile);
        }

        [Fact]
        public void ManageAccessLoadsTheDatabaseEditorWithTheFourValues()
        {
            // Command 8 is run with four fields, which must appear together in one Jet connection
            // string.
            string o = HostAnswering(new Dictionary<string, string> { { "Database file", "/data/a.mdb" }, { "Database password", "dbp" }, { "User", "ann" }, { "Password", "pw" } }, "8");
            Assert.Contains("window: Access database to edit", o);
            Assert.Contains("Connection=Provider=Microsoft.Jet.OLEDB.4.0;Data Source=/data/a.mdb;Jet OLEDB:Database Password=dbp;User ID=ann;Password=pw", o);
        }

        [Fact]
        public void ManageMySqlLoadsTheDatabaseEditorWithAConnection()
        {
            // Only Server and Database are filled, so Uid and Pwd stay empty in the connection.
            string o = HostAnswering(new Dictionary<string, string> { { "Server", "db1" }, { "Database", "shop" } }, "7");
            Assert.Contains("window: MySQL database", o);
            Assert.Contains("Connection=Server=db1;Database=shop;Uid=;Pwd= (OdbcConnection)", o);
        }

        [Fact]
        public void WebServiceCommandsFollowTheActiveDesignerLoader()
        {
            // The same commands are run before and after a designer file is opened; the first
            // output line must report command 16 as disabled.
            string o = Host(null, "16", "17", "18", "open", Limnor(), "16", "17", "18");
            string[] lines = o.Split('\n');
            Assert.Contains("command 16: visible=True enabled=False", lines[0]);
            Assert.Contains("command 17: visible=True enabled=False", o);
            Assert.Contains("window: Update web services", o);
            Assert.Contains("window: Add web service", o);
            Assert.Contains("window: Manage web services", o);
            Assert.Contains("command 18: visible=True enabled=False", o);
        }

        [Fact]
        public void ManageDesignersListsTheBuiltInDesigners()
        {
            string o = Host(null, "19");
            Assert.Contains("window: Designers | FormComponents.FormViewer | LimnorDesigner.ObjectExplorerView | LimnorDesigner.EventMap.EventPathHolder", o);
        }

        [Fact]
        public void ProjectCommandsNeedAnActiveProject()
        {
            // Before a file is opened, each listed command is disabled; after a file is opened,
            // 20, 22, 25 and 9 open their windows.
            string o = Host(null, "20", "21", "22", "25", "9", "open", Limnor(), "20", "22", "25", "9");
            foreach (string id in new[] { "20", "21", "22", "25", "9" })
                Assert.Contains("command " + id + ": visible=True enabled=False", o);
            Assert.Contains("window: Database connections (project)", o);
            Assert.Contains("window: Resources of demo", o);
            Assert.Contains("window: Create WCF proxy", o);
            Assert.Contains("window: Add toolbox item", o);
        }

        [Fact]
        public void LicenceManagerShowsTheLicenceServerRefusal()
        {
            string file = Limnor();
            // The expected refusal names the project folder and the project GUID in braces.
            string o = Host(null, "open", file, "21");
            Assert.Contains("command 21: visible=True enabled=True", o);
            Assert.Contains(string.Format("| The licence server refused to issue a licence for {0} {1:B}.", Path.GetFileName(Path.GetDirectoryName(file)), LimnorSolution.GetProjectByComponentFile(file).ProjectGuid), o);
        }

        [Fact]
        public void ToolCommandsAreAlwaysEnabledAndHiddenOnesAreNot()
        {
            string o = Host(null, "23", "24", "275", "277", "278");
            Assert.Contains("command 23: visible=True enabled=True", o);
            Assert.Contains("window: Source compiler", o);
            Assert.Contains("command 24: visible=True enabled=True", o);
            Assert.Contains("window: Update DLL", o);
            // Commands 275, 277 and 278 must be both hidden and disabled.
            foreach (string id in new[] { "275", "277", "278" })
                Assert.Contains("command " + id + ": visible=False enabled=False", o);
        }

        [Fact]
        public void TutorialStartsTheViewerAndShowsTheTutorialsWindow()
        {
            // The tutorial folder does not exist yet, so command 2073 shows the moved-tutorials
            // message.
            string dir = Path.Combine(Path.GetTempPath(), "tutorials" + Guid.NewGuid().ToString("N"));
            Assert.Contains("| To reduce download size, the Tutorials have been moved", Host(dir, "2073"));
            Directory.CreateDirectory(dir);
            string o = Host(dir, "2090", "2072");
            Assert.Contains("TutorialViewer: Use Static Members | " + dir, o);
            Assert.Contains("TutorialViewer: Create Windows Application | " + dir, o);
            // the closed Tutorials window is shown again, with its links
            string[] shown = o.Split(new[] { "window: Tutorials | link Create Windows Application | link Create and Use Actions" }, StringSplitOptions.None);
            Assert.Equal(3, shown.Length);
            Assert.Contains("| link Use Static Members", shown[2]);
        }

        [Fact]
        public void EditorFactoryOpensALimnorFileInTheDesignerView()
        {
            // Bad.limnor is written into the folder of a fresh Form1.limnor, and its content is
            // not XML.
            string bad = Path.Combine(Path.GetDirectoryName(Limnor()), "Bad.limnor");
            File.WriteAllText(bad, "not XML");
            string o = Host(null, "open", bad, "18", "open", Limnor());
            // The bad file must fail to open, while opening a valid file afterwards enables
            // command 18 and shows its Design view.
            Assert.Contains("could not open " + bad, o);
            Assert.Contains("command 18: visible=True enabled=True", o);
            Assert.Contains("document: Form1.limnor [Design] (Design view)", o);
        }

        [Fact]
        public void AboutBoxIsRetitledWithTheBuildNumber()
        {
            string o = Host(null, "about");
            Assert.Contains("window: About Limnor Studio - 5.0 build# 1.0.0.0", o);
        }

        [Fact]
        public void BuildQueryLabelsSelectionCommandsWithTheProject()
        {
            // The active loader is static and shared, so it is cleared again at the end of the
            // test.
            LimnorXmlDesignerLoader.ActiveDesignerLoader = new LimnorXmlDesignerLoader("/work/app/Form1.limnor");
            OleMenuCommand mc = new OleMenuCommand(null, new System.ComponentModel.Design.CommandID(Guid.Empty, 1));
            mc.Enabled = false;
            // With the context cast from -1, RebuildSel takes its label from app, the folder of
            // the active loader's file, and becomes enabled.
            Ixnorel.VSMain.LimnorBuild.onQuery(mc, EventArgs.Empty, BuildType.RebuildSel, (BuildContext)(-1));
            Assert.Equal("Rebuild app", mc.Text);
            Assert.True(mc.Enabled);
            mc.Enabled = false;
            Ixnorel.VSMain.LimnorBuild.onQuery(mc, EventArgs.Empty, BuildType.CancelBuild, (BuildContext)(-1));
            Assert.False(mc.Enabled);
            // With a context of -1 CancelBuild stays disabled, and with SolutionTree it becomes
            // enabled.
            Ixnorel.VSMain.LimnorBuild.onQuery(mc, EventArgs.Empty, BuildType.CancelBuild, BuildContext.SolutionTree);
            Assert.True(mc.Enabled);
            LimnorXmlDesignerLoader.ActiveDesignerLoader = null;
        }
    }
}
