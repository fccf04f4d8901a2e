/*
 * Builds the card shown for a pending request as a MAUI control tree: a Frame wrapping a
 * three-column grid with a photo, two text lines and Decline/Accept buttons. Every shown value is
 * bound by path to the item's binding context. Styles and colours are looked up by key, first in
 * the page's resources and then in the application's. Button clicks go to handlers on the owning
 * page, which receive the bound item as the command parameter.
 */
using System.Collections.Generic;
using Indigo.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Indigo;

public partial class AdvisorHomePage
{
    private sealed class PendingRequestTemplate
    {
        /// <summary>
        /// The page supplies both the resource dictionary searched first and the click handlers.
        /// </summary>
        private readonly AdvisorHomePage _page;

        internal PendingRequestTemplate(AdvisorHomePage page)
        {
            _page = page;
        }

        /// <summary>
        /// Each call builds a new, independent card with its own controls and handler
        /// subscriptions; nothing is cached.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Frame
            {
                Margin = new Thickness(0, 6)
            };
            card.SetValue(VisualElement.StyleProperty, FindResource("ElevatedCard"));

            // The trigger applies both setters while the bound IsHighlighted matches "True" and
            // restores the styled values when it stops matching.
            var highlight = new DataTrigger(typeof(Frame))
            {
                Binding = new Binding("IsHighlighted"),
                Value = "True"
            };
            highlight.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = FindResource("AuraSurfaceSoft")
            });
            highlight.Setters.Add(new Setter
            {
                Property = Microsoft.Maui.Controls.Frame.BorderColorProperty,
                Value = FindResource("AuraVioletSoft")
            });
            card.Triggers.Add(highlight);

            // Column 0 is a fixed 56 wide for the 48-wide photo, column 1 takes the remaining
            // width for the two text rows, and column 2 sizes to the buttons.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(56)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var photo = new Image
            {
                WidthRequest = 48,
                HeightRequest = 48,
                Aspect = Aspect.AspectFill
            };
            // Left in the default column 0, the photo spans both rows, next to the name and the
            // second text line.
            Grid.SetRowSpan(photo, 2);
            photo.SetBinding(Image.SourceProperty, new Binding("ProfilePhotoSource"));
            grid.Children.Add(photo);

            var nameLabel = new Label();
            Grid.SetColumn(nameLabel, 1);
            nameLabel.SetBinding(Label.TextProperty, new Binding("CounterpartyName"));
            nameLabel.SetValue(VisualElement.StyleProperty, FindResource("CardTitle"));
            grid.Children.Add(nameLabel);

            var remainingLabel = new Label();
            Grid.SetRow(remainingLabel, 1);
            Grid.SetColumn(remainingLabel, 1);
            remainingLabel.SetBinding(Label.TextProperty, new Binding("RemainingText"));
            remainingLabel.SetValue(VisualElement.StyleProperty, FindResource("Caption"));
            grid.Children.Add(remainingLabel);

            var actions = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(actions, 2);
            Grid.SetRowSpan(actions, 2);

            var declineButton = new Button { Text = "Decline" };
            // Both buttons bind to the same IsNotResponding value, so they are enabled and
            // disabled together.
            declineButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotResponding"));
            declineButton.Clicked += _page.OnDeclineRequestClicked;
            // "." binds the whole item; with no Command set, the parameter only carries the item
            // for the handler to read from the button.
            declineButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            actions.Children.Add(declineButton);

            var acceptButton = new Button { Text = "Accept" };
            acceptButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotResponding"));
            acceptButton.Clicked += _page.OnAcceptRequestClicked;
            acceptButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            actions.Children.Add(acceptButton);

            grid.Children.Add(actions);
            card.Content = grid;
            return card;
        }

        /// <summary>
        /// Throws instead of returning null, so a missing style or colour key fails while the card
        /// is being built.
        /// </summary>
        private object FindResource(string key)
        {
            if (_page.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"Resource '{key}' not found.");
        }
    }
}
