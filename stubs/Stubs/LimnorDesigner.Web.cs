// Stand-in for the program's namespace LimnorDesigner.Web (005 spells it LimnorDesigner.web).
namespace LimnorDesigner.Web
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}

namespace LimnorDesigner.web
{
    /// <summary>Only a using line names this namespace; nothing of it is called.</summary>
    static class UsingOnly
    {
    }
}
