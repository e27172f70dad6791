// Stand-in for the program's project system (VSPrj), which is far larger than its callers here:
// only the members that the parts call. A project is a project file; its build outputs are the
// files under bin/<mode> beside it.
using System.Collections.Generic;
using System.IO;

namespace VSPrj
{
    public class LimnorProject
    {
        private readonly string _file;
        public LimnorProject(string projectFile)
        {
            _file = projectFile;
        }
        public string ProjectFile { get { return _file; } }
        public string ProjectName { get { return Path.GetFileNameWithoutExtension(_file); } }
        public IList<string> GetOutputFiles(string mode)
        {
            string dir = Path.Combine(Path.GetDirectoryName(_file), "bin", mode ?? string.Empty);
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
        }
    }
}
