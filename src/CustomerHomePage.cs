/*
 * Builds a customer page entirely in code: a header with an error banner, a readiness pill with a
 * Review button, the customer's pending requests, a pull-to-refresh list of endpoints and a
 * balance and session summary. The constructor builds the tree and then sets the binding context
 * to the HomeViewModel from the app's services, which all the bindings resolve against. Button
 * clicks forward to that model's async methods. Styles resolve through LookupResource.
 */
using Indigo.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Indigo;

public partial class CustomerHomePage : ContentPage
{
    private CollectionView EndpointsListView;

    public CustomerHomePage()
    {
        InitializeComponent();
        // The binding context is set after the tree exists, so every binding made in
        // InitializeComponent resolves against this model.
        BindingContext = IPlatformApplication.Current!.Services.GetRequiredService<HomeViewModel>();
    }

    private HomeViewModel Model => (HomeViewModel)BindingContext;

    /// <summary>
    /// The tapped button's CommandParameter must be a string, or the cast throws.
    /// </summary>
    private async void OnRequestSessionClicked(object sender, EventArgs e) =>
        await Model.RequestSessionAsync((string)((Button)sender).CommandParameter);

    private async void OnReviewComplianceClicked(object sender, EventArgs e) => await Model.ReviewReadinessAsync();

    private sealed partial class EndpointTemplateContext
    {
        internal CustomerHomePage root = null!;
    }

    /// <summary>Builds the card of the customer's own pending request: who was asked and how long it stays open.</summary>
    private sealed class RequestTemplateContext
    {
        internal CustomerHomePage root = null!;

