// Stand-in for the program's designer namespace LimnorDesigner.ResourcesManager: only the members that the parts call.
using System.Collections.Generic;
using System.Windows.Forms;
using VSPrj;
using WindowsUtility;

namespace LimnorDesigner.ResourcesManager
{
    /// <summary>The project's resources: texts and files by language, used through a generated class.</summary>
    public class ProjectResources
    {
        public ProjectResources()
        {
            Resources = new List<ResourcePointer>();
            ClassName = "Resources";
            HelpClassName = "ResourcesHelper";
        }
        public List<ResourcePointer> Resources { get; private set; }
        public bool HasResources { get { return Resources.Count > 0; } }
        public string ResourcesFolder { get; set; }
        /// <summary>The generated class with a property for each resource.</summary>
        public string ClassName { get; set; }
        /// <summary>The generated class whose ProjectCultureChanged event tells of a new culture.</summary>
        public string HelpClassName { get; set; }
        public ResourcePointer GetResourcePointerById(uint id)
        {
            return Resources.Find(r => r.ResourceId == id);
        }
    }

    /// <summary>A resource: a text or a file, by language ("" for the default culture).</summary>
    public class ResourcePointer
    {
        public ResourcePointer(uint id, string codeName)
        {
            ResourceId = id;
            CodeName = codeName;
            Values = new Dictionary<string, string>();
        }
        public uint ResourceId { get; private set; }
        public string CodeName { get; private set; }
        public bool IsFile { get; set; }
        /// <summary>The web site folder that a file resource goes into.</summary>
        public string WebFolderName { get; set; }
        public Dictionary<string, string> Values { get; private set; }
        public string GetResourceString(string language)
        {
            string v;
            return Values.TryGetValue(language, out v) ? v : null;
        }
    }

    public static class DlgResMan
    {
        public static void EditResources(IWin32Window owner, LimnorProject project)
        {
            new PlainDialog("Resources of " + project.ProjectName, "Resource").ShowDialog(owner);
        }
    }
}
