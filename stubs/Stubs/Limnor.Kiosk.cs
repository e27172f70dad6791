// Stand-in for the program's namespace Limnor.Kiosk, which the parts name only in a using line.
namespace Limnor.Kiosk
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
