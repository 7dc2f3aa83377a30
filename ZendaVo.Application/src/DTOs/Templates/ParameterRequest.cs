/*
 * Record with the same fields as ParameterDto, in the same order, minus Id.
 */
using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Templates;

/// <summary>
/// Record equality compares every field by value, so requests with equal fields are equal.
/// </summary>
public record ParameterRequest(
    string JsonPath,
    string ParameterName,
    string DisplayName,
    ParameterType ParameterType,
    bool IsRequired,
    bool IsPersonalizable,
    string? DefaultValue,
    string? MinValue,
    string? MaxValue,
    string? AllowedValues,
    string? ValidationRegex,
    string? Description,
    int ParameterOrder
);
