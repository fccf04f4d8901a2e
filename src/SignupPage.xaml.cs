using Indigo.Services;

namespace Indigo;

public partial class SignupPage : ContentPage
{
    /// <summary>
    /// The parameterless constructor lets the page be created without the service container.
    /// </summary>
    public SignupPage() => InitializeComponent();

    public SignupPage(WebsocketService ws)
    {
        InitializeComponent();
    }

    private async void OnSignupClicked(object sender, EventArgs e)
    {
    }
}
