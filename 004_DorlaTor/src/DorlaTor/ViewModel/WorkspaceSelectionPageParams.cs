/*
 * Carries options for the workspace selection page. PerformAutoLogin starts as true unless a
 * caller sets it.
 */
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.ViewModel
{
    public class WorkspaceSelectionPageParams
    {
        public string CallbackUrl { get; set; }
        public LogoutNotification Notification { get; set; }
        public bool PerformAutoLogin { get; set; } = true;
        public bool ShowSignoutProgress { get; set; }
    }
}
