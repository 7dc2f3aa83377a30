/*
 * Declares settings access both as one whole settings object and as single string values read and
 * written by key.
 */
using ZendaVo.Application.DTOs.Settings;

namespace ZendaVo.Application.Services;

public interface ISettingsService
{
    Task<AppSettingsDto> GetAllAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettingsDto settings, CancellationToken ct = default);
    Task<string> GetAsync(string key, string defaultValue = "", CancellationToken ct = default);
    Task SetAsync(string key, string value, CancellationToken ct = default);
}
