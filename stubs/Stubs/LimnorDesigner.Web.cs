// Stand-in for the program's namespace LimnorDesigner.Web.
namespace LimnorDesigner.Web
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
