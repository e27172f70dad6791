// Stand-in for the program's namespace ProgElements.DesignerModel, which the parts name only in a using line.
namespace ProgElements.DesignerModel
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
