using Avalonia;
using Avalonia.Styling;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Application.Services;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>
/// ViewModel for the login screen.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthenticationService _authService;
    private readonly ILogger<LoginViewModel> _logger;
    private const int UsernameMaxLength = 50;
    /// <summary>
    /// Both limits are private and feed only the count strings; nothing here trims or rejects
    /// longer input.
    /// </summary>
    private const int PasswordMaxLength = 72; // BCrypt effective limit

    [ObservableProperty]
    private bool _isPasswordVisible;

    /// <summary>
    /// Gets the password character to use based on visibility state.
    /// </summary>
    public char PasswordChar => IsPasswordVisible ? '\0' : '•';

    /// <summary>
    /// Character count display for the username field, e.g. "12/50".
    /// </summary>
    public string UsernameCharCount => $"{Username.Length}/{UsernameMaxLength}";

    /// <summary>
    /// Character count display for the password field, e.g. "36/72".
    /// </summary>
    public string PasswordCharCount => $"{Password.Length}/{PasswordMaxLength}";

    /// <summary>
    /// Gets the logo source based on the current theme.
    /// </summary>
    public global::Avalonia.Media.Imaging.Bitmap? LogoSource =>
        global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? LogoHelper.FullWhite
            : LogoHelper.FullBlack;

    /// <summary>
    /// Toggles the password visibility.
    /// </summary>
    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    /// <summary>
    /// Formatted application version string shown on the login screen.
    /// </summary>
    public string AppVersionText => $"V{AppVersion} (rev-2026.03.31)";

    /// <summary>
    /// Each keystroke re-evaluates CanLogin, and OnUsernameChanged also refreshes the counter text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _password = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoginViewModel"/> class.
    /// </summary>
    /// <param name="authService">Authentication service.</param>
    /// <param name="logger">Logger instance.</param>
    public LoginViewModel(IAuthenticationService authService, ILogger<LoginViewModel> logger)
    {
        _authService = authService;
        _logger = logger;

        _logger.LogInformation("LoginViewModel initialized");

        // Subscribe to theme changes to update logo automatically
        if (global::Avalonia.Application.Current != null)
        {
            // LogoSource is computed, so it updates only when this handler raises it for a
            // theme-variant change.
            global::Avalonia.Application.Current.PropertyChanged += (_, e) =>
            {
                if (e.Property.Name == nameof(global::Avalonia.Application.ActualThemeVariant))
                    OnPropertyChanged(nameof(LogoSource));
            };
        }
    }

    /// <summary>
    /// Checks whether login can be executed.
    /// </summary>
    private bool CanLogin => !string.IsNullOrWhiteSpace(Username)
                             && !string.IsNullOrWhiteSpace(Password)
                             && !IsBusy;

    /// <summary>
    /// Executes the login command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        // Set before the await so CanLogin turns false and a second click cannot start a parallel
        // attempt.
        IsBusy = true;
        // Drops the message left by a previous failed attempt.
        ClearError();

        try
        {
            _logger.LogInformation("Login attempt for username: {Username}", Username);

            var request = new LoginRequest(Username, Password);
            var result = await _authService.AuthenticateAsync(request);

            if (result.Success)
            {
                // Clear password field on successful login for security
                Password = string.Empty;
                // Resets to masked so the field does not stay revealed after sign-in.
                IsPasswordVisible = false;

                // Assumes a successful result always carries a User; a null one would throw here.
                _logger.LogInformation("User {Username} (UserId: {UserId}) logged in successfully", 
                    result.User!.Username, result.User.Id);
                // Raised last, after the password is cleared, so handlers see the form already
                // reset.
                LoginSucceeded?.Invoke(this, result.User);
            }
            else
            {
                _logger.LogWarning("Login failed for username: {Username}", Username);
                // Falls back to a generic message when the service gives none.
                ErrorMessage = result.ErrorMessage ?? "Invalid credentials";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during login attempt");
            // Shown like a refused sign-in; the finally block still re-enables the command.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // IsBusy is not tied to LoginCommand here, so its CanExecute is refreshed by hand
            // after clearing it.
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Event raised when login succeeds.
    /// </summary>
    public event EventHandler<UserDto>? LoginSucceeded;

    /// <summary>
    /// The count and mask-char properties are computed, so their change notices come from these
    /// hooks.
    /// </summary>
    partial void OnUsernameChanged(string value) => OnPropertyChanged(nameof(UsernameCharCount));
    partial void OnPasswordChanged(string value) => OnPropertyChanged(nameof(PasswordCharCount));
    partial void OnIsPasswordVisibleChanged(bool value) => OnPropertyChanged(nameof(PasswordChar));
}
