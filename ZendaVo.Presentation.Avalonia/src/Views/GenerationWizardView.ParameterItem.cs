/*
 * Builds one wizard parameter row in code: a group header, then an editor panel. Every control
 * binds by property name to the row's data context, so one tree serves text, boolean and
 * enumerated parameters. The IsText, IsBoolean and IsEnum flags each set the visibility of their
 * own editor. Read-only state reaches the editors through negated "!IsReadOnly" bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    /// <summary>
    /// Static, so each call returns a fresh tree with nothing shared between rows.
    /// </summary>
    private static Control BuildParameterItem()
    {
        var root = new StackPanel { Spacing = 0 };

        // Group header with title and divider
        var header = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        // Hiding the header panel also hides the divider inside it.
        header.Bind(Visual.IsVisibleProperty, new Binding("ShowGroupHeader"));

        var headerText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF37B7B6)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        headerText.Bind(TextBlock.TextProperty, new Binding("GroupName"));
        // An empty or null GroupName hides only the title, so the divider can still show on its
        // own.
        headerText.Bind(Visual.IsVisibleProperty, new Binding("GroupName") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(headerText);

        header.Children.Add(new Border
        {
            Height = 1,
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFCCCCCC)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        root.Children.Add(header);

        // Parameter editor
        var item = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 6, 6) };
        // IsApplicable hides the editor but leaves the group header alone.
        item.Bind(Visual.IsVisibleProperty, new Binding("IsApplicable"));
        item.Bind(Visual.OpacityProperty, new Binding("DisplayOpacity"));

        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Boolean rows hide this label because the check box shows Label as its own content.
        label.Bind(Visual.IsVisibleProperty, new Binding("!IsBoolean"));
        item.Children.Add(label);

        var textBox = new TextBox();
        textBox.Bind(TextBox.TextProperty, new Binding("Value"));
        textBox.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
        // A read-only text box also cannot take keyboard focus.
        textBox.Bind(InputElement.FocusableProperty, new Binding("!IsReadOnly"));
        item.Children.Add(textBox);

        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("BoolValue"));
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
        checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));
        item.Children.Add(checkBox);

        var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
        comboBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
        comboBox.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
        // Each EnumOption is drawn by BuildValueText. The template ignores both lambda arguments,
        // so the option reaches the text only as its data context.
        comboBox.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => BuildValueText());
        item.Children.Add(comboBox);

        root.Children.Add(item);

        return root;
    }
}
