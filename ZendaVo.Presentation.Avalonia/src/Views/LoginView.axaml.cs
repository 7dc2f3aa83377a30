using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Infrastructure.Services;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

/// <summary>
/// The sign-in window. On success it records the user and opens the main window, the reverse of
/// MainWindow.OnLogoutRequested.
/// </summary>
public partial class LoginView : Window
{
    public LoginView() => InitializeComponent();

    public LoginView(LoginViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.LoginSucceeded += OnLoginSucceeded;
        Opened += (_, _) =>
        {
            SetAsMainWindow(this);
            UsernameBox.Focus();
        };
    }

    private void OnLoginSucceeded(object? sender, UserDto user)
    {
        ((LoginViewModel)DataContext!).LoginSucceeded -= OnLoginSucceeded;
        App.Services.GetRequiredService<CurrentUserService>().SetCurrentUser(user);
        var main = new MainWindow(App.Services.GetRequiredService<MainWindowViewModel>());
        main.Show();
        SetAsMainWindow(main);
        Close();
    }

    /// <summary>The single-instance listener brings the desktop's main window forward.</summary>
    private static void SetAsMainWindow(Window window)
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = window;
    }
}
