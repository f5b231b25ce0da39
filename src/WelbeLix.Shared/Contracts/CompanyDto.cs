namespace WelbeLix.Shared.Contracts;

/// <summary>
/// Id is what the app sends as the company of every later call; DataAreaId and Name are shown.
/// </summary>
public sealed record CompanyDto(
    string Id,
    string DataAreaId,
    string Name);
