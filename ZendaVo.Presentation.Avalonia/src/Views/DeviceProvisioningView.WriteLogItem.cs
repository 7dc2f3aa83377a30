/*
 * Builds the visual for one status message in the provisioning log from code rather than markup.
 * It stacks four colour-styled boxes (success, error, warning, pending), each holding the same
 * bound message text. Which box shows is decided at runtime by the matching boolean property on
 * the item's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZendaVo.Presentation.Avalonia.Views
{
    public partial class DeviceProvisioningView : UserControl
    {
        private class ItemTemplates
        {
            public static Control BuildStatusMessage()
            {
                // A plain Panel lays all four borders over each other in the same space, so what
                // appears depends only on which of the bound flags are true.
                var panel = new Panel
                {
                    Margin = new Thickness(0, 2, 0, 2)
                };

                // Success
                panel.Children.Add(CreateStatusBorder("IsSuccess", 0xFFE8F5E9u, 0xFF43A047u, 0xFF2E7D32u));
                // Error
                panel.Children.Add(CreateStatusBorder("IsError", 0xFFFFEBEEu, 0xFFE57373u, 0xFFC62828u));
                // Warning
                panel.Children.Add(CreateStatusBorder("IsWarning", 0xFFFFF8E1u, 0xFFF9A825u, 0xFFE65100u));
                // Pending
                panel.Children.Add(CreateStatusBorder("IsPending", 0xFFFFF3E0u, 0xFFFFA726u, 0xFFE65100u));

                return panel;
            }

            /// <summary>
            /// Colours are 32-bit ARGB values, so a 0xFF alpha byte makes each one fully opaque;
            /// the accent colour appears only as a 3-pixel left edge bar.
            /// </summary>
            private static Border CreateStatusBorder(string visibilityPath, uint background, uint accent, uint foreground)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(background),
                    CornerRadius = new CornerRadius(3),
                    BorderBrush = new ImmutableSolidColorBrush(accent),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(8, 4, 8, 4)
                };
                // The binding is resolved by name against the data context at runtime, so a
                // misspelled path shows no compile error.
                border.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

                var text = new TextBlock
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(foreground),
                    TextWrapping = TextWrapping.Wrap
                };
                text.Bind(TextBlock.TextProperty, new Binding("Message"));

                border.Child = text;
                return border;
            }
        }
    }
}
