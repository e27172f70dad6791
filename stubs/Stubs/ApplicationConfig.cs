// Stand-in for the program's namespace ApplicationConfig, which the parts name only in a using line.
namespace ApplicationConfig
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
