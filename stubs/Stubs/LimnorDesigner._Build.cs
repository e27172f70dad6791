// Stand-in for the build commands' types of the program's designer: only the values the parts use.
namespace LimnorDesigner._Build
{
    public enum BuildType
    {
        BuildSln, RebuildSln, DeploySln, CleanSln,
        BuildSel, RebuildSel, DeploySel, CleanSel,
        BuildCtx, RebuildCtx, DeployCtx, CleanCtx,
        CancelBuild, BatchBuildDlg
    }
    public enum BuildContext
    {
        Designer, SolutionTree
    }
}
