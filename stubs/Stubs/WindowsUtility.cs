// Stand-in for the program's WindowsUtility library, which is far larger than its callers here:
// only the members that the parts call, and PlainDialog, the plain form that every stand-in
// dialog is.
using System.Collections.Generic;
using System.Windows.Forms;

namespace WindowsUtility
{
    /// <summary>A form with a text box for each named field, and OK and Cancel.</summary>
    public class PlainDialog : Form
    {
        private readonly Dictionary<string, TextBox> _fields = new Dictionary<string, TextBox>();
        public PlainDialog(string title, params string[] fields)
        {
            Text = title;
            Width = 420;
            Height = 120 + 28 * fields.Length;
            int y = 12;
            foreach (string f in fields)
            {
                Controls.Add(new Label { Text = f, Left = 12, Top = y + 3, Width = 120 });
                TextBox t = new TextBox { Name = f, Left = 140, Top = y, Width = 250 };
                Controls.Add(t);
                _fields.Add(f, t);
                y += 28;
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 220, Top = y + 10 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 310, Top = y + 10 };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
        public string this[string field]
        {
            get { return _fields[field].Text; }
            set { _fields[field].Text = value; }
        }
        public void EnableCancel(bool enable)
        {
            ((Button)CancelButton).Enabled = enable;
        }
    }

    /// <summary>The source compiler dialog.</summary>
    public static class DialogCompileCode
    {
        public static void StartSourceCompiler()
        {
            new PlainDialog("Source compiler", "Source file").Show();
        }
    }

    /// <summary>The dialog that copies updated DLLs into the program folder.</summary>
    public static class DialogCopyDLL
    {
        public static void StartDialogue()
        {
            new PlainDialog("Update DLL", "DLL file").Show();
        }
    }
}
