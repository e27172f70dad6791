using System;
using System.Data;
using System.Globalization;
using System.IO;

namespace EvveBex
{
    /// <summary>
    /// The start: opens a package and runs the job named on the command line.
    ///   EvveBex package.msi tables
    ///   EvveBex package.msi summary
    ///   EvveBex package.msi query "SELECT ... WHERE x=?" [value...]
    ///   EvveBex package.msi stream|binary name outfile
    ///   EvveBex package.msi compile project.xml x86|x64 [mode]
    /// Compile works on a copy of the package in a new temporary folder, so the package itself is
    /// left as it was; the result goes to bin[/mode]/&lt;project&gt;.msi beside the project, and
    /// the folder is removed when the job ends.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: EvveBex package.msi tables|summary|query|stream|binary|compile ...");
                return 2;
            }
            string temp = null;
            try
            {
                string msi = args[0];
                if (args[1] == "compile")
                {
                    temp = Path.Combine(Path.GetTempPath(), "EvveBex" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temp);
                    msi = Path.Combine(temp, Path.GetFileName(msi));
                    File.Copy(args[0], msi);
                }
                msiExplorer m = new msiExplorer(msi);
                switch (args[1])
                {
                    case "tables":
                        Print(m.TableNames);
                        break;
                    case "summary":
                        Print(m.GetSummaryInfo());
                        break;
                    case "query":
                        object[] values = new object[args.Length - 3];
                        for (int i = 0; i < values.Length; i++)
                        {
                            int n;
                            values[i] = int.TryParse(args[i + 3], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? (object)n : args[i + 3];
                        }
                        Print(m.GetDataTable(args[2], values));
                        break;
                    case "stream":
                        m.ExtractCab(args[2], args[3]);
                        break;
                    case "binary":
                        m.ExtractBinary(args[2], args[3]);
                        break;
                    case "compile":
                        m.TempFolder = temp;
                        m.Mode = args.Length > 4 ? args[4] : null;
                        m.Compile((EnumPlatform)Enum.Parse(typeof(EnumPlatform), args[3]), Path.GetFullPath(args[2]));
                        break;
                    default:
                        Console.Error.WriteLine("unknown job: " + args[1]);
                        return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                if (temp != null && Directory.Exists(temp))
                    Directory.Delete(temp, true);
            }
        }

        /// <summary>Writes a table as tab-separated text, column names first.</summary>
        static void Print(DataTable t)
        {
            string[] cells = new string[t.Columns.Count];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = t.Columns[i].ColumnName;
            Console.WriteLine(string.Join("\t", cells));
            foreach (DataRow r in t.Rows)
            {
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = Convert.ToString(r[i], CultureInfo.InvariantCulture);
                Console.WriteLine(string.Join("\t", cells));
            }
        }
    }
}
