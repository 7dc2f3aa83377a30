/*
 * Registers the infrastructure layer in one extension method: Serilog-backed logging, a SQLite
 * AppDbContext, scoped repositories and application services, and singletons for Bluetooth and the
 * current-user session. Scoped services that take AppDbContext, such as BackupService, receive the
 * single context of their scope.
 */
using System.Runtime.InteropServices;
using ZendaVo.Application.Services;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Core.Interfaces.Services;
using ZendaVo.Core.Services;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Infrastructure.Repositories;
using ZendaVo.Infrastructure.Services;
using ZendaVo.Infrastructure.Services.Bluetooth;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace ZendaVo.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Call once at startup with a SQLite connection string. The Bluetooth implementation is chosen
    /// from the OS at the moment this runs: Windows gets WindowsBluetoothService, while Linux and
    /// every other platform get LinuxBluetoothService. The same collection is returned so calls can
    /// be chained.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, string connectionString)
    {
        // Logging
        services.AddLogging(b => b.AddSerilog(dispose: true));

        // EF Core
        services.AddDbContext<AppDbContext>(options =>
            options.UseSqlite(connectionString), ServiceLifetime.Scoped);

        // Repositories
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<ITemplateRepository, TemplateRepository>();
        services.AddScoped<IDeviceRepository, DeviceRepository>();
        services.AddScoped<IJobRepository, JobRepository>();
        services.AddScoped<IImportLogRepository, ImportLogRepository>();

        // Services
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<ITemplateService, TemplateService>();
        services.AddScoped<IDeviceService, DeviceService>();
        services.AddScoped<IConfigGenerationService, ConfigGenerationService>();
        services.AddScoped<IValidationService, ValidationService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddScoped<IDateTimeService, DateTimeService>();

        // Seeder
        services.AddScoped<DefaultTemplateSeeder>();

        // Bluetooth — platform-specific implementation
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            services.AddSingleton<IBluetoothService, WindowsBluetoothService>();
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            services.AddSingleton<IBluetoothService, LinuxBluetoothService>();
        else
            services.AddSingleton<IBluetoothService, LinuxBluetoothService>();

        // Session state — Singleton so CurrentUserService is shared across all scoped resolutions.
        services.AddSingleton<CurrentUserService>();
        // The factory forwards the interface to the concrete singleton, so injecting
        // CurrentUserService or ICurrentUserService yields the same object. Registering the
        // interface with its own implementation type would create a second, separate instance.
        services.AddSingleton<ICurrentUserService>(sp => sp.GetRequiredService<CurrentUserService>());

        return services;
    }
}
