/*
 * Holds the values for one new purchase order line; the requested delivery date is optional and
 * defaults to null.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderLineCreateRequest(
    string Company,
    string PurchaseOrderNumber,
    string ItemNumber,
    decimal Quantity,
    string Unit,
    decimal PurchasePrice,
    string SiteId,
    string WarehouseId,
    DateTime? RequestedDeliveryDate = null);
