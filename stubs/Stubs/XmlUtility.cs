// Stand-in for the program's XmlUtility library, which is far larger than its callers here: only
// the members that the parts call.
using System.Collections.Generic;
using System.Xml;

namespace XmlUtility
{
    public static class XmlUtil
    {
        /// <summary>The languages that a resources node lists: &lt;Language Name="fr"/&gt; children.</summary>
        public static IList<string> GetLanguages(XmlNode resources)
        {
            List<string> l = new List<string>();
            if (resources != null)
            {
                foreach (XmlElement e in resources.SelectNodes("Language"))
                    l.Add(e.GetAttribute("Name"));
            }
            return l;
        }
    }

    /// <summary>The program's own XML serializer; the parts name it but call none of it.</summary>
    public static class XmlSerializer
    {
    }
}
