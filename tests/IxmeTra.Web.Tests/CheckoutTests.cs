/*
 * Tests the site's checkout endpoints without a real gateway: RecordingGateway takes the place of
 * the primary handler behind BrirotixClient's HttpClient, so a test sets the answer it wants
 * beforehand and afterwards reads what the site sent. xUnit builds a new CheckoutTests for every
 * test, and WithWebHostBuilder gives each one its own site, so every test starts with an empty
 * Requests list and the default 200 "{}" answer. Posts go through PostAsync, which adds
 * antiforgery cookie and header tokens unless withToken is false.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IxmeTra.Web.Tests;

// The Brirotix gateway, an outside server, replaced on BrirotixClient's HttpClient: it records
// each request and answers with the status and body it was given.
public sealed class RecordingGateway : HttpMessageHandler
{
    /// <summary>
    /// Each entry holds the request and its body read as text when it was sent, or null when it had
    /// no content, as with a GET.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public string Body { get; set; } = "{}";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read here because the site disposes the request once the call returns.
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
        // The same status and body answer every request, whatever its path.
        return new HttpResponseMessage(Status) { Content = new StringContent(Body, Encoding.UTF8, "application/json") };
    }
}

public sealed class CheckoutTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly RecordingGateway gateway = new();
    private readonly WebApplicationFactory<Program> site;
    private readonly HttpClient client;

    public CheckoutTests(WebApplicationFactory<Program> factory)
    {
        // ConfigureTestServices runs after the app's own registrations, so this handler replaces
        // the network one for the typed client only.
        site = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddHttpClient<BrirotixClient>().ConfigurePrimaryHttpMessageHandler(() => gateway)));
        client = site.CreateClient();
    }

    [Fact]
    public async Task CheckoutPage_CarriesPublicKeyAndAntiforgeryToken()
    {
        var response = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        // The key is looked for as System.Text.Json writes the string, with its quotes and any
        // escaped characters, so the page must embed it in that form.
        Assert.Contains(JsonSerializer.Serialize(site.Services.GetRequiredService<BrirotixSettings>().PublicKey), html);
        Assert.Contains("name=\"__RequestVerificationToken\"", html);
    }

    [Fact]
    public async Task CreatePayment_SendsServerValuesToGatewayAndPassesItsAnswerThrough()
    {
        gateway.Status = HttpStatusCode.Created;
        gateway.Body = """{"paymentId":"p1","challengeUrl":"http://gateway/challenge/a1"}""";
        // This header is the only user agent the site sees, and the gateway must receive it as
        // deviceInfo.userAgentBrowserValue.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Navegador/1.0");

        var response = await PostAsync("/api/checkout/payments", Payment("credit", 12));

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // Exact text equality means the site passes the gateway's body through without reshaping
        // it.
        Assert.Equal(gateway.Body, await response.Content.ReadAsStringAsync());
        var (request, body) = Assert.Single(gateway.Requests);
        Assert.Equal("/payments/create", request.RequestUri!.AbsolutePath);
        var sent = JsonDocument.Parse(body!).RootElement;
        Assert.Equal("cifrado", sent.GetProperty("card").GetProperty("encryptedCard").GetString());
        Assert.Equal(12, sent.GetProperty("payment").GetProperty("installments").GetInt32());
        // Credit with 12 installments keeps 12 and is sent as "lojista".
        Assert.Equal("lojista", sent.GetProperty("payment").GetProperty("productType").GetString());
        // UrlSite3DS, the IP addresses and the user agent come from the server, not the client.
        Assert.Equal("http://localhost:5000/3ds/callback", sent.GetProperty("sellerInfo").GetProperty("urlSite3DS").GetString());
        Assert.NotEqual("203.0.113.9", sent.GetProperty("customer").GetProperty("ipAddress").GetString());
        Assert.NotEqual("203.0.113.9", sent.GetProperty("deviceInfo").GetProperty("ipAddress").GetString());
        Assert.Equal("Navegador/1.0", sent.GetProperty("deviceInfo").GetProperty("userAgentBrowserValue").GetString());
    }

    [Theory]
    [InlineData("debit", 5, 1, "debito")]
    [InlineData("credit", 1, 1, "avista")]
    public async Task CreatePayment_SetsInstallmentsAndProductTypeFromTransactionType(string type, int installments, int expectedInstallments, string expectedProductType)
    {
        await PostAsync("/api/checkout/payments", Payment(type, installments));

        var payment = JsonDocument.Parse(Assert.Single(gateway.Requests).Body!).RootElement.GetProperty("payment");
        Assert.Equal(expectedInstallments, payment.GetProperty("installments").GetInt32());
        Assert.Equal(expectedProductType, payment.GetProperty("productType").GetString());
    }

    [Theory]
    [InlineData("pix", 1)]
    [InlineData("credit", 13)]
    public async Task CreatePayment_RejectsBadTypeOrInstallmentsWithoutCallingGateway(string type, int installments)
    {
        var response = await PostAsync("/api/checkout/payments", Payment(type, installments));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The refusal must be a problem-details response, and it must come before any gateway
        // call.
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        Assert.Empty(gateway.Requests);
    }

    [Fact]
    public async Task CreatePayment_WithoutAntiforgeryTokenIsRejected()
    {
        var response = await PostAsync("/api/checkout/payments", Payment("credit", 1), withToken: false);

        // Without the token the site answers 400 and the gateway is never called.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Empty(gateway.Requests);
    }

    [Fact]
    public async Task ValidatePayment_PassesGatewayErrorThroughUnchanged()
    {
        gateway.Status = HttpStatusCode.BadRequest;
        gateway.Body = """{"error":"invalid token"}""";

        var response = await PostAsync("/api/checkout/payments/validate", new { authenticationTransactionId = "a1", paymentToken = "t1" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(gateway.Body, await response.Content.ReadAsStringAsync());
        var (request, body) = Assert.Single(gateway.Requests);
        Assert.Equal("/payments/validate", request.RequestUri!.AbsolutePath);
        // The forwarded body is compared as exact text, so property names, their order and compact
        // formatting all matter.
        Assert.Equal("""{"authenticationTransactionId":"a1","paymentToken":"t1"}""", body);
    }

    [Fact]
    public async Task GetPayment_SendsIdAsOneEscapedPathSegment()
    {
        gateway.Body = """{"paymentId":"p?1"}""";

        // The site decodes the segment to "p?1", so the client must escape it again for the
        // gateway to see one segment rather than a path plus the query "?1".
        var response = await client.GetAsync("/api/checkout/payments/p%3F1");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(gateway.Body, await response.Content.ReadAsStringAsync());
        var (request, _) = Assert.Single(gateway.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("/payments/p%3F1", request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task ThreeDsCallback_HandsFormValueOverQueryValueToParentPage()
    {
        // cres comes both in the query ("consulta") and in the form ("formulario"); validateToken
        // comes only in the query.
        var response = await client.PostAsync("/3ds/callback?cres=consulta&validateToken=vt",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["cres"] = "formulario" }));

        // The message must take cres from the form and validateToken from the query, written as
        // this exact script text.
        Assert.Contains("""const message = {"cres":"formulario","validateToken":"vt"};""", await response.Content.ReadAsStringAsync());
        Assert.True(response.Headers.CacheControl!.NoStore);
    }

    /// <summary>
    /// The body carries forged urlSite3DS, IP and user agent values that the site must replace with
    /// its own.
    /// </summary>
    private static object Payment(string transactionType, int installments) => new
    {
        card = new { cardholderName = "ANA SILVA", expirationMonth = "12", expirationYear = "30", encryptedCard = "cifrado", securityCode = "123" },
        payment = new { transactionType, amount = 1000, installments },
        sellerInfo = new { codeAntiFraud = "af", code3DS = "3ds", urlSite3DS = "http://forjado/3ds" },
        customer = new { firstName = "Ana", ipAddress = "203.0.113.9" },
        deviceInfo = new { userAgentBrowserValue = "forjado", ipAddress = "203.0.113.9" }
    };

    // The token comes from the app's own IAntiforgery, so no page has to be fetched first.
    private Task<HttpResponseMessage> PostAsync(string url, object body, bool withToken = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (withToken)
        {
            // A fresh DefaultHttpContext is enough to get a matching pair: the cookie token and
            // the request token.
            var tokens = site.Services.GetRequiredService<IAntiforgery>().GetTokens(new DefaultHttpContext());
            var cookieName = site.Services.GetRequiredService<IOptions<AntiforgeryOptions>>().Value.Cookie.Name;
            // The cookie and the header must both arrive, because antiforgery checks one against
            // the other.
            request.Headers.Add("Cookie", $"{cookieName}={tokens.CookieToken}");
            request.Headers.Add(tokens.HeaderName!, tokens.RequestToken);
        }
        return client.SendAsync(request);
    }
}
