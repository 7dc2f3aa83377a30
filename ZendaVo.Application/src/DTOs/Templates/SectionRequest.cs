/*
 * Record bundling one section's settings with its parameter requests.
 */
using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Templates;

/// <summary>
/// Equality compares Parameters by list reference, not by contents.
/// </summary>
public record SectionRequest(
    SectionType SectionType,
    string? SubsectionName,
    string? Description,
    int SectionOrder,
    bool IsRequired,
    IList<ParameterRequest> Parameters
);
