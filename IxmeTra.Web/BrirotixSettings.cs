namespace IxmeTra.Web;

/// <summary>
/// Section "Brirotix" of appsettings.json: the gateway's address, its public key for the card
/// and the site's 3DS callback URL.
/// </summary>
public sealed record BrirotixSettings(
    string BaseUrl,
    string PublicKey,
    string SiteUrl3DS);
