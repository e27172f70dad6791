// Stand-in for the program's namespace LimnorDesigner.MenuUtil, which the parts name only in a using line.
namespace LimnorDesigner.MenuUtil
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
