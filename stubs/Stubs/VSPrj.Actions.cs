// Stand-in for the program's namespace VSPrj.Actions, which the parts name only in a using line.
namespace VSPrj.Actions
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
