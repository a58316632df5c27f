/*
 * Remote control notification modes, numbered one to four from silent takeover to required
 * permission.
 */
namespace Pridavex.SB.VSAInterop.Security
{
	public enum RemoteControlNotificationType
	{
		SilentlyTakeControl = 1,
		IfUserLoggedInDisplayAlert = 2,
		AskPermissionApprovedIfNoLogin = 3,
		RequirePermissionDeniedIfNoLogin = 4,
	}
}
