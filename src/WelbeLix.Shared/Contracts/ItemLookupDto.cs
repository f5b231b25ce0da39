/*
 * Immutable record pairing a lookup input with its resolved item number, description and optional
 * barcode.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record ItemLookupDto(
    string Input,
    string ItemNumber,
    string Description,
    string? Barcode);
