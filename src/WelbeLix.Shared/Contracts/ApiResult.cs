namespace WelbeLix.Shared.Contracts;

/// <summary>
/// The answer to a call that returns no record, such as a delete.
/// </summary>
public sealed record ApiResult(
    bool Success,
    string Message);
