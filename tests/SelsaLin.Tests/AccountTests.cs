/*
 * Tests of sign-in, driven through the AppDriver UI harness: whether a session survives an app
 * restart, how sign-out clears it, and which messages appear when the server refuses a password or
 * no server address is configured. A restart is simulated by building a second driver over the
 * first driver's data directory.
 */
using Xunit;
using static SelsaLin.Tests.AppDriver;

namespace SelsaLin.Tests;

public class AccountTests
{
	[Fact]
	public void SignInIsKeptAcrossStartsUntilSignOut()
	{
		var app = new AppDriver();
		app.SignIn();
		// A fresh free account shows zero of ten daily analyses used.
		var accountLine = $"{T("currentPlan")}: {T("free")} · {T("dailyQuota")}: 0 / 10";
		Assert.Contains(accountLine, app.Texts);

		// Reusing the data directory stands in for relaunching the app, so the account line must
		// come from stored state.
		var again = new AppDriver(app.DataDirectory);
		Assert.Contains(accountLine, again.Texts);
		again.Tap("logout");
		Assert.DoesNotContain(accountLine, again.Texts);
		Assert.Contains(T("login"), again.Texts);
		// A third start over the same directory proves sign-out also cleared the stored session.
		Assert.DoesNotContain(accountLine, new AppDriver(app.DataDirectory).Texts);
	}

	[Fact]
	public void ShortPasswordShowsTheServersRefusal()
	{
		var app = new AppDriver();
		app.Type(T("email"), "owner@example.com");
		app.Type(T("password"), "short");
		app.Tap("login");

		Assert.Equal(UiText.Error("INVALID_PASSWORD", "", "tr"), app.Message);
	}

	[Fact]
	public void MissingServerAddressShowsSetupText()
	{
		// API_BASE_URL is process-wide, so it is restored in finally to keep other tests working.
		var serverUrl = BaseUrl;
		Environment.SetEnvironmentVariable("API_BASE_URL", null);
		try
		{
			var app = new AppDriver();
			app.SignIn();
			Assert.Equal(UiText.Error("SETUP_REQUIRED", "", "tr"), app.Message);
		}
		finally
		{
			Environment.SetEnvironmentVariable("API_BASE_URL", serverUrl);
		}
	}
}
