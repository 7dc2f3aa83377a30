using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Templates;

public record TemplateDto(
    int Id,
    string TemplateName,
    string Description,
    int Version,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool IsActive,
    IEnumerable<TemplateSectionDto> Sections
);

public record TemplateSectionDto(
    int Id,
    SectionType SectionType,
    string SubsectionName,
    string? Description,
    int SectionOrder,
    bool IsRequired,
    IEnumerable<ParameterDto> Parameters
);

public record CreateTemplateRequest(string TemplateName, string Description);

/// <summary>
/// Unlike CreateTemplateRequest, this carries the template's whole section list.
/// </summary>
public record UpdateTemplateRequest(string TemplateName, string Description, IList<SectionRequest> Sections);
