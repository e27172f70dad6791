// Stand-in for the program's namespace IxlaNo.UISupport, which the parts name only in a using line.
namespace IxlaNo.UISupport
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
