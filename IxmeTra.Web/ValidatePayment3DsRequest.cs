/*
 * Immutable request pairing an authentication transaction id with a payment token, both positional
 * strings.
 */
namespace IxmeTra.Web;

public sealed record ValidatePayment3DsRequest(
    string AuthenticationTransactionId,
    string PaymentToken);
