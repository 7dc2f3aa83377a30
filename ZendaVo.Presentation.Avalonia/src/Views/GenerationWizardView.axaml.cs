/*
 * Code-behind for the generation wizard that builds the item templates of its lists in code and
 * carries out view-model requests that need the UI: folder and CSV pickers, focus, scrolling and
 * clipboard. Each data context change moves the request handlers from the previous view model to
 * the new one. A "generating" style class follows the view model's IsGenerating flag. A double
 * click on step 1 with a template selected advances through NextStepCommand.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Generation;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.DTOs.Validation;
using ZendaVo.Presentation.Avalonia.ViewModels;
using System;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    public GenerationWizardView()
    {
        // InitializeComponent has to run first, since it loads the markup that creates the named
        // lists these lines give templates to.
        InitializeComponent();
        // The builders of the other parts are the item templates of the lists.
        Step1ListBox.ItemTemplate = new FuncDataTemplate<TemplateDto>((_, _) => ItemTemplates.BuildTemplateItem());
        Step2ListBox.ItemTemplate = new FuncDataTemplate<DeviceDto>((_, _) => ItemTemplates.BuildDeviceItem());
        SharedSectionsList.ItemTemplate = new FuncDataTemplate<TemplateSectionViewModel>((_, _) => BuildParameterSection());
        PersonalizeDeviceBox.ItemTemplate = new FuncDataTemplate<DeviceDto>((_, _) => ItemTemplates.BuildNumberPanel());
        DeviceGroupsList.ItemTemplate = new FuncDataTemplate<PersonalizableGroupViewModel>((_, _) => ItemTemplates.BuildPersonalizableGroup());
        // Each result row stacks both cards and an issue list, which reads Validation.Issues
        // through IssueCards so every issue becomes its own ValidationIssueViewModel; a missing
        // issue list binds as null.
        ResultsList.ItemTemplate = new FuncDataTemplate<GenerationResult>((_, _) => new StackPanel
        {
            Children =
            {
                ItemTemplates.BuildSuccessCard(), ItemTemplates.BuildFailureCard(),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Validation.Issues") { Converter = IssueCards },
                    ItemTemplate = new FuncDataTemplate<ValidationIssueViewModel>((_, _) => ItemTemplates.BuildIssueCard())
                }
            }
        });
    }

    /// <summary>A result's validation issues as the error and warning cards bind them.</summary>
    private static readonly IValueConverter IssueCards = new FuncValueConverter<IEnumerable<ValidationIssue>?, List<ValidationIssueViewModel>?>(
        issues => issues?.Select(i => new ValidationIssueViewModel(i)).ToList());

    /// <summary>
    /// The view model the handlers are attached to, kept so they can be detached on the next
    /// change; null whenever DataContext is not a GenerationWizardViewModel.
    /// </summary>
    private GenerationWizardViewModel? _viewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Removing from the previous view model before adding keeps one handler per event, also
        // when the same view model is assigned again, so one request never opens two pickers.
        if (_viewModel is { } old)
        {
            old.SelectExportPathRequested -= OnSelectExportPath;
            old.ImportCsvRequested -= OnImportCsv;
            old.FocusStep2FirstFieldRequested -= OnFocusStep2FirstField;
            old.ScrollToStep1SelectedRequested -= OnScrollToStep1Selected;
            old.ScrollToStep2SelectedRequested -= OnScrollToStep2Selected;
            old.CopyToClipboardRequested -= OnCopyToClipboard;
            old.PropertyChanged -= OnViewModelPropertyChanged;
        }
        // "as" gives null for any other DataContext, and then no handlers are attached.
        _viewModel = DataContext as GenerationWizardViewModel;
        if (_viewModel is { } vm)
        {
            vm.SelectExportPathRequested += OnSelectExportPath;
            vm.ImportCsvRequested += OnImportCsv;
            vm.FocusStep2FirstFieldRequested += OnFocusStep2FirstField;
            vm.ScrollToStep1SelectedRequested += OnScrollToStep1Selected;
            vm.ScrollToStep2SelectedRequested += OnScrollToStep2Selected;
            vm.CopyToClipboardRequested += OnCopyToClipboard;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Setting the class now covers a view model that is already generating, because
            // PropertyChanged only reports later changes.
            UpdateVisualState(vm);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsGenerating changes the visual state, so every other property name is ignored.
        if (sender is GenerationWizardViewModel vm && e.PropertyName == nameof(GenerationWizardViewModel.IsGenerating))
            UpdateVisualState(vm);
    }

    /// <summary>The "generating" class shows the wait cursor during a run.</summary>
    private void UpdateVisualState(GenerationWizardViewModel vm) => Classes.Set("generating", vm.IsGenerating);

    /// <summary>
    /// With no top level or no clipboard the text is dropped without notice.
    /// </summary>
    private async void OnCopyToClipboard(object? sender, string text)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    private void OnFocusStep2FirstField(object? sender, EventArgs e)
    {
        FormNumberTextBox.Focus();
    }

    private void OnScrollToStep1Selected(object? sender, EventArgs e)
    {
        // The selection is read from DataContext, and nothing scrolls while no template is
        // selected.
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
        // A double press anywhere in the view counts, but only on step 1 does it act; checking
        // CanExecute applies the same guards as the Next button.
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
        if (topLevel == null) return;

        // AllowMultiple is false, so one folder at most comes back.
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Export Folder",
            AllowMultiple = false
        });

        // An empty result, as after cancelling, leaves ExportPath unchanged; LocalPath turns the
        // picked URI into a file system path.
        if (folders.Count == 1)
        {
            vm.ExportPath = folders[0].Path.LocalPath;
        }
    }

    private async void OnImportCsv(object? sender, EventArgs e)
    {
        if (DataContext is not GenerationWizardViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        // The filter offers only files matching *.csv.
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

        // When no file is picked, no import is started.
        if (files.Count == 1)
        {
            // The view model does the import from the local path; this handler only awaits it.
            await vm.ImportCsvFileAsync(files[0].Path.LocalPath);
        }
    }
}
