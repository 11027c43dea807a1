/*
 * Sends a product analysis to the server through ApiClient. CreateRequest pairs a product with
 * settings, and AnalyseAsync posts the request's JSON under the "analyse" call.
 */
using System.Text.Json.Nodes;
using SelsaLin.Models;
namespace SelsaLin.Services;
public sealed class PricingService
{
    private ApiClient apiClient;
    public PricingService(ApiClient api)
    {
        apiClient = api;
    }
    public static ProductAnalysisRequest CreateRequest(JsonObject product, JsonObject settings) => new(product, settings, null);
    public Task<JsonObject> AnalyseAsync(ProductAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return apiClient.CallAsync("analyse", request.ToJson(), cancellationToken);
    }
}
