using System.Text.Json.Nodes;
namespace SelsaLin.Models;
/// <summary>
/// One product and the contract settings it is priced under, as the server's analyse action takes them.
/// </summary>
public sealed record ProductAnalysisRequest(JsonObject Product, JsonObject Settings, string? RequestId)
{
    // A JsonNode can have only one parent, so the body gets deep copies and the caller keeps its objects.
    public JsonObject ToJson()
    {
        var body = new JsonObject { ["product"] = Product.DeepClone(), ["settings"] = Settings.DeepClone() };
        if (RequestId is not null) body["requestId"] = RequestId;
        return body;
    }
}
