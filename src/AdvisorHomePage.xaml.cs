using Indigo.Models;
using Microsoft.Maui.Controls;

namespace Indigo;

public partial class AdvisorHomePage : ContentPage
{
    public AdvisorHomePage()
    {
        InitializeComponent();
        BindingContext = IPlatformApplication.Current!.Services.GetRequiredService<HomeViewModel>();
        IncomingRequestsView.ItemTemplate = new DataTemplate(new PendingRequestTemplate(this).LoadDataTemplate);
        EndpointsListView.ItemTemplate = new DataTemplate(new AdvisorCardTemplate { root = this }.LoadDataTemplate);
    }

    private HomeViewModel Model => (HomeViewModel)BindingContext;

    private async void OnAcceptRequestClicked(object sender, EventArgs e) =>
        await Model.RespondAsync((SessionRequestViewModel)((Button)sender).CommandParameter, true);

    private async void OnDeclineRequestClicked(object sender, EventArgs e) =>
        await Model.RespondAsync((SessionRequestViewModel)((Button)sender).CommandParameter, false);

    private async void OnRequestSessionClicked(object sender, EventArgs e) =>
        await Model.RequestSessionAsync((string)((Button)sender).CommandParameter);

    private async void OnReviewComplianceClicked(object sender, EventArgs e) => await Model.ReviewReadinessAsync();

    private sealed partial class AdvisorCardTemplate
    {
        internal AdvisorHomePage root = null!;
    }
}
