namespace WelbeLix.Shared.Contracts;

public sealed record LoginRequest(
    string UserName,
    string Password);

/// <summary>
/// Rights holds the names the app checks before it shows a module, such as "PURCHASE_ORDER".
/// </summary>
public sealed record LoginResponse(
    string Token,
    string UserName,
    string FullName,
    IReadOnlyList<string> Rights);
