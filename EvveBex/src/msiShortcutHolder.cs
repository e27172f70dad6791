/*
 * Writes the Windows Installer rows for shortcut folders described by XML elements. The desktop
 * holder is made with a fixed directory. Each Folder of the program menu is made without one, so
 * it gets an Id that is kept in the XML. MakeShortNames must run before CreateDirectory or
 * CreateShortcuts, because both read the short names it stores. The Shortcut rows then point at
 * files found in the app folder and use the components of those files' folders.
 */
using System.Collections.Generic;
using System.Xml;
using WindowsInstaller;

namespace EvveBex
{
    /// <summary>A folder of shortcuts (the desktop, or a program-menu group) to files of the app folder.</summary>
    class msiShortcutHolder
    {
        private readonly msiXml _xml;
        private readonly XmlElement _e;
        private readonly string _directory;
        private string _shortName;
        /// <summary>
        /// Keyed by the Shortcut element instance. CreateShortcuts selects the same nodes again, so
        /// a shortcut with no stored entry makes the lookup throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<XmlElement, string> _shortNames = new Dictionary<XmlElement, string>();
        public msiShortcutHolder(msiXml xml, XmlElement e, string directory)
        {
            _xml = xml;
            _e = e;
            _directory = directory;
        }
        public string Name { get { return _e.GetAttribute("Name"); } }
        /// <summary>
        /// A fixed directory, such as DesktopFolder for the desktop, wins. Program-menu groups pass
        /// null and use the element's Id attribute, which msiFolder.NewId("D") makes on first read
        /// and GetOrMake writes back to the XML.
        /// </summary>
        public string Directory { get { return _directory ?? _xml.GetOrMake(_e, "Id", () => msiFolder.NewId("D")); } }
        public void MakeShortNames()
        {
            _shortName = msiFolder.ShortName(Name, new HashSet<string>());
            // One case-insensitive set is shared by every shortcut of this holder, so each
            // ShortName call sees the names added before it. The holder's own name gets a fresh
            // empty set.
            HashSet<string> used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement s in _e.SelectNodes("Shortcut"))
            {
                _shortNames[s] = msiFolder.ShortName(s.GetAttribute("Name"), used);
            }
        }
        /// <summary>Adds this group's Directory row under the program menu.</summary>
        public void CreateDirectory(msiExplorer explorer, Installer installer, Database db)
        {
            _xml.Run(db, "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES (?, ?, ?)", Directory, "ProgramMenuFolder", msiFolder.MsiName(_shortName, Name));
        }
        public void CreateShortcuts(Database db)
        {
            foreach (XmlElement s in _e.SelectNodes("Shortcut"))
            {
                // Targets are looked up only in the app folder. A target name that is not there
                // stops the build with an exception before its row is written.
                msiFile f = _xml.AppFolder.FindFile(s.GetAttribute("Target"));
                if (f == null)
                    throw new System.Exception("Shortcut target not found in the app folder:" + s.GetAttribute("Target"));
                // Target is the formatted [#fileId] reference, which Windows Installer resolves to
                // the installed path of that file. The shortcut's component is the component of
                // the folder that holds the target.
                _xml.Run(db, "INSERT INTO `Shortcut` (`Shortcut`, `Directory_`, `Name`, `Component_`, `Target`) VALUES (?, ?, ?, ?, ?)",
                    _xml.GetOrMake(s, "Id", () => msiFolder.NewId("S")), Directory, msiFolder.MsiName(_shortNames[s], s.GetAttribute("Name")), f.Folder.Component, "[#" + f.Id + "]");
            }
        }
    }

    /// <summary>The program-menu groups of the setup project.</summary>
    class msiUserProgramMenu
    {
        public msiUserProgramMenu(msiXml xml, XmlElement e)
        {
            Folders = new List<msiShortcutHolder>();
            foreach (XmlElement f in e.SelectNodes("Folder"))
            {
                // Groups get no fixed directory, so each takes its Directory key from its own Id
                // attribute.
                Folders.Add(new msiShortcutHolder(xml, f, null));
            }
        }
        public IList<msiShortcutHolder> Folders { get; private set; }
        public void MakeShortNames()
        {
            foreach (msiShortcutHolder h in Folders)
                h.MakeShortNames();
        }
    }
}
