/*
 * Immutable bundle of browser details, where values that look numeric, such as screen size and
 * color depth, stay nullable strings.
 */
namespace IxmeTra.Web;

/// <summary>
/// IpAddress alone has a default of null, so callers may leave it out.
/// </summary>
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
    string? IpAddress = null);
