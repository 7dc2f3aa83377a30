using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZendaVo.Presentation.Avalonia.ViewModels;
using System;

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
        if (DataContext is GenerationWizardViewModel vm)
        {
            // Removing before adding keeps one handler per event when the same view model is
            // assigned again, so one request never opens two pickers.
            vm.SelectExportPathRequested -= OnSelectExportPath;
            vm.SelectExportPathRequested += OnSelectExportPath;
            vm.ImportCsvRequested -= OnImportCsv;
            vm.ImportCsvRequested += OnImportCsv;
            vm.FocusStep2FirstFieldRequested -= OnFocusStep2FirstField;
            vm.FocusStep2FirstFieldRequested += OnFocusStep2FirstField;
            vm.ScrollToStep1SelectedRequested -= OnScrollToStep1Selected;
            vm.ScrollToStep1SelectedRequested += OnScrollToStep1Selected;
            vm.ScrollToStep2SelectedRequested -= OnScrollToStep2Selected;
            vm.ScrollToStep2SelectedRequested += OnScrollToStep2Selected;
        }
    }

    private void OnFocusStep2FirstField(object? sender, EventArgs e)
    {
        FormNumberTextBox.Focus();
    }

    private void OnScrollToStep1Selected(object? sender, EventArgs e)
    {
        if (DataContext is GenerationWizardViewModel vm && vm.SelectedTemplate != null)
        {
            Step1ListBox.ScrollIntoView(vm.SelectedTemplate);
        }
    }

    private void OnScrollToStep2Selected(object? sender, EventArgs e)
    {
        if (DataContext is GenerationWizardViewModel vm && vm.SelectedWizardDevice != null)
        {
            Step2ListBox.ScrollIntoView(vm.SelectedWizardDevice);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Any double-click inside the view counts, not only one on a list item. It advances only
        // on step 1 with a template chosen and when the command allows it.
        if (e.ClickCount == 2 && DataContext is GenerationWizardViewModel vm)
        {
            if (vm.IsStep1 && vm.SelectedTemplate != null && vm.NextStepCommand.CanExecute(null))
            {
                vm.NextStepCommand.Execute(null);
            }
        }
    }

    private async void OnSelectExportPath(object? sender, EventArgs e)
    {
        if (DataContext is not GenerationWizardViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        // A view detached from a window has no top level, and without one no picker can be shown.
        if (topLevel == null) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Export Folder",
            AllowMultiple = false
        });

        // A cancelled picker returns an empty list, which leaves the path unchanged.
        if (folders.Count == 1)
        {
            // LocalPath turns the folder's URI into a file-system path.
            vm.ExportPath = folders[0].Path.LocalPath;
        }
    }

    private async void OnImportCsv(object? sender, EventArgs e)
    {
        if (DataContext is not GenerationWizardViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select CSV file",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("CSV")
                {
                    Patterns = ["*.csv"]
                }
            ]
        });

        // Cancelling the picker imports nothing.
        if (files.Count == 1)
        {
            await vm.ImportCsvFileAsync(files[0].Path.LocalPath);
        }
    }
}
