namespace WelbeLix.Shared.Contracts;

/// <summary>
/// Counts for one company.
/// </summary>
public sealed record DashboardDto(
    int TotalPurchaseOrders,
    int BackorderPurchaseOrders,
    int ReceivedPurchaseOrders,
    int TotalSalesOrders,
    int TotalTransferOrders);
