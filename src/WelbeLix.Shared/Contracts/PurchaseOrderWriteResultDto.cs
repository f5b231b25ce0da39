/*
 * Reports the outcome of a purchase order write; LineNumber may be null.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderWriteResultDto(
    bool Success,
    string PurchaseOrderNumber,
    decimal? LineNumber,
    string Message);
