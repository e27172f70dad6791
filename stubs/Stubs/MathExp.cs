// Stand-in for the program's math-expression library (MathExp), which is far larger than its
// callers here: only the members that the parts call. The log and error log are files in the
// temporary folder.
using System.IO;
using System.Windows.Forms;

namespace MathExp
{
    public class MathNode
    {
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "MathNode.log");
        public static readonly string ErrorFile = Path.Combine(Path.GetTempPath(), "MathNode.err");
        public static bool LogFileExist()
        {
            return File.Exists(LogFile) && new FileInfo(LogFile).Length > 0;
        }
        public static bool ErrorFileExist()
        {
            return File.Exists(ErrorFile) && new FileInfo(ErrorFile).Length > 0;
        }
        public static void ViewLog()
        {
            View(LogFile);
        }
        public static void ViewErrorLog()
        {
            View(ErrorFile);
        }
        private static void View(string file)
        {
            Form f = new Form { Text = file, Width = 600, Height = 400 };
            f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = File.ReadAllText(file) });
            f.Show();
        }
    }
}
