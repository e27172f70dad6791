// Stand-in for the program's namespace MathExp.Context, which the parts name only in a using line.
namespace MathExp.Context
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
