/*
 * Builds in code the control tree for one row of a settings list: an optional group heading with a
 * thin separator, followed by an editor block. Every binding is a bare path with no source, so it
 * resolves against whatever DataContext the row receives. The editor shows a label and then a text
 * box, check box and combo box, each with its own visibility flag, while IsEditable controls
 * whether the value can be changed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Returns a new tree on every call, so each row owns its controls; the root has zero
        /// spacing so the header's own margins set the gap above the editor.
        /// </summary>
        public static Control BuildSettingRow()
        {
            var root = new StackPanel { Spacing = 0 };

            // Group heading with separator line
            var header = new StackPanel();
            root.Children.Add(header);
            header.Bind(Visual.IsVisibleProperty, new Binding("ShowGroupHeader"));
            header.Margin = new Thickness(0, 8, 0, 12);

            var headerText = new TextBlock();
            header.Children.Add(headerText);
            headerText.Bind(TextBlock.TextProperty, new Binding("GroupName"));
            // Hides just the heading text when GroupName is null or empty, so a shown header can
            // still consist of only the separator line.
            headerText.Bind(Visual.IsVisibleProperty, new Binding("GroupName")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            headerText.FontSize = 13;
            headerText.FontWeight = FontWeight.Bold;
            headerText.Foreground = new ImmutableSolidColorBrush(0xFF37B7B6);
            headerText.Margin = new Thickness(0, 0, 0, 6);

            var separator = new Border();
            header.Children.Add(separator);
            separator.Height = 1;
            separator.Background = new ImmutableSolidColorBrush(0xFFCCCCCC);
            separator.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Setting editor
            var item = new StackPanel();
            root.Children.Add(item);
            item.Spacing = 3;
            item.Margin = new Thickness(0, 0, 6, 6);
            item.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            // Opacity is bound separately from visibility, so a row can stay in the layout but
            // appear dimmed.
            item.Bind(Visual.OpacityProperty, new Binding("Opacity"));

            var label = new TextBlock();
            item.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 11;
            // The "!" prefix negates the bound value; boolean settings skip this label because the
            // check box already shows Label as its content.
            label.Bind(Visual.IsVisibleProperty, new Binding("!IsBoolean"));

            var textBox = new TextBox();
            item.Children.Add(textBox);
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            textBox.Bind(Visual.IsVisibleProperty, new Binding("IsTextInput"));
            textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!IsEditable"));
            // IsReadOnly alone would still let the box take focus; tying Focusable to IsEditable
            // also keeps non-editable boxes out of keyboard focus.
            textBox.Bind(InputElement.FocusableProperty, new Binding("IsEditable"));

            var checkBox = new CheckBox();
            item.Children.Add(checkBox);
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("BoolValue"));
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));

            var comboBox = new ComboBox();
            item.Children.Add(comboBox);
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption"));
            comboBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            comboBox.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Each EnumOption in the drop-down is rendered by BuildValueText; both lambda
            // parameters are discarded, so that control depends on its inherited DataContext for
            // the item.
            comboBox.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => BuildValueText());

            return root;
        }
    }
}
