/*
 * Builds the control tree for one generation-wizard field. Every value and visibility flag is
 * bound by property-name string to the item's DataContext, so the view model alone decides which
 * parts appear. A group header with a title and a separator line sits above a field panel. That
 * panel stacks a label and editors, each shown according to the item's type flags. Read-only state
 * reaches each editor through negated bindings, and the two custom-APN controls take their text
 * from resources rather than from the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    /// <summary>
    /// Each call returns a new, unshared tree that the caller gives a DataContext. Binding paths
    /// are plain strings, so a renamed view model property shows up only at run time, as an unbound
    /// control.
    /// </summary>
    private static Control BuildFieldItem()
    {
        var root = new StackPanel { Spacing = 0 };

        var groupHeader = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        // The whole header, title and separator together, is toggled by the single
        // IsGroupSeparatorVisible flag.
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupSeparatorVisible"));
        root.Children.Add(groupHeader);

        var groupTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF37B7B6),
            Margin = new Thickness(0, 0, 0, 6)
        };
        groupTitle.Bind(TextBlock.TextProperty, new Binding("GroupTitle"));
        // The title hides when GroupTitle is null or empty, so an untitled group still shows its
        // separator line without an empty text row above it.
        groupTitle.Bind(Visual.IsVisibleProperty, new Binding("GroupTitle") { Converter = StringConverters.IsNotNullOrEmpty });
        groupHeader.Children.Add(groupTitle);

        var separator = new Border
        {
            Height = 1,
            Background = new ImmutableSolidColorBrush(0xFFCCCCCC),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        groupHeader.Children.Add(separator);

        var field = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 6, 6)
        };
        field.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        // ParamOpacity applies to the whole panel, dimming the label and whichever editor is
        // visible at once.
        field.Bind(Visual.OpacityProperty, new Binding("ParamOpacity"));
        root.Children.Add(field);

        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // The leading ! negates the bound value. Bool fields skip this label because the checkbox
        // shows CheckboxLabel as its own content.
        label.Bind(Visual.IsVisibleProperty, new Binding("!IsBoolType"));
        field.Children.Add(label);

        var valueBox = new TextBox();
        valueBox.Bind(TextBox.TextProperty, new Binding("DefaultValue"));
        valueBox.Bind(Visual.IsVisibleProperty, new Binding("IsStringType"));
        valueBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
        // A read-only text box is also made unfocusable, so tabbing skips it; the checkbox and
        // combo box below use IsEnabled instead.
        valueBox.Bind(InputElement.FocusableProperty, new Binding("!IsReadOnly"));
        field.Children.Add(valueBox);

        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("CheckboxLabel"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("DefaultValueBool"));
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
        checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsBoolType"));
        field.Children.Add(checkBox);

        var optionBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        optionBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("EnumOptions"));
        optionBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedEnumOption"));
        optionBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
        optionBox.Bind(Visual.IsVisibleProperty, new Binding("IsEnumType"));
        // Each option is rendered by BuildValueText; the option and scope arguments are
        // unused here, so the item relies on its inherited DataContext.
        optionBox.ItemTemplate = new FuncDataTemplate<EnumOption>((option, scope) => BuildValueText());
        field.Children.Add(optionBox);

        var customApnBox = new TextBox();
        customApnBox.Bind(TextBox.TextProperty, new Binding("CustomApnText"));
        // GetResourceObservable resolves the key from this control's position in the tree and
        // pushes a new watermark whenever that resource value changes.
        customApnBox.Bind(TextBox.WatermarkProperty, customApnBox.GetResourceObservable("TemplateEditor.CustomApnWatermark"));
        customApnBox.Bind(Visual.IsVisibleProperty, new Binding("IsCustomApnSelected"));
        customApnBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
        customApnBox.Bind(InputElement.FocusableProperty, new Binding("!IsReadOnly"));
        field.Children.Add(customApnBox);

        var customApnInfo = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF37B7B6),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        };
        customApnInfo.Bind(TextBlock.TextProperty, customApnInfo.GetResourceObservable("TemplateEditor.CustomApnInfo"));
        // The info text and the custom APN box share IsCustomApnSelected, so they appear and
        // disappear together.
        customApnInfo.Bind(Visual.IsVisibleProperty, new Binding("IsCustomApnSelected"));
        field.Children.Add(customApnInfo);

        return root;
    }
}
