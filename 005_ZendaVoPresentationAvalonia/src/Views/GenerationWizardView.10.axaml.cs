using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    public GenerationWizardView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Any other DataContext, including null, leaves the current visual state unchanged.
        if (DataContext is GenerationWizardViewModel vm)
        {
            UpdateVisualState(vm);
        }
    }

    private static Control BuildCaptionText()
    {
        var text = new TextBlock();
        // The caption follows the bound item's Name and refreshes when that property changes.
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildParameterList()
    {
        var panel = new StackPanel();

        var items = new ItemsControl();
        panel.Children.Add(items);
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
        items.Margin = new Thickness(0, 4, 0, 0);
        // Opacity is bound, not set, so the list dims or brightens as the bound item's Opacity
        // changes; the whole item list, not the enclosing panel, is what fades.
        items.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        items.ItemTemplate = new FuncDataTemplate<ParameterViewModel>((_, _) => BuildParameterItem());

        return panel;
    }
}
