/*
 * Builds in code the card for one item of the endpoints list: a framed grid with a round photo
 * beside the name and bio, an extension and state row, and a details stack holding roles, rate,
 * restriction text and a session button. Each label binds to a property of the item's binding
 * context. Styles, colours and converters come from FindStaticResource, which checks root's
 * resources before the application's. The button's enabled state also reads page-level values
 * through the element named "EndpointsListView".
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Indigo;

public partial class AdvisorHomePage : ContentPage
{
	private sealed partial class AdvisorCardTemplate
	{
		///<summary>Builds the card shown for one extension in the endpoints list.</summary>
		internal object LoadDataTemplate()
		{
			var card = new Frame();
			card.SetValue(VisualElement.StyleProperty, FindStaticResource("CardFrame"));
			card.Margin = new Thickness(0, 0, 0, 12);

			// Three auto-height rows; column 0 is fixed at 64 to hold the 56-wide photo, and
			// column 1 takes the remaining width.
			var grid = new Grid
			{
				RowDefinitions = new RowDefinitionCollection(
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)),
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(new GridLength(64)),
					new ColumnDefinition(GridLength.Star)),
				ColumnSpacing = 12,
				RowSpacing = 10
			};

			// The ellipse clip centred at (28, 28) with radius 28 exactly fills the 56 by 56
			// request, so the photo shows as a full circle; resizing the image needs matching clip
			// values.
			var photo = new Image
			{
				WidthRequest = 56,
				HeightRequest = 56,
				Aspect = Aspect.AspectFill,
				Clip = new EllipseGeometry
				{
					Center = new Point(28, 28),
					RadiusX = 28,
					RadiusY = 28
				}
			};
			// Spanning rows 0 and 1 keeps the name stack and status row beside the photo, while
			// row 2 is left for the full-width details.
			Grid.SetRowSpan(photo, 2);
			photo.SetBinding(Image.SourceProperty, new Binding("ProfilePhotoSource"));
			SemanticProperties.SetDescription(photo, "Customer profile photo");
			grid.Children.Add(photo);

			var nameStack = new VerticalStackLayout { Spacing = 2 };
			Grid.SetColumn(nameStack, 1);

			var nameLabel = new Label();
			nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
			nameLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("CardTitle"));
			nameStack.Children.Add(nameLabel);

			var bioLabel = new Label
			{
				MaxLines = 2,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			bioLabel.SetBinding(Label.TextProperty, new Binding("Bio"));
			bioLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("BodyMuted"));
			nameStack.Children.Add(bioLabel);
			grid.Children.Add(nameStack);

			var statusGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)),
				ColumnSpacing = 8
			};
			Grid.SetRow(statusGrid, 1);
			Grid.SetColumn(statusGrid, 1);

			var extensionLabel = new Label();
			// With ExtensionNumber 204 the label reads "Extension 204".
			extensionLabel.SetBinding(Label.TextProperty, new Binding("ExtensionNumber", stringFormat: "Extension {0}"));
			extensionLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("Caption"));
			extensionLabel.VerticalOptions = LayoutOptions.Center;
			statusGrid.Children.Add(extensionLabel);

			var statusPill = new Border();
			Grid.SetColumn(statusPill, 1);
			statusPill.SetValue(VisualElement.StyleProperty, FindStaticResource("StatusPill"));

			var stateLabel = new Label();
			stateLabel.SetBinding(Label.TextProperty, new Binding("DeviceState"));
			stateLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("Caption"));
			statusPill.Content = stateLabel;
			statusGrid.Children.Add(statusPill);
			grid.Children.Add(statusGrid);

			var detailsStack = new VerticalStackLayout { Spacing = 8 };
			Grid.SetRow(detailsStack, 2);
			Grid.SetColumnSpan(detailsStack, 2);

			var rolesLabel = new Label();
			rolesLabel.SetBinding(Label.TextProperty, new Binding("Roles"));
			rolesLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("Caption"));
			detailsStack.Children.Add(rolesLabel);

			var rateLabel = new Label();
			rateLabel.SetBinding(Label.TextProperty, new Binding("AdvisorRatePerMinute", converter: (IValueConverter)FindStaticResource("RatePerMinuteConverter")));
			// The rate line appears only when the item's IsAdvisor is true.
			rateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAdvisor"));
			rateLabel.SetValue(Label.TextColorProperty, FindStaticResource("AuraGold"));
			detailsStack.Children.Add(rateLabel);

			var restrictionLabel = new Label();
			restrictionLabel.SetBinding(Label.TextProperty, new Binding("SessionEligibilityMessage"));
			// The coral restriction message appears only when IsSessionRestricted is true.
			restrictionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSessionRestricted"));
			restrictionLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("BodyMuted"));
			restrictionLabel.SetValue(Label.TextColorProperty, FindStaticResource("AuraCoral"));
			detailsStack.Children.Add(restrictionLabel);

			var sessionButton = new Button { Text = "Start a session" };
			// The click goes to root's OnRequestSessionClicked, and the item's ExtensionNumber
			// travels along as the button's CommandParameter.
			sessionButton.Clicked += root.OnRequestSessionClicked;
			sessionButton.SetBinding(Button.CommandParameterProperty, new Binding("ExtensionNumber"));

			var endpointsListView = root.FindByName("EndpointsListView");
			// The first and last bindings take the list view as their source, so they read values
			// from its BindingContext rather than from the item; the middle two read the item. The
			// converter receives the values in this order: balance, rate, requestable, eligible.
			// Reordering the Bindings changes what each converter input means.
			var canStartSession = new MultiBinding
			{
				Converter = (IMultiValueConverter)FindStaticResource("MinBalanceForSessionConverter"),
				Bindings =
				{
					new Binding("BindingContext.AvailableBalance", source: endpointsListView),
					new Binding("AdvisorRatePerMinute"),
					new Binding("IsRequestable"),
					new Binding("BindingContext.IsSessionEligible", source: endpointsListView)
				}
			};
			sessionButton.SetBinding(VisualElement.IsEnabledProperty, canStartSession);
			detailsStack.Children.Add(sessionButton);
			grid.Children.Add(detailsStack);

			card.Content = grid;
			return card;
		}

		/// <summary>
		/// Keys in root's resources take precedence over application keys of the same name. A null
		/// Application.Current skips the second lookup, and a key found in neither place throws
		/// KeyNotFoundException while the card is being built.
		/// </summary>
		private object FindStaticResource(string key)
		{
			if (root.Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			throw new KeyNotFoundException($"StaticResource not found for key {key}");
		}
	}
}
