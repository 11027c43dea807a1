/*
 * Merges freshly scanned products for one platform into an existing product list. Entries for
 * other platforms are copied unchanged. Existing entries for this platform are dropped and
 * replaced by the incoming ones. Each incoming product inherits cost and market fields from a
 * matching old entry on this platform, then has its platform, id and confirmation state set.
 */
using System.Linq;
using System.Text.Json.Nodes;
namespace SelsaLin.Services;
public static class MenuObservationService
{
    static readonly string[] CostKeys = ["foodCost", "packagingCost", "giftCost", "laborCost", "otherCost", "wastePercent", "ingredients", "marketLow", "marketHigh", "marketSource", "marketObservedAt"];
    public static JsonArray Merge(JsonArray existing, JsonArray incoming, string platform)
    {
        var merged = new JsonArray();

        foreach (var old in existing.OfType<JsonObject>())
            if (old["platform"]?.ToString() != platform)
                merged.Add(old.DeepClone());

        foreach (var scan in incoming.OfType<JsonObject>())
        {
            var product = (JsonObject)scan.DeepClone();
            // Takes the first existing entry on this platform whose id equals a non-empty incoming
            // id, or whose trimmed name matches ignoring case.
            var old = existing
                .OfType<JsonObject>()
                .FirstOrDefault(candidate =>
                    candidate["platform"]?.ToString() == platform &&
                    ((!string.IsNullOrEmpty(product["id"]?.ToString()) && candidate["id"]?.ToString() == product["id"]?.ToString()) ||
                     string.Equals(candidate["name"]?.ToString()?.Trim(), product["name"]?.ToString()?.Trim(),
                         StringComparison.OrdinalIgnoreCase)));

            if (old is not null)
            {
                // Only keys the old entry has are copied, and they overwrite any values the scan
                // supplied for those keys.
                foreach (var key in CostKeys)
                    if (old.ContainsKey(key))
                        product[key] = old[key]?.DeepClone();
            }

            product["platform"] = platform;
            // An incoming id wins. The old id is used only when the scan has none; otherwise a new
            // Guid in hyphenated form is made.
            product["id"] = product["id"]?.ToString() ?? old?["id"]?.ToString() ?? Guid.NewGuid().ToString();
            // Every scan resets these to a visible price and unconfirmed funding, so confirmations
            // must be given again.
            product["priceBasis"] = new JsonObject { [platform] = "visible" };
            product["fundingConfirmed"] = new JsonObject { [platform] = false };
            product["additionalDiscountConfirmed"] = new JsonObject();
            product["channelCampaigns"] = new JsonObject();
            product["fundingStatus"] = "needs_confirmation";
            merged.Add(product);
        }

        return merged;
    }
}
