// Stand-in for makecab.exe, the Windows cabinet maker, which these machines lack. It reads the
// directive file given as "/F file.ddf" (DiskDirectory1, CabinetNameTemplate, and one line
// "source" "name in cabinet" per file) and builds the cabinet with Debian's gcab, in the listed
// order and MSZIP-compressed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

static class MakeCab
{
    static int Main(string[] args)
    {
        if (args.Length != 2 || !string.Equals(args[0], "/F", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("usage: makecab /F directives.ddf");
            return 2;
        }
        string dir = ".", name = "1.cab";
        string stage = Path.Combine(Path.GetTempPath(), "makecab" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        List<string> files = new List<string>();
        foreach (string raw in File.ReadAllLines(args[1]))
        {
            string line = raw.Trim();
            Match set = Regex.Match(line, @"^\.Set\s+(\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase);
            if (set.Success)
            {
                string v = set.Groups[2].Value.Trim('"');
                if (string.Equals(set.Groups[1].Value, "DiskDirectory1", StringComparison.OrdinalIgnoreCase)) dir = v;
                if (string.Equals(set.Groups[1].Value, "CabinetNameTemplate", StringComparison.OrdinalIgnoreCase)) name = v;
            }
            else if (line.Length > 0 && line[0] != '.' && line[0] != ';')
            {
                MatchCollection parts = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)");
                string src = Value(parts[0]);
                string staged = Path.Combine(stage, parts.Count > 1 ? Value(parts[1]) : Path.GetFileName(src));
                File.Copy(src, staged);
                files.Add("\"" + staged + "\"");
            }
        }
        Process p = Process.Start(new ProcessStartInfo("gcab", "-c -z -n \"" + Path.Combine(dir, name) + "\" " + string.Join(" ", files)) { UseShellExecute = false });
        p.WaitForExit();
        Directory.Delete(stage, true);
        return p.ExitCode;
    }

    static string Value(Match m)
    {
        return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }
}
