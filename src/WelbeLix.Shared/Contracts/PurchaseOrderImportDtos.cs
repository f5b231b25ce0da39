/*
 * Immutable records carry purchase order import rows through validation, the import request for
 * one company, and counts of orders by outcome.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderImportValidationResultDto(
    int ValidRows,
    int InvalidRows,
    IReadOnlyList<PurchaseOrderImportRowDto> Rows,
    string Message);

public sealed record PurchaseOrderImportRequest(
    string Company,
    IReadOnlyList<PurchaseOrderImportRowDto> Rows);

/// <summary>
/// As records, instances compare by value, but Messages compares by list reference.
/// </summary>
public sealed record PurchaseOrderImportResultDto(
    int CompleteOrders,
    int PartialOrders,
    int FailedOrders,
    IReadOnlyList<string> Messages,
    string Summary);
