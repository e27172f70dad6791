// Stand-in for the program's namespace LimnorDesigner.WebPanel, which the parts name only in a using line.
namespace LimnorDesigner.WebPanel
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
