/*
 * Applies the saved theme preference at startup, then builds the main window around one API client
 * and refreshes the account and checks for updates each time the window resumes or activates.
 */
using Microsoft.Maui.Storage;
using SelsaLin.Services;

namespace SelsaLin;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();
		// Only "dark" and "light" pin a theme; the "system" default or any other value lets the OS
		// decide.
		UserAppTheme = Preferences.Default.Get("theme", "system") switch
		{
			"dark" => AppTheme.Dark,
			"light" => AppTheme.Light,
			_ => AppTheme.Unspecified
		};
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		var api = new ApiClient();
		var page = new MainPage(api);
		var window = new Window(page)
		{
			Title = "Solvevan Commission",
			Width = 1320,
			Height = 920
		};
		// Exceptions are caught here, so a failed refresh or update check does not reach the
		// caller; the account refresh finishes before the update check starts.
		async void CheckForUpdates(object? sender, EventArgs args)
		{
			try
			{
				await page.RefreshAccountAsync();
				await UpdateService.Shared.CheckAsync();
			}
			catch { }
		}
		window.Resumed += CheckForUpdates;
		window.Activated += CheckForUpdates;
		return window;
	}
}
