namespace WelbeLix.Shared.Contracts;

/// <summary>
/// One purchase order header: a row of the order list and the header of its details.
/// </summary>
public sealed record PurchaseOrderDto(
    string Company,
    string PurchaseOrderNumber,
    string PurchaseOrderName,
    string VendorAccount,
    string VendorName,
    string Status,
    string CurrencyCode,
    string SiteId,
    string WarehouseId,
    DateTime? OrderDate);

/// <summary>
/// RemainingQuantity is the ordered quantity less what was already received.
/// </summary>
public sealed record PurchaseOrderLineDto(
    decimal LineNumber,
    string ItemNumber,
    string ProductName,
    decimal OrderedQuantity,
    decimal ReceivedQuantity,
    decimal RemainingQuantity,
    string Unit,
    decimal PurchasePrice,
    string SiteId,
    string WarehouseId,
    DateTime? RequestedDeliveryDate);

public sealed record PurchaseOrderDetailsDto(
    PurchaseOrderDto Header,
    IReadOnlyList<PurchaseOrderLineDto> Lines);
