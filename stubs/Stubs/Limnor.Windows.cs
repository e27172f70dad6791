// Stand-in for the program's Limnor.Windows library: only the members that the parts call. The
// tutorial folder, kept in the registry on Windows, comes from the TUTORIAL_FOLDER environment
// variable, else the Tutorials folder beside the program.
using System;
using System.IO;

namespace Limnor.Windows
{
    public static class RegistryData
    {
        public static string GetTutorialFolder()
        {
            string dir = Environment.GetEnvironmentVariable("TUTORIAL_FOLDER");
            return string.IsNullOrEmpty(dir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tutorials") : dir;
        }
    }
}
