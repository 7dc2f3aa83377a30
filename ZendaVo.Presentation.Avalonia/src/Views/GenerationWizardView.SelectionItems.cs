/*
 * Builds item views in code rather than from markup, each call returning a new, unshared control
 * tree. The bindings name properties but set no source, so they resolve against whatever data
 * context the returned control receives when it is used as an item template. BuildTemplateItem
 * lays out a single row with name, description, version and date. BuildNumberPanel shows a name
 * followed by a number.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.Converters;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Returns the outer grid, with the text stack, the version badge and the date as its
        /// direct children.
        /// </summary>
        public static Control BuildTemplateItem()
        {
            // The star column takes only the width left after both Auto columns fit their text, so
            // a long description is cut by the ellipsis instead of pushing the version and date
            // aside.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(8, 6, 8, 6)
            };

            var textPanel = new StackPanel { Spacing = 2 };
            Grid.SetColumn(textPanel, 0);
            grid.Children.Add(textPanel);

            var labelText = new TextBlock { FontWeight = FontWeight.SemiBold };
            labelText.Bind(TextBlock.TextProperty, new Binding("TemplateName"));
            textPanel.Children.Add(labelText);

            var subtitleText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF5A6A72u),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Description"));
            textPanel.Children.Add(subtitleText);

            // The 12-unit side margins keep the badge apart from the text column on its left and
            // the date on its right.
            var badgeText = new TextBlock
            {
                Opacity = 0.5,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };
            Grid.SetColumn(badgeText, 1);
            // A Version of 3 shows as "v3".
            badgeText.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "v{0}" });
            grid.Children.Add(badgeText);

            var detailText = new TextBlock
            {
                Opacity = 0.5,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detailText, 2);
            // The month name of UpdatedAt follows the current culture.
            detailText.Bind(TextBlock.TextProperty, new Binding("UpdatedAt") { StringFormat = "{0:dd MMM yyyy}" });
            grid.Children.Add(detailText);

            return grid;
        }

        /// <summary>
        /// Name and number sit side by side with 6 units between them.
        /// </summary>
        public static Control BuildNumberPanel()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var labelText = new TextBlock();
            labelText.Bind(TextBlock.TextProperty, new Binding("Name"));
            labelText.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(labelText);

            var numberText = new TextBlock();
            // A Number of 4 shows as "(N°4)".
            numberText.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "(N°{0})" });
            numberText.Opacity = 0.6;
            numberText.FontSize = 11;
            numberText.VerticalAlignment = VerticalAlignment.Center;
            // The same Number drives visibility, so a zero or negative number is never shown.
            numberText.Bind(Visual.IsVisibleProperty, new Binding("Number") { Converter = NumberConverters.IsPositive });
            panel.Children.Add(numberText);

            return panel;
        }
    }
}
