/*
 * Immutable label data without the item row's Id, batch number, copy count and date.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record ShelfLabelLookupDto(
    string Company,
    string Barcode,
    string ItemId,
    string DescriptionArabic,
    string DescriptionEnglish,
    decimal Price,
    string CurrencyCode);
