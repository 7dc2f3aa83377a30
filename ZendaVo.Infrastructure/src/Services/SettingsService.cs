/*
 * Keeps application settings as key/value rows in the ApplicationSettings table and falls back to
 * fixed defaults for keys that are missing. GetAllAsync reads five keys with one query each and
 * packs them into an AppSettingsDto. SaveAsync writes the same five keys through SetAsync and then
 * commits them all with a single SaveChangesAsync call. SetAsync only stages changes on the shared
 * context, so a direct caller must save the context itself.
 */
using ZendaVo.Application.DTOs.Settings;
using ZendaVo.Core.Entities;
using ZendaVo.Infrastructure.Data;
using ZendaVo.Application.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Infrastructure.Services;

public class SettingsService : ISettingsService
{
    private readonly AppDbContext _context;
    private readonly Microsoft.Extensions.Logging.ILogger<SettingsService> _logger;

    public SettingsService(AppDbContext context, Microsoft.Extensions.Logging.ILogger<SettingsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AppSettingsDto> GetAllAsync(CancellationToken ct = default)
    {
        var theme     = await GetAsync("theme",      "Light",            ct);
        var language  = await GetAsync("language",   "en",               ct);
        var exportPath = await GetAsync("exportPath", GetDefaultExportPath(), ct);
        var logLevel   = await GetAsync("logLevel",  "Information",       ct);
        var zipSalt    = await GetAsync("zipCustomSalt", "",            ct);
        return new AppSettingsDto(theme, language, exportPath, logLevel, zipSalt);
    }

    public async Task SaveAsync(AppSettingsDto settings, CancellationToken ct = default)
    {
        await SetAsync("theme",      settings.Theme,       ct);
        await SetAsync("language",   settings.Language,    ct);
        await SetAsync("exportPath", settings.ExportPath,   ct);
        await SetAsync("logLevel",   settings.LogLevel,     ct);
        await SetAsync("zipCustomSalt", settings.ZipCustomSalt, ct);
        // One commit covers all five staged adds or updates. Without it, nothing reaches the
        // database.
        await _context.SaveChangesAsync(ct);
        _logger.LogInformation("Settings saved — Theme: {Theme}, Language: {Language}, LogLevel: {LogLevel}.",
            settings.Theme, settings.Language, settings.LogLevel);
    }

    public async Task<string> GetAsync(string key, string defaultValue = "", CancellationToken ct = default)
    {
        var setting = await _context.ApplicationSettings
            .FirstOrDefaultAsync(s => s.SettingKey == key, ct);
        // A row whose value is null also yields the default. A stored empty string is returned as
        // is.
        return setting?.SettingValue ?? defaultValue;
    }

    /// <summary>
    /// Joins the user profile folder with Downloads. It runs on every GetAllAsync call because it
    /// is passed as an argument, even when a stored value exists.
    /// </summary>
    private static string GetDefaultExportPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        var setting = await _context.ApplicationSettings
            .FirstOrDefaultAsync(s => s.SettingKey == key, ct);
        // An unknown key adds a new row, and a known key is updated in place. Both set UpdatedAt
        // to the current UTC time.
        if (setting is null)
        {
            _context.ApplicationSettings.Add(new ApplicationSettings
            {
                SettingKey = key,
                SettingValue = value,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            setting.SettingValue = value;
            setting.UpdatedAt = DateTime.UtcNow;
        }
    }
}
