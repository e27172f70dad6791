// Stand-in for the program's project system (VSPrj), which is far larger than its callers here:
// only the members that the parts call. A project is a project file; its build outputs are the
// files under bin/<mode> beside it, and the project of a component file is the project file of
// its folder (named after the folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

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
        private readonly Dictionary<Type, object> _data = new Dictionary<Type, object>();
        public static LimnorProject ActiveProject { get; set; }
        public EnumProjectType ProjectType { get; set; }
        /// <summary>The project's resources and their languages.</summary>
        public XmlNode ResourcesXmlNode { get; set; }
        /// <summary>The project's one object of the type, made on first use.</summary>
        public T GetProjectSingleData<T>() where T : new()
        {
            object v;
            if (!_data.TryGetValue(typeof(T), out v))
            {
                v = new T();
                _data.Add(typeof(T), v);
            }
            return (T)v;
        }
        public string ProjectName { get { return Path.GetFileNameWithoutExtension(_file); } }
        /// <summary>A GUID that stays the same for the same project file.</summary>
        public Guid ProjectGuid
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(_file))));
            }
        }
        public override string ToString()
        {
            return ProjectName;
        }
        public IList<string> GetOutputFiles(string mode)
        {
            string dir = Path.Combine(Path.GetDirectoryName(_file), "bin", mode ?? string.Empty);
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
        }
    }
}

namespace VSPrj
{
    public enum EnumProjectType { WinForm, WebPage, WebPhp }

    public static class LimnorSolution
    {
        public static LimnorProject GetProjectByComponentFile(string componentFile)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(componentFile));
            return new LimnorProject(Path.Combine(dir, Path.GetFileName(dir) + ".lrproj"));
        }
    }
}
