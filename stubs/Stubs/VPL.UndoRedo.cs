// Stand-in for the program's namespace VPL.UndoRedo, which the parts name only in a using line.
namespace VPL.UndoRedo
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
