/*
 * Code-behind for the recovery view. When its data context becomes a RecoveryViewModel, it
 * subscribes to that model's copy requests and starts its load, then writes each requested text to
 * the clipboard of the window hosting the control.
 */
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

    private RecoveryViewModel? _viewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The previous view model's handler is detached, so one request copies once.
        if (_viewModel is not null)
            _viewModel.CopyToClipboardRequested -= OnCopyToClipboardRequested;
        // Any other data context yields null, leaving no subscription and no load.
        _viewModel = DataContext as RecoveryViewModel;
        if (_viewModel is { } vm)
        {
            // ViewModel からのクリップボードコピー要求を購読する。
            vm.CopyToClipboardRequested += OnCopyToClipboardRequested;

            // The load is not awaited, so the context change returns at once.
            _ = vm.LoadAsync();
        }
    }

    private async void OnCopyToClipboardRequested(object? sender, string text)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        // When the control has no top level, the request is dropped silently.
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
