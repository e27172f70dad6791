// Stand-in for the program's namespace LimnorDesigner.web, which the parts name only in a using line.
namespace LimnorDesigner.web
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
