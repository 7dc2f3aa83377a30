/*
 * Builds, in code, the controls that show single items in the generation wizard: a card for a
 * failed result, a row for a device, and a group of parameters with a hint above it. Each builder
 * creates a new control tree and binds its texts, visibility and opacity by property name to the
 * DataContext it receives. Items given to these controls must expose those names (Success,
 * DeviceName, ErrorMessage; Name, Description, Number; SubsectionLabel, Parameters, GroupOpacity).
 * Colors are fixed brushes built from ARGB literals rather than theme resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZendaVo.Presentation.Avalonia.Views;

/// <summary>
/// Vue du wizard de génération
/// </summary>
public partial class GenerationWizardView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Each call returns a new Border, so no control instance is shared between items that use
        /// this template.
        /// </summary>
        public static Control BuildFailureCard()
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 3),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 5, 8, 5),
                Background = new ImmutableSolidColorBrush(0xFFFFF8F8),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE57373)
            };
            // The "!" prefix negates the bound value, so the card is shown only for a result that
            // did not succeed.
            card.Bind(Visual.IsVisibleProperty, new Binding("!Success"));

            var content = new StackPanel { Spacing = 2 };
            card.Child = content;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFCC0000),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The title trims with an ellipsis to stay on one line, while the message below wraps
            // so that a long error stays fully readable.
            title.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
            content.Children.Add(title);

            var message = new TextBlock
            {
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFF5A3030),
                TextWrapping = TextWrapping.Wrap
            };
            message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            content.Children.Add(message);

            return card;
        }

        public static Control BuildDeviceItem()
        {
            // With "*,Auto", the number column is sized to its content and the text stack takes
            // all the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(8, 6),
                ColumnSpacing = 8
            };

            var texts = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 0);
            grid.Children.Add(texts);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            texts.Children.Add(name);

            var description = new TextBlock { FontSize = 11, Opacity = 0.6 };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            texts.Children.Add(description);

            var number = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(number, 1);
            // StringFormat puts the value after the prefix, so a Number of 12 is shown as "N°12".
            number.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "N°{0}" });
            // Visibility reads the same Number through Converters.NumberConverters.IsPositive, so
            // the text and its visibility always follow one source value.
            number.Bind(Visual.IsVisibleProperty, new Binding("Number")
            {
                Converter = Converters.NumberConverters.IsPositive
            });
            grid.Children.Add(number);

            return grid;
        }

        /// <summary>
        /// Builds a highlighted hint above the list of parameters; the hint keeps full opacity
        /// while GroupOpacity fades only the list.
        /// </summary>
        public static Control BuildPersonalizableGroup()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Rounding only the right corners keeps the square 4-pixel teal bar flush on the left
            // side of the hint.
            var hintBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFEFF7F8),
                BorderBrush = new ImmutableSolidColorBrush(0xFF37B7B6),
                BorderThickness = new Thickness(4, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 6, 6, 0),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(hintBorder);

            var hint = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            hint.Bind(TextBlock.TextProperty, new Binding("SubsectionLabel"));
            hintBorder.Child = hint;

            var parameters = new ItemsControl();
            // ItemsSource follows the Parameters property, so the list is rebuilt whenever a new
            // collection is assigned.
            parameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
            parameters.Bind(Visual.OpacityProperty, new Binding("GroupOpacity"));
            // Each parameter item is typed as ParameterViewModel and is built by BuildFieldItem.
            parameters.ItemTemplate = new FuncDataTemplate<ViewModels.ParameterViewModel>(
                (_, _) => BuildFieldItem());
            panel.Children.Add(parameters);

            return panel;
        }
    }
}
