// Stand-in for the program's XmlUtility library, which is far larger than its callers here: only
// the members that the parts call.
namespace XmlUtility
{
    /// <summary>The program's own XML serializer; the parts name it but call none of it.</summary>
    public static class XmlSerializer
    {
    }
}
