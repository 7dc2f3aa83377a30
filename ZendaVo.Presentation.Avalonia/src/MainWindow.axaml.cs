/*
 * Hosts the main view model and handles its logout request by clearing the signed-in user, opening
 * a new login window from the service container and closing itself.
 */
using Avalonia.Controls;
using ZendaVo.Presentation.Avalonia.ViewModels;
using ZendaVo.Presentation.Avalonia.Views;
using Microsoft.Extensions.DependencyInjection;

namespace ZendaVo.Presentation.Avalonia;

public partial class MainWindow : Window
{
    // Constructor for XAML designer
    public MainWindow() => InitializeComponent();

    public MainWindow(MainWindowViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.LogoutRequested += OnLogoutRequested;
    }

    private void OnLogoutRequested(object? sender, System.EventArgs e)
    {
        App.Services.GetRequiredService<Infrastructure.Services.CurrentUserService>().Clear();
        // Each logout builds a new LoginView, with its view model resolved from the container at
        // that moment.
        var login = new LoginView(
            App.Services.GetRequiredService<LoginViewModel>());
        login.Show();
        Close();
    }

    private void OnOpenManual(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => ManualHelper.OpenManual();
}
