using Indigo.Services;

namespace Indigo;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    /// <summary>Pages are resolved only after the resources are loaded, so their lookups find them.</summary>
    public App(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(_services.GetRequiredService<SignupPage>());

    protected override async void OnStart() =>
        await _services.GetRequiredService<IAppStartupService>().RunAsync();
}
