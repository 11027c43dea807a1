/*
 * Always reports success at once without showing any prompt.
 */
namespace SelsaLin.Services;

public static class NotificationPermissionService
{
    public static async Task<bool> RequestForUpdatesAsync()
    {
        await Task.CompletedTask;
        return true;
    }
}
