namespace IxmeTra.Web;

public sealed record CustomerInfo(
    string? DocumentNumber,
    string? Email,
    string? FirstName,
    string? LastName,
    string? PhoneNumber,
    string? MobilePhoneNumber,
    string? Address,
    string? City,
    string? State,
    string? ZipCode,
    string? Country,
    string? IpAddress);

public sealed record DeviceInfo(
    string? HttpAcceptBrowserValue,
    string? HttpAcceptContent,
    string? HttpBrowserLanguage,
    bool HttpBrowserJavaEnabled,
    bool HttpBrowserJavaScriptEnabled,
    string? HttpBrowserColorDepth,
    string? HttpBrowserScreenHeight,
    string? HttpBrowserScreenWidth,
    string? HttpBrowserTimeDifference,
    string? UserAgentBrowserValue,
    string? IpAddress);

/// <summary>
/// Both fields are nullable; the record is sent to the provider as it is.
/// </summary>
public sealed record ValidatePayment3DsRequest(
    string? AuthenticationTransactionId,
    string? PaymentToken);

/// <summary>
/// Holds the provider's status code and raw JSON body, both returned to the browser as they are.
/// </summary>
public sealed record BrirotixResponse(
    int StatusCode,
    System.Text.Json.JsonElement Body);
