// Stand-in for the program's namespace VOM, which the parts name only in a using line.
namespace VOM
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
