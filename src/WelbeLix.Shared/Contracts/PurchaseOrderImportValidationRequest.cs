/*
 * Request pairing one company with a read-only list of import rows to validate.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record PurchaseOrderImportValidationRequest(
    string Company,
    IReadOnlyList<PurchaseOrderImportRowDto> Rows);
