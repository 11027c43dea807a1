/*
 * Tests of the profit analysis against a signed-in account. SignedInWithProduct fills commission
 * rates, margins, prices and costs for two platforms, and each test taps calculate. They check the
 * per-platform results, that refused analyses do not spend daily quota, and that the free plan
 * stops after ten analyses.
 */
using Xunit;
using static SelsaLin.Tests.AppDriver;

namespace SelsaLin.Tests;

public class AnalysisTests
{
	static AppDriver SignedInWithProduct(string name = "Lahmacun")
	{
		var app = new AppDriver();
		app.SignIn();
		app.Type($"{T("commissionRate")} · yemeksepeti", "20");
		app.Type($"{T("commissionRate")} · trendyol", "25");
		app.Type(T("minimumMargin"), "10");
		// The form accepts both comma and dot decimals, as "20,0" here and "120.0" below still
		// produce the expected figures.
		app.Type(T("targetMargin"), "20,0");
		app.Type(T("productName"), name);
		app.Type($"{T("price")} · yemeksepeti", "100");
		app.Type($"{T("price")} · trendyol", "120.0");
		app.Type(T("foodCost"), "30");
		app.Type(T("packagingCost"), "5");
		app.Type(T("wastePercent"), "10");
		return app;
	}

	[Fact]
	public void AnalysisShowsBothPlatformsAndUsesOneCredit()
	{
		var app = SignedInWithProduct();
		app.Tap("calculate");

		var texts = app.Texts;
		var first = texts.IndexOf("yemeksepeti");
		// The expected figures fit settlement = price × (1 − commission) and direct cost = 30 + 5
		// + 10 % of 30 = 38. Break-even, minimum and target prices fit 38 divided by (1 −
		// commission − margin). For yemeksepeti that is 38 / 0.8 = 47.50, 38 / 0.7 = 54.29 and 38
		// / 0.6 = 63.33.
		Assert.Equal(
			[
				"yemeksepeti", $"{T("settlement")}: 80.00", $"{T("directCost")}: 38.00", $"{T("profitBeforeIncomeTax")}: 42.00", $"{T("marginPercent")}: 42.00 %",
				$"{T("breakEvenPrice")}: 47.50", $"{T("minimumPrice")}: 54.29", $"{T("targetPrice")}: 63.33",
				"trendyol", $"{T("settlement")}: 90.00", $"{T("directCost")}: 38.00", $"{T("profitBeforeIncomeTax")}: 52.00", $"{T("marginPercent")}: 43.33 %",
				$"{T("breakEvenPrice")}: 50.67", $"{T("minimumPrice")}: 58.46", $"{T("targetPrice")}: 69.09"
			],
			texts.GetRange(first, 16));
		Assert.Contains($"{T("currentPlan")}: {T("free")} · {T("dailyQuota")}: 1 / 10", texts);
	}

	[Fact]
	public void RefusedAnalysesUseNoCredit()
	{
		// An empty product name is refused locally with the required message.
		var app = SignedInWithProduct(name: "");
		app.Tap("calculate");
		Assert.Equal(T("required"), app.Message);

		app.Type(T("productName"), "Lahmacun");
		// A 95 % commission leaves no price that reaches the margins, so the server refuses.
		app.Type($"{T("commissionRate")} · yemeksepeti", "95");
		app.Tap("calculate");
		Assert.Equal(UiText.Error("NO_FEASIBLE_MARGIN", "", "tr"), app.Message);

		// Refresh reloads the account so the counter shows that neither refusal used a credit.
		app.Tap("refresh");
		Assert.Contains($"{T("currentPlan")}: {T("free")} · {T("dailyQuota")}: 0 / 10", app.Texts);
	}

	[Fact]
	public void EleventhAnalysisOfTheDayIsRefused()
	{
		var app = SignedInWithProduct();
		for (var i = 0; i < 10; i++) app.Tap("calculate");
		Assert.Contains($"{T("currentPlan")}: {T("free")} · {T("dailyQuota")}: 10 / 10", app.Texts);

		app.Tap("calculate");
		Assert.Equal(UiText.Error("QUOTA_EXCEEDED", "", "tr"), app.Message);
	}
}
