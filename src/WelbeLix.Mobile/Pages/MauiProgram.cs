/*
 * Builds the MAUI app with one shared AppSession, ApiClient and label printer, and registers two
 * pages as transient. It stores the provider in ServiceHelper so that pages built without
 * injection reach the same instances.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddSingleton<AppSession>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<IShelfLabelPrinter, ShelfLabelPrinter>();
        // Pages whose constructors take services; Shell creates them through the service provider.
        builder.Services.AddTransient<GenericEntityPage>();
        builder.Services.AddTransient<ShelfLabelPage>();
        var app = builder.Build();
        ServiceHelper.Services = app.Services;
        return app;
    }
}
