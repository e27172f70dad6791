// Stand-in for the program's namespace LimnorLua, which the parts name only in a using line.
namespace LimnorLua
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
