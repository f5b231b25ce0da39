namespace WelbeLix.Mobile.Services;

/// <summary>
/// The API address every call goes to. It starts at the production server; the API Settings page
/// changes it.
/// </summary>
public static class ApiSettings
{
    public static string BaseUrl { get; set; } = "http://203.0.113.10/";
}
