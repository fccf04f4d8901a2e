using Indigo.Models;
using Indigo.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Indigo;

public static class MauiProgram
{
    /// <summary>
    /// addPlatformServices is where the platform code (or a host stand-in) registers its device
    /// services, IPermissionService among them; it runs last, so its registrations win.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<IServiceCollection>? addPlatformServices = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        var services = builder.Services;
        services.AddSingleton<WebsocketService>();
        services.AddSingleton<IAppStartupService, AppStartupService>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<SignupPage>();
        services.AddTransient<CustomerHomePage>();
        services.AddTransient<AdvisorHomePage>();
        services.AddTransient<TopUpPage>();
        services.AddSingleton<IClipboard>(_ => Clipboard.Default);
        addPlatformServices?.Invoke(services);
        return builder.Build();
    }
}
