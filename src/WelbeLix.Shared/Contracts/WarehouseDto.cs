/*
 * Warehouse record whose display text falls back to the bare ID.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record WarehouseDto(
    string WarehouseId,
    string WarehouseName,
    string SiteId)
{
    /// <summary>
    /// A blank or whitespace name gives "W1"; otherwise "W1 - Main".
    /// </summary>
    public string DisplayText =>
        string.IsNullOrWhiteSpace(WarehouseName)
            ? WarehouseId
            : $"{WarehouseId} - {WarehouseName}";
}
