using Microsoft.AspNetCore.Builder;
using WelbeLix.ApiStandIn;
using WelbeLix.DeviceHost;
using WelbeLix.Mobile.Pages;
using WelbeLix.Mobile.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeLix.Tests;

/// <summary>
/// The stand-in API on a free loopback port, with the app's ApiSettings pointed at it.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandIn(WebApplication app) => this.app = app;

    public static async Task<StandIn> StartAsync()
    {
        var app = StandInApi.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        ApiSettings.BaseUrl = app.Urls.First() + "/";
        return new StandIn(app);
    }

    /// <summary>
    /// The app's own ApiClient and AppSession, signed in as LoginPage does, with a company chosen.
    /// </summary>
    public static async Task<(ApiClient api, AppSession session)> SignInAsync(string user = "admin", string password = "admin123")
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var api = services.GetRequiredService<ApiClient>();
        var session = services.GetRequiredService<AppSession>();
        var result = await api.LoginAsync(user, password);
        session.User = result;
        await session.SaveTokenAsync(result.Token);
        session.Company = "WLX";
        return (api, session);
    }

    /// <summary>
    /// The app on the stand-in device, signed in on its login page with the first company picked.
    /// </summary>
    public static Phone SignedInPhone(string user = "admin", string password = "admin123")
    {
        var phone = new Phone();
        phone.Run("type UserEntry " + user);
        phone.Run("type PasswordEntry " + password);
        phone.Run("tap LOGIN");
        phone.Run("select 1");
        return phone;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
