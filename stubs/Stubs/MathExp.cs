// Stand-in for the program's math-expression library (MathExp), which is far larger than its
// callers here: only the members that the parts call. The log and error log are files in the
// temporary folder. An expression is kept as its text, with the values it reads.
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;
using VPL;

namespace MathExp
{
    public class MathNode
    {
        /// <summary>The expression this node belongs to.</summary>
        public MathNodeRoot root { get; set; }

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

namespace MathExp
{
    /// <summary>An expression: its text, and the values it reads. The empty expression, an
    /// action's condition when none is set, is always true.</summary>
    public class MathNodeRoot
    {
        public MathNodeRoot(string expression, params ISourceValuePointer[] sources)
        {
            Expression = expression;
            Sources = new List<ISourceValuePointer>(sources);
        }
        public string Expression { get; private set; }
        public List<ISourceValuePointer> Sources { get; private set; }
        public IList<ISourceValuePointer> GetValueSources() { return Sources; }
        public string CreateJavaScriptCode(StringCollection code) { return string.IsNullOrEmpty(Expression) ? "true" : Expression; }
        public void PrepareForCompile(IMethodCompile method) { }
        public CodeExpression ReturnCodeExpression(IMethodCompile method) { return new CodeSnippetExpression(Expression); }
    }

    /// <summary>A value of an expression that belongs to an object.</summary>
    public class MathNodePointer
    {
        public object ValueOwner { get; set; }
    }
}
