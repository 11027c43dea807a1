/*
 * Sends the platform and the assembly version to the server's update action and compares the
 * returned release with the installed version. Notification permission is asked only when the
 * release is newer. Each check that ends in a result, error or not, is stored in LastResult and
 * raised through Checked.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SelsaLin.Services;
/// <summary>
/// Asks the server for the newest release of this platform and keeps the last result for the page.
/// </summary>
public sealed class UpdateService(ApiClient api)
{
    /// <summary>
    /// Has its own ApiClient instance, separate from the one passed to the page.
    /// </summary>
    public static UpdateService Shared { get; } = new(new ApiClient());
    public UpdateCheckResult? LastResult { get; private set; }
    public event EventHandler<UpdateCheckResult>? Checked;
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly string InstalledVersion = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    // MacCatalyst also reports IsIOS, so it is asked first.
    private static string Platform =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacCatalyst() ? "maccatalyst" : OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsIOS() ? "ios" : OperatingSystem.IsAndroid() ? "android" : "linux";
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        UpdateCheckResult result;
        try
        {
            var answer = await api.CallAsync("update", new JsonObject { ["platform"] = Platform, ["version"] = InstalledVersion }, cancellationToken);
            var release = answer["release"]?.Deserialize<UpdateRelease>(Web);
            // Version compares part by part, so "1.10.0" is newer than "1.9.0". A malformed
            // version throws, and the catch below turns it into an error result.
            var newer = release is not null && Version.Parse(release.Version) > Version.Parse(InstalledVersion);
            if (newer) await NotificationPermissionService.RequestForUpdatesAsync();
            result = new(newer ? "available" : release is null ? "none" : "current", newer, release, "", DateTimeOffset.UtcNow, InstalledVersion);
        }
        catch (Exception e) when (e is ApiException or JsonException or FormatException or ArgumentException)
        {
            result = new("error", false, null, e.Message, DateTimeOffset.UtcNow, InstalledVersion);
        }
        LastResult = result;
        Checked?.Invoke(this, result);
        return result;
    }
}
