/*
 * Immutable record carrying one stored template parameter: its Id, JSON path, type, flags, limits
 * and ordering.
 */
using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Templates;

/// <summary>
/// Limits and defaults stay strings whatever the ParameterType.
/// </summary>
public record ParameterDto(
    int Id,
    string JsonPath, // e.g., "system.rtc.ntp_server"
    string ParameterName, // e.g., "ntp_server"
    string DisplayName,
    ParameterType ParameterType,
    bool IsRequired,
    bool IsPersonalizable,
    string? DefaultValue,
    string? MinValue,
    string? MaxValue,
    string? AllowedValues, // JSON array string
    string? ValidationRegex,
    string? Description,
    int ParameterOrder
);
