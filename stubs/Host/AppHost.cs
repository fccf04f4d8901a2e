// Host stand-in: does the phone OS's part in starting the app (UI thread, device services, the window) and no more.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Indigo.Services;

namespace Indigo.Host;

public sealed class AppHost : IPlatformApplication
{
    private AppHost(IServiceProvider services, IApplication application)
    {
        Services = services;
        Application = application;
    }

    public IServiceProvider Services { get; }
    public IApplication Application { get; }
    public UiDispatcher Ui { get; private set; } = null!;
    public PermissionStandIn Permissions { get; private set; } = null!;
    public ClipboardStandIn Clipboard { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>Builds the app on a new UI thread, creates its window and lets it start, as a phone would.</summary>
    public static Task<AppHost> StartAsync()
    {
        var ui = new UiDispatcher();
        DispatcherProvider.SetCurrent(ui);
        var permissions = new PermissionStandIn();
        var clipboard = new ClipboardStandIn();
        return ui.InvokeAsync(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp(services => services
                .AddSingleton<IPermissionService>(permissions)
                .AddSingleton<IClipboard>(clipboard));
            var host = new AppHost(mauiApp.Services, mauiApp.Services.GetRequiredService<IApplication>())
            {
                Ui = ui, Permissions = permissions, Clipboard = clipboard
            };
            IPlatformApplication.Current = host;
            var window = host.Application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
            host.Window = (Window)window;
            window.Created();
            return host;
        });
    }
}
