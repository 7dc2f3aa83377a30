/*
 * Links the view model's file-selection request to the platform file picker: the view follows
 * whichever ValidationFileViewModel is its DataContext, and when that model raises
 * SelectFileRequested it opens a single-file picker and writes the chosen local path back to
 * FilePath.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class ValidationFileView : UserControl
{
    public ValidationFileView()
    {
        InitializeComponent();
        // Subscribing here also covers a view model assigned after construction.
        DataContextChanged += OnDataContextChanged;
    }

    private ValidationFileViewModel? _viewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The previous view model's handler is detached, so only the current one opens the picker.
        if (_viewModel is not null)
            _viewModel.SelectFileRequested -= OnSelectFileRequested;
        _viewModel = DataContext as ValidationFileViewModel;
        if (_viewModel is not null)
            _viewModel.SelectFileRequested += OnSelectFileRequested;
    }

    private async void OnSelectFileRequested(object? sender, EventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // A view not yet attached to a window has no top level and so no storage provider, so the
        // request is ignored.
        if (topLevel is null || DataContext is not ValidationFileViewModel vm) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select conf.json",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("JSON files") { Patterns = new[] { "*.json" } },
                                     new FilePickerFileType("All files")  { Patterns = new[] { "*.*" } } }
        });
        // A cancelled picker returns no files and leaves FilePath unchanged; a file with no local
        // path sets it to empty.
        if (files.Count > 0)
            vm.FilePath = files[0].TryGetLocalPath() ?? string.Empty;
    }
}
