/*
 * Code-behind for an Avalonia view that turns a template list view model's events into UI actions:
 * scrolling the list, and opening file pickers for import and export. Once the DataContext is a
 * TemplateListViewModel, the view subscribes to its events. The view model asks for a path, and
 * the view shows a picker and hands the chosen local path back through PerformImportAsync or
 * PerformExportAsync.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class TemplateListView : UserControl
{
    public TemplateListView() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is TemplateListViewModel vm)
        {
            // Removing first means setting the same view model again does not attach each handler
            // a second time.
            vm.ImportRequested         -= OnImportRequested;
            vm.ExportReadyForPath      -= OnExportReadyForPath;
            vm.ScrollToSelectedRequested -= OnScrollToSelected;

            vm.ImportRequested         += OnImportRequested;
            vm.ExportReadyForPath      += OnExportReadyForPath;
            vm.ScrollToSelectedRequested += OnScrollToSelected;
        }
    }

    private void OnScrollToSelected(object? sender, EventArgs e)
    {
        if (DataContext is TemplateListViewModel vm && vm.SelectedTemplate is not null)
            TemplateListBox.ScrollIntoView(vm.SelectedTemplate);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A ClickCount of 2 is a double click; it opens the editor only when something is
        // selected.
        if (e.ClickCount == 2 &&
            DataContext is TemplateListViewModel vm &&
            vm.HasSelection)
            vm.Edit();
    }

    private async void OnImportRequested(object? sender, EventArgs e)
    {
        if (DataContext is not TemplateListViewModel vm) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        IStorageFolder? suggestedFolder = null;
        // The picker opens in ExportPath only when that names an existing directory; otherwise the
        // picker's default location applies.
        if (!string.IsNullOrEmpty(vm.ExportPath) && System.IO.Directory.Exists(vm.ExportPath))
            suggestedFolder = await topLevel.StorageProvider.TryGetFolderFromPathAsync(new Uri(vm.ExportPath));

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title               = "Import Template",
            AllowMultiple       = false,
            SuggestedStartLocation = suggestedFolder,
            FileTypeFilter      = [new FilePickerFileType("JSON template") { Patterns = ["*.json"] }]
        });

        // A cancelled picker returns an empty list, so import runs only when exactly one file came
        // back.
        if (files.Count == 1)
            await vm.PerformImportAsync(files[0].Path.LocalPath);
    }

    private async void OnExportReadyForPath(object? sender, int templateId)
    {
        if (DataContext is not TemplateListViewModel vm) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var templateName = vm.SelectedTemplate?.TemplateName ?? "template";
        // Splitting on invalid file-name characters and joining the pieces drops them, so "Q1/Q2"
        // becomes "Q1Q2".
        var safeName     = string.Concat(templateName.Split(System.IO.Path.GetInvalidFileNameChars()));

        IStorageFolder? suggestedFolder = null;
        // Unlike import, export falls back to the Downloads folder.
        if (!string.IsNullOrEmpty(vm.ExportPath) && System.IO.Directory.Exists(vm.ExportPath))
            suggestedFolder = await topLevel.StorageProvider.TryGetFolderFromPathAsync(new Uri(vm.ExportPath));
        else
            suggestedFolder = await topLevel.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Downloads);

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title               = "Export Template",
            SuggestedFileName   = $"template_{safeName}_v{vm.SelectedTemplate?.Version}.json",
            SuggestedStartLocation = suggestedFolder,
            DefaultExtension    = "json",
            FileTypeChoices     = [new FilePickerFileType("JSON template") { Patterns = ["*.json"] }]
        });

        // A null file means the dialog was cancelled; the id comes from the event, not the current
        // selection.
        if (file is not null)
            await vm.PerformExportAsync(templateId, file.Path.LocalPath);
    }
}
