// Stand-in for the program's FormComponents library: only the types that the parts name.
using System.Windows.Forms;

namespace FormComponents
{
    public class FormViewer : UserControl
    {
    }
}
