using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    /// <summary>
    /// Binds to "Display" on whatever DataContext the TextBlock inherits, so the path resolves
    /// only at runtime; a renamed property leaves the text empty without a compile error.
    /// </summary>
    private static Control BuildValueText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Display"));
        return text;
    }

    private static Control BuildParameterList()
    {
        var panel = new StackPanel();

        var items = new ItemsControl();
        panel.Children.Add(items);

        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
        items.Margin = new Thickness(0, 4, 0, 0);
        items.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        // Each item is built fresh from BuildFieldItem; the lambda ignores the
        // ParameterViewModel, so item content comes from bindings against the item's DataContext.
        items.ItemTemplate = new FuncDataTemplate<ParameterViewModel>((parameter, scope) => BuildFieldItem());

        return panel;
    }
}
