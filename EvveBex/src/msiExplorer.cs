/*
 * Wraps a Windows Installer database, opened in transacted mode, to read its tables, summary
 * information and stored streams, and to rebuild the package from an XML description. The
 * constructor opens the database and caches the table-name list. makeRec, makeView and
 * GetDataTable form the query path the other methods share: parameters are bound as one-based
 * record fields. Compile empties the file-related tables and commits, then loads the XML through
 * msiXml with this explorer attached. It writes components, shortcuts, folders, cabinets, summary
 * info and UI text, commits again and copies the edited database file into a bin output folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WindowsInstaller;
using System.Data;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using XmlUtility;
using VSPrj;
using VPL;
using XmlSerializer = XmlUtility.XmlSerializer;
using System.Globalization;
using IxlaNo;

namespace EvveBex
{
    /// <summary>
    /// Holds one Installer and one open Database for its whole lifetime; every query and edit in
    /// the class goes through these two fields.
    /// </summary>
    class msiExplorer
    {
        Installer _installer;
        /// <summary>
        /// Opened with MsiDbPersistMode.Transact, so edits reach the file only at _database.Commit;
        /// Compile calls Commit twice.
        /// </summary>
        Database _database;
        /// <summary>
        /// Holds the names read from _Tables plus the two system names appended in the constructor.
        /// </summary>
        DataTable _tableNames;
        string _msiFile;
        public msiExplorer(string msiPath)
        {
            _msiFile = msiPath;
            _installer = new Installer();
            _database = _installer.OpenDatabase(msiPath, MsiDbPersistMode.Transact);
            // The query runs through GetDataTable, so the result has a single string column called
            // Name.
            _tableNames = GetDataTable("Select Name From _Tables");
            // The two system table names are appended by hand so that callers browsing TableNames
            // can pick them as well.
            _tableNames.Rows.Add("_Streams");
            _tableNames.Rows.Add("_Tables");
        }
        /// <summary>
        /// Returns a two-column table of property id and value. For example, if PropertyCount is 3
        /// and ids 2, 7 and 9 are set, the loop adds three rows and stops after i reaches 9.
        /// </summary>
        public DataTable GetSummaryInfo()
        {
            SummaryInfo t = _database.SummaryInformation;
            var rt = new DataTable();
            rt.Columns.Add("Index", typeof(int));
            rt.Columns.Add("Value", typeof(object));
            int n = t.PropertyCount;
            // Summary property ids run from 1 (code page) to 19 (security) and not all are set;
            // PropertyCount is the number that are. Each set id gives one row, keyed by that id.
            for (int i = 1; i <= 19 && rt.Rows.Count < n; i++)
            {
                object v = t.get_Property(i);
                if (v != null)
                {
                    rt.Rows.Add(i, v);
                }
            }
            return rt;
        }
        /// <summary>
        /// Looks up the _Streams row whose Name matches and writes its Data to a new file;
        /// FileMode.CreateNew throws if the target file already exists.
        /// </summary>
        public void ExtractCab(string name, string filename)
        {
            var v = _database.OpenView("Select Data From _Streams Where Name=?");
            {
                // makeRec turns the single name into a one-field record that fills the ?
                // placeholder.
                var q = makeRec(name);
                v.Execute(q);
            }
            Record r = v.Fetch();
            if (r == null)
            {
                throw new Exception("Stream not found:" + name);
            }
            // The stream is read in binary mode, and the string it returns is treated as one char
            // per byte. Each char is narrowed to its low 8 bits in a buffer sized by get_DataSize.
            MsiReadStream mr = MsiReadStream.msiReadStreamBinary;
            int n = r.get_DataSize(1);
            string s = (string)r.ReadStream(1, n, mr);
            byte[] b = new byte[n];
            for (int i = 0; i < s.Length; i++)
            {
                b[i] = (byte)s[i];
            }
            FileStream f = new FileStream(filename, FileMode.CreateNew, FileAccess.Write);
            f.Write(b, 0, n);
            f.Close();
        }
        /// <summary>
        /// Reads the Binary row whose Name matches and writes its data to a new file.
        /// </summary>
        public void ExtractBinary(string name, string filename)
        {
            var v = _database.OpenView("Select Data,Name From Binary Where Name=?");
            {
                Record q = makeRec(name);
                v.Execute(q);
            }
            Record r = v.Fetch();
            if (r == null)
            {
                throw new Exception("Binary not found:" + name);
            }
            // Uses the same byte conversion as ExtractCab: the binary-mode string is copied char
            // by char into a buffer of get_DataSize bytes.
            MsiReadStream mr = MsiReadStream.msiReadStreamBinary;
            int n = r.get_DataSize(1);
            string s = (string)r.ReadStream(1, n, mr);
            byte[] b = new byte[n];
            for (int i = 0; i < s.Length; i++)
            {
                b[i] = (byte)s[i];
            }
            FileStream f = new FileStream(filename, FileMode.CreateNew, FileAccess.Write);
            f.Write(b, 0, n);
            f.Close();
        }
        /// <summary>
        /// Boolean counts as an integer here, so true and false are bound as 1 and 0 through
        /// Convert.ToInt32 in makeRec.
        /// </summary>
        private static bool isInteger(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
            }
            return false;
        }
        public DataTable TableNames
        {
            get
            {
                return _tableNames;
            }
        }
        /// <summary>
        /// Builds a parameter record with one field per value at index i + 1, because record fields
        /// are one-based. A null or empty array returns a null record, which Execute takes as no
        /// parameters.
        /// </summary>
        public Record makeRec(params object[] values)
        {
            Record rec = null;
            if (values != null)
            {
                if (values.Length > 0)
                {
                    rec = _installer.CreateRecord(values.Length);
                    for (int i = 0; i < values.Length; i++)
                    {
                        // A null value leaves its field unset, so that placeholder receives a null
                        // field.
                        if (values[i] != null)
                        {
                            Type t = values[i].GetType();
                            if (isInteger(t))
                            {
                                // Convert.ToInt32 throws OverflowException for 64-bit or unsigned
                                // values outside the Int32 range.
                                rec.set_IntegerData(i + 1, Convert.ToInt32(values[i]));
                            }
                            else
                            {
                                // Any other type, such as a Guid or a double, is bound by its
                                // Convert.ToString text.
                                rec.set_StringData(i + 1, Convert.ToString(values[i]));
                            }
                        }
                    }
                }
            }
            return rec;
        }
        /// <summary>
        /// Opens, binds and executes in one step and returns the view for the caller to Fetch and
        /// Close. update relies on this alone to run UPDATE statements.
        /// </summary>
        private View makeView(string query, params object[] values)
        {
            View v = _database.OpenView(query);
            Record rec = makeRec(values);
            v.Execute(rec);
            return v;
        }
        /// <summary>
        /// Maps each column to a .NET type by the first letter of its type string,
        /// case-insensitively. i becomes int; s, l and o become string; v becomes Stream; any other
        /// letter throws. For example, "s72" gives string, "i2" gives int and "v0" gives Stream.
        /// </summary>
        public DataTable GetDataTable(string query, params object[] values)
        {
            View v = makeView(query, values);
            Record colName = v.get_ColumnInfo(MsiColumnInfo.msiColumnInfoNames);
            Record colType = v.get_ColumnInfo(MsiColumnInfo.msiColumnInfoTypes);
            int n = colName.FieldCount;
            DataColumn[] vc = new DataColumn[n];
            for (int i = 1; i <= n; i++)
            {
                string sn = colName.get_StringData(i);
                if (string.IsNullOrEmpty(sn))
                    sn = "__ID__";
                Type t = typeof(string);
                string sType = colType.get_StringData(i);
                if (string.IsNullOrEmpty(sType))
                    throw new Exception("Type is empty");
                if ((sType[0] == 'i') || (sType[0] == 'I'))
                {
                    t = typeof(int);
                }
                else if ((sType[0] == 's') || (sType[0] == 'S') || (sType[0] == 'l') || (sType[0] == 'L'))
                {
                    t = typeof(string);
                }
                else if ((sType[0] == 'v') || (sType[0] == 'V'))
                {
                    t = typeof(Stream);
                }
                else if ((sType[0] == 'o') || (sType[0] == 'O'))
                {
                    t = typeof(string);
                }
                else
                {
                    throw new Exception("Type not handled");
                }
                vc[i - 1] = new DataColumn(sn, t);
            }
            DataTable tb = new DataTable("Data");
            tb.Columns.AddRange(vc);
            // Fetch returns null after the last row, which ends the loop.
            while (true)
            {
                Record rec = v.Fetch();
                if (rec == null)
                    break;
                object[] vals = new object[n];
                for (int i = 0; i < n; i++)
                {
                    if (typeof(int).Equals(vc[i].DataType))
                    {
                        vals[i] = rec.get_IntegerData(i + 1);
                    }
                    else if (!typeof(Stream).Equals(vc[i].DataType))
                    {
                        vals[i] = rec.get_StringData(i + 1);
                    }
                }
                tb.Rows.Add(vals);
            }
            v.Close();
            return tb;
        }
        /// <summary>
        /// When set, Mode names a subfolder under bin for the output and is passed to
        /// CollectionFilesFromProjects.
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// Receives the DDF scripts, the cabinets and the copied .dbc files; Compile and
        /// appAppFolder both use it.
        /// </summary>
        public string TempFolder { get; set; }
        /// <summary>
        /// When set, replaces the XML file's base name as the output .msi name.
        /// </summary>
        public string TargetName { get; set; }
        /// <summary>
        /// Rebuilds the package in a fixed order. It clears and commits the Component,
        /// FeatureComponents, Media and File tables, then loads the XML and applies the general
        /// settings. Next it validates projects, collects files, makes short names and collects
        /// components, then writes folders, cabinets, summary info and UI, and commits. The edits
        /// go into the file given to the constructor, which is copied to the output at the end.
        /// </summary>
        public void Compile(EnumPlatform pl, string xmlFile)
        {
            {
                View v1 = _database.OpenView("DELETE FROM Component");
                v1.Execute();
            }
            {
                View v1 = _database.OpenView("DELETE FROM FeatureComponents");
                v1.Execute();
            }
            {
                View v1 = _database.OpenView("DELETE FROM Media");
                v1.Execute();
            }
            {
                View v1 = _database.OpenView("DELETE FROM File");
                v1.Execute();
            }
            _database.Commit();

            msiXml xml = new msiXml();
            xml.SetExplorer(this);
            xml.TempFolder = TempFolder;
            xml.LoadXmlFile(xmlFile);
            xml.General.Platform = pl;
            // applyGeneral raises the version before it is written into the Property and Upgrade
            // tables.
            applyGeneral(xml.General);
            xml.AppFolder.ValidateProjectNames(false);
            xml.SystemFolder.ValidateProjectNames(true);
            {
                xml.AppFolder.CollectionFilesFromProjects(this.Mode);
                xml.SystemFolder.CollectionFilesFromProjects(this.Mode);
            }
            xml.AppFolder.MakeShortNames();
            xml.SystemFolder.MakeShortNames();
            xml.System64Folder.MakeShortNames();
            xml.CommonProgramDataFolder.MakeShortNames();
            xml.UserDesktop.MakeShortNames();
            xml.UserProgramMenu.MakeShortNames();
            xml.CollectComponents();
            createProgramGroups(xml.UserProgramMenu);
            xml.CreateComponents(_installer, _database);
            xml.CreateShortcuts(_installer, _database);
            if (!xml.SystemFolder.IsEmpty)
                xml.SystemFolder.CreateCurrentFolder(_installer, _database);
            if (!xml.System64Folder.IsEmpty)
                xml.System64Folder.CreateCurrentFolder(_installer, _database);
            // When the common program-data folder holds .mdb files at any depth, each .dbc file
            // directly in the app or system folders is checked for a Jet connection pointing at
            // one of them.
            if (!xml.CommonProgramDataFolder.IsEmpty)
            {
                xml.CommonProgramDataFolder.CreateCurrentFolder(_installer, _database);
                List<msiFile> lfls = new List<msiFile>();
                xml.CommonProgramDataFolder.FindFilesInAllLevelsByExtension(lfls, ".mdb");
                if(lfls.Count > 0)
                {
                    List<msiFile> dbcFls = new List<msiFile>();
                    xml.AppFolder.FindFilesInCurrentLevelByExtension(dbcFls,".dbc");
                    xml.SystemFolder.FindFilesInCurrentLevelByExtension(dbcFls,".dbc");
                    xml.System64Folder.FindFilesInCurrentLevelByExtension(dbcFls,".dbc");
                    if(dbcFls.Count > 0)
                    {
                        foreach (msiFile f in dbcFls)
                        {
                            if (File.Exists(f.FileName))
                            {
                                // The .dbc file is copied into TempFolder and only that copy is
                                // edited, so the project's own file stays unchanged.
                                string sFile = Path.Combine(TempFolder, f.FilenameNoPath);
                                File.Copy(f.FileName, sFile, true);
                                ConnectionItem ci = ConnectionItem.LoadConnection(sFile);
                                if (ci != null)
                                {
                                    if(ci.IsValid && ci.ConnectionObject.IsJet)
                                    {
                                        string sDataFile = ci.GetDataSource();
                                        msiFile mdbFl = null;
                                        foreach (msiFile fx in lfls)
                                        {
                                            // Matches the connection's data source against each
                                            // .mdb path, ignoring case, and keeps the first hit.
                                            if (string.Compare(sDataFile, fx.FileName, StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                mdbFl = fx;
                                                break;
                                            }
                                        }
                                        if (mdbFl != null)
                                        {
                                            // Points the msiFile at the edited copy, so the
                                            // package carries the rewritten connection.
                                            f.FileName = sFile;
                                            string sSubFolders = mdbFl.Folder.SubFolders;
                                            string newPath;
                                            // Builds the installed location of the .mdb. For
                                            // example, SubFolders "Data" and file "app.mdb" give
                                            // "%CommonProgramData%\Data\app.mdb", and empty
                                            // SubFolders give "%CommonProgramData%\app.mdb".
                                            if (string.IsNullOrEmpty(sSubFolders))
                                            {
                                                newPath = string.Format(CultureInfo.InvariantCulture,
                                                    "{0}\\{1}",
                                                    "%CommonProgramData%", mdbFl.FilenameNoPath);
                                            }
                                            else
                                            {
                                                newPath = string.Format(CultureInfo.InvariantCulture,
                                                    "{0}\\{1}\\{2}",
                                                    "%CommonProgramData%", sSubFolders, mdbFl.FilenameNoPath);
                                            }
                                            ci.SaveDataSource(newPath, sFile);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }            
            // Disk ids and file sequence numbers both start at 1 and are carried through every
            // appAppFolder call, so sequence ranges never overlap across folders.
            int nDiskId = 1;
            int nSequence = 1;
            //Installed files reset
            msiFolder.ResetInstalledFiles();
            // Runs before the cabinets are built, so the CustomAction row and any Component row
            // for the special folder are in place first.
            createSpecialFolder(xml.CommonProgramDataFolder);
            appAppFolder(xml.AppFolder, ref nDiskId, ref nSequence);
            appAppFolder(xml.SystemFolder, ref nDiskId, ref nSequence);
            appAppFolder(xml.System64Folder, ref nDiskId, ref nSequence);
            appAppFolder(xml.CommonProgramDataFolder, ref nDiskId, ref nSequence);
            // Falls back to 1033 when no language list is given.
            string sLang = xml.General.LanguageIdList;
            if (string.IsNullOrEmpty(sLang))
                sLang = "1033";
            string sArch = "Intel";
            if (xml.General.Platform == EnumPlatform.x64)
                sArch = "x64";
            SummaryInfo d = _database.get_SummaryInformation(5);
            d.set_Property(2, xml.General.ProductName);
            // Writes "architecture;languages", for example "Intel;1033" or "x64;1033".
            d.set_Property(7, string.Format(CultureInfo.InvariantCulture, "{0};{1}", sArch, sLang));
            d.set_Property(4, xml.General.Manufacturer);
            d.set_Property(13, DateTime.Now);

            // Every compile writes a fresh GUID in braced, upper-case form, such as {1A2B...}.
            d.set_Property(9, (System.Guid.NewGuid().ToString("B", System.Globalization.CultureInfo.InvariantCulture).ToUpper(System.Globalization.CultureInfo.InvariantCulture)));
            // Persist stores the summary stream; the Commit below then writes it to the file
            // together with the table edits.
            d.Persist();

            applyUI(xml.UI);

            _database.Commit();
            //save xml

            string sDir = Path.Combine(Path.GetDirectoryName(xmlFile), "bin");
            if (!string.IsNullOrEmpty(Mode))
            {
                sDir = Path.Combine(sDir, Mode);
            }
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }
            string msiFileName;
            if (string.IsNullOrEmpty(TargetName))
            {
                msiFileName = Path.Combine(sDir, string.Format(CultureInfo.InvariantCulture, "{0}.msi", Path.GetFileNameWithoutExtension(xmlFile)));
            }
            else
            {
                msiFileName = Path.Combine(sDir, string.Format(CultureInfo.InvariantCulture, "{0}.msi", TargetName));
            }
            // Overwrites any existing output. The copy is taken after the second Commit, so it
            // holds every edit made above.
            File.Copy(_msiFile, msiFileName, true);
            xml.SaveFilleIDlist();
            // The XML file is rewritten only when msiXml reports that it changed the file.
            if (xml.XmlFileAdjusted)
            {
                xml.Save();
            }
        }
        /// <summary>
        /// Has each shortcut folder under the user program menu create its directory entries,
        /// passing this explorer along; a null Folders list adds nothing.
        /// </summary>
        void createProgramGroups(msiUserProgramMenu userMenu)
        {
            IList<msiShortcutHolder> folders = userMenu.Folders;
            if (folders != null)
            {
                foreach (msiShortcutHolder folder in folders)
                {
                    folder.CreateDirectory(this, _installer, _database);
                }
            }
        }
        void applyUI(msiUI ui)
        {
            if (!string.IsNullOrEmpty(ui.DefaultBannerFilename))
            {
                if (!File.Exists(ui.DefaultBannerFilename))
                    throw new Exception("File not found:" + ui.DefaultBannerFilename);
                setDefBannerBitmap(ui.DefaultBannerFilename);
            }
            if (!string.IsNullOrEmpty(ui.RawCopyRight))
            {
                setControlText("AdminWelcomeForm", "CopyrightWarningText", ui.RawCopyRight);
                setControlText("WelcomeForm", "CopyrightWarningText", ui.RawCopyRight);
            }
            if (!string.IsNullOrEmpty(ui.RawWelcome))
            {
                setControlText("AdminWelcomeForm", "WelcomeText", ui.RawWelcome);
                setControlText("WelcomeForm", "WelcomeText", ui.RawWelcome);
            }
        }
        /// <summary>
        /// Fetches the whole Control row for the dialog and control, sets field 10 to the text and
        /// writes the row back with a replace.
        /// </summary>
        void setControlText(string dialog, string ctrl, string text)
        {
            var v = _database.OpenView("Select * From Control WHERE Dialog_=? AND Control=?");
            Record rec = makeRec(dialog, ctrl);
            v.Execute(rec);
            Record ctl = v.Fetch();
            ctl.set_StringData(10, text);
            v.Modify(MsiViewModify.msiViewModifyReplace, ctl);
        }
        /// <summary>
        /// Replaces the Data of the Binary row named DefBannerBitmap with the contents of the given
        /// file; SetStream fills field 2 from the file path.
        /// </summary>
        void setDefBannerBitmap(string filename)
        {
            var v = _database.OpenView("Select Name, Data From Binary WHERE Name=?");
            Record rec = makeRec("DefBannerBitmap");
            v.Execute(rec);
            Record ctl = v.Fetch();
            ctl.SetStream(2, filename);
            v.Modify(MsiViewModify.msiViewModifyReplace, ctl);
        }
        
        /// <summary>
        /// Adds the folder's directory rows and writes a DDF script for makecab.exe. makecab is run
        /// only when the folder added file sequences; the file rows, one Media row and the cabinet
        /// stream then follow.
        /// </summary>
        void appAppFolder(msiFolder appFolder, ref int diskId, ref int nSequence)
        {
            appFolder.CreateFolder(_installer, _database);
            // "_" plus 32 hex digits from the GUID gives a name unique to each call; it serves as
            // the cabinet file name and as the stream name.
            string cabName = string.Format(CultureInfo.InvariantCulture, "_{0}", Guid.NewGuid().ToString("N"));
            string cabMetaFile = cabName;
            StreamWriter wr = new StreamWriter(appFolder.GetDdfPath(TempFolder), false, Encoding.ASCII);
            #region cab files
            wr.WriteLine(@".OPTION EXPLICIT"); // Generates errors
            wr.WriteLine(@".Set DiskDirectoryTemplate=CDROM"); // All cabinets go in a single directory.
            wr.WriteLine(@".Set MaxDiskSize=CDROM");

            wr.WriteLine(string.Format(CultureInfo.InvariantCulture, @".Set DiskDirectory1={0}", TempFolder));
            wr.WriteLine(string.Format(CultureInfo.InvariantCulture, @".Set CabinetNameTemplate={0}", cabMetaFile));
            wr.WriteLine(@".Set Cabinet=on");
            wr.WriteLine(@".Set Compress=on");
            // Keeps the starting sequence, so a folder that adds no files produces no cabinet and
            // no Media row.
            int nid = nSequence;
            appFolder.CreateFileSequences(wr, ref nSequence);
            wr.Close();
            if (nSequence > nid)
            {
                string sMakecab = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "makecab.exe");
                if (!File.Exists(sMakecab))
                    throw new Exception("File not found:" + sMakecab);
                string sCabinet = Path.Combine(TempFolder, cabMetaFile);
                if (File.Exists(sCabinet))
                {
                    File.Delete(sCabinet);
                }
                Process p = new Process();
                ProcessStartInfo _pi = new ProcessStartInfo("cmd");
                _pi.UseShellExecute = false;
                _pi.RedirectStandardInput = false;
                _pi.RedirectStandardOutput = true;
                _pi.RedirectStandardError = true;
                _pi.CreateNoWindow = true;
                p.StartInfo = _pi;
                p.StartInfo.FileName = sMakecab;
                p.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "/F \"{0}\" ",
                    appFolder.GetDdfPath(TempFolder));
                p.Start();
                string stdOut = p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                // Waits nid seconds, the folder's starting sequence: a folder whose files start at
                // 1 gets one second, and one starting at 40 gets forty.
                p.WaitForExit(nid * 1000);
                if (p.HasExited)
                {
                    if (0 != p.ExitCode)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "Error creating cab file. Error code {0}, output:{1}, error:{2} for calling {3} {4}",
                            p.ExitCode, stdOut, err, p.StartInfo.FileName, p.StartInfo.Arguments));
                    }
                }
                else
                {
                    p.Kill();
                    throw new Exception(string.Format(CultureInfo.InvariantCulture,
                        "Error creating cab file. Timeout in {0} seconds. output:{1}, error:{2} calling {3} {4}",
                        nid, stdOut, err, p.StartInfo.FileName, p.StartInfo.Arguments));
                }
                // Even with exit code 0, a missing cabinet file is treated as an error.
                if (!File.Exists(sCabinet))
                {
                    throw new Exception(string.Concat("cab file not created:",sCabinet));
                }
                appFolder.CreateFiles(_installer, _database);
                //Add cab file info to Media
                View v = _database.OpenView("Select DiskId,Cabinet,LastSequence FROM Media");
                Record rec = _installer.CreateRecord(3);
                rec.set_IntegerData(1, diskId);
                diskId++;
                // nSequence is the next free number, so the last file is one less. For example,
                // files 1 to 5 leave nSequence at 6, giving LastSequence 5, and the next folder
                // starts at 6.
                rec.set_IntegerData(3, nSequence - 1);
                // A leading # in the Cabinet column marks a cabinet stored as a stream inside the
                // package, under the name that follows it.
                rec.set_StringData(2, string.Format(CultureInfo.InvariantCulture, "#{0}", cabName));
                v.Modify(MsiViewModify.msiViewModifyInsert, rec);
                //add cab file streams
                v = _database.OpenView("Select Name,Data From _Streams");
                rec = _installer.CreateRecord(2);
                // The stream is stored under the bare name, without the # used in the Media row.
                rec.set_StringData(1, cabName);
                rec.SetStream(2, sCabinet);
                v.Modify(MsiViewModify.msiViewModifyInsert, rec);
            }
            #endregion
        }
        /// <summary>
        /// Adds nothing for an empty folder. Otherwise it inserts a CustomAction row named DIRCA_
        /// plus the directory, with type 307, the directory as source and the folder symbol as
        /// target.
        /// </summary>
        void createSpecialFolder(msiSpecialFolder folder)
        {
            if (!folder.IsEmpty)
            {
                string Query = "SELECT Action, Type, Source, Target FROM CustomAction";

                View view = _database.OpenView(Query);

                Record rec = _installer.CreateRecord(4);
                rec.set_StringData(1, string.Format(CultureInfo.InvariantCulture, 
                    "DIRCA_{0}", folder.Directory));
                rec.set_IntegerData(2, 307);
                rec.set_StringData(3, folder.Directory);
                rec.set_StringData(4, folder.FolderSymbol);
                view.Modify(MsiViewModify.msiViewModifyInsert, rec);
                // A Component row with attributes 0 is added only when the folder has a key path.
                if (!string.IsNullOrEmpty(folder.KeyPath))
                {
                    //component
                    Query = "SELECT Component, ComponentId, Directory_, Attributes, KeyPath FROM Component";
                    view = _database.OpenView(Query);
                    rec = _installer.CreateRecord(5);
                    rec.set_StringData(1, folder.Component);
                    rec.set_StringData(2, folder.ComponentId);
                    rec.set_StringData(3, folder.Directory);
                    rec.set_IntegerData(4, 0);
                    rec.set_StringData(5, folder.KeyPath);
                    view.Modify(MsiViewModify.msiViewModifyInsert, rec);
                }
            }
        }
        /// <summary>
        /// Writes contact, manufacturer, product code, name, version and upgrade code into
        /// Property, then updates each Upgrade row.
        /// </summary>
        void applyGeneral(msiGeneral node)
        {
            //increase version revision number
            node.IncreaseVersion();
            // The value comes before the key because the placeholders are bound in order: Value
            // first, then Property.
            string query = "Update Property Set Value=? WHERE Property=?";
            
            update(query, node.Contact, "ARPCONTACT");
            
            update(query, node.Manufacturer, "Manufacturer");
            
            update(query, node.ProductCode, "ProductCode");
            
            update(query, node.ProductName, "ProductName");
            
            update(query, node.ProductVersion, "ProductVersion");
            
            update(query, node.UpgradeCode, "UpgradeCode");

            View v = _database.OpenView("SELECT * FROM Upgrade");
            v.Execute();
            while (true)
            {
                Record rsp = v.Fetch();
                if (rsp == null)
                    break;
                // Every Upgrade row gets the current upgrade code in field 1. The product version
                // goes into field 2 when it is non-empty, otherwise into field 3 when that one is
                // non-empty, and neither changes when both are empty.
                rsp.set_StringData(1, node.UpgradeCode);
                string s = rsp.get_StringData(2);
                if (!string.IsNullOrEmpty(s))
                {
                    rsp.set_StringData(2, node.ProductVersion);
                }
                else
                {
                    s = rsp.get_StringData(3);
                    if (!string.IsNullOrEmpty(s))
                    {
                        rsp.set_StringData(3, node.ProductVersion);
                    }
                }
                v.Modify(MsiViewModify.msiViewModifyReplace, rsp);
            }
            // A license file that is not named or does not exist is skipped without error.
            // Otherwise its whole text becomes the Text of the LicenseText control on EulaForm.
            if (!string.IsNullOrEmpty(node.LicenseFile) && File.Exists(node.LicenseFile))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(node.LicenseFile);
                    string sE = sr.ReadToEnd();
                    query = "Update Control Set Text=? WHERE Dialog_=? and Control=?";
                    update(query, sE, "EulaForm", "LicenseText");
                }
                finally
                {
                    if (sr != null)
                        sr.Close();
                }
            }
        }
        /// <summary>
        /// Runs an UPDATE with the bound values; the view is executed only and never fetched.
        /// </summary>
        void update(string query, params object[] values)
        {
            makeView(query, values);
        }
    }
}
