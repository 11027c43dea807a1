using System.Text.Json.Nodes;
using SelsaLin.Host;
using SelsaLin.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaLin.Tests;

/// <summary>
/// Starts the app through the host stand-in against one server stand-in for the whole run, and types
/// and taps on the page by the texts a user reads (Turkish, the default language).
/// </summary>
sealed class AppDriver
{
	public static readonly string BaseUrl;
	public static readonly string Menus = Directory.CreateTempSubdirectory("selsalin-menus").FullName;
	public static readonly string Releases = Path.Combine(Menus, "releases.json");

	static AppDriver()
	{
		File.WriteAllText(Releases, "[]");
		// Port 0 lets the system pick a free port, so the address is known only after StartAsync,
		// from Urls.
		var server = SelsaLin.Server.ServerStandIn.Build(["--urls", "http://127.0.0.1:0", "--MENUS_DIR", Menus, "--RELEASES_FILE", Releases, "--Logging:LogLevel:Default", "Warning"]);
		server.StartAsync().GetAwaiter().GetResult();
		BaseUrl = server.Urls.First();
		// Must precede the next line, which builds the shared client from this base URL.
		Environment.SetEnvironmentVariable("API_BASE_URL", BaseUrl);
		// The shared update service keeps the client it is first built with.
		_ = UpdateService.Shared;
	}

	public readonly string DataDirectory;
	public readonly StringWriter Output = new();
	public readonly HostSession Session;

	public AppDriver(string? dataDirectory = null, string? theme = null)
	{
		DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("selsalin-host").FullName;
		// Written before HostSession is built, because FileStore reads its file only when
		// constructed. Passing an existing dataDirectory restarts the app on the same stored
		// state.
		if (theme is not null) File.WriteAllText(Path.Combine(DataDirectory, "preferences.json"), new JsonObject { ["theme"] = theme }.ToJsonString());
		Session = new HostSession(DataDirectory, Output);
		Session.Execute("activate");
	}

	public static string T(string key) => UiText.Get(key, "tr");

	public List<string> Texts => Session.VisibleElements().OfType<Label>().Select(l => l.Text).ToList();

	/// <summary>
	/// The last visible label; an empty page throws.
	/// </summary>
	public string Message => Texts[^1];

	int Number(Func<View, bool> match)
	{
		// Uses the same walk that HostSession numbers, so index + 1 is its 1-based N.
		var index = Session.VisibleElements().ToList().FindIndex(v => match(v));
		Assert.True(index >= 0, "no such element on the page");
		return index + 1;
	}

	public void Type(string placeholder, string text) => Session.Execute($"type {Number(v => v is InputView i && (i.Placeholder ?? "") == placeholder)} {text}");

	public void Tap(string key) => Session.Execute($"tap {Number(v => v is Button b && b.Text == T(key))}");

	public void Pick(string title, int index) => Session.Execute($"pick {Number(v => v is Picker p && p.Title == title)} {index}");

	public void SignIn()
	{
		Type(T("email"), $"{Guid.NewGuid():N}@example.com");
		Type(T("password"), "correct horse battery");
		Tap("login");
	}
}
