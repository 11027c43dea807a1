/*
 * Builds the whole page in code in the constructor: every text-bearing control is made through
 * Text, Field or Button, and each adds a handler to Relabel, so one invocation re-sets every text
 * in the current language. Button work goes through Run, which clears the message and turns
 * ApiException and FormatException into a message. Products are held in the products array, and
 * the picker mirrors its order. Choosing an entry fills the form, while save, CSV import and menu
 * import change the array and re-list it through ShowProducts. Calculate reads the form and
 * contract fields, sends them through PricingService and shows the returned per-platform results
 * and account.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;
using SelsaLin.Services;

namespace SelsaLin;

/// <summary>
/// The app's one scrolling page: account, appearance, contract settings, menu, product form and results.
/// Every text comes from UiText in the chosen language and is set again when the language changes.
/// </summary>
public sealed class MainPage : ContentPage
{
	/// <summary>
	/// Keys of the price and commission maps and the items of the import picker, whose index is
	/// mapped back through this array.
	/// </summary>
	static readonly string[] Platforms = ["yemeksepeti", "trendyol"];
	/// <summary>
	/// Fields shown for each platform's result, in this order.
	/// </summary>
	static readonly string[] ResultFields = ["settlement", "directCost", "profitBeforeIncomeTax", "marginPercent", "breakEvenPrice", "minimumPrice", "targetPrice"];
	static readonly string[] Languages = ["tr", "en"];
	/// <summary>
	/// Parallel to AppThemes: index i of the theme picker is both the stored preference name and
	/// the applied AppTheme.
	/// </summary>
	static readonly string[] Themes = ["system", "light", "dark"];
	static readonly AppTheme[] AppThemes = [AppTheme.Unspecified, AppTheme.Light, AppTheme.Dark];

	readonly ApiClient api;
	readonly PricingService pricing;
	/// <summary>
	/// Read once when the page is built, with "tr" when nothing is stored; the language picker
	/// writes it back.
	/// </summary>
	string language = Preferences.Default.Get("language", "tr");
	/// <summary>
	/// Handlers run in the order they were added, so the constructor's last handler runs after
	/// every control label is set.
	/// </summary>
	event Action? Relabel;
	/// <summary>
	/// Kept as a function, not a string, so Relabel can translate the current message again.
	/// </summary>
	Func<string>? message;
	JsonObject? account;
	JsonObject? results;
	JsonArray products = [];
	/// <summary>
	/// True while ShowProducts swaps the picker's items, so any selection change raised then does
	/// not refill the form.
	/// </summary>
	bool listing;

	readonly Label accountLine = new(), updateLine = new(), messageLine = new();
	readonly View[] signedInViews;
	readonly VerticalStackLayout signIn, resultsView = [];
	readonly Entry email, password, productName, link;
	readonly Editor csv = new() { AutoSize = EditorAutoSizeOption.TextChanges };
	readonly Picker productPicker = new(), importPlatform = new() { ItemsSource = Platforms, SelectedIndex = 0 };
	readonly Dictionary<string, Entry> prices, rates, costs;
	readonly Entry minimumMargin, targetMargin;

	public MainPage(ApiClient api)
	{
		this.api = api;
		pricing = new PricingService(api);
		email = Field("email");
		email.Keyboard = Keyboard.Email;
		password = Field("password");
		password.IsPassword = true;
		productName = Field("productName");
		link = Field("links");
		prices = Platforms.ToDictionary(p => p, p => Field("price", p));
		rates = Platforms.ToDictionary(p => p, p => Field("commissionRate", p));
		costs = MenuCsvCodec.CostFields.ToDictionary(c => c, c => Field(c));
		minimumMargin = Field("minimumMargin");
		targetMargin = Field("targetMargin");

		// A stored "en" selects English, and any other value selects Türkçe.
		var languagePicker = new Picker { ItemsSource = new[] { "Türkçe", "English" }, SelectedIndex = language == "en" ? 1 : 0 };
		languagePicker.SelectedIndexChanged += (_, _) =>
		{
			// No selection (-1) falls back to index 0, "tr".
			language = Languages[Math.Max(languagePicker.SelectedIndex, 0)];
			Preferences.Default.Set("language", language);
			Relabel?.Invoke();
		};
		var themePicker = new Picker();
		Relabel += () =>
		{
			// Replacing the items with translated names is followed by re-selecting the stored
			// theme. An unknown stored name gives IndexOf -1, which Math.Max turns into "system".
			themePicker.ItemsSource = Themes.Select(T).ToList();
			themePicker.SelectedIndex = Math.Max(Array.IndexOf(Themes, Preferences.Default.Get("theme", "system")), 0);
		};
		themePicker.SelectedIndexChanged += (_, _) =>
		{
			// A cleared selection leaves the stored and applied theme as they are.
			if (themePicker.SelectedIndex < 0) return;
			Preferences.Default.Set("theme", Themes[themePicker.SelectedIndex]);
			Application.Current!.UserAppTheme = AppThemes[themePicker.SelectedIndex];
		};
		productPicker.SelectedIndexChanged += (_, _) =>
		{
			// Choosing "new product" sets index -1, so SelectedProduct is null and FillForm
			// empties every field.
			if (!listing) FillForm(SelectedProduct);
		};

		// ShowAccount shows these only while an account is known, and shows signIn only while none
		// is.
		signedInViews = [accountLine, Button("refresh", RefreshAccountAsync), Button("logout", LogoutAsync)];
		signIn = [Text("login"), email, password, Button("login", LoginAsync)];
		var page = new VerticalStackLayout { Padding = 24, Spacing = 10, Children = { Text("brand") } };
		foreach (var view in signedInViews) page.Add(view);
		page.Add(updateLine);
		// The outcome reaches the page through the Checked event subscribed below, not through
		// this task.
		page.Add(Button("updates", () => UpdateService.Shared.CheckAsync()));
		page.Add(signIn);
		page.Add(new VerticalStackLayout { Spacing = 10, Children = { Text("appearance"), Text("language"), languagePicker, Text("theme"), themePicker } });
		page.Add(new VerticalStackLayout { Spacing = 10, Children = { Text("contracts"), rates["yemeksepeti"], rates["trendyol"], minimumMargin, targetMargin } });
		page.Add(new VerticalStackLayout
		{
			Spacing = 10,
			Children =
			{
				Text("menu"), productPicker, csv, Button("csvTemplate", () => { csv.Text = MenuCsvCodec.Template; return Task.CompletedTask; }),
				Button("importCsv", ImportCsv), link, importPlatform, Button("import", ImportMenuAsync)
			}
		});
		var form = new VerticalStackLayout { Spacing = 10, Children = { Text("product"), productName, prices["yemeksepeti"], prices["trendyol"], Text("costs") } };
		foreach (var entry in costs.Values) form.Add(entry);
		form.Add(Button("save", SaveProduct));
		// Clearing the selection empties the form, and the next save then adds a new product.
		form.Add(Button("newProduct", () => { productPicker.SelectedIndex = -1; return Task.CompletedTask; }));
		form.Add(Button("calculate", CalculateAsync));
		page.Add(form);
		page.Add(resultsView);
		page.Add(messageLine);
		Content = new ScrollView { Content = page };

		// Result labels are not made through Text, so ShowResults rebuilds them here in the new
		// language.
		Relabel += () =>
		{
			ShowAccount();
			ShowUpdate(UpdateService.Shared.LastResult);
			productPicker.Title = ProductsTitle;
			ShowResults();
			messageLine.Text = message?.Invoke() ?? "";
		};
		// This also shows results of checks started elsewhere on the shared service.
		UpdateService.Shared.Checked += (_, result) => ShowUpdate(result);
		// Sets every text once before the page is shown.
		Relabel.Invoke();
	}

	/// <summary>
	/// Shows the sign-in section when no session is stored, else the account; errors are shown, not thrown.
	/// </summary>
	public Task RefreshAccountAsync() => Run(async () =>
	{
		// With no stored session the server is not asked. If the call fails with AUTH_REQUIRED,
		// Run clears the account.
		account = await api.HasSessionAsync() ? (await api.CallAsync("account", []))["account"] as JsonObject : null;
		ShowAccount();
	});

	string T(string key) => UiText.Get(key, language);

	Label Text(string key)
	{
		var label = new Label();
		Relabel += () => label.Text = T(key);
		return label;
	}

	Entry Field(string key, string? platform = null)
	{
		var entry = new Entry();
		// Platform fields join two translations, for example T("price") · T("trendyol").
		Relabel += () => entry.Placeholder = platform is null ? T(key) : $"{T(key)} · {T(platform)}";
		return entry;
	}

	Button Button(string key, Func<Task> work)
	{
		var button = new Button();
		Relabel += () => button.Text = T(key);
		button.Clicked += async (_, _) => await Run(work);
		return button;
	}

	/// <summary>
	/// The message is cleared first, so a success leaves none unless the work sets one. Other
	/// exception types are not caught here.
	/// </summary>
	async Task Run(Func<Task> work)
	{
		Show(null);
		try
		{
			await work();
		}
		catch (ApiException e)
		{
			// The lambda keeps e, so a language change translates the same error again.
			// UiText.Error gets the code, with the server's message to fall back on.
			Show(() => UiText.Error(e.Code, e.Message, language));
			if (e.Code == "AUTH_REQUIRED")
			{
				// The view is signed out here; ApiClient has already cleared the stored cookie for
				// this code.
				account = null;
				ShowAccount();
			}
		}
		catch (FormatException)
		{
			// Number throws FormatException on text it cannot read as a number.
			Show(() => T("required"));
		}
	}

	void Show(Func<string>? text)
	{
		message = text;
		messageLine.Text = text?.Invoke() ?? "";
	}

	async Task LoginAsync()
	{
		var answer = await api.CallAsync("login", new JsonObject { ["email"] = email.Text?.Trim() ?? "", ["password"] = password.Text ?? "" });
		// Reached only after a successful login, so a failed attempt leaves the password in place.
		password.Text = "";
		account = answer["account"] as JsonObject;
		ShowAccount();
	}

	async Task LogoutAsync()
	{
		// If the server call throws, the account stays shown.
		await api.CallAsync("logout", []);
		account = null;
		ShowAccount();
	}

	void ShowAccount()
	{
		signIn.IsVisible = account is null;
		foreach (var view in signedInViews) view.IsVisible = account is not null;
		if (account is null) return;
		// A JSON null limit gives "unlimited". Otherwise analysesToday 3 with dailyLimit 10 shows
		// "3 / 10", and a missing plan is shown as "free".
		var limit = account["dailyLimit"]?.GetValue<int>();
		accountLine.Text = $"{T("currentPlan")}: {T(account["plan"]?.ToString() ?? "free")} · {T("dailyQuota")}: " +
			(limit is null ? T("unlimited") : $"{account["analysesToday"]} / {limit}");
	}

	void ShowUpdate(UpdateCheckResult? result)
	{
		// Release! relies on UpdateService giving "available" only when a release was returned.
		// The installed version is appended for every status.
		updateLine.Text = result is null ? "" : result.Status switch
		{
			"available" => $"{T("updateAvailable")}: {result.Release!.Version} · {result.Release.Notes}",
			"current" => T("upToDate"),
			"none" => T("noRelease"),
			_ => T("updateError")
		} + $" · {T("installedVersion")}: {result.InstalledVersion}";
	}

	string ProductsTitle => T(products.Count == 0 ? "noProducts" : "product");

	/// <summary>
	/// The picker's index is used directly on products, so ShowProducts must list the names in
	/// array order.
	/// </summary>
	JsonObject? SelectedProduct => productPicker.SelectedIndex < 0 ? null : (JsonObject)products[productPicker.SelectedIndex]!;

	// Lists the products again and picks the one with this id, which fills the form with it.
	void ShowProducts(string? selectId)
	{
		listing = true;
		productPicker.ItemsSource = products.Select(p => p!["name"]!.ToString()).ToList();
		listing = false;
		productPicker.Title = ProductsTitle;
		// An id that is not found gives IndexOf -1, which means no selection and an empty form.
		productPicker.SelectedIndex = selectId is null ? -1 : products.Select(p => p!["id"]?.ToString()).ToList().IndexOf(selectId);
	}

	void ShowResults()
	{
		resultsView.Clear();
		// A null results object shows nothing; each platform key of the answer gets a heading and
		// seven lines.
		foreach (var (platform, result) in results ?? [])
		{
			resultsView.Add(new Label { Text = T(platform), FontFamily = "OpenSansSemibold" });
			foreach (var field in ResultFields)
			{
				// A missing field shows an empty value; 12.5 shows as "12.50" in any device
				// culture.
				var value = result?[field]?.GetValue<double>().ToString("0.00", CultureInfo.InvariantCulture);
				resultsView.Add(new Label { Text = $"{T(field)}: {value}{(field == "marginPercent" ? " %" : "")}" });
			}
		}
	}

	/// <summary>
	/// A blank field counts as 0. A comma becomes a dot, so "12,5" reads as 12.5, while "1.234,5"
	/// becomes "1.234.5" and throws FormatException.
	/// </summary>
	static double Number(Entry entry)
	{
		var text = entry.Text?.Trim() ?? "";
		return text.Length == 0 ? 0 : double.Parse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Written with the invariant culture, so Number can read it back; a missing value gives an
	/// empty field.
	/// </summary>
	static string Format(JsonNode? value) => value is null ? "" : value.GetValue<double>().ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Gives an object such as {"yemeksepeti": 0, "trendyol": 20}, in which blank fields are 0.
	/// </summary>
	static JsonObject PerPlatform(Dictionary<string, Entry> entries) => new(entries.Select(e => KeyValuePair.Create(e.Key, (JsonNode?)Number(e.Value))));

	JsonObject ReadForm()
	{
		var product = new JsonObject
		{
			["name"] = productName.Text?.Trim() ?? "",
			["prices"] = PerPlatform(prices)
		};
		// Cost fields sit at the top level of the product, beside name and prices.
		foreach (var (key, entry) in costs) product[key] = Number(entry);
		return product;
	}

	void FillForm(JsonObject? product)
	{
		productName.Text = product?["name"]?.ToString() ?? "";
		foreach (var (platform, entry) in prices) entry.Text = Format(product?["prices"]?[platform]);
		foreach (var (key, entry) in costs) entry.Text = Format(product?[key]);
	}

	Task SaveProduct()
	{
		var form = ReadForm();
		var product = SelectedProduct;
		if (product is null)
		{
			// A product made here gets a 32-digit hex id and the source "manual".
			product = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["source"] = "manual" };
			products.Add(product);
		}
		// Only the form's keys are overwritten, so id, source and any other keys stay. A JsonNode
		// can have only one parent, so each value is cloned out of the form.
		foreach (var (key, value) in form) product[key] = value?.DeepClone();
		// Re-selecting the saved product refills the form from the stored numbers, so "12,5" shows
		// again as "12.5".
		ShowProducts(product["id"]?.ToString());
		Show(() => T("saved"));
		return Task.CompletedTask;
	}

	async Task CalculateAsync()
	{
		var product = ReadForm();
		// A name and at least one price above 0 are needed. Unreadable numbers have already thrown
		// in ReadForm.
		if (product["name"]!.ToString().Length == 0 || product["prices"]!.AsObject().All(p => p.Value!.GetValue<double>() <= 0))
		{
			Show(() => T("required"));
			return;
		}
		var settings = new JsonObject
		{
			["commissionRate"] = PerPlatform(rates),
			["minimumMargin"] = Number(minimumMargin),
			["targetMargin"] = Number(targetMargin)
		};
		var answer = await pricing.AnalyseAsync(PricingService.CreateRequest(product, settings));
		// Results and account change only after the call succeeds; on an exception the old results
		// stay.
		results = answer["results"] as JsonObject;
		account = answer["account"] as JsonObject ?? account;
		ShowResults();
		ShowAccount();
	}

	Task ImportCsv()
	{
		try
		{
			// Read before appending, so the same product stays selected afterwards.
			var selectId = SelectedProduct?["id"]?.ToString();
			// Rows are only appended, so importing the same text twice adds its rows twice.
			foreach (var product in MenuCsvCodec.Parse(csv.Text ?? "")) products.Add(product!.DeepClone());
			ShowProducts(selectId);
		}
		catch (FormatException e)
		{
			// The parser's own message is added to the translated text.
			Show(() => $"{T("csvInvalid")} {e.Message}");
		}
		return Task.CompletedTask;
	}

	async Task ImportMenuAsync()
	{
		// With no selection, the first platform is used.
		var platform = Platforms[Math.Max(importPlatform.SelectedIndex, 0)];
		var answer = await api.CallAsync("importMenu", new JsonObject { ["platform"] = platform, ["url"] = link.Text?.Trim() ?? "" });
		var selectId = SelectedProduct?["id"]?.ToString();
		// Merge returns the array that replaces products; the remembered id keeps the selection if
		// it is still there.
		products = MenuObservationService.Merge(products, answer["products"] as JsonArray ?? [], platform);
		ShowProducts(selectId);
		Show(() => T("importedNote"));
	}
}
