/*
 * Validates a chosen conf.json file and lists its issues. Picking the file is handed to the view
 * through SelectFileRequested. The validation service runs on a background thread, and its issues
 * become item view models with error and warning counts and a status line. Any change of FilePath,
 * including the one ClearAll makes, discards the previous result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class ValidationFileViewModel : ViewModelBase
{
    private readonly IValidationService _validationService;

    public ValidationFileViewModel(IValidationService validationService) => _validationService = validationService;

    /// <summary>
    /// Each change also runs OnFilePathChanged, which drops the current result.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanValidate), nameof(CanClear), nameof(IsEmptyState))]
    private string _filePath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsResultValid), nameof(IsEmptyState), nameof(CanClear))]
    private bool _hasResult;

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _warningCount;

    public ObservableCollection<ValidationIssueViewModel> ValidationIssues { get; } = new();

    /// <summary>
    /// Needs a non-blank path and no validation already running.
    /// </summary>
    public bool CanValidate => !IsBusy && !string.IsNullOrWhiteSpace(FilePath);
    public bool CanClear => HasResult || !string.IsNullOrEmpty(FilePath);
    /// <summary>
    /// True only when there is neither a path nor a result.
    /// </summary>
    public bool IsEmptyState => !HasResult && string.IsNullOrEmpty(FilePath);
    /// <summary>
    /// Only errors count here, so a result with warnings alone is shown as valid.
    /// </summary>
    public bool IsResultValid => HasResult && ErrorCount == 0;
    public bool HasIssues => ValidationIssues.Count > 0;

    public event EventHandler? SelectFileRequested;

    [RelayCommand]
    private void SelectFile() => SelectFileRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task ValidateAsync()
    {
        ClearError();
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            ErrorMessage = "Seleccione primero un archivo conf.json.";
            return;
        }
        IsBusy = true;
        try
        {
            // Copied into a local so the background task reads a fixed path, even if FilePath
            // changes meanwhile.
            var path = FilePath;
            // Task.Run keeps the file read and validation off the UI thread.
            var result = await Task.Run(() => _validationService.ValidateFromFile(path));
            ValidationIssues.Clear();
            foreach (var issue in result.Issues)
                ValidationIssues.Add(new ValidationIssueViewModel(issue));
            // Two errors and one warning give ErrorCount 2 and WarningCount 1. Every issue that is
            // not an error counts as a warning.
            ErrorCount = ValidationIssues.Count(i => i.IsError);
            WarningCount = ValidationIssues.Count(i => i.IsWarning);
            StatusText = result.IsValid
                ? "El archivo conf.json es válido"
                : $"El archivo conf.json no es válido ({ErrorCount} error(es))";
            HasResult = true;
            // If HasResult was already true, setting it raises nothing, so IsResultValid would
            // miss the new ErrorCount without this call.
            OnPropertyChanged(nameof(IsResultValid));
            OnPropertyChanged(nameof(HasIssues));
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

    [RelayCommand]
    private void ClearAll()
    {
        FilePath = string.Empty;
        ValidationIssues.Clear();
        ErrorCount = WarningCount = 0;
        StatusText = string.Empty;
        HasResult = false;
        ClearError();
        OnPropertyChanged(nameof(HasIssues));
    }

    /// <summary>
    /// Counts and status text are not reset here. They stay until the next validation or ClearAll.
    /// </summary>
    partial void OnFilePathChanged(string value)
    {
        HasResult = false;
        ClearError();
        ValidationIssues.Clear();
        OnPropertyChanged(nameof(HasIssues));
    }
}
