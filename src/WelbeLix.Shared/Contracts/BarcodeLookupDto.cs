namespace WelbeLix.Shared.Contracts;

/// <summary>
/// The item number a scanned barcode stands for.
/// </summary>
public sealed record BarcodeLookupDto(
    string ItemNumber);
