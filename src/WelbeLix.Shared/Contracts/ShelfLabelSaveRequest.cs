/*
 * Immutable record with the item row's fields except Id and DateAdded, which this request does not
 * carry.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record ShelfLabelSaveRequest(
    string Company,
    string BatchNo,
    string Barcode,
    string ItemId,
    string DescriptionArabic,
    string DescriptionEnglish,
    decimal Price,
    string CurrencyCode,
    int Copies);
