// Server stand-in for the app's server: the API contract of DESIGN.md with accounts, sessions and
// daily counts in memory. Sign-in is a plain stand-in (any address with @ and a password of 12 or
// more characters), and restaurant pages are JSON files in MENUS_DIR.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelsaLin.Server;

public static class ServerStandIn
{
	static readonly string[] Platforms = ["yemeksepeti", "trendyol"];
	static readonly JsonDocumentOptions DataFile = new() { CommentHandling = JsonCommentHandling.Skip };

	sealed class Account(string email)
	{
		public string Email { get; } = email;
		public string Plan { get; set; } = "free";
		public DateOnly Day { get; set; }
		public int AnalysesToday { get; set; }
	}

	sealed class Refusal(int status, string code, string message) : Exception(message)
	{
		public int Status { get; } = status;
		public string Code { get; } = code;
	}

	public static WebApplication Build(string[] args)
	{
		var app = WebApplication.CreateBuilder(args).Build();
		var menus = app.Configuration["MENUS_DIR"] ?? Path.Combine(AppContext.BaseDirectory, "menus");
		var releases = app.Configuration["RELEASES_FILE"] ?? Path.Combine(AppContext.BaseDirectory, "releases.json");
		var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
		var sessions = new ConcurrentDictionary<string, Account>();

		app.MapPost("/api/{action}", async (string action, HttpContext http) =>
		{
			try
			{
				var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? throw new JsonException();
				Account Signed() => sessions.TryGetValue(http.Request.Cookies["session"] ?? "", out var account)
					? account
					: throw new Refusal(401, "AUTH_REQUIRED", "Sign in first.");
				return Results.Json(action switch
				{
					"login" => Login(body, accounts, sessions, http),
					"logout" => Logout(sessions, http),
					"account" => new JsonObject { ["account"] = Describe(Signed()) },
					"analyse" => Analyse(body, Signed()),
					"importMenu" => ImportMenu(body, Signed(), menus),
					"update" => Update(body, releases),
					_ => throw new Refusal(404, "NOT_FOUND", $"Unknown action {action}.")
				});
			}
			catch (Refusal refusal)
			{
				return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = refusal.Code, ["message"] = refusal.Message } }, statusCode: refusal.Status);
			}
			catch (JsonException)
			{
				return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "INVALID_REQUEST", ["message"] = "The body must be a JSON object." } }, statusCode: 400);
			}
		});
		return app;
	}

	static JsonObject Login(JsonObject body, ConcurrentDictionary<string, Account> accounts, ConcurrentDictionary<string, Account> sessions, HttpContext http)
	{
		var email = body["email"]?.ToString().Trim() ?? "";
		if (!email.Contains('@')) throw new Refusal(400, "INVALID_EMAIL", "Enter a valid email address.");
		if ((body["password"]?.ToString() ?? "").Length < 12) throw new Refusal(400, "INVALID_PASSWORD", "Use a password of at least 12 characters.");
		var account = accounts.GetOrAdd(email, _ => new Account(email));
		var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
		sessions[token] = account;
		http.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
		return new JsonObject { ["account"] = Describe(account) };
	}

	static JsonObject Logout(ConcurrentDictionary<string, Account> sessions, HttpContext http)
	{
		sessions.TryRemove(http.Request.Cookies["session"] ?? "", out _);
		return [];
	}

	static JsonObject Describe(Account account)
	{
		lock (account)
		{
			Today(account);
			return new JsonObject
			{
				["email"] = account.Email,
				["plan"] = account.Plan,
				["analysesToday"] = account.AnalysesToday,
				["dailyLimit"] = account.Plan == "free" ? 10 : null
			};
		}
	}

	// Analyses are counted per day in Türkiye (UTC+3), as the quota text says.
	static void Today(Account account)
	{
		var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3));
		if (account.Day == today) return;
		account.Day = today;
		account.AnalysesToday = 0;
	}

	static JsonObject Analyse(JsonObject body, Account account)
	{
		var invalid = new Refusal(400, "INVALID_PRICING_INPUT", "Check the prices, costs and margins.");
		double Number(JsonNode? node)
		{
			if (node is null) return 0;
			return node is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) && number >= 0 ? number : throw invalid;
		}
		var product = body["product"] as JsonObject ?? throw invalid;
		var settings = body["settings"] as JsonObject ?? throw invalid;
		var directCost = Number(product["foodCost"]) * (1 + Number(product["wastePercent"]) / 100) + Number(product["packagingCost"])
			+ Number(product["giftCost"]) + Number(product["laborCost"]) + Number(product["otherCost"]);
		var minimumMargin = Number(settings["minimumMargin"]);
		var targetMargin = Number(settings["targetMargin"]);
		if (minimumMargin > targetMargin) throw invalid;
		var results = new JsonObject();
		foreach (var platform in Platforms)
		{
			var rate = Number((settings["commissionRate"] as JsonObject)?[platform]);
			var price = Number((product["prices"] as JsonObject)?[platform]);
			if (price <= 0) continue;
			double PriceFor(double margin) => 1 - rate / 100 - margin / 100 is > 0 and var share
				? Math.Round(directCost / share, 2)
				: throw new Refusal(422, "NO_FEASIBLE_MARGIN", $"No price reaches this margin on {platform}.");
			var settlement = price - price * rate / 100;
			var profit = settlement - directCost;
			results[platform] = new JsonObject
			{
				["price"] = price,
				["commission"] = Math.Round(price * rate / 100, 2),
				["settlement"] = Math.Round(settlement, 2),
				["directCost"] = Math.Round(directCost, 2),
				["profitBeforeIncomeTax"] = Math.Round(profit, 2),
				["marginPercent"] = Math.Round(profit / price * 100, 2),
				["breakEvenPrice"] = PriceFor(0),
				["minimumPrice"] = PriceFor(minimumMargin),
				["targetPrice"] = PriceFor(targetMargin)
			};
		}
		if (results.Count == 0) throw invalid;
		lock (account)
		{
			Today(account);
			if (account.Plan == "free" && account.AnalysesToday >= 10) throw new Refusal(429, "QUOTA_EXCEEDED", "Today's 10 analyses are used.");
			account.AnalysesToday++;
		}
		return new JsonObject { ["results"] = results, ["account"] = Describe(account) };
	}

	static JsonObject ImportMenu(JsonObject body, Account account, string menus)
	{
		var platform = body["platform"]?.ToString() ?? "";
		var site = $"{platform}.com";
		if (!Platforms.Contains(platform) || !Uri.TryCreate(body["url"]?.ToString(), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
			|| !(url.Host == site || url.Host.EndsWith("." + site, StringComparison.Ordinal)))
			throw new Refusal(400, "INVALID_MENU_URL", "The link must be https on the platform's site.");
		var page = Path.Combine(menus, Path.GetFileName(Uri.UnescapeDataString(url.Segments[^1]).Trim('/')) + ".json");
		if (!File.Exists(page)) throw new Refusal(502, "IMPORT_UNAVAILABLE", "The restaurant page could not be read.");
		var observedAt = DateTimeOffset.UtcNow.ToString("O");
		var products = new JsonArray();
		foreach (var item in JsonNode.Parse(File.ReadAllText(page), documentOptions: DataFile)!.AsArray().OfType<JsonObject>())
		{
			var product = new JsonObject
			{
				["name"] = item["name"]?.ToString(),
				["prices"] = new JsonObject { [platform] = item["price"]?.DeepClone() },
				["source"] = "import",
				["observedAt"] = observedAt
			};
			if (item["id"] is { } id) product["id"] = id.ToString();
			products.Add(product);
		}
		return new JsonObject { ["products"] = products };
	}

	static JsonObject Update(JsonObject body, string releases)
	{
		var platform = body["platform"]?.ToString();
		var release = JsonNode.Parse(File.ReadAllText(releases), documentOptions: DataFile)!.AsArray().OfType<JsonObject>()
			.Where(r => r["platform"]?.ToString() == platform)
			.MaxBy(r => Version.Parse(r["version"]!.ToString()));
		return new JsonObject { ["release"] = release?.DeepClone() };
	}
}
