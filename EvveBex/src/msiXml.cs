/*
 * Loads a setup project XML, wraps its sections in objects that read attributes on demand, and
 * turns them into rows of a Windows Installer database through parameterised queries. Values the
 * XML lacks, such as ids, GUIDs and the product version, are made on first read by GetOrMake. They
 * are stored in the document and flagged by XmlFileAdjusted until Save writes the file back. Calls
 * must follow an order: LoadXmlFile first, SetExplorer before any Run, and CollectComponents
 * before CreateComponents, since each relies on state the earlier one sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using WindowsInstaller;

namespace EvveBex
{
    public enum EnumPlatform { x86, x64 }

    /// <summary>
    /// A setup project: an XML file naming the product, its dialog texts, the files of each target
    /// folder and the shortcuts. Ids and component GUIDs that it lacks are made once and written
    /// back, so that later builds keep them.
    /// </summary>
    class msiXml
    {
        private XmlDocument _doc;
        private string _file;
        private msiExplorer _explorer;
        private List<msiFolder> _components;
        public string TempFolder { get; set; }
        /// <summary>
        /// Set when GetOrMake, SaveFilleIDlist or IncreaseVersion changes the document. Save clears
        /// it, so callers can skip saving a file that has not changed.
        /// </summary>
        public bool XmlFileAdjusted { get; set; }
        public msiGeneral General { get; private set; }
        public msiUI UI { get; private set; }
        public msiFolder AppFolder { get; private set; }
        public msiFolder SystemFolder { get; private set; }
        public msiFolder System64Folder { get; private set; }
        public msiSpecialFolder CommonProgramDataFolder { get; private set; }
        public msiShortcutHolder UserDesktop { get; private set; }
        public msiUserProgramMenu UserProgramMenu { get; private set; }
        internal msiExplorer Explorer { get { return _explorer; } }

        public void SetExplorer(msiExplorer explorer)
        {
            _explorer = explorer;
        }
        public void LoadXmlFile(string file)
        {
            _file = file;
            _doc = new XmlDocument();
            _doc.Load(file);
            XmlElement root = _doc.DocumentElement;
            General = new msiGeneral(this, Child("General"));
            UI = new msiUI(this, Child("UI"));
            // The three file folders take their installer directory names directly. The common
            // data folder gets the COMMONDATAFOLDER key and a path built from the
            // CommonAppDataFolder, Manufacturer and ProductName properties.
            AppFolder = new msiFolder(this, Child("AppFolder"), null, "TARGETDIR");
            SystemFolder = new msiFolder(this, Child("SystemFolder"), null, "SystemFolder");
            System64Folder = new msiFolder(this, Child("System64Folder"), null, "System64Folder");
            CommonProgramDataFolder = new msiSpecialFolder(this, Child("CommonProgramDataFolder"), "COMMONDATAFOLDER", "[CommonAppDataFolder][Manufacturer]\\[ProductName]");
            UserDesktop = new msiShortcutHolder(this, Child("UserDesktop"), "DesktopFolder");
            UserProgramMenu = new msiUserProgramMenu(this, Child("UserProgramMenu"));
        }
        /// <summary>The named element under the root, added when missing.</summary>
        private XmlElement Child(string name)
        {
            // The string indexer returns the first child element with that name, or null. A
            // project without a section therefore still gets an empty element, whose attributes
            // read as empty.
            XmlElement e = _doc.DocumentElement[name];
            if (e == null)
            {
                e = (XmlElement)_doc.DocumentElement.AppendChild(_doc.CreateElement(name));
            }
            return e;
        }
        /// <summary>A path in the project, relative to the XML file's folder unless rooted.</summary>
        internal string FullPath(string path)
        {
            // Null or empty paths pass through unchanged. Path.Combine keeps a rooted path as it
            // is; otherwise the path is joined to the folder of the XML file. For example, with
            // the project at setup\app.xml, "..\lic.rtf" becomes the full path of lic.rtf in the
            // folder above setup.
            return string.IsNullOrEmpty(path) ? path : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_file)), path));
        }
        /// <summary>The element's attribute, made from the maker and kept in the XML when missing.</summary>
        internal string GetOrMake(XmlElement e, string attribute, Func<string> make)
        {
            string v = e.GetAttribute(attribute);
            // GetAttribute returns an empty string for a missing attribute, so a missing attribute
            // and an empty one both call make. The made value is stored, so later reads and later
            // builds return the same value.
            if (string.IsNullOrEmpty(v))
            {
                v = make();
                e.SetAttribute(attribute, v);
                XmlFileAdjusted = true;
            }
            return v;
        }
        internal static string NewGuid()
        {
            // Format B gives the braced form, upper-cased as Windows Installer uses for product,
            // upgrade and component codes.
            return Guid.NewGuid().ToString("B", CultureInfo.InvariantCulture).ToUpperInvariant();
        }
        internal void Run(Database db, string query, params object[] values)
        {
            // Each ? marker in the query is filled in order from values, through the record the
            // explorer builds. _explorer must already be set by SetExplorer.
            db.OpenView(query).Execute(_explorer.makeRec(values));
        }
        /// <summary>One component for each folder that holds files.</summary>
        public void CollectComponents()
        {
            _components = new List<msiFolder>();
            // The common data folder takes part as an msiFolder too. Every folder adds its
            // components to one shared list, which CreateComponents later walks.
            foreach (msiFolder f in new msiFolder[] { AppFolder, SystemFolder, System64Folder, CommonProgramDataFolder })
            {
                f.CollectComponents(_components);
            }
        }
        /// <summary>
        /// Adds the Component and FeatureComponents rows. The common data folder's own component
        /// is added with its custom action, so only its feature link is added here.
        /// </summary>
        public void CreateComponents(Installer installer, Database db)
        {
            // 256 is the Windows Installer component attribute for 64-bit components; x86 builds
            // use 0.
            int attributes = General.Platform == EnumPlatform.x64 ? 256 : 0;
            foreach (msiFolder f in _components)
            {
                if (f != CommonProgramDataFolder)
                {
                    Run(db, "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `Attributes`, `KeyPath`) VALUES (?, ?, ?, ?, ?)",
                        f.Component, f.ComponentId, f.Directory, attributes, f.KeyPath);
                }
                // Every collected component, including the common data folder's, is linked to
                // DefaultFeature.
                Run(db, "INSERT INTO `FeatureComponents` (`Feature_`, `Component_`) VALUES (?, ?)", "DefaultFeature", f.Component);
            }
        }
        public void CreateShortcuts(Installer installer, Database db)
        {
            UserDesktop.CreateShortcuts(db);
            foreach (msiShortcutHolder h in UserProgramMenu.Folders)
            {
                h.CreateShortcuts(db);
            }
        }
        /// <summary>Records the files of this build, with their ids and sequences, in the XML.</summary>
        public void SaveFilleIDlist()
        {
            XmlElement list = _doc.CreateElement("InstalledFiles");
            foreach (msiFile f in msiFolder.InstalledFiles)
            {
                XmlElement e = (XmlElement)list.AppendChild(_doc.CreateElement("File"));
                e.SetAttribute("Id", f.Id);
                e.SetAttribute("Name", f.FilenameNoPath);
                e.SetAttribute("Sequence", f.Sequence.ToString(CultureInfo.InvariantCulture));
            }
            XmlElement old = _doc.DocumentElement["InstalledFiles"];
            // The new list is compared with the stored one as XML text. An unchanged file set in
            // the same order leaves the document and the flag untouched. Any change in id, name,
            // sequence or order replaces the old element.
            if (old == null || old.OuterXml != list.OuterXml)
            {
                if (old != null)
                    _doc.DocumentElement.RemoveChild(old);
                // The new element always goes last under the root.
                _doc.DocumentElement.AppendChild(list);
                XmlFileAdjusted = true;
            }
        }
        public void Save()
        {
            _doc.Save(_file);
            XmlFileAdjusted = false;
        }
    }

    class msiGeneral
    {
        private readonly XmlElement _e;
        private readonly msiXml _xml;
        public msiGeneral(msiXml xml, XmlElement e)
        {
            _xml = xml;
            _e = e;
        }
        /// <summary>
        /// Platform is kept only in memory, not in the XML, and starts as x86, the enum's first
        /// value.
        /// </summary>
        public EnumPlatform Platform { get; set; }
        public string Contact { get { return _e.GetAttribute("Contact"); } }
        public string Manufacturer { get { return _e.GetAttribute("Manufacturer"); } }
        public string ProductName { get { return _e.GetAttribute("ProductName"); } }
        /// <summary>
        /// A missing version defaults to 1.0.0 and is written into the XML.
        /// </summary>
        public string ProductVersion { get { return _xml.GetOrMake(_e, "ProductVersion", () => "1.0.0"); } }
        public string ProductCode { get { return _xml.GetOrMake(_e, "ProductCode", msiXml.NewGuid); } }
        public string UpgradeCode { get { return _xml.GetOrMake(_e, "UpgradeCode", msiXml.NewGuid); } }
        public string LanguageIdList { get { return _e.GetAttribute("LanguageIdList"); } }
        public string LicenseFile { get { return _xml.FullPath(_e.GetAttribute("LicenseFile")); } }
        /// <summary>Raises the last part of the product version by one: 1.0.9 becomes 1.0.10.</summary>
        public void IncreaseVersion()
        {
            string[] parts = ProductVersion.Split('.');
            // int.Parse throws when the last part is not an integer or overflows int. A version
            // with no dots, such as 7, becomes 8.
            parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1], CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
            _e.SetAttribute("ProductVersion", string.Join(".", parts));
            _xml.XmlFileAdjusted = true;
        }
    }

    class msiUI
    {
        private readonly XmlElement _e;
        private readonly msiXml _xml;
        public msiUI(msiXml xml, XmlElement e)
        {
            _xml = xml;
            _e = e;
        }
        public string DefaultBannerFilename { get { return _xml.FullPath(_e.GetAttribute("DefaultBannerFilename")); } }
        /// <summary>
        /// The texts are returned exactly as written in the XML, with no path resolution, unlike
        /// the banner file name.
        /// </summary>
        public string RawCopyRight { get { return _e.GetAttribute("CopyRight"); } }
        public string RawWelcome { get { return _e.GetAttribute("Welcome"); } }
    }
}
