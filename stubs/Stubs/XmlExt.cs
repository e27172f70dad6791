// Stand-in for the program's namespace XmlExt, which the parts name only in a using line.
namespace XmlExt
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
