/*
 * Wraps the gateway's three payment calls over an injected HttpClient: each public method picks a
 * verb and path and hands off to one helper, which sends any body as JSON and returns the status
 * code with the parsed JSON reply, failed statuses included.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IxmeTra.Web;

public sealed class BrirotixClient(HttpClient http)
{
    public Task<BrirotixResponse> CreatePaymentAsync(CreatePayment3DsRequest request, CancellationToken cancellationToken) =>
        CallBrirotixApiAsync(HttpMethod.Post, "/payments/create", request, cancellationToken);

    public Task<BrirotixResponse> ValidatePaymentAsync(ValidatePayment3DsRequest request, CancellationToken cancellationToken) =>
        CallBrirotixApiAsync(HttpMethod.Post, "/payments/validate", request, cancellationToken);

    public Task<BrirotixResponse> GetPaymentAsync(string paymentId, CancellationToken cancellationToken) =>
        CallBrirotixApiAsync(HttpMethod.Get, $"/payments/{Uri.EscapeDataString(paymentId)}", content: null, cancellationToken);

    private async Task<BrirotixResponse> CallBrirotixApiAsync(HttpMethod method, string path, object? content, CancellationToken cancellationToken)
    {
        // The path begins with "/", so it resolves against the root of the client's BaseAddress.
        using var request = new HttpRequestMessage(method, path) { Content = content is null ? null : JsonContent.Create(content) };
        using var response = await http.SendAsync(request, cancellationToken);
        return new BrirotixResponse((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken));
    }
}
