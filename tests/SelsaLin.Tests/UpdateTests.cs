/*
 * Tests of update checking. One writes a releases file with an older, a newer and an
 * other-platform entry, and expects the page to show the newer release for this platform. The
 * other points an ApiClient at an unreachable address and expects the check to report an error.
 */
using SelsaLin.Services;
using Xunit;
using static SelsaLin.Tests.AppDriver;

namespace SelsaLin.Tests;

public class UpdateTests
{
	[Fact]
	public void NewerReleaseReachesThePageOnActivation()
	{
		// Only releases whose platform matches the running system should be offered, so the
		// android 9.9.0 entry must be skipped.
		var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
		File.WriteAllText(Releases, $$"""
			[{ "version": "1.0.0", "platform": "{{platform}}", "notes": "old" },
			 { "version": "9.1.0", "platform": "{{platform}}", "notes": "Faster imports", "downloadUrl": "https://localhost/9.1.0", "sha256": "", "size": 0 },
			 { "version": "9.9.0", "platform": "android", "notes": "other platform" }]
			""");
		try
		{
			var app = new AppDriver();
			Assert.Contains($"{T("updateAvailable")}: 9.1.0 · Faster imports · {T("installedVersion")}: 1.0.0", app.Texts);
			Assert.Equal(("available", "9.1.0"), (UpdateService.Shared.LastResult!.Status, UpdateService.Shared.LastResult.Release!.Version));
		}
		finally
		{
			// Emptying the releases file keeps later tests from seeing an update.
			File.WriteAllText(Releases, "[]");
		}
	}

	[Fact]
	public async Task FailedCheckGivesError()
	{
		var serverUrl = BaseUrl;
		Environment.SetEnvironmentVariable("API_BASE_URL", "http://127.0.0.1:9");
		var client = new ApiClient();
		// The address is restored before the check runs, so the test relies on the client keeping
		// the address it was built with.
		Environment.SetEnvironmentVariable("API_BASE_URL", serverUrl);

		var result = await new UpdateService(client).CheckAsync();

		Assert.Equal("error", result.Status);
		Assert.NotEmpty(result.Error);
	}
}
