/*
 * Acts as the shell view model: it holds one instance of each page view model, exposes the active
 * one as CurrentPage, and derives per-page flags from it for the view. Most navigation commands go
 * through NavigateOrConfirm. It either runs the navigation at once, or stores it in
 * _pendingNavigation and shows a leave dialog when the wizard has progress or the editor is dirty.
 * The matching Confirm and Cancel commands then run or drop the stored action. Events from the
 * child view models drive further moves: list edit requests open the editor, editor save or cancel
 * returns to the list, wizard finish restarts the wizard, and saved credentials raise
 * LogoutRequested.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Presentation.Avalonia.Services;
using ZendaVo.Core.Interfaces.Services;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly ICurrentUserService _currentUser;
    private readonly TemplateListViewModel _templateList;
    private readonly TemplateEditorViewModel _templateEditor;
    private readonly GenerationWizardViewModel _wizard;
    private readonly DeviceProvisioningViewModel _deviceProvisioning;
    private readonly SettingsViewModel _settings;
    private readonly ValidationFileViewModel _validation;
    private readonly RecoveryViewModel _recovery;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Set once from the current user service in the constructor.
    /// </summary>
    [ObservableProperty]
    private string _currentUsername = string.Empty;

    /// <summary>
    /// Non-null after construction because the constructor ends by showing the wizard; each change
    /// raises the derived page flags in OnCurrentPageChanged.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase _currentPage;

    [ObservableProperty]
    private bool _isToolsMenuOpen;

    /// <summary>
    /// Read live from the service on each access; no change notification is raised for these.
    /// </summary>
    public bool IsAdmin => _currentUser.IsAdmin;
    public bool IsSupervisorOrAbove => _currentUser.IsSupervisorOrAbove;

    /// <summary>
    /// Uses the white logo under the dark theme, and the black one otherwise, including when no
    /// application instance exists.
    /// </summary>
    public Bitmap? LogoSource => global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark
        ? LogoHelper.NavWhite
        : LogoHelper.NavBlack;

    /// <summary>
    /// Covers both list and editor, so the templates entry stays active while editing.
    /// </summary>
    public bool IsTemplatesPage => CurrentPage is TemplateListViewModel or TemplateEditorViewModel;
    public bool IsWizardPage => CurrentPage is GenerationWizardViewModel;
    public bool IsDeviceProvisioningPage => CurrentPage is DeviceProvisioningViewModel;
    public bool IsValidatePage => CurrentPage is ValidationFileViewModel;
    public bool IsSettingsPage => CurrentPage is SettingsViewModel;
    public bool IsRecoveryPage => CurrentPage is RecoveryViewModel;
    public bool IsToolsPage => IsTemplatesPage || IsValidatePage || IsSettingsPage || IsRecoveryPage;

    /// <summary>
    /// Raised by the Logout command after confirmation, and directly when credentials are saved.
    /// </summary>
    public event EventHandler? LogoutRequested;

    public MainWindowViewModel(
        ICurrentUserService currentUser,
        TemplateListViewModel templateList,
        TemplateEditorViewModel templateEditor,
        GenerationWizardViewModel wizard,
        DeviceProvisioningViewModel deviceProvisioning,
        SettingsViewModel settings,
        ValidationFileViewModel validation,
        RecoveryViewModel recovery,
        ILogger<MainWindowViewModel> logger)
    {
        _currentUser = currentUser;
        _templateList = templateList;
        _templateEditor = templateEditor;
        _wizard = wizard;
        _deviceProvisioning = deviceProvisioning;
        _settings = settings;
        _validation = validation;
        _recovery = recovery;
        _logger = logger;

        _logger.LogInformation("Main window loaded for user {Username} (UserId: {UserId})", 
            currentUser.Username, currentUser.UserId);

        // Refresh logo when OS theme changes between light and dark
        if (global::Avalonia.Application.Current != null)
            global::Avalonia.Application.Current.PropertyChanged += (_, e) =>
            {
                // Matches by property name and re-raises only LogoSource, whose value depends on
                // the theme.
                if (e.Property.Name == nameof(global::Avalonia.Application.ActualThemeVariant))
                    OnPropertyChanged(nameof(LogoSource));
            };

        CurrentUsername = currentUser.Username;

        // Wire template list → editor navigation
        _templateList.EditRequested += OnEditRequested;

        // Wire editor saved event
        _templateEditor.Saved += OnEditorSaved;
        // Cancel goes through NavigateToTemplates, so the editor's dirty check still decides
        // whether a leave prompt appears.
        _templateEditor.Cancelled += (_, _) => NavigateToTemplates();

        // Wire wizard close
        _wizard.Finished += (_, _) => NavigateToWizardDirect();

        // Logout when credentials are saved
        _settings.CredentialsSaved += (_, _) => LogoutRequested?.Invoke(this, EventArgs.Empty);

        NavigateToWizardDirect();
    }

    [ObservableProperty]
    private bool _isLeaveWizardDialogVisible;

    /// <summary>
    /// A single slot shared by both leave dialogs; a newer request replaces an older one still
    /// waiting.
    /// </summary>
    private Action? _pendingNavigation;

    /// <summary>
    /// If the wizard is in a started state or the template editor has unsaved changes,
    /// show a confirmation dialog before navigating away.
    /// Otherwise navigates immediately.
    /// </summary>
    private void NavigateOrConfirm(Action navigate)
    {
        // The wizard check comes first and applies only while the wizard is the current page.
        if (IsWizardPage && _wizard.HasProgress)
        {
            _pendingNavigation = navigate;
            IsLeaveWizardDialogVisible = true;
            return;
        }
        if (CurrentPage is TemplateEditorViewModel && _templateEditor.IsTemplateDirty)
        {
            _pendingNavigation = navigate;
            IsLeaveEditorDialogVisible = true;
            return;
        }
        navigate();
    }

    // ---- Leave wizard confirmation ----

    [RelayCommand]
    private void ConfirmLeaveWizard()
    {
        IsLeaveWizardDialogVisible = false;
        // The slot is cleared before invoking, so the stored action runs at most once and does not
        // stay behind if it throws.
        var nav = _pendingNavigation;
        _pendingNavigation = null;
        nav?.Invoke();
    }

    [RelayCommand]
    private void CancelLeaveWizard()
    {
        IsLeaveWizardDialogVisible = false;
        _pendingNavigation = null;
    }

    // ---- Navigation ----

    [RelayCommand]
    private void NavigateToTemplates() => NavigateOrConfirm(() =>
    {
        IsToolsMenuOpen = false;
        CurrentPage = _templateList;
        // The page switches first; LoadAsync is started without awaiting, so the list fills in
        // afterwards.
        _templateList.LoadAsync();
    });

    [RelayCommand]
    private void NavigateToWizard()
    {
        // On the wizard page this only re-initializes it, still behind the progress prompt, so
        // clicking it mid-run asks before resetting.
        if (IsWizardPage)
        {
            NavigateOrConfirm(() => _wizard.Initialize());
            return;
        }

        NavigateOrConfirm(() =>
        {
            _wizard.Initialize();
            CurrentPage = _wizard;
        });
    }

    [RelayCommand]
    private void NavigateToDeviceProvisioning() => NavigateOrConfirm(() =>
    {
        // Reset on every entry, so the page never shows a previous session's state.
        _deviceProvisioning.Reset();
        CurrentPage = _deviceProvisioning;
    });

    [RelayCommand]
    private void NavigateToSettings() => NavigateOrConfirm(() =>
    {
        IsToolsMenuOpen = false;
        CurrentPage = _settings;
        _settings.LoadAsync();
    });

    [RelayCommand]
    private void NavigateToValidate() => NavigateOrConfirm(() =>
    {
        IsToolsMenuOpen = false;
        _validation.ClearAllCommand.Execute(null);
        CurrentPage = _validation;
    });

    [RelayCommand]
    private void NavigateToRecovery() => NavigateOrConfirm(() =>
    {
        IsToolsMenuOpen = false;
        CurrentPage = _recovery;
        _recovery.LoadAsync();
    });

    [RelayCommand]
    private void ToggleToolsMenu() => IsToolsMenuOpen = !IsToolsMenuOpen;

    /// <summary>
    /// A null id opens a blank template; an id loads that template, and a null result leaves the
    /// list showing with an error message instead of switching pages.
    /// </summary>
    private async void OnEditRequested(object? sender, int? templateId)
    {
        if (templateId.HasValue)
        {
            var loaded = await _templateEditor.LoadExistingAsync(templateId.Value);
            if (loaded == null)
            {
                _templateList.ErrorMessage = $"Template {templateId} not found.";
                return;
            }
        }
        else
        {
            _templateEditor.LoadNew();
        }

        CurrentPage = _templateEditor;
    }

    /// <summary>
    /// Bypasses NavigateOrConfirm; used at startup and when the wizard finishes.
    /// </summary>
    private void NavigateToWizardDirect()
    {
        _wizard.Initialize();
        CurrentPage = _wizard;
    }

    private void OnEditorSaved(object? sender, TemplateDto saved)
    {
        // The list gets the saved DTO before navigating back; NavigateToTemplates still checks
        // IsTemplateDirty on the way out.
        _templateList.OnTemplateSaved(saved);
        NavigateToTemplates();
    }

    [RelayCommand]
    private void Logout()
    {
        // Logged before confirmation, so a cancelled leave dialog still leaves this entry.
        _logger.LogInformation("User {Username} (UserId: {UserId}) logging out", 
            _currentUser.Username, _currentUser.UserId);
        
        NavigateOrConfirm(() =>
        {
            _logger.LogInformation("User {Username} has logged out successfully", _currentUser.Username);
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        });
    }

    // ---- Leave editor confirmation ----

    [ObservableProperty]
    private bool _isLeaveEditorDialogVisible;

    [RelayCommand]
    private void ConfirmLeaveEditor()
    {
        IsLeaveEditorDialogVisible = false;
        // Discards the dirty state so the abandoned edits no longer trigger the editor prompt on
        // later navigation.
        _templateEditor.IsTemplateDirty = false;
        var nav = _pendingNavigation;
        _pendingNavigation = null;
        nav?.Invoke();
    }

    [RelayCommand]
    private void CancelLeaveEditor()
    {
        IsLeaveEditorDialogVisible = false;
        _pendingNavigation = null;
    }

    /// <summary>
    /// The Is*Page flags are computed from CurrentPage, so each must be re-announced whenever it
    /// changes, including IsToolsPage, which combines four of them.
    /// </summary>
    partial void OnCurrentPageChanged(ViewModelBase value)
    {
        OnPropertyChanged(nameof(IsTemplatesPage));
        OnPropertyChanged(nameof(IsWizardPage));
        OnPropertyChanged(nameof(IsDeviceProvisioningPage));
        OnPropertyChanged(nameof(IsValidatePage));
        OnPropertyChanged(nameof(IsSettingsPage));
        OnPropertyChanged(nameof(IsRecoveryPage));
        OnPropertyChanged(nameof(IsToolsPage));
    }
}
