namespace WelbeLix.Shared.Contracts;

public sealed record ReceiveRequest(
    string Company,
    string PurchaseOrderNumber,
    IReadOnlyList<ReceiveLineRequest> Lines);

public sealed record ReceiveLineRequest(
    string PurchaseOrderNumber,
    decimal LineNumber,
    string ItemNumber,
    decimal Quantity);

/// <summary>
/// One result per line sent, and a Summary that counts them. Validation posts nothing.
/// </summary>
public sealed record ReceiveValidationDto(
    string Summary,
    IReadOnlyList<ReceiveLineValidationDto> Lines);

public sealed record ReceiveLineValidationDto(
    decimal LineNumber,
    string Status,
    string Message);
