// Stand-in for the program's trace log: writes to System.Diagnostics.Trace.
namespace TraceLog
{
    /// <summary>
    /// Formats messages with string.Format; indent calls shift Trace's shared indent.
    /// </summary>
    public class TraceLogClass
    {
        private static readonly TraceLogClass _log = new TraceLogClass();
        public static TraceLogClass TraceLog { get { return _log; } }
        public void Trace(string format, params object[] values)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(format, values));
        }
        public void IndentIncrement()
        {
            System.Diagnostics.Trace.Indent();
        }
        public void IndentDecrement()
        {
            System.Diagnostics.Trace.Unindent();
        }
    }
}
