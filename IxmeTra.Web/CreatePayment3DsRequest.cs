namespace IxmeTra.Web;

/// <summary>
/// The whole request sent to the gateway; the controller replaces its server-side values first.
/// </summary>
public sealed record CreatePayment3DsRequest(
    CardInfo Card,
    PaymentInfo Payment,
    SellerInfo SellerInfo,
    CustomerInfo Customer,
    DeviceInfo DeviceInfo);
