namespace ZendaVo.Application.DTOs.Settings;

/// <summary>
/// ZipCustomSalt travels in the same record as the display settings.
/// </summary>
public record AppSettingsDto(string Theme, string Language, string ExportPath, string LogLevel, string ZipCustomSalt);
