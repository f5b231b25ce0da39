/*
 * Vendor item record with a pipe-separated display string.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record VendorItemDto(
    string ItemNumber,
    string Barcode,
    string Description)
{
    /// <summary>
    /// Empty fields keep their separators, e.g. "A1 |  | Bolt".
    /// </summary>
    public string DisplayText => $"{ItemNumber} | {Barcode} | {Description}";
}
