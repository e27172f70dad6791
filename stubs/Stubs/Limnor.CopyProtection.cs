// Stand-in for the program's copy-protection library, whose licences come from a licence server.
// The stand-in's licence server always refuses: no licence is ever issued.
using System;
using System.Windows.Forms;

namespace Limnor.CopyProtection
{
    public class CopyProtector
    {
        private Guid _guid;
        private string _name;
        public void SetApplicationGuid(Guid guid)
        {
            _guid = guid;
        }
        public void SetApplicationName(string name)
        {
            _name = name;
        }
        /// <summary>Asks the licence server for a licence; it refuses, and that is shown.</summary>
        public bool IssueLicense(IWin32Window owner)
        {
            MessageBox.Show(owner, string.Format("The licence server refused to issue a licence for {0} {1:B}.", _name, _guid), "Licence manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
