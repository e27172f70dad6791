using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Ixnorel.VSMain
{
    /// <summary>The Tutorials tool window's content: one HelpLink for each tutorial.</summary>
    class UserControlTutorialPane : UserControl
    {
        public UserControlTutorialPane()
        {
            AutoScroll = true;
            BackColor = Color.White;
        }
        public string HelpFolder { get; set; }
        public string Exe { get; set; }
    }

    /// <summary>A link to one tutorial; a click starts the viewer on it, as the tutorial commands do.</summary>
    class HelpLink : LinkLabel
    {
        private readonly string _target;
        public HelpLink(string target)
        {
            _target = target;
        }
        public Point TextLocation { get; set; }
        protected override void OnLinkClicked(LinkLabelLinkClickedEventArgs e)
        {
            base.OnLinkClicked(e);
            UserControlTutorialPane pane = Parent as UserControlTutorialPane;
            if (pane != null)
            {
                Process.Start(pane.Exe, string.Format(CultureInfo.InvariantCulture, "\"{0}\" \"{1}\"", _target, pane.HelpFolder));
            }
        }
    }
}
