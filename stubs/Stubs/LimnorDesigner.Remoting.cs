// Stand-in for the program's designer namespace LimnorDesigner.Remoting: only the members that the parts call.
using WindowsUtility;

namespace LimnorDesigner.Remoting
{
    public class DlgUpdateWebServices : PlainDialog
    {
        public DlgUpdateWebServices() : base("Update web services", "Service") { }
    }
}
