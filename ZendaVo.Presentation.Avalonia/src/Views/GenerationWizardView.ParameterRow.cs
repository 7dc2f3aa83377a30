/*
 * Builds in code the control tree for one parameter row of the generation wizard, with every value
 * bound by name to the row's data context. A row stacks a group header above a field panel. The
 * header shows only when IsGroupStart is true, and the field shows an editor for each of the
 * IsText, IsBoolean and IsEnum flags that is set. Enum choices are drawn through BuildValueText.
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
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Each call returns a new tree that is not attached to anything, so no controls are shared
        /// between rows.
        /// </summary>
        public static Control BuildParameterRow()
        {
            var root = new StackPanel { Spacing = 0 };

            // Group header shown above the first parameter of a group
            var groupHeader = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
            root.Children.Add(groupHeader);
            groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupStart"));

            var groupTitle = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF37B7B6),
                Margin = new Thickness(0, 0, 0, 6)
            };
            groupHeader.Children.Add(groupTitle);
            groupTitle.Bind(TextBlock.TextProperty, new Binding("GroupName"));
            // When GroupName is null or empty the title is hidden, and the separator alone marks
            // the start of the group.
            groupTitle.Bind(Visual.IsVisibleProperty, new Binding("GroupName") { Converter = StringConverters.IsNotNullOrEmpty });

            var separator = new Border
            {
                Height = 1,
                Background = new ImmutableSolidColorBrush(0xFFCCCCCC),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            groupHeader.Children.Add(separator);

            // Parameter editor
            var field = new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(0, 0, 6, 6)
            };
            root.Children.Add(field);
            // IsShown hides only the editor; the header is governed separately by IsGroupStart.
            field.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));
            // ContentOpacity dims the editor but leaves the group header at full opacity.
            field.Bind(Visual.OpacityProperty, new Binding("ContentOpacity"));

            var label = new TextBlock { FontSize = 11 };
            field.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // The "!" prefix negates the bound value. Boolean parameters show their label as the
            // checkbox content, so this label is hidden to avoid showing it twice.
            label.Bind(Visual.IsVisibleProperty, new Binding("!IsBoolean"));

            var textBox = new TextBox();
            field.Children.Add(textBox);
            textBox.Bind(TextBox.TextProperty, new Binding("TextValue"));
            textBox.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
            // A text field that is not editable stays visible but read-only. It also stops taking
            // focus, while the checkbox and combo box are disabled instead.
            textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!IsEditable"));
            textBox.Bind(TextBox.FocusableProperty, new Binding("IsEditable"));

            var checkBox = new CheckBox();
            field.Children.Add(checkBox);
            checkBox.Bind(CheckBox.ContentProperty, new Binding("Label"));
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("BoolValue"));
            checkBox.Bind(CheckBox.IsEnabledProperty, new Binding("IsEditable"));
            checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));

            var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            field.Children.Add(comboBox);
            comboBox.Bind(ComboBox.ItemsSourceProperty, new Binding("Options"));
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
            comboBox.Bind(ComboBox.IsEnabledProperty, new Binding("IsEditable"));
            comboBox.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
            // The lambda ignores both arguments. The control it builds receives each EnumOption as
            // its data context.
            comboBox.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => BuildValueText());

            return root;
        }
    }
}
