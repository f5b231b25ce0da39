/*
 * Immutable record for one imported order row, carrying its spreadsheet row number, order header
 * and line fields, and a validity flag with an optional message.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderImportRowDto(
    int ExcelRowNumber,
    string OrderGroup,
    string VendorAccount,
    string PurchaseOrderName,
    string CurrencyCode,
    string SiteId,
    string WarehouseId,
    string ItemNumber,
    decimal Quantity,
    decimal PurchasePrice,
    string PurchaseUnit,
    string? Description,
    bool IsValid,
    string? ValidationMessage);
