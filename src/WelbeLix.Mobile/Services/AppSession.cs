using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Services;

/// <summary>
/// The signed-in user, the chosen company and the API token, kept in memory for the app's life.
/// </summary>
public sealed class AppSession
{
    private string? token;

    public LoginResponse? User { get; set; }
    public string? Company { get; set; }

    public bool Can(string right) => User?.Rights.Contains(right, StringComparer.OrdinalIgnoreCase) == true;

    public void Clear()
    {
        User = null;
        Company = null;
        token = null;
    }

    public Task SaveTokenAsync(string value)
    {
        token = value;
        return Task.CompletedTask;
    }

    public Task<string?> TokenAsync() => Task.FromResult(token);
}
