/*
 * Tests msiExplorer on a fresh copy of examples/setup placed in the temp folder. The tests read
 * table names, summary information, bound queries and binary streams. They compile a project XML
 * into a new package and check it with msiextract, and they run the EvveBex.exe command line under
 * mono. Each test makes its own copy, so the edits and outputs of one test cannot affect the
 * example or any other test.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvveBex;
using Xunit;

namespace Tests
{
    public class MsiExplorerTests
    {
        /// <summary>A fresh copy of examples/setup (template package, project, files).</summary>
        internal static string CopyOfExample()
        {
            // The search climbs from the test binary folder until it finds one with an examples
            // subfolder; at the filesystem root GetDirectoryName returns null, and Path.Combine
            // then throws.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "examples")))
                dir = Path.GetDirectoryName(dir);
            string src = Path.Combine(dir, "examples", "setup");
            string dst = Path.Combine(Path.GetTempPath(), "setup" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // The source prefix is removed to get the relative path, so src/files/tool.ini is
                // copied to dst/files/tool.ini.
                string t = dst + f.Substring(src.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
            return dst;
        }

        static msiExplorer Template(out string dir)
        {
            dir = CopyOfExample();
            // The copy's folder is also returned through dir, so tests can reach the copied files
            // next to template.msi.
            return new msiExplorer(Path.Combine(dir, "template.msi"));
        }

        [Fact]
        public void TableNamesAreTheStoredTablesPlusStreamsAndTables()
        {
            string dir;
            // The first column of each TableNames row is taken as the table name.
            string[] names = Template(out dir).TableNames.Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
            Assert.Contains("Property", names);
            Assert.Contains("Control", names);
            // The last two entries must be _Streams and then _Tables, in that order, after the
            // stored tables.
            Assert.Equal(new[] { "_Streams", "_Tables" }, names.Skip(names.Length - 2));
        }

        [Fact]
        public void SummaryInfoIsReadByPropertyId()
        {
            string dir;
            DataTable t = Template(out dir).GetSummaryInfo();
            // only the ten set properties, however high their ids
            Assert.Equal(new[] { 2, 3, 4, 5, 7, 9, 14, 15, 16, 18 }, t.Rows.Cast<DataRow>().Select(r => (int)r["Index"]));
            // Values are looked up by their property id in the Index column.
            Assert.Equal("Setup template", t.Select("Index=3")[0]["Value"]);
            Assert.Equal("Intel;1033", t.Select("Index=7")[0]["Value"]);
            Assert.Equal("libmsi msibuild", t.Select("Index=18")[0]["Value"]);
        }

        [Fact]
        public void QueryBindsValuesAndTypesColumns()
        {
            string dir;
            msiExplorer m = Template(out dir);
            // The two ? markers are bound in order, first to the string and then to the integer.
            DataTable t = m.GetDataTable("SELECT `Control`, `X`, `Text` FROM `Control` WHERE `Dialog_`=? AND `Y`=?", "WelcomeForm", 158);
            Assert.Equal(1, t.Rows.Count);
            Assert.Equal("CopyrightWarningText", t.Rows[0]["Control"]);
            Assert.Equal(18, t.Rows[0]["X"]);
            // An integer column comes back typed as int, and the Binary table's data column is
            // typed as Stream.
            Assert.Equal(typeof(int), t.Columns["X"].DataType);
            DataTable b = m.GetDataTable("SELECT * FROM `Binary`");
            Assert.Equal(typeof(Stream), b.Columns["Data"].DataType);
            Assert.Equal(2, b.Rows.Count);
            // a value that does not fit the record's integer throws, as Convert.ToInt32 does
            Assert.Throws<OverflowException>(() => m.makeRec(uint.MaxValue));
            // With no values, makeRec returns null rather than an empty record.
            Assert.Null(m.makeRec());
        }

        [Fact]
        public void BinaryAndStreamAreExtractedByName()
        {
            string dir;
            msiExplorer m = Template(out dir);
            string a = Path.Combine(dir, "a.bin"), b = Path.Combine(dir, "b.bin"), s = Path.Combine(dir, "s.bin");
            m.ExtractBinary("DefBannerBitmap", a);
            m.ExtractBinary("UpFldrBtn", b);
            // ExtractCab reads the same stream by its _Streams name, which is the table name, a
            // dot and the key, so its bytes must equal those from ExtractBinary.
            m.ExtractCab("Binary.UpFldrBtn", s);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "banner.bmp")), File.ReadAllBytes(a));
            Assert.NotEqual(File.ReadAllBytes(a), File.ReadAllBytes(b));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(s));
            // Extracting again to a path that already exists throws IOException instead of
            // overwriting the file.
            Assert.Throws<IOException>(() => m.ExtractCab("Binary.UpFldrBtn", s));
        }

        static string Run(string file, string args)
        {
            // All of standard output is read before WaitForExit, so the child cannot block on a
            // full output pipe.
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        [Fact]
        public void CompileRebuildsThePackageFromTheProject()
        {
            string dir;
            msiExplorer m = Template(out dir);
            // an Access database in the common data folder, its connection file in the app
            // folder, and a project whose library goes to the system folder
            File.WriteAllText(Path.Combine(dir, "files", "data.mdb"), "mdb");
            // The connection file points at the absolute path of data.mdb, and the compiled copy
            // must point at %CommonProgramData% instead.
            File.WriteAllText(Path.Combine(dir, "files", "app.dbc"), string.Format("<Connection ConnectionString=\"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}\" />", Path.Combine(dir, "files", "data.mdb")));
            // Mode is set to Debug below, so the library is taken from bin/Debug; lib.pdb sits
            // beside it but must not appear in the File table.
            Directory.CreateDirectory(Path.Combine(dir, "lib", "bin", "Debug"));
            File.WriteAllText(Path.Combine(dir, "lib", "lib.prj"), "");
            File.WriteAllText(Path.Combine(dir, "lib", "bin", "Debug", "lib.dll"), "dll");
            File.WriteAllText(Path.Combine(dir, "lib", "bin", "Debug", "lib.pdb"), "pdb");
            string xml = Path.Combine(dir, "Example.xml");
            // app.dbc is added after tool.ini, and SystemFolder and CommonProgramDataFolder
            // entries are inserted before UserDesktop. One of the two projects has no file on
            // disk.
            File.WriteAllText(xml, File.ReadAllText(xml)
                .Replace("<File Source=\"files/tool.ini\" />", "<File Source=\"files/tool.ini\" /><File Source=\"files/app.dbc\" />")
                .Replace("<UserDesktop>", "<SystemFolder><Project File=\"lib/lib.prj\" /><Project File=\"gone/gone.prj\" /></SystemFolder><CommonProgramDataFolder><File Source=\"files/data.mdb\" /></CommonProgramDataFolder><UserDesktop>"));
            // The temporary folder is placed inside the copy and must exist before Compile runs.
            m.TempFolder = Path.Combine(dir, "tmp");
            Directory.CreateDirectory(m.TempFolder);
            m.Mode = "Debug";
            m.Compile(EnumPlatform.x64, xml);

            // The output goes to bin/Debug under the project folder and is named after the XML
            // file.
            string msi = Path.Combine(dir, "bin", "Debug", "Example.msi");
            msiExplorer r = new msiExplorer(msi);
            DataTable files = r.GetDataTable("SELECT `FileName`, `Sequence` FROM `File`");
            // The six names are compared in ordinal order, and a long name is stored in its
            // short|long form.
            Assert.Equal(new[] { "README~1.TXT|Read me first.txt", "app.dbc", "data.mdb", "guide.txt", "lib.dll", "tool.ini" },
                files.Rows.Cast<DataRow>().Select(x => (string)x[0]).OrderBy(x => x, StringComparer.Ordinal));
            DataTable media = r.GetDataTable("SELECT `DiskId`, `LastSequence`, `Cabinet` FROM `Media`");
            // There are three media rows, and the highest LastSequence equals the six files.
            Assert.Equal(3, media.Rows.Count);
            Assert.Equal(6, media.Rows.Cast<DataRow>().Max(x => (int)x[1]));
            // Every component outside COMMONDATAFOLDER must carry Attributes 256 in an x64 build.
            Assert.All(r.GetDataTable("SELECT `Attributes` FROM `Component` WHERE `Directory_`<>?", "COMMONDATAFOLDER").Rows.Cast<DataRow>(), x => Assert.Equal(256, x[0]));
            Assert.Equal("[CommonAppDataFolder][Manufacturer]\\[ProductName]", r.GetDataTable("SELECT `Target` FROM `CustomAction` WHERE `Action`=?", "DIRCA_COMMONDATAFOLDER").Rows[0][0]);
            Assert.Equal("1.0.1", r.GetDataTable("SELECT `Value` FROM `Property` WHERE `Property`=?", "ProductVersion").Rows[0][0]);
            Assert.Equal("x64;1033", r.GetSummaryInfo().Select("Index=7")[0]["Value"]);
            // Both bounds are checked with the new version, and two Upgrade rows must match.
            Assert.Equal(2, r.GetDataTable("SELECT `UpgradeCode` FROM `Upgrade` WHERE `VersionMin`=? OR `VersionMax`=?", "1.0.1", "1.0.1").Rows.Count);

            // the cabinets hold the files; the .dbc now points at the common data folder
            string ex = Path.Combine(dir, "x");
            Directory.CreateDirectory(ex);
            // The package is extracted with msiextract into x, so the cabinet contents can be read
            // as files.
            Run("msiextract", "-C \"" + ex + "\" \"" + msi + "\"");
            // Single requires exactly one extracted lib.dll.
            Assert.Equal("dll", File.ReadAllText(Directory.GetFiles(ex, "lib.dll", SearchOption.AllDirectories).Single()));
            Assert.Contains("%CommonProgramData%\\data.mdb", File.ReadAllText(Directory.GetFiles(ex, "app.dbc", SearchOption.AllDirectories).Single()));

            // the project keeps its new ids and version, and loses the missing project
            string saved = File.ReadAllText(xml);
            Assert.Contains("ProductVersion=\"1.0.1\"", saved);
            Assert.DoesNotContain("gone.prj", saved);
            Assert.Contains("<InstalledFiles>", saved);
        }

        [Fact]
        public void JobsLeaveNoTemporaryFiles()
        {
            // The package is opened in place in a fresh copy, so every file it leaves behind can
            // be compared afterwards.
            string dir = CopyOfExample(), msi = Path.Combine(dir, "template.msi");
            string[] before = Directory.GetFileSystemEntries(dir);
            // The EvveBex temp folders are counted before the jobs, so a folder left behind by
            // either job shows up as a difference.
            int temps = Directory.GetDirectories(Path.GetTempPath(), "EvveBex*").Length;
            // The tables job must add nothing to the package's folder.
            Run("mono", "EvveBex.exe \"" + msi + "\" tables");
            Assert.Equal(before, Directory.GetFileSystemEntries(dir));
            // With no Mode given, the x86 compile writes to bin/Example.msi.
            Run("mono", "EvveBex.exe \"" + msi + "\" compile \"" + Path.Combine(dir, "Example.xml") + "\" x86");
            Assert.True(File.Exists(Path.Combine(dir, "bin", "Example.msi")));
            Assert.Equal(temps, Directory.GetDirectories(Path.GetTempPath(), "EvveBex*").Length);
        }

        [Fact]
        public void CompileStopsOnAMissingBannerFile()
        {
            string dir;
            msiExplorer m = Template(out dir);
            File.Delete(Path.Combine(dir, "banner.bmp"));
            m.TempFolder = dir;
            // Assert.Throws requires exactly Exception, not a subclass, and the message must begin
            // with File not found.
            Exception e = Assert.Throws<Exception>(() => m.Compile(EnumPlatform.x86, Path.Combine(dir, "Example.xml")));
            Assert.StartsWith("File not found:", e.Message);
        }
    }
}
