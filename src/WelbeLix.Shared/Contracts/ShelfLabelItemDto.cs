/*
 * Immutable shelf-label row with an Id, batch, item, Arabic and English descriptions, price, copy
 * count and added date.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record ShelfLabelItemDto(
    int Id,
    string Company,
    string BatchNo,
    string Barcode,
    string ItemId,
    string DescriptionArabic,
    string DescriptionEnglish,
    decimal Price,
    string CurrencyCode,
    int Copies,
    DateTime DateAdded);
