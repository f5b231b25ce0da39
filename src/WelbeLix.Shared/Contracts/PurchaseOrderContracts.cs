/*
 * Request records carrying purchase order header fields for creating and updating an order.
 */
namespace WelbeLix.Shared.Contracts;

/// <summary>
/// PurchaseOrderNumber defaults to null, so callers may leave it out.
/// </summary>
public sealed record PurchaseOrderCreateRequest(
    string Company,
    string VendorAccount,
    string? PurchaseOrderName,
    string? CurrencyCode,
    string? SiteId,
    string? WarehouseId,
    DateTime? RequestedDeliveryDate,
    string? PurchaseOrderNumber = null);

/// <summary>
/// Unlike the create request, this record has no vendor account and requires the order number.
/// </summary>
public sealed record PurchaseOrderUpdateRequest(
    string Company,
    string PurchaseOrderNumber,
    string? PurchaseOrderName,
    string? CurrencyCode,
    string? SiteId,
    string? WarehouseId,
    DateTime? RequestedDeliveryDate);
