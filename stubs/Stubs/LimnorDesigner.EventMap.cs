// Stand-in for the program's designer namespace LimnorDesigner.EventMap: only the members that the parts call.
using System.Windows.Forms;

namespace LimnorDesigner.EventMap
{
    public class EventPathHolder : UserControl
    {
    }
}
