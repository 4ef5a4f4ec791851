using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxmeTra.Web.Controllers;

public sealed partial class CheckoutController : Controller
{
    [HttpGet("/")]
    public IActionResult Index() => View();

    [HttpPost("api/checkout/payments")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreatePayment([FromBody] CreatePayment3DsRequest request, CancellationToken cancellationToken)
    {
        var result = await CallBrirotixApiAsync(HttpMethod.Post, "/payments/create", request, cancellationToken);
        // The provider's status code and JSON body are passed through unchanged, error responses
        // included.
        return StatusCode(result.StatusCode, result.Body);
    }

    [HttpPost("api/checkout/payments/validate")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ValidatePayment([FromBody] ValidatePayment3DsRequest request, CancellationToken cancellationToken)
    {
        var result = await CallBrirotixApiAsync(HttpMethod.Post, "/payments/validate", request, cancellationToken);
        return StatusCode(result.StatusCode, result.Body);
    }

    [HttpGet("api/checkout/payments/{paymentId}")]
    public async Task<IActionResult> GetPayment(string paymentId, CancellationToken cancellationToken)
    {
        // The id is escaped so a value with slashes or query characters stays one path segment of
        // the provider URL.
        var result = await CallBrirotixApiAsync(HttpMethod.Get, $"/payments/{Uri.EscapeDataString(paymentId)}", content: null, cancellationToken);
        return StatusCode(result.StatusCode, result.Body);
    }

    [AcceptVerbs("GET", "POST")]
    [Route("3ds/callback")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> ThreeDsCallback(CancellationToken cancellationToken)
    {
        var authenticationResponse = await ReadCallbackValueAsync("AuthenticationResponse", cancellationToken);
        var paymentToken = await ReadCallbackValueAsync("PaymentToken", cancellationToken);

        TempData["CallbackReceived"] = true;
        TempData["HasAuthenticationResponse"] = !string.IsNullOrWhiteSpace(authenticationResponse);
        // Once the client has aborted the request, an empty token is stored instead of calling
        // RedactToken, so nothing derived from the raw token reaches TempData.
        TempData["PaymentToken"] = HttpContext.RequestAborted.IsCancellationRequested
            ? string.Empty
            : RedactToken(paymentToken);

        // Redirects to Index on the Home controller, not this controller's Index, so the TempData
        // flags are read there.
        return RedirectToAction(nameof(Index), "Home");
    }
}
