namespace WelbeLix.Mobile.Services;

/// <summary>
/// Lets pages made without constructor injection take the app's services.
/// </summary>
public static class ServiceHelper
{
    public static IServiceProvider Services { get; set; } = default!;

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
