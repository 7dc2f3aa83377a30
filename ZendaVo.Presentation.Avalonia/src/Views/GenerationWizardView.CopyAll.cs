/*
 * Forwards the copy-all routed event handler to the wizard view model's copy-all command.
 */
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
        // A null or differently typed data context makes this handler do nothing; otherwise the
        // command runs with a null parameter.
        if (DataContext is GenerationWizardViewModel vm)
            vm.CopyAllCommand.Execute(null);
    }

}
