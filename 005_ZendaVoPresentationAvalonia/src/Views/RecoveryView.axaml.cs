using System;
using Avalonia.Controls;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class RecoveryView : UserControl
{
    public RecoveryView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is RecoveryViewModel vm)
        {
            // ViewModel からのクリップボードコピー要求を購読する。
            vm.CopyToClipboardRequested += OnCopyToClipboardRequested;

            // Not awaited; loading starts again on every RecoveryViewModel assignment.
            _ = vm.LoadAsync();
        }
    }

    private async void OnCopyToClipboardRequested(object? sender, string text)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        // Without an attached top level there is no clipboard, and the copy request is silently
        // dropped.
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
