// Stand-in for the Brirotix payment gateway, an outside server that can't be had here. It keeps
// payments in memory, shows a plain bank challenge and goes no further than AUTHENTICATED: it
// never approves or captures a payment.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

// The private half of a 2048-bit key pair made once for this stand-in; the public half is
// Brirotix:PublicKey in the site's appsettings.json.
const string PrivateKey = "MIIEogIBAAKCAQEAnlo2fwX0s0f2zm31ET/gy9wKLQKd3dohob5N6iZIiFvSy7AV7+4eibrCt0ko23xbOfVWHfc8KrWjsXl7teZk87S/bMiy0Qrbm7x8v/dQRN8kVAsTZ5zhsEqd21FyrlPTlOH3sQ7uI0paDcyWrNN3tngOE6fdot4Psz14kjVcsDtUdjYHkwuO1Ykt33DvYbYZOIWZZg46Pjp6AE6HQHKRcliOeeFOuI9AgMKN2nyqeI4Br0cEnh1NTptgUqo+iqJEXsOsJaZG0/4LY8I0Y1Gx+NGiCRxerhlUZ1HB6pQB0WvIfRn9T4G/FRQj+KrUUXPjRUx0omcfMlsn+m1KftkK6QIDAQABAoIBABu5mtIJpmrfXjiNavuOrhqzV3rC+wX1Y68QhU7KTifFv/YWyfh8vg8KSn5RylwHfWd764yKlZe6vsLbjMvv31wGGQAAccKE/qdZTJRFxmGQmik22Tpqbt9xaQsVyxj3p1NpbvcqsIowQe0plXYD/nFNutU5LmaOL7yHtj0PJ7/ZFN/4A0kxMISLHvV4028TKMDRbrF4WYZRkK7LYzlcnnuobXjqdfWejb6JKmnzpNOmSPyuSOv2NS599Yvo+YarzXOGOSdbaMwwnqmMQtqzOatF0BsgjEISowabtZ33ecKl9OIA1B4qnePKSvj07xlKGK1ikmYNb7YRI/lAzyvHIOsCgYEA0tFaY7yB3derTZJ6xeet7IrscAOZuwN1o86F0/SJgjPaszlpTCnaSx4HDF1rasY8Baa42lqaY/DjshKgnhaMUW10FUnujynsP6IDgW1g5QBjyQl6pNNGObyPTIzkwtiPv4RlVoB1rPJVjFpmWASFimim8J8P+RoNfPf0kdXuvJMCgYEAwEpQX4fFkVEjD3wkPwIlLoqiQ5cbRFOWTvamG5eAVpj5I/b4B42dBcgijBgwnGaQIH1BMS+B3Bv6GQIPGvqFQKdFJ71lgBkktQ1jzDpgNdQ9+8gexFDN1jPI0rKEforro/OArU0bQ09OKiLFTeD9QExzAog/Ln6k7D9ZpQwORBMCgYAxiCq6oEHLA68l7LKX6RU+LG3c65ulCu0K7a0X3a6pPtG1plmNIZA+cfGqABEK50SW91MbSopXzPNSlXnTauzQ/Ox3TAWW8XymfsRgFnjblTnctDNyookva5QnojrlZMhxcQP2TPxZBB8BeQPuzjEqEeiXRGgWWP6uS/vUf/U1rQKBgBJchkQ5AMKZjtGBtyxVFhvVnRz7Jt1lZerwXngwBU8/mDq48II4IZBVxga+oJWurYCMtVbvBGVyPnV43txio6rCzjW3PiP3QqwPNUJhKKK7O5f5SgbQ+HbFxx1ncoNq3IlxTQ4/WKUaw4n+e/ytyUEEi87oF7Bm43Szr+m0twAFAoGAAS4YNk7CDj5SCymyvRxstN6xXOi7bcamu3Ii+3b7LLniaFTo755ulU577vBLWF5FXZDX4qERw8rNbwAboD4+qaCX0UD7YLHCe+J1AH6O0ytb1X6RR+9BELlBeLAd04ZxjBSVQQc0+zBMcndy3ut7WiCkpml0FoERo+L3f+aMg8w=";

var app = WebApplication.Create(args);
using var rsa = RSA.Create();
rsa.ImportRSAPrivateKey(Convert.FromBase64String(PrivateKey), out _);
var payments = new ConcurrentDictionary<string, Payment>();
Payment? ByTransaction(string? id) => payments.Values.FirstOrDefault(p => p.AuthenticationTransactionId == id);

app.MapPost("/payments/create", (JsonObject body) =>
{
    try
    {
        rsa.Decrypt(Convert.FromBase64String((string?)body["card"]?["encryptedCard"] ?? ""), RSAEncryptionPadding.OaepSHA256);
    }
    catch (Exception e) when (e is FormatException or CryptographicException)
    {
        return Results.BadRequest(new { error = "card.encryptedCard could not be decrypted" });
    }
    var info = body["payment"];
    var payment = new Payment(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), "PENDING_CHALLENGE",
        (string?)info?["transactionType"], (long?)info?["amount"], (int?)info?["installments"], (string?)info?["productType"],
        (string?)body["sellerInfo"]?["urlSite3DS"]) { ChallengeToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
    payments[payment.PaymentId] = payment;
    return Results.Created($"/payments/{payment.PaymentId}", new
    {
        payment.PaymentId,
        payment.AuthenticationTransactionId,
        payment.Status,
        challengeUrl = $"http://localhost:5080/challenge/{payment.AuthenticationTransactionId}"
    });
});

app.MapGet("/challenge/{authenticationTransactionId}", (string authenticationTransactionId) =>
    ByTransaction(authenticationTransactionId) is { } payment
        ? Results.Content($"""
            <!doctype html>
            <html lang="pt-BR">
            <head><meta charset="utf-8"><title>Desafio 3DS</title></head>
            <body>
                <form method="post" action="{WebUtility.HtmlEncode(payment.UrlSite3DS)}">
                    <input type="hidden" name="cres" value="{payment.ChallengeToken}">
                    <button>Autenticar</button>
                </form>
            </body>
            </html>
            """, "text/html; charset=utf-8")
        : Results.NotFound(new { error = "unknown authenticationTransactionId" }));

app.MapPost("/payments/validate", (JsonObject body) =>
{
    if (ByTransaction((string?)body["authenticationTransactionId"]) is not { } payment)
        return Results.NotFound(new { error = "unknown authenticationTransactionId" });
    // The challenge token is one-time: it is cleared once used, so a replay is refused.
    if (payment.ChallengeToken is null || payment.ChallengeToken != (string?)body["paymentToken"])
        return Results.BadRequest(new { error = "paymentToken is not the one issued" });
    payments[payment.PaymentId] = payment = payment with { Status = "AUTHENTICATED", ChallengeToken = null };
    return Results.Ok(new { payment.PaymentId, payment.Status });
});

app.MapGet("/payments/{paymentId}", (string paymentId) =>
    payments.TryGetValue(paymentId, out var payment) ? Results.Ok(payment) : Results.NotFound(new { error = "unknown paymentId" }));

app.Run("http://localhost:5080");

sealed record Payment(string PaymentId, string AuthenticationTransactionId, string Status, string? TransactionType,
    long? Amount, int? Installments, string? ProductType, string? UrlSite3DS)
{
    [JsonIgnore] public string? ChallengeToken { get; init; }
}
