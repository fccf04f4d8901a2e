/*
 * Builds the card view that the endpoints list shows for each advisor item and returns it as the
 * template's content. LoadDataTemplate lays out a three-row, two-column grid: a photo spanning the
 * first two rows on the left, the name, bio and status row on the right, and a full-width details
 * stack underneath. Most values bind to the item, but the funding message and the request button
 * also read page-level values through the list view found on root. Styles, converters and colours
 * all come from LookupResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Indigo;

public partial class CustomerHomePage : ContentPage
{
    /// <summary>
    /// Builds the card shown for each advisor endpoint in the endpoints list.
    /// </summary>
    private sealed partial class EndpointTemplateContext
    {
        internal object LoadDataTemplate()
        {
            // The card's own BindingContext is the advisor item, so bindings that need page-level
            // values (AvailableBalance, IsSessionEligible) use this list view as their source and
            // read its BindingContext.
            var endpointsList = root.FindByName("EndpointsListView");

            // Each call builds a new card, so no views are shared between items. A missing or
            // non-Style resource makes the cast yield null, which leaves the style unset.
            var card = new Frame
            {
                Style = LookupResource("CardFrame") as Style,
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The fixed 64-unit first column holds the 56-unit photo with some spare room, and the
            // star column takes the rest of the card's width.
            var layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(64)),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 12,
                RowSpacing = 10
            };

            // Profile photo, clipped to a circle.
            var photo = new Image
            {
                WidthRequest = 56,
                HeightRequest = 56,
                Aspect = Aspect.AspectFill,
                Clip = new EllipseGeometry(new Point(28, 28), 28, 28)
            };
            // The clip ellipse is centred at (28, 28) with both radii 28, matching the 56×56
            // request, so the photo is cut to an inscribed circle. Spanning two rows keeps it
            // beside both the header and the status row.
            Grid.SetRowSpan(photo, 2);
            photo.SetBinding(Image.SourceProperty, new Binding("ProfilePhotoSource"));
            SemanticProperties.SetDescription(photo, "Advisor profile photo");
            layout.Children.Add(photo);

            // Name and bio.
            var header = new VerticalStackLayout { Spacing = 2 };
            // No row is set, so the header sits in row 0, next to the photo.
            Grid.SetColumn(header, 1);

            var nameLabel = new Label { Style = LookupResource("CardTitle") as Style };
            nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
            header.Children.Add(nameLabel);

            // The bio is capped at two lines and cut at the end, so a long bio cannot make the
            // card taller.
            var bioLabel = new Label
            {
                MaxLines = 2,
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = LookupResource("BodyMuted") as Style
            };
            bioLabel.SetBinding(Label.TextProperty, new Binding("Bio"));
            header.Children.Add(bioLabel);

            layout.Children.Add(header);

            // Extension number and device status pill.
            var statusRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            Grid.SetRow(statusRow, 1);
            Grid.SetColumn(statusRow, 1);

            var extensionLabel = new Label
            {
                Style = LookupResource("Caption") as Style,
                VerticalOptions = LayoutOptions.Center
            };
            // With an ExtensionNumber of 204, for example, the label reads "Extension 204".
            extensionLabel.SetBinding(Label.TextProperty, new Binding("ExtensionNumber", stringFormat: "Extension {0}"));
            statusRow.Children.Add(extensionLabel);

            var statusPill = new Border { Style = LookupResource("StatusPill") as Style };
            // The pill sits in the Auto column, so it is only as wide as the state text, and the
            // extension label takes the remaining width.
            Grid.SetColumn(statusPill, 1);
            var statusLabel = new Label { Style = LookupResource("Caption") as Style };
            statusLabel.SetBinding(Label.TextProperty, new Binding("DeviceState"));
            statusPill.Content = statusLabel;
            statusRow.Children.Add(statusPill);

            layout.Children.Add(statusRow);

            // Roles, rate, funding message and the session request.
            var details = new VerticalStackLayout { Spacing = 8 };
            // The details span both columns in row 2, so they start at the card's left edge below
            // the photo rather than beside it.
            Grid.SetRow(details, 2);
            Grid.SetColumnSpan(details, 2);

            var rateRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var rolesLabel = new Label
            {
                Style = LookupResource("Caption") as Style,
                VerticalOptions = LayoutOptions.Center
            };
            rolesLabel.SetBinding(Label.TextProperty, new Binding("Roles"));
            rateRow.Children.Add(rolesLabel);

            var rateLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(rateLabel, 1);
            rateLabel.SetBinding(Label.TextProperty, new Binding("AdvisorRatePerMinute", converter: LookupResource("RatePerMinuteConverter") as IValueConverter));
            rateLabel.SetValue(Label.TextColorProperty, LookupResource("AuraGold"));
            rateRow.Children.Add(rateLabel);

            details.Children.Add(rateRow);

            var fundingLabel = new Label
            {
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 13,
                FontAttributes = FontAttributes.Bold
            };
            fundingLabel.SetValue(Label.TextColorProperty, LookupResource("AuraGold"));
            // The converter receives the values by position: the page's balance first, then this
            // item's rate.
            fundingLabel.SetBinding(Label.TextProperty, new MultiBinding
            {
                Converter = LookupResource("SessionFundingMessageConverter") as IMultiValueConverter,
                Bindings =
                {
                    new Binding("BindingContext.AvailableBalance", source: endpointsList),
                    new Binding("AdvisorRatePerMinute")
                }
            });
            details.Children.Add(fundingLabel);

            var restrictionLabel = new Label { Style = LookupResource("BodyMuted") as Style };
            restrictionLabel.SetBinding(Label.TextProperty, new Binding("SessionEligibilityMessage"));
            // The eligibility message is shown only while the item's IsSessionRestricted is true.
            restrictionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSessionRestricted"));
            restrictionLabel.SetValue(Label.TextColorProperty, LookupResource("AuraCoral"));
            details.Children.Add(restrictionLabel);

            var requestButton = new Button { Text = "Request a session" };
            requestButton.Clicked += root.OnRequestSessionClicked;
            // Every card shares the page's click handler. The item's ExtensionNumber is bound into
            // CommandParameter, which is the one per-card value the button carries.
            requestButton.SetBinding(Button.CommandParameterProperty, new Binding("ExtensionNumber"));
            // The converter gets these four values in a fixed order: page balance, item rate, item
            // IsRequestable, then page IsSessionEligible. Reordering them changes what each
            // position means to it.
            requestButton.SetBinding(VisualElement.IsEnabledProperty, new MultiBinding
            {
                Converter = LookupResource("MinBalanceForSessionConverter") as IMultiValueConverter,
                Bindings =
                {
                    new Binding("BindingContext.AvailableBalance", source: endpointsList),
                    new Binding("AdvisorRatePerMinute"),
                    new Binding("IsRequestable"),
                    new Binding("BindingContext.IsSessionEligible", source: endpointsList)
                }
            });
            details.Children.Add(requestButton);

            layout.Children.Add(details);

            card.Content = layout;
            return card;
        }

        /// <summary>
        /// Looks in the page's resources first, so a page-level key overrides an application-level
        /// one with the same name. It returns null when neither dictionary has the key or when
        /// there is no current application, and callers then cast that null to an unset style or
        /// converter.
        /// </summary>
        object LookupResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
