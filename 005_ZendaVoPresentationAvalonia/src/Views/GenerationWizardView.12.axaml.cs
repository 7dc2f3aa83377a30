using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GenerationWizardViewModel vm)
            vm.CopyAllCommand.Execute(null);
    }

    /// <summary>
    /// Builds one row of the fields list: a group header followed by the field itself. All three
    /// editors are created for every row, and the field's kind decides by binding which one is
    /// shown.
    /// </summary>
    private static Control BuildFieldItem()
    {
        var root = new StackPanel { Spacing = 0 };

        var groupHeader = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        // The header shows only on rows that begin a group, so every other row in the same group
        // has no title or divider.
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupStart"));

        var groupTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF37B7B6)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        groupTitle.Bind(TextBlock.TextProperty, new Binding("GroupName"));
        // Hides the title when a group has no name, while the divider line under it still shows.
        groupTitle.Bind(Visual.IsVisibleProperty, new Binding("GroupName") { Converter = StringConverters.IsNotNullOrEmpty });
        groupHeader.Children.Add(groupTitle);

        groupHeader.Children.Add(new Border
        {
            Height = 1,
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFCCCCCC)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        root.Children.Add(groupHeader);

        var field = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 6, 6) };
        field.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        field.Bind(Visual.OpacityProperty, new Binding("Opacity"));

        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A check box carries its own label as content, so the separate label is hidden for
        // boolean fields to avoid showing the text twice.
        label.Bind(Visual.IsVisibleProperty, new Binding("!IsBoolean"));
        field.Children.Add(label);

        var textInput = new TextBox();
        textInput.Bind(TextBox.TextProperty, new Binding("Value"));
        textInput.Bind(Visual.IsVisibleProperty, new Binding("IsTextInput"));
        textInput.Bind(TextBox.IsReadOnlyProperty, new Binding("!IsEditable"));
        // A locked text box is made both read-only and unfocusable, so it cannot be typed into and
        // is also skipped when tabbing.
        textInput.Bind(InputElement.FocusableProperty, new Binding("IsEditable"));
        field.Children.Add(textInput);

        var checkInput = new CheckBox();
        checkInput.Bind(ContentControl.ContentProperty, new Binding("Label"));
        checkInput.Bind(CheckBox.IsCheckedProperty, new Binding("BoolValue"));
        // Check boxes and drop-downs have no read-only mode, so a locked one is disabled instead.
        checkInput.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        checkInput.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));
        field.Children.Add(checkInput);

        var choiceInput = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        choiceInput.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        choiceInput.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
        choiceInput.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        choiceInput.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
        // Each drop-down entry is drawn with the template for an EnumOption.
        choiceInput.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => BuildEnumOptionItem());
        field.Children.Add(choiceInput);

        root.Children.Add(field);

        return root;
    }
}