        /// <summary>
        /// Each request item gets its own card, and its bindings resolve against that item.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Frame { Margin = new Thickness(0, 6) };
            card.SetValue(VisualElement.StyleProperty, root.LookupResource("ElevatedCard"));
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, new Binding("CounterpartyName"));
            nameLabel.SetValue(VisualElement.StyleProperty, root.LookupResource("CardTitle"));
            var remainingLabel = new Label();
            remainingLabel.SetBinding(Label.TextProperty, new Binding("RemainingText"));
            remainingLabel.SetValue(VisualElement.StyleProperty, root.LookupResource("Caption"));
            card.Content = new VerticalStackLayout { Children = { nameLabel, remainingLabel } };
            return card;
        }
    }

    /// <summary>
    /// This attribute lets nullable analysis treat EndpointsListView as set once this method
    /// returns.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(EndpointsListView))]
    private void InitializeComponent()
    {
        var rootGrid = new Grid();
        var headerStack = new VerticalStackLayout();
        var titleLabel = new Label();
        var subtitleLabel = new Label();
        var errorBanner = new Border();
        var errorLabel = new Label();
        var readinessBorder = new Border();
        var readinessGrid = new Grid();
        var readinessStack = new VerticalStackLayout();
        var readinessCaption = new Label();
        var readinessLabel = new Label();
        var reviewButton = new Button();
        var requestTemplate = new DataTemplate();
        var outgoingRequestsView = new CollectionView();
        var endpointTemplate = new DataTemplate();
        var endpointsView = new CollectionView();
        var refreshView = new RefreshView();
        var summaryFrame = new Frame();
        var summaryGrid = new Grid();
        var balanceStack = new VerticalStackLayout();
        var balanceCaption = new Label();
        var balanceLabel = new Label();
        var sessionStack = new VerticalStackLayout();
        var sessionCaption = new Label();
        var sessionStatusLabel = new Label();

        INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("EndpointsListView", endpointsView);
        if (endpointsView.StyleId == null)
            endpointsView.StyleId = "EndpointsListView";
        EndpointsListView = endpointsView;

        Title = "Find an advisor";
        SetValue(VisualElement.BackgroundColorProperty, LookupResource("AuraBackground"));

        rootGrid.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star),
            new RowDefinition(GridLength.Auto));
        rootGrid.Padding = new Thickness(18d, 16d, 18d, 12d);
        rootGrid.RowSpacing = 12d;
        rootGrid.MaximumWidthRequest = 960d;
        rootGrid.HorizontalOptions = LayoutOptions.Center;

        headerStack.Spacing = 4d;
        titleLabel.Text = "Find your advisor";
        titleLabel.SetValue(VisualElement.StyleProperty, LookupResource("PageTitle"));
        headerStack.Children.Add(titleLabel);
        subtitleLabel.Text = "Choose someone who is online and available now.";
        subtitleLabel.SetValue(VisualElement.StyleProperty, LookupResource("BodyMuted"));
        headerStack.Children.Add(subtitleLabel);
        errorBanner.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSessionRequestError"));
        errorBanner.SetValue(VisualElement.StyleProperty, LookupResource("ErrorBanner"));
        errorBanner.Margin = new Thickness(0d, 10d, 0d, 0d);
        errorLabel.SetBinding(Label.TextProperty, new Binding("SessionRequestError"));
        errorLabel.SetValue(Label.TextColorProperty, LookupResource("AuraCoral"));
        errorLabel.FontAttributes = FontAttributes.Bold;
        errorBanner.Content = errorLabel;
        headerStack.Children.Add(errorBanner);
        rootGrid.Children.Add(headerStack);

        Grid.SetRow(readinessBorder, 1);
        readinessBorder.SetValue(VisualElement.StyleProperty, LookupResource("StatusPill"));
        readinessBorder.Padding = new Thickness(12d, 10d);
        readinessGrid.ColumnDefinitions = new ColumnDefinitionCollection(
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto));
        readinessGrid.ColumnSpacing = 10d;
        readinessStack.Spacing = 2d;
        readinessCaption.Text = "Session readiness";
        readinessCaption.SetValue(VisualElement.StyleProperty, LookupResource("Caption"));
        readinessStack.Children.Add(readinessCaption);
        readinessLabel.SetBinding(Label.TextProperty, new Binding("ReadinessText"));
        readinessLabel.SetValue(VisualElement.StyleProperty, LookupResource("BodyMuted"));
        readinessStack.Children.Add(readinessLabel);
        readinessGrid.Children.Add(readinessStack);
        Grid.SetColumn(reviewButton, 1);
        reviewButton.Text = "Review";
        reviewButton.SetValue(VisualElement.StyleProperty, LookupResource("SecondaryButton"));
        reviewButton.Clicked += OnReviewComplianceClicked;
        readinessGrid.Children.Add(reviewButton);
        readinessBorder.Content = readinessGrid;
        rootGrid.Children.Add(readinessBorder);

        Grid.SetRow(outgoingRequestsView, 2);
        outgoingRequestsView.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasOutgoingRequest"));
        outgoingRequestsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("OutgoingSessionRequests"));
        outgoingRequestsView.MaximumHeightRequest = 150d;
        outgoingRequestsView.ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems;
        var requestTemplateContext = new RequestTemplateContext
        {
            root = this,
        };
        requestTemplate.LoadTemplate = requestTemplateContext.LoadDataTemplate;
        outgoingRequestsView.ItemTemplate = requestTemplate;
        rootGrid.Children.Add(outgoingRequestsView);

        Grid.SetRow(refreshView, 3);
        refreshView.SetBinding(RefreshView.IsRefreshingProperty, new Binding("IsBusy"));
        refreshView.SetBinding(RefreshView.CommandProperty, new Binding("RefreshCommand"));
        endpointsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("ConnectedEndpoints"));
        endpointsView.SetBinding(ItemsView.EmptyViewProperty, new Binding("EmptyText"));
        endpointsView.ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems;
        var endpointTemplateContext = new EndpointTemplateContext
        {
            root = this,
        };
        endpointTemplate.LoadTemplate = endpointTemplateContext.LoadDataTemplate;
        endpointsView.ItemTemplate = endpointTemplate;
        refreshView.Content = endpointsView;
        rootGrid.Children.Add(refreshView);

        Grid.SetRow(summaryFrame, 4);
        summaryFrame.SetValue(VisualElement.StyleProperty, LookupResource("ElevatedCard"));
        summaryFrame.Padding = new Thickness(14d, 10d);
        summaryGrid.ColumnDefinitions = new ColumnDefinitionCollection(
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star));
        summaryGrid.ColumnSpacing = 12d;
        balanceStack.Spacing = 1d;
        balanceCaption.Text = "Available balance";
        balanceCaption.SetValue(VisualElement.StyleProperty, LookupResource("Caption"));
        balanceStack.Children.Add(balanceCaption);
        balanceLabel.SetBinding(Label.TextProperty, new Binding("MyBalanceText"));
        balanceLabel.FontAttributes = FontAttributes.Bold;
        balanceStack.Children.Add(balanceLabel);
        summaryGrid.Children.Add(balanceStack);
        Grid.SetColumn(sessionStack, 1);
        sessionStack.Spacing = 1d;
        sessionCaption.Text = "Session";
        sessionCaption.SetValue(VisualElement.StyleProperty, LookupResource("Caption"));
        sessionStack.Children.Add(sessionCaption);
        sessionStatusLabel.SetBinding(Label.TextProperty, new Binding("MySessionStatusText"));
        sessionStatusLabel.SetBinding(Label.TextColorProperty, new Binding("MySessionStatusColor"));
        sessionStatusLabel.FontAttributes = FontAttributes.Bold;
        sessionStack.Children.Add(sessionStatusLabel);
        summaryGrid.Children.Add(sessionStack);
        summaryFrame.Content = summaryGrid;
        rootGrid.Children.Add(summaryFrame);

        Content = rootGrid;
    }

    private object LookupResource(string key)
    {
        // A page-level key takes precedence. A key missing from both page and application
        // resources throws from the application indexer.
        if (Resources.TryGetValue(key, out var value))
            return value;
        return Application.Current!.Resources[key];
    }
}
