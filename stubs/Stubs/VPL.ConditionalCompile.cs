// Stand-in for the program's namespace VPL.ConditionalCompile, which the parts name only in a using line.
namespace VPL.ConditionalCompile
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
