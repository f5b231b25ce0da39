/*
 * Immutable record for one draft order line: item number, description and decimal quantity.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderDraftLineDto(
    string ItemNumber,
    string Description,
    decimal Quantity);
