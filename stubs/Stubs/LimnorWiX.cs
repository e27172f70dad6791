// Stand-in for the program's namespace LimnorWiX, which the parts name only in a using line.
namespace LimnorWiX
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
