/*
 * Contract letting callers ask a tab to refresh its project context.
 */
namespace BrareLin.View.UserControls
{
    internal interface IProjectAwareTab
    {
        void RefreshProjectContext();
    }
}
