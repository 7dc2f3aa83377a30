/*
 * Builds parts of the wizard view in code rather than markup; all text and item lists come from
 * bindings by property name, so each control reads from the data context it inherits where it is
 * placed. BuildParameterSection stacks a bound header above a list of parameter fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views {
    #nullable enable

    public partial class GenerationWizardView {
        private static Control BuildSectionTitle()
        {
            var title = new TextBlock();
            // The binding has no source, so the text follows the Title property of the inherited
            // data context.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            return title;
        }

        private static Control BuildParameterSection()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var header = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFEFF7F8),
                BorderBrush = new ImmutableSolidColorBrush(0xFF37B7B6),
                BorderThickness = new Thickness(4, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 6, 6, 0),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(header);

            var headerText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            headerText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            header.Child = headerText;

            var parameters = new ItemsControl();
            panel.Children.Add(parameters);
            parameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
            // Each element of Parameters gets a control from this template, which ignores its
            // arguments and calls BuildFieldItem; that control takes the element as its data
            // context.
            parameters.ItemTemplate = new FuncDataTemplate<ParameterViewModel>((_, _) => BuildFieldItem());

            return panel;
        }
    }
}
