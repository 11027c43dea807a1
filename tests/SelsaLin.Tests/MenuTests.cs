/*
 * Tests of menu import. One test builds products from pasted CSV text, another imports from a
 * restaurant link served from the Menus folder, and a third refuses a plain-http link. The product
 * picker is read through Products. Choosing a product fills the form entries, which Entry reads
 * back by placeholder.
 */
using Xunit;
using static SelsaLin.Tests.AppDriver;

namespace SelsaLin.Tests;

public class MenuTests
{
	/// <summary>
	/// The picker's title changes to noProducts when the list is empty, so both titles are matched.
	/// </summary>
	static Picker Products(AppDriver app) => app.Session.VisibleElements().OfType<Picker>().Single(p => p.Title == T("product") || p.Title == T("noProducts"));

	[Fact]
	public void CsvRowsBecomeProductsThatFillTheForm()
	{
		var app = new AppDriver();
		// The empty placeholder targets the CSV editor, and line breaks are written escaped as \n,
		// the same form used for the template below.
		app.Type("", "price;yemeksepeti\\nPide;150");
		app.Tap("importCsv");
		// A header lacking the expected columns is rejected and adds no products.
		Assert.StartsWith(T("csvInvalid"), app.Message);
		Assert.Empty(Products(app).Items);

		app.Tap("csvTemplate");
		var editor = app.Session.VisibleElements().OfType<Editor>().Single();
		Assert.Equal(Services.MenuCsvCodec.Template, editor.Text);
		// "150,5" is read as a comma decimal and shows as 150.5 once Pide is picked.
		app.Type("", editor.Text.Replace("\n", "\\n") + "Pide;150,5;160;40;5;0;0;0;5\\nKebap;300;310;120;8;0;0;0;0");
		app.Tap("importCsv");
		Assert.Equal(["Pide", "Kebap"], Products(app).Items);

		app.Pick(T("product"), 0);
		Assert.Equal(("Pide", "150.5", "40"), (Entry(app, T("productName")), Entry(app, $"{T("price")} · yemeksepeti"), Entry(app, T("foodCost"))));
	}

	static string? Entry(AppDriver app, string placeholder) => app.Session.VisibleElements().OfType<Entry>().Single(e => e.Placeholder == placeholder).Text;

	[Fact]
	public void LinkImportKeepsCostsEnteredEarlier()
	{
		// The file name matches the last path segment of the imported link.
		File.WriteAllText(Path.Combine(Menus, "kebapci.json"), """[{ "name": "Lahmacun", "price": 100 }, { "name": "Ayran", "price": 25 }]""");
		var app = new AppDriver();
		app.SignIn();
		app.Type(T("links"), "https://www.yemeksepeti.com/restaurant/kebapci");
		app.Tap("import");
		Assert.Equal(T("importedNote"), app.Message);
		Assert.Equal(["Lahmacun", "Ayran"], Products(app).Items);

		app.Pick(T("product"), 0);
		app.Type(T("foodCost"), "33");
		app.Tap("save");
		// Re-importing and then switching products away and back reloads the form. This shows the
		// saved food cost of 33 survives next to the imported price.
		app.Tap("import");
		app.Pick(T("product"), 1);
		app.Pick(T("product"), 0);
		Assert.Equal(("Lahmacun", "100", "33"), (Entry(app, T("productName")), Entry(app, $"{T("price")} · yemeksepeti"), Entry(app, T("foodCost"))));
	}

	[Fact]
	public void PlainHttpLinkIsRefused()
	{
		var app = new AppDriver();
		app.SignIn();
		app.Type(T("links"), "http://www.yemeksepeti.com/restaurant/kebapci");
		app.Tap("import");

		Assert.Equal(UiText.Error("INVALID_MENU_URL", "", "tr"), app.Message);
		Assert.Empty(Products(app).Items);
	}
}
