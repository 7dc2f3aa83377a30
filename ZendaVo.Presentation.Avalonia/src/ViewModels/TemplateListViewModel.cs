/*
 * Keeps an unfiltered list of active templates from the template service and shows the view a
 * filtered, name-sorted copy. That copy is rebuilt after every search change, delete, duplicate,
 * import or save. Commands that need a selection raise events so the view can open the editor,
 * pick files or scroll, and the view then calls PerformImportAsync, PerformExportAsync or
 * OnTemplateSaved. Each async operation sets IsBusy, clears the error, calls the service, stores
 * any exception message in ErrorMessage and clears IsBusy in finally.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;
using ZendaVo.Core.Interfaces.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class TemplateListViewModel : ViewModelBase
{
    private readonly ITemplateService _templateService;
    private readonly ICurrentUserService _currentUser;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Master list that every change goes into first; Templates is only ever rebuilt from it by
    /// ApplyFilter.
    /// </summary>
    private List<TemplateDto> _allTemplates = new();

    /// <summary>
    /// Reassigned as a whole new collection rather than changed in place, so the generated setter
    /// raises StatusText and IsEmpty notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private ObservableCollection<TemplateDto> _templates = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(HasSearchFilter))]
    private string _searchText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(RequestDeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private TemplateDto? _selectedTemplate;
    [ObservableProperty] private bool _isDeleteConfirmVisible;
    [ObservableProperty] private string _exportPath = string.Empty;
    [ObservableProperty] private string _successMessage = string.Empty;

    public bool HasSelection => SelectedTemplate is not null;
    public bool CanModify => _currentUser.IsSupervisorOrAbove;
    public bool HasSearchFilter => !string.IsNullOrWhiteSpace(SearchText);
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    public bool IsEmpty => Templates.Count == 0 && !IsBusy;
    partial void OnTemplatesChanged(ObservableCollection<TemplateDto> value) => OnPropertyChanged(nameof(IsEmpty));
    /// <summary>
    /// With a search active, 3 matches out of 10 loaded gives "3 de 10 plantilla(s)"; with no
    /// search it is just "3 plantilla(s)".
    /// </summary>
    public string StatusText =>
        HasSearchFilter ? $"{Templates.Count} de {_allTemplates.Count} plantilla(s)" : $"{Templates.Count} plantilla(s)";

    public event EventHandler<int?>? EditRequested;
    public event EventHandler? ImportRequested;
    public event EventHandler<int>? ExportReadyForPath;
    public event EventHandler? ScrollToSelectedRequested;

    public TemplateListViewModel(
        ITemplateService templateService,
        ICurrentUserService currentUser,
        ISettingsService settingsService)
    {
        _templateService = templateService;
        _currentUser = currentUser;
        _settingsService = settingsService;
    }

    private void ApplyFilter()
    {
        // Matching is a case-insensitive substring test on name or description, so "fac" matches
        // the name "Factura". A search of only whitespace counts as no filter and shows every
        // template.
        var filtered = !string.IsNullOrWhiteSpace(SearchText)
            ? _allTemplates.Where(t =>
                t.TemplateName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                t.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
            : (IEnumerable<TemplateDto>)_allTemplates;

        // Sorting uses a case-insensitive ordinal comparer, so "alpha" and "Alpha" sort together
        // regardless of how the service ordered them.
        Templates = new ObservableCollection<TemplateDto>(filtered.OrderBy(t => t.TemplateName, StringComparer.OrdinalIgnoreCase));
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ClearError();
        try
        {
            var settings = await _settingsService.GetAllAsync();
            // The export path is read before templates load; a failure here skips the template
            // load and lands in the catch.
            ExportPath = settings.ExportPath;

            var items = await _templateService.GetAllActiveAsync();
            _allTemplates = items.ToList();
            ApplyFilter();
            // Selecting the first row gives the view a default selection; an empty list leaves it
            // null, which disables Edit, Delete, Duplicate and Export.
            SelectedTemplate = Templates.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null id tells the EditRequested handler to create a template, while Edit passes the
    /// selected Id.
    /// </summary>
    [RelayCommand] private void New() => EditRequested?.Invoke(this, null);
    [RelayCommand(CanExecute = nameof(HasSelection))] public void Edit() => EditRequested?.Invoke(this, SelectedTemplate!.Id);
    [RelayCommand] private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Only shows the confirmation; ConfirmDeleteAsync does the deletion.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void RequestDelete() => IsDeleteConfirmVisible = true;

    [RelayCommand] private void CancelDelete() => IsDeleteConfirmVisible = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (SelectedTemplate is null) return;
        IsDeleteConfirmVisible = false;
        IsBusy = true;
        ClearError();
        try
        {
            var deletedId = SelectedTemplate.Id;
            // The position is captured before the list is rebuilt so the selection can stay in
            // place. Deleting row 4 of 5 leaves 4 rows, and Math.Min(4, 3) selects the new last
            // row.
            var currentIdx = Templates.IndexOf(SelectedTemplate);
            await _templateService.DeleteAsync(deletedId);
            // The local list is changed only after the service delete returns, so a failed delete
            // leaves the list untouched.
            _allTemplates.RemoveAll(t => t.Id == deletedId);
            ApplyFilter();
            SelectedTemplate = Templates.Count > 0
                ? Templates[Math.Min(currentIdx, Templates.Count - 1)]
                : null;
            if (SelectedTemplate is not null)
                ScrollToSelectedRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DuplicateAsync()
    {
        if (SelectedTemplate is null) return;
        IsBusy = true;
        ClearError();
        try
        {
            // The copy is named after the original, so "Informe" becomes "Informe (copy)".
            var newName = SelectedTemplate.TemplateName + " (copy)";
            var copy = await _templateService.DuplicateAsync(SelectedTemplate.Id, newName);
            _allTemplates.Add(copy);
            ApplyFilter();
            // If the current search hides the copy, FirstOrDefault returns null and the selection
            // is cleared.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == copy.Id);
            ShowSuccess("✓ Plantilla duplicada");
            ScrollToSelectedRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void Import() => ImportRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Only hands out the id; PerformExportAsync takes that id plus the chosen file path to write
    /// the JSON.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))] private void Export() => ExportReadyForPath?.Invoke(this, SelectedTemplate!.Id);

    public async Task PerformExportAsync(int templateId, string filePath)
    {
        IsBusy = true;
        ClearError();
        try
        {
            await _templateService.ExportToJsonAsync(templateId, filePath);
            ShowSuccess("✓ Plantilla exportada");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    public async Task PerformImportAsync(string filePath)
    {
        IsBusy = true;
        ClearError();
        try
        {
            var imported = await _templateService.ImportFromJsonAsync(filePath);
            _allTemplates.Add(imported);
            ApplyFilter();
            // As with duplicates, an imported template that the active search hides leaves nothing
            // selected.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == imported.Id);
            ShowSuccess("✓ Plantilla importada");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Updates the lists from an editor save without calling the service. An existing Id is
    /// replaced in place, and an unknown Id is appended.
    /// </summary>
    public void OnTemplateSaved(TemplateDto saved)
    {
        var idx = _allTemplates.FindIndex(t => t.Id == saved.Id);
        if (idx >= 0) _allTemplates[idx] = saved;
        else _allTemplates.Add(saved);
        ApplyFilter();
        SelectedTemplate = Templates.FirstOrDefault(t => t.Id == saved.Id);
    }

    private void ShowSuccess(string message)
    {
        SuccessMessage = message;
        // The timer is not awaited, and clearing is posted to the UI thread. The equality check
        // stops an older timer from wiping a newer message: if a duplicate is followed within 3 s
        // by an import, the first timer sees the import text and leaves it.
        _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            if (SuccessMessage == message) SuccessMessage = string.Empty;
        }));
    }
}
