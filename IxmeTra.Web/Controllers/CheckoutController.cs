/*
 * Serves the checkout page and a JSON API that passes card payments with 3DS authentication to
 * BrirotixClient, returning the gateway's status code and body unchanged. Before sending,
 * CreatePayment settles installments and product type and fills in server-side fields. The 3DS
 * callback collects the challenge result and returns an HTML page that hands it to the parent
 * window on the same origin. The logs record only whether codes and tokens are present and how
 * long the token is, never their values.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace IxmeTra.Web.Controllers;

public sealed class CheckoutController(BrirotixClient brirotix, BrirotixSettings settings, ILogger<CheckoutController> logger) : Controller
{
    [HttpGet("/")]
    public IActionResult Index() => View(model: settings.PublicKey);

    [HttpPost("api/checkout/payments")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreatePayment([FromBody] CreatePayment3DsRequest request, CancellationToken cancellationToken)
    {
        if (request.Payment.TransactionType is not ("credit" or "debit"))
            return ValidationProblem("transactionType deve ser credit ou debit.");

        // Debit always forces one installment, whatever the client sent; credit keeps the
        // requested count, so credit with 3 stays 3.
        var installments = request.Payment.TransactionType == "debit" ? 1 : request.Payment.Installments;
        if (installments is < 1 or > 12)
            return ValidationProblem("installments deve estar entre 1 e 12.");

        // For example, credit with 1 installment gives "avista", credit with 6 gives "lojista",
        // and debit always gives "debito".
        var productType = request.Payment.TransactionType == "debit"
            ? "debito"
            : installments == 1 ? "avista" : "lojista";

        // Null when the connection has no remote address.
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
        // Server-derived values overwrite anything the client sent in these fields, so the browser
        // cannot choose the 3DS site URL, IP or user agent.
        request = request with
        {
            Payment = request.Payment with
            {
                Installments = installments,
                ProductType = productType
            },
            SellerInfo = request.SellerInfo with { UrlSite3DS = settings.SiteUrl3DS },
            Customer = request.Customer with { IpAddress = ipAddress },
            DeviceInfo = request.DeviceInfo with
            {
                IpAddress = ipAddress,
                UserAgentBrowserValue = Request.Headers.UserAgent.ToString()
            }
        };

        // Only the host of the configured 3DS URL is logged, not the full URL.
        logger.LogInformation(
            "[3DS-DIAG] Creating payment. TraceId={TraceId}, TransactionType={TransactionType}, Amount={Amount}, Installments={Installments}, SiteUrlHost={SiteUrlHost}, HasCode3DS={HasCode3DS}, HasCodeAntiFraud={HasCodeAntiFraud}",
            HttpContext.TraceIdentifier,
            request.Payment.TransactionType,
            request.Payment.Amount,
            request.Payment.Installments,
            GetHost(settings.SiteUrl3DS),
            !string.IsNullOrWhiteSpace(request.SellerInfo.Code3DS),
            !string.IsNullOrWhiteSpace(request.SellerInfo.CodeAntiFraud));

        return GatewayResponse(await brirotix.CreatePaymentAsync(request, cancellationToken));
    }

    [HttpPost("api/checkout/payments/validate")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ValidatePayment([FromBody] ValidatePayment3DsRequest request, CancellationToken cancellationToken) =>
        GatewayResponse(await brirotix.ValidatePaymentAsync(request, cancellationToken));

    /// <summary>
    /// This GET has no antiforgery check, unlike the two POST endpoints.
    /// </summary>
    [HttpGet("api/checkout/payments/{paymentId}")]
    public async Task<IActionResult> GetPayment(string paymentId, CancellationToken cancellationToken) =>
        GatewayResponse(await brirotix.GetPaymentAsync(paymentId, cancellationToken));

    [AcceptVerbs("GET", "POST")]
    [Route("3ds/callback")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> ThreeDsCallback(CancellationToken cancellationToken)
    {
        // The case-insensitive keys let a field sent as "CRes" still match "cres".
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in Request.Query)
            values[item.Key] = item.Value.FirstOrDefault();

        // The form is read after the query string, so a form field overwrites a query value with
        // the same name.
        if (Request.HasFormContentType)
        {
            var form = await Request.ReadFormAsync(cancellationToken);
            foreach (var item in form)
                values[item.Key] = item.Value.FirstOrDefault();
        }

        values.TryGetValue("cres", out var cres);
        values.TryGetValue("validateToken", out var validateToken);
        // cres wins, and validateToken is used only when cres is null or whitespace.
        var token = !string.IsNullOrWhiteSpace(cres) ? cres : validateToken;

        logger.LogInformation(
            "[3DS-DIAG] Challenge callback received. TraceId={TraceId}, Method={Method}, Fields={Fields}, HasCRes={HasCRes}, HasValidateToken={HasValidateToken}, TokenLength={TokenLength}",
            HttpContext.TraceIdentifier,
            Request.Method,
            values.Keys.ToArray(),
            !string.IsNullOrWhiteSpace(cres),
            !string.IsNullOrWhiteSpace(validateToken),
            token?.Length);

        // Keeps the page that carries the token out of caches.
        Response.Headers.CacheControl = "no-store";
        // Blank values become null, so the script's truthiness check treats them as absent.
        var message = System.Text.Json.JsonSerializer.Serialize(new
        {
            cres = string.IsNullOrWhiteSpace(cres) ? null : cres,
            validateToken = string.IsNullOrWhiteSpace(validateToken) ? null : validateToken
        });

        // In this $$ raw string, {{message}} interpolates the JSON while single braces stay
        // literal JavaScript. postMessage targets this page's own origin, so only a parent frame
        // on that origin receives the result.
        return Content($$"""
<!doctype html>
<html lang="pt-BR">
<head><meta charset="utf-8"><title>Retorno 3DS</title></head>
<body>
    <p id="status">Concluindo autenticação…</p>
    <script>
        (() => {
            const message = {{message}};
            if (message.cres || message.validateToken) {
                window.parent.postMessage(message, window.location.origin);
                document.getElementById("status").textContent = "Autenticação recebida.";
            } else {
                document.getElementById("status").textContent = "O retorno 3DS não contém CRes.";
            }
        })();
    </script>
</body>
</html>
""", "text/html; charset=utf-8");
    }

    /// <summary>
    /// Wraps the gateway body in an ObjectResult that uses the gateway's own status code.
    /// </summary>
    private ObjectResult GatewayResponse(BrirotixResponse response) =>
        StatusCode(response.StatusCode, response.Body);

    /// <summary>
    /// Returns "&lt;invalid&gt;" when the URL is null or not absolute.
    /// </summary>
    private static string GetHost(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "<invalid>";
}
