/*
 * Checks that the stored theme value sets the app theme, with an unknown value falling back to
 * Unspecified, and that the window opens with a fixed title and size.
 */
using Xunit;

namespace SelsaLin.Tests;

public class StartTests
{
	[Theory]
	[InlineData("dark", AppTheme.Dark)]
	[InlineData("light", AppTheme.Light)]
	[InlineData("sepia", AppTheme.Unspecified)]
	public void StoredThemeSetsUpTheWindow(string stored, AppTheme expected)
	{
		var app = new AppDriver(theme: stored);

		Assert.Equal(("Solvevan Commission", 1320d, 920d), (app.Session.Window.Title, app.Session.Window.Width, app.Session.Window.Height));
		Assert.Equal(expected, app.Session.App.UserAppTheme);
	}
}
