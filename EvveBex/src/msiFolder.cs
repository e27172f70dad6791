using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using VSPrj;
using WindowsInstaller;

namespace EvveBex
{
    /// <summary>
    /// A target folder of the setup project and its subfolders. Each folder that holds files is one
    /// component; all files under a top folder go into one cabinet.
    /// </summary>
    class msiFolder
    {
        private static List<msiFile> _installedFiles = new List<msiFile>();
        protected readonly msiXml _xml;
        private readonly XmlElement _e;
        private readonly msiFolder _parent;
        private readonly string _directory;
        private bool _librariesOnly;
        private string _shortName;
        public List<msiFile> Files = new List<msiFile>();
        public List<msiFolder> Folders = new List<msiFolder>();

        public msiFolder(msiXml xml, XmlElement e, msiFolder parent, string directory)
        {
            _xml = xml;
            _e = e;
            _parent = parent;
            _directory = directory;
            foreach (XmlElement c in e.SelectNodes("File"))
            {
                Files.Add(new msiFile(this, xml.FullPath(c.GetAttribute("Source")), xml.GetOrMake(c, "Id", () => NewId("F"))));
            }
            foreach (XmlElement c in e.SelectNodes("Folder"))
            {
                Folders.Add(new msiFolder(xml, c, this, null));
            }
        }
        internal static string NewId(string prefix)
        {
            return prefix + "_" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture).ToUpperInvariant();
        }
        public string Name { get { return _e.GetAttribute("Name"); } }
        public string Directory { get { return _directory ?? _xml.GetOrMake(_e, "Id", () => NewId("D")); } }
        public string Component { get { return "C_" + Directory; } }
        public string ComponentId { get { return _xml.GetOrMake(_e, "ComponentId", msiXml.NewGuid); } }
        /// <summary>The component's key path: its first file, or none for an empty folder.</summary>
        public string KeyPath { get { return Files.Count > 0 ? Files[0].Id : null; } }
        /// <summary>The path below the top folder, as "data\db"; empty for a top folder.</summary>
        public string SubFolders
        {
            get
            {
                if (_parent == null)
                    return string.Empty;
                string p = _parent.SubFolders;
                return string.IsNullOrEmpty(p) ? Name : p + "\\" + Name;
            }
        }
        public bool IsEmpty
        {
            get
            {
                List<msiFile> all = new List<msiFile>();
                FindFilesInAllLevelsByExtension(all, null);
                return all.Count == 0;
            }
        }
        public static IList<msiFile> InstalledFiles { get { return _installedFiles; } }
        public static void ResetInstalledFiles()
        {
            _installedFiles.Clear();
        }
        /// <summary>
        /// Drops project references whose project file is gone. A system folder takes only the
        /// projects' libraries.
        /// </summary>
        public void ValidateProjectNames(bool librariesOnly)
        {
            _librariesOnly = librariesOnly;
            foreach (XmlElement p in _e.SelectNodes("Project"))
            {
                if (!File.Exists(_xml.FullPath(p.GetAttribute("File"))))
                {
                    _e.RemoveChild(p);
                    _xml.XmlFileAdjusted = true;
                }
            }
        }
        /// <summary>Adds the build outputs of each referenced project, for the given build mode.</summary>
        public void CollectionFilesFromProjects(string mode)
        {
            foreach (XmlElement p in _e.SelectNodes("Project"))
            {
                foreach (string f in new LimnorProject(_xml.FullPath(p.GetAttribute("File"))).GetOutputFiles(mode))
                {
                    if (!_librariesOnly || string.Equals(Path.GetExtension(f), ".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        Files.Add(new msiFile(this, f, NewId("F")));
                    }
                }
            }
        }
        /// <summary>Gives each file and subfolder an 8.3 name, unique in its folder.</summary>
        public void MakeShortNames()
        {
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (msiFolder f in Folders)
            {
                f._shortName = ShortName(f.Name, used);
                f.MakeShortNames();
            }
            foreach (msiFile f in Files)
            {
                f.ShortName = ShortName(f.FilenameNoPath, used);
            }
        }
        /// <summary>
        /// The name itself when it is a valid 8.3 name, else the first letters of its base, "~" and
        /// a number, and the first three letters of its extension: "Read me first.txt" gives
        /// "README~1.TXT".
        /// </summary>
        internal static string ShortName(string name, HashSet<string> used)
        {
            string b = Path.GetFileNameWithoutExtension(name);
            string x = Path.GetExtension(name).TrimStart('.');
            if (b.Length > 0 && b.Length <= 8 && x.Length <= 3 && Clean(b) == b && Clean(x) == x && used.Add(name))
                return name;
            b = Clean(b).ToUpperInvariant();
            x = Clean(x).ToUpperInvariant();
            if (x.Length > 3)
                x = x.Substring(0, 3);
            for (int i = 1; ; i++)
            {
                string n = "~" + i.ToString(CultureInfo.InvariantCulture);
                string s = b.Substring(0, Math.Min(b.Length, 8 - n.Length)) + n + (x.Length > 0 ? "." + x : string.Empty);
                if (used.Add(s))
                    return s;
            }
        }
        private static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c < 128 && (char.IsLetterOrDigit(c) || "!#$%&'()-@^_`{}~".IndexOf(c) >= 0))
                    sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>The MSI form of a long name with its short name: "README~1.TXT|Read me.txt".</summary>
        internal static string MsiName(string shortName, string longName)
        {
            return shortName == longName ? longName : shortName + "|" + longName;
        }
        public void CollectComponents(List<msiFolder> components)
        {
            if (Files.Count > 0)
                components.Add(this);
            foreach (msiFolder f in Folders)
                f.CollectComponents(components);
        }
        /// <summary>Adds the Directory row of this top folder under TARGETDIR.</summary>
        public void CreateCurrentFolder(Installer installer, Database db)
        {
            _xml.Run(db, "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES (?, ?, ?)", Directory, "TARGETDIR", ".");
        }
        /// <summary>Adds the Directory rows of the subfolders.</summary>
        public void CreateFolder(Installer installer, Database db)
        {
            foreach (msiFolder f in Folders)
            {
                _xml.Run(db, "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES (?, ?, ?)", f.Directory, Directory, MsiName(f._shortName, f.Name));
                f.CreateFolder(installer, db);
            }
        }
        public string GetDdfPath(string tempFolder)
        {
            return Path.Combine(tempFolder, Directory + ".ddf");
        }
        /// <summary>Numbers the files of the folder tree and lists them for makecab by their File id.</summary>
        public void CreateFileSequences(StreamWriter wr, ref int nSequence)
        {
            foreach (msiFile f in Files)
            {
                f.Sequence = nSequence++;
                wr.WriteLine("\"{0}\" \"{1}\"", f.FileName, f.Id);
            }
            foreach (msiFolder f in Folders)
                f.CreateFileSequences(wr, ref nSequence);
        }
        /// <summary>Adds the File rows of the folder tree, as compressed files of the cabinet.</summary>
        public void CreateFiles(Installer installer, Database db)
        {
            foreach (msiFile f in Files)
            {
                _xml.Run(db, "INSERT INTO `File` (`File`, `Component_`, `FileName`, `FileSize`, `Attributes`, `Sequence`) VALUES (?, ?, ?, ?, ?, ?)",
                    f.Id, Component, MsiName(f.ShortName, f.FilenameNoPath), (int)new FileInfo(f.FileName).Length, 16384, f.Sequence);
                _installedFiles.Add(f);
            }
            foreach (msiFolder f in Folders)
                f.CreateFiles(installer, db);
        }
        /// <summary>Files of the whole tree with the extension (any file for null).</summary>
        public void FindFilesInAllLevelsByExtension(List<msiFile> found, string ext)
        {
            FindFilesInCurrentLevelByExtension(found, ext);
            foreach (msiFolder f in Folders)
                f.FindFilesInAllLevelsByExtension(found, ext);
        }
        public void FindFilesInCurrentLevelByExtension(List<msiFile> found, string ext)
        {
            foreach (msiFile f in Files)
            {
                if (ext == null || string.Equals(Path.GetExtension(f.FileName), ext, StringComparison.OrdinalIgnoreCase))
                    found.Add(f);
            }
        }
        /// <summary>A file by its path below this folder, as "docs/guide.txt".</summary>
        public msiFile FindFile(string path)
        {
            string[] parts = path.Split('/', '\\');
            msiFolder folder = this;
            for (int i = 0; folder != null && i < parts.Length - 1; i++)
                folder = folder.Folders.Find(f => string.Equals(f.Name, parts[i], StringComparison.OrdinalIgnoreCase));
            return folder == null ? null : folder.Files.Find(f => string.Equals(f.FilenameNoPath, parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A top folder whose place is set at install time by a directory custom action: its Directory
    /// takes the value of FolderSymbol. Its own component is added with that action.
    /// </summary>
    class msiSpecialFolder : msiFolder
    {
        public msiSpecialFolder(msiXml xml, XmlElement e, string directory, string folderSymbol)
            : base(xml, e, null, directory)
        {
            FolderSymbol = folderSymbol;
        }
        public string FolderSymbol { get; private set; }
    }

    class msiFile
    {
        public msiFile(msiFolder folder, string fileName, string id)
        {
            Folder = folder;
            FileName = fileName;
            Id = id;
        }
        public msiFolder Folder { get; private set; }
        /// <summary>The source file that goes into the package.</summary>
        public string FileName { get; set; }
        public string FilenameNoPath { get { return Path.GetFileName(FileName); } }
        public string Id { get; private set; }
        public string ShortName { get; set; }
        public int Sequence { get; set; }
    }
}
