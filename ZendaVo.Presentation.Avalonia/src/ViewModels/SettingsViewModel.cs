/*
 * Fills its properties from the stored settings and the current language. While it does this,
 * _loading keeps the theme and language change handlers from applying or saving anything. After
 * loading, a theme or language change takes effect at once through its service and starts a save
 * of all settings. Export path, log level and salt wait for the Save command. Credentials are
 * checked locally before the authentication service is called, and choosing a folder is handed to
 * the view through SelectExportPathRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Settings;
using ZendaVo.Application.Services;
using ZendaVo.Core.Interfaces.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>
/// Theme and language apply and are kept at once; the other settings on Save. Changing the
/// account's user name and password signs the user out.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themeService;
    private readonly ILocalizationService _loc;
    private readonly IAuthenticationService _authService;
    private readonly IValidationService _validationService;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// True only while LoadAsync assigns properties, so that loading stored values does not count
    /// as a user change.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// SelectedLanguage must be one of these instances, so LoadAsync matches the current language
    /// by code.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
        [new LanguageOption("es", "Español"), new LanguageOption("en", "English")];

    public IReadOnlyList<string> LogLevels { get; } = ["Debug", "Information", "Warning", "Error"];

    [ObservableProperty] private bool _isDarkTheme;
    [ObservableProperty] private LanguageOption? _selectedLanguage;
    [ObservableProperty] private string _exportPath = string.Empty;
    [ObservableProperty] private string _logLevel = "Information";
    [ObservableProperty] private string _zipCustomSalt = string.Empty;
    [ObservableProperty] private string _successMessage = string.Empty;

    [ObservableProperty] private string _newUsername = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;

    public event EventHandler? CredentialsSaved;
    public event EventHandler? SelectExportPathRequested;

    public SettingsViewModel(
        ISettingsService settingsService,
        IThemeService themeService,
        ILocalizationService loc,
        IAuthenticationService authService,
        IValidationService validationService,
        ICurrentUserService currentUser)
    {
        _settingsService = settingsService;
        _themeService = themeService;
        _loc = loc;
        _authService = authService;
        _validationService = validationService;
        _currentUser = currentUser;
    }

    public async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var s = await _settingsService.GetAllAsync();
            IsDarkTheme = s.Theme == "Dark";
            // Falls back to the first entry, Spanish, when the current language code is not in the
            // list.
            SelectedLanguage = Languages.FirstOrDefault(l => l.Code == _loc.CurrentLanguage) ?? Languages[0];
            ExportPath = s.ExportPath;
            LogLevel = s.LogLevel;
            ZipCustomSalt = s.ZipCustomSalt;
            NewUsername = _currentUser.Username;
            // Password fields and the success message are emptied on every load.
            NewPassword = ConfirmPassword = SuccessMessage = string.Empty;
            ClearError();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        // Skipped during LoadAsync, so loading does not reapply the stored theme or save it back.
        if (_loading) return;
        _themeService.ApplyTheme(value ? "Dark" : "Light");
        // Not awaited, and SaveAsync writes every field. Any unsaved edits to the export path, log
        // level or salt are therefore stored as well.
        _ = SaveAsync();
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        // A null selection is ignored, so the language stays as it is.
        if (_loading || value is null) return;
        _loc.SetLanguage(value.Code);
        _ = SaveAsync();
    }

    [RelayCommand]
    private void SelectExportPath() => SelectExportPathRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task SaveAsync()
    {
        ClearError();
        try
        {
            // Theme is stored as "Dark" or "Light", and language falls back to "es" when none is
            // selected.
            await _settingsService.SaveAsync(new AppSettingsDto(
                IsDarkTheme ? "Dark" : "Light", SelectedLanguage?.Code ?? "es", ExportPath, LogLevel, ZipCustomSalt));
            // ClearError does not clear this message, so it stays until the next LoadAsync.
            SuccessMessage = "✓ Configuración guardada";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveCredentialsAsync()
    {
        ClearError();
        // The username check is left to the validation service. The password must not be blank or
        // whitespace-only and must equal its confirmation exactly, with no trimming.
        if (!_validationService.IsValidUsername(NewUsername))
            ErrorMessage = "El nombre de usuario es obligatorio (máximo 64 caracteres).";
        else if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword != ConfirmPassword)
            ErrorMessage = "La contraseña es obligatoria y debe coincidir con su confirmación.";
        else
        {
            try
            {
                // Only the username is trimmed. A false return gives a generic error, and success
                // is handed to the view through CredentialsSaved.
                if (await _authService.UpdateCredentialsAsync(_currentUser.UserId, NewUsername.Trim(), NewPassword))
                    CredentialsSaved?.Invoke(this, EventArgs.Empty);
                else
                    ErrorMessage = "No se pudieron actualizar las credenciales.";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
