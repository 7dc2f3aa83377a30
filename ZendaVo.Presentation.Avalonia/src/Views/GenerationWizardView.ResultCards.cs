/*
 * Builds, in code rather than markup, the item templates the wizard uses to show validation
 * results: an issue card and a success card. Each method returns a new control tree whose bindings
 * name no source, so they resolve against the DataContext of the item hosting the card. Bound
 * flags on the item, not the choice of builder, decide which parts of a card appear.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Builds both an error and a warning border, and IsError and IsWarning decide which is
        /// visible. If both are true, the two borders stack. If neither is true, the card shows no
        /// content, but the root StackPanel keeps its 4-pixel bottom margin.
        /// </summary>
        public static Control BuildIssueCard()
        {
            var root = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 4)
            };

            // Only the left edge is thickened, which gives a 3-pixel accent strip in the border
            // colour instead of a full outline.
            var errorBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = new ImmutableSolidColorBrush(0xFFFFF8F8),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE57373),
                Padding = new Thickness(8, 6, 8, 6)
            };
            root.Children.Add(errorBorder);
            errorBorder.Bind(Visual.IsVisibleProperty, new Binding("IsError"));

            var errorPanel = new StackPanel
            {
                Spacing = 2
            };
            errorBorder.Child = errorPanel;

            var errorTitle = new TextBlock();
            errorPanel.Children.Add(errorTitle);
            errorTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            errorTitle.FontSize = 11;
            errorTitle.FontWeight = FontWeight.SemiBold;
            errorTitle.Foreground = new ImmutableSolidColorBrush(0xFFCC0000);
            // The title is cut to one line with an ellipsis, while the message below wraps, so a
            // long message makes the card taller instead of being clipped.
            errorTitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var errorMessage = new TextBlock();
            errorPanel.Children.Add(errorMessage);
            errorMessage.Bind(TextBlock.TextProperty, new Binding("Message"));
            errorMessage.FontSize = 11;
            errorMessage.TextWrapping = TextWrapping.Wrap;
            errorMessage.Foreground = new ImmutableSolidColorBrush(0xFF5A3030);

            var warningBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = new ImmutableSolidColorBrush(0xFFFFFCF0),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = new ImmutableSolidColorBrush(0xFFF9A825),
                Padding = new Thickness(8, 6, 8, 6)
            };
            root.Children.Add(warningBorder);
            warningBorder.Bind(Visual.IsVisibleProperty, new Binding("IsWarning"));

            var warningPanel = new StackPanel
            {
                Spacing = 2
            };
            warningBorder.Child = warningPanel;

            var warningTitle = new TextBlock();
            warningPanel.Children.Add(warningTitle);
            // The warning half binds the same Title and Message paths as the error half, so one
            // item model serves both variants.
            warningTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            warningTitle.FontSize = 11;
            warningTitle.FontWeight = FontWeight.SemiBold;
            warningTitle.Foreground = new ImmutableSolidColorBrush(0xFF8A6000);
            warningTitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var warningMessage = new TextBlock();
            warningPanel.Children.Add(warningMessage);
            warningMessage.Bind(TextBlock.TextProperty, new Binding("Message"));
            warningMessage.FontSize = 11;
            warningMessage.TextWrapping = TextWrapping.Wrap;
            warningMessage.Foreground = new ImmutableSolidColorBrush(0xFF5A4A00);

            return root;
        }

        /// <summary>
        /// Builds the card for an entry that passed, shown only while Success is true.
        /// </summary>
        public static Control BuildSuccessCard()
        {
            var root = new Border
            {
                Margin = new Thickness(0, 0, 0, 3),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 5, 8, 5),
                Background = new ImmutableSolidColorBrush(0xFFF5FBF5),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = new ImmutableSolidColorBrush(0xFF4CAF50)
            };
            // Visibility is bound on the root Border itself, so when Success is false its margin,
            // padding and background go with it and the card takes no space.
            root.Bind(Visual.IsVisibleProperty, new Binding("Success"));

            // The name column takes all remaining width and the status column is fixed at 80
            // pixels. The status therefore stays aligned from card to card, while long device
            // names are trimmed.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,80"),
                ColumnSpacing = 8
            };
            root.Child = grid;

            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 0);
            nameText.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.FontSize = 12;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusText = new TextBlock();
            grid.Children.Add(statusText);
            Grid.SetColumn(statusText, 1);
            // The status text comes from the Wizard.OkStatus resource through an observable rather
            // than a single lookup, so it updates when the resource becomes reachable or its value
            // changes.
            statusText.Bind(TextBlock.TextProperty, statusText.GetResourceObservable("Wizard.OkStatus"));
            statusText.Foreground = new ImmutableSolidColorBrush(0xFF2D7A2D);
            statusText.FontWeight = FontWeight.SemiBold;
            statusText.FontSize = 12;
            statusText.VerticalAlignment = VerticalAlignment.Center;

            return root;
        }
    }
}
