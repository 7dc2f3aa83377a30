using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ZendaVo.Application.Services;
using Serilog;
using ZendaVo.Infrastructure;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Presentation.Avalonia.Services;
using ZendaVo.Presentation.Avalonia.Views;
using ZendaVo.Presentation.Avalonia.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace ZendaVo.Presentation.Avalonia;

public partial class App : global::Avalonia.Application
{
    /// <summary>
    /// This stays null until OnFrameworkInitializationCompleted assigns it.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // ── Logging ───────────────────────────────────────────────────
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZendaVo");

        // This is a no-op if the folder exists. Both the log folder and app.db live under it.
        Directory.CreateDirectory(logDir);

        // Daily rolling inserts the date between "app-" and ".log". Each file is capped at
        // 1024*1024*1024 bytes (1 GiB), and the newest 30 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            // The BLE machinery logs down to Debug.
            .MinimumLevel.Override("ZendaVo.Infrastructure.Services.Bluetooth", Serilog.Events.LogEventLevel.Debug)
            .WriteTo.File(Path.Combine(logDir, "logs", "app-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30)
            .CreateLogger();

        Log.Information("ZenleMex Configuration Tool starting.");

        // Disable the Windows Swift Pair toast: every time a device pairs and re-connects,
        // Windows re-fires it and it had hijacked focus away from the window mid-flow (BLE
        // write). It's a per-app-identity user setting, so a desktop app — which has no UWP
        // identity to carry a manifest toggle — must clear it itself, once.
        DisableSwiftPairNotification();

        // ── DI setup ──────────────────────────────────────────────────
        var services = new ServiceCollection();
        ConfigureServices(services, logDir);
        Services = services.BuildServiceProvider();
        // Migrate must run before the seeder and the settings reads below, because both need the
        // tables to exist.
        using var scope = Services.CreateScope();

        // Run EF Core migrations — ensures all tables exist even if the DB was
        // created by an earlier version or the EnsureCreated() call missed new tables.
        scope.ServiceProvider.GetRequiredService<AppDbContext>()
            .Database.Migrate();

        // Build the built-in template library on first run.
        scope.ServiceProvider.GetRequiredService<DefaultTemplateSeeder>()
            .SeedAsync().GetAwaiter().GetResult();

        // ── Apply saved settings before UI opens ──────────────────────
        ApplySavedTheme(scope.ServiceProvider);
        ApplySavedLanguage(scope.ServiceProvider);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // This is resolved from the root provider, not the scope, so the view model outlives
            // the scope disposed when this method returns.
            var login = Services.GetRequiredService<LoginViewModel>();
            desktop.MainWindow = new LoginView(login);
            // Flushing on exit writes out buffered log events before the process ends.
            desktop.Exit += (_, _) =>
            {
                Log.Information("Application shutting down.");
                Log.CloseAndFlush();
            };
            // The token only keeps the task from starting if cancellation already happened; the
            // loop itself checks it afterwards.
            _ = Task.Run(() => RunActivationListener(desktop), Program.PipeCancel.Token);
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal static void ConfigureServices(IServiceCollection services, string appDataDir)
    {
        var dbPath = Path.Combine(appDataDir, "app.db");
        services.AddInfrastructure("Data Source=" + dbPath);

        // ── Avalonia-specific services ────────────────────────────────
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<ILocalizationService, AvaloniaLocalizationService>();

        // ── ViewModels / Views ────────────────────────────────────────
        services.AddTransient<LoginViewModel>();
        services.AddTransient<TemplateListViewModel>();
        services.AddTransient<TemplateEditorViewModel>();
        services.AddTransient<GenerationWizardViewModel>();
        services.AddTransient<DeviceProvisioningViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ValidationFileViewModel>();
        services.AddTransient<RecoveryViewModel>();
        services.AddTransient<MainWindowViewModel>();
    }

    private static void ApplySavedTheme(IServiceProvider sp)
    {
        try
        {
            var settings = sp.GetRequiredService<ISettingsService>();
            var theme = sp.GetRequiredService<IThemeService>();
            // If nothing is saved, "Light" is used. A failure is only logged, and startup
            // continues.
            var mode = settings.GetAsync("theme", "Light").GetAwaiter().GetResult();
            theme.ApplyTheme(mode);
        }
        catch (Exception ex)
        {
            Log.Warning("Could not apply saved theme at startup: {Error}", ex.Message);
        }
    }

    private static void ApplySavedLanguage(IServiceProvider sp)
    {
        try
        {
            var settings = sp.GetRequiredService<ISettingsService>();
            var loc = sp.GetRequiredService<ILocalizationService>();
            // The default "es" matches the dictionary merged in App.axaml. The saved value is
            // applied only when the service is the Avalonia implementation.
            var lang = settings.GetAsync("language", "es").GetAwaiter().GetResult();
            if (loc is AvaloniaLocalizationService avaLoc)
                avaLoc.ApplySavedLanguage(lang);
        }
        catch (Exception ex)
        {
            Log.Warning("Could not apply saved language at startup: {Error}", ex.Message);
        }
    }

    // Sets HKCU\...\Windows.SystemToast.SwiftPair\Enabled = 0 so Windows never shows the
    // "Let's get you set up" Swift Pair toast (it would re-fire on every reconnect, and its
    // click handler force-focuses this window even when minimized). Idempotent + per-user, safe to
    // call every launch.
    private static void DisableSwiftPairNotification()
    {
        // Registry is Windows-only; calling it on macOS/Linux throws PlatformNotSupported, which
        // would crash startup there. Also guarantee a throw inside this method can't kill startup.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try
        {
            // CreateSubKey opens the key if it exists, so repeated launches just overwrite the
            // value.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\Windows.SystemToast.SwiftPair");
            key.SetValue("Enabled", 0, Microsoft.Win32.RegistryValueKind.DWord); // 0 = disabled
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not disable Swift Pair notification (non-fatal)");
        }
    }

    private static void RunActivationListener(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // With maxNumberOfServerInstances 1, each pass creates one server, serves one client and
        // disposes it before listening again.
        while (!Program.PipeCancel.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    Program.PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancelling Program.PipeCancel makes this wait throw OperationCanceledException,
                // which is the only way the loop below breaks out early.
                server.WaitForConnectionAsync(Program.PipeCancel.Token)
                      .GetAwaiter().GetResult();

                using var reader = new StreamReader(server);
                // ReadToEnd returns only once the client closes its end, so a sender must
                // disconnect after writing or this listener stays blocked.
                var msg = reader.ReadToEnd();

                // Only the exact text "SHOW" acts; anything else is read and dropped.
                if (msg == "SHOW")
                {
                    // Window state may only be touched on the UI thread, so the listener thread
                    // posts the work there.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var win = desktop.MainWindow;
                        if (win is null) return;
                        // A minimized window is restored first so that Activate brings it into
                        // view.
                        if (win.WindowState == global::Avalonia.Controls.WindowState.Minimized)
                            win.WindowState = global::Avalonia.Controls.WindowState.Normal;
                        win.Activate();
                    });
                }
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // Any other failure, such as the pipe name being busy, retries after 100 ms
                // instead of ending the listener.
                Thread.Sleep(100);
            }
        }
    }
}
