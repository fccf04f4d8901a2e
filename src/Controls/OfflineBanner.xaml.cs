/*
 * A content view whose constructor only loads its XAML-defined layout.
 */
namespace Indigo.Controls;

public partial class OfflineBanner : ContentView
{
    public OfflineBanner() => InitializeComponent();

    private async void OnRetryClicked(object sender, EventArgs e)
    {
    }
}
