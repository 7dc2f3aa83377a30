/*
 * Declares template management: listing active templates, lookup by id, create, update, delete,
 * duplicate under a new name, and JSON file import and export.
 */
using ZendaVo.Application.DTOs.Templates;

namespace ZendaVo.Application.Services;

public interface ITemplateService
{
    Task<IEnumerable<TemplateDto>> GetAllActiveAsync(CancellationToken ct = default);
    Task<TemplateDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<TemplateDto> CreateAsync(CreateTemplateRequest request, CancellationToken ct = default);
    /// <summary>
    /// incrementVersion defaults to true and comes after the cancellation token, so callers that
    /// set it without a token must pass it by name.
    /// </summary>
    Task<TemplateDto> UpdateAsync(int id, UpdateTemplateRequest request, CancellationToken ct = default, bool incrementVersion = true);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<TemplateDto> DuplicateAsync(int id, string newName, CancellationToken ct = default);
    Task<TemplateDto> ImportFromJsonAsync(string filePath, CancellationToken ct = default);
    Task ExportToJsonAsync(int id, string filePath, CancellationToken ct = default);
}
