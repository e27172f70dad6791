// Stand-in for TutorialViewer.exe, the program's tutorial player, which the tutorial commands
// start with a tutorial's name and the tutorial folder: it opens a window naming both, and says
// so on its standard output.
using System;
using System.Windows.Forms;

static class TutorialViewer
{
    [STAThread]
    static void Main(string[] args)
    {
        string name = args.Length > 0 ? args[0] : string.Empty;
        string folder = args.Length > 1 ? args[1] : string.Empty;
        Console.WriteLine("TutorialViewer: {0} | {1}", name, folder);
        Form f = new Form { Text = "Tutorial: " + name, Width = 500, Height = 120 };
        f.Controls.Add(new Label { Text = "Folder: " + folder, Dock = DockStyle.Fill });
        Application.Run(f);
    }
}
