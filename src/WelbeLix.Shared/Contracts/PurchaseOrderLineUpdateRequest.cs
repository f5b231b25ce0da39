/*
 * Same fields as the create request, but a decimal LineNumber takes the place of ItemNumber.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderLineUpdateRequest(
    string Company,
    string PurchaseOrderNumber,
    decimal LineNumber,
    decimal Quantity,
    string Unit,
    decimal PurchasePrice,
    string SiteId,
    string WarehouseId,
    DateTime? RequestedDeliveryDate = null);
