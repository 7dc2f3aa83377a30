/*
 * Manages configuration templates: it lists them, creates, updates, deletes and duplicates them,
 * and moves them to and from JSON files. Reads go through the template repository. Writes stamp
 * times from the clock service and user ids from the current-user service, then commit with a
 * single SaveChangesAsync. Results are mapped to DTOs whose sections and parameters are sorted by
 * their order fields. Duplicate and import build a new entity graph starting at version 1. The
 * private JSON classes define the file format that export writes and import reads, using one
 * shared set of camel-case serializer options with enums written as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Enums;
using ZendaVo.Core.Exceptions;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Core.Interfaces.Services;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Infrastructure.Services;

public class TemplateService : ITemplateService
{
    private readonly ITemplateRepository _templateRepo;
    /// <summary>
    /// Supplies UserId for CreatedBy and UpdatedBy, and Username for the ExportedBy field written
    /// on export.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// CreatedAt, UpdatedAt and ExportedAt all come from this clock. The import rename suffix is
    /// the one value taken from DateTime.UtcNow instead.
    /// </summary>
    private readonly IDateTimeService _clock;
    private readonly ILogger<TemplateService> _logger;

    public TemplateService(
        ITemplateRepository templateRepo,
        ICurrentUserService currentUser,
        IDateTimeService clock,
        ILogger<TemplateService> logger)
    {
        _templateRepo = templateRepo;
        _currentUser = currentUser;
        _clock = clock;
        _logger = logger;
    }

    // ── Queries ───────────────────────────────────────────────────────────

    public async Task<IEnumerable<TemplateDto>> GetAllActiveAsync(CancellationToken ct = default)
        => (await _templateRepo.GetActiveAsync(ct)).Select(t => ToDto(t, MapSections(t.Sections)));

    /// <summary>
    /// Loads the sections along with the template so MapSections can walk the parameters. A missing
    /// id returns null here, whereas update, delete, duplicate and export throw NotFoundException.
    /// </summary>
    public async Task<TemplateDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var t = await _templateRepo.GetWithSectionsAsync(id, ct);
        return t is null ? null : ToDto(t, MapSections(t.Sections));
    }

    // ── CRUD ──────────────────────────────────────────────────────────────

    public async Task<TemplateDto> CreateAsync(CreateTemplateRequest request, CancellationToken ct = default)
    {
        // Passes null as the second argument, while UpdateAsync passes the template's own id. The
        // check runs before anything is built, so a name clash leaves storage untouched.
        if (await _templateRepo.NameExistsAsync(request.TemplateName, null, ct))
            throw new DomainException($"A template named '{request.TemplateName}' already exists.");

        // One captured value fills both CreatedAt and UpdatedAt, so a new template starts with the
        // two equal.
        var now = _clock.UtcNow;
        var template = new ConfigurationTemplate
        {
            TemplateName = request.TemplateName,
            Description  = request.Description,
            Version      = 1,
            CreatedBy    = _currentUser.UserId,
            CreatedAt    = now,
            UpdatedAt    = now,
            IsActive     = true
        };

        // The log line and the returned DTO read template.Id only after SaveChangesAsync has run.
        await _templateRepo.AddAsync(template, ct);
        await _templateRepo.SaveChangesAsync(ct);

        _logger.LogInformation("Template '{Name}' created (id={Id}).", template.TemplateName, template.Id);
        // A newly created template has no sections yet, so an empty list is passed instead of
        // calling MapSections.
        return ToDto(template, []);
    }

    /// <summary>
    /// incrementVersion defaults to true, so a normal update moves version 3 to 4. Passing false
    /// rewrites the content but keeps the version number.
    /// </summary>
    public async Task<TemplateDto> UpdateAsync(
        int id, UpdateTemplateRequest request, CancellationToken ct = default, bool incrementVersion = true)
    {
        var template = await _templateRepo.GetWithSectionsAsync(id, ct)
                       ?? throw new NotFoundException(nameof(ConfigurationTemplate), id);

        // The uniqueness query runs only when the name really changes under an ordinal,
        // case-sensitive comparison. Keeping "Base" skips the query, but renaming "Base" to "base"
        // runs it.
        if (!string.Equals(template.TemplateName, request.TemplateName, StringComparison.Ordinal)
            && await _templateRepo.NameExistsAsync(request.TemplateName, id, ct))
            throw new DomainException($"A template named '{request.TemplateName}' already exists.");

        template.TemplateName = request.TemplateName;
        template.Description  = request.Description;
        if (incrementVersion)
            template.Version++;
        template.UpdatedAt    = _clock.UtcNow;
        template.UpdatedBy    = _currentUser.UserId;

        // The request must carry the complete section list: existing sections are cleared and
        // rebuilt from it. An empty list leaves the template with no sections, and every surviving
        // section comes back as a new entity.
        template.Sections.Clear();
        foreach (var sr in request.Sections)
            template.Sections.Add(BuildSection(sr));

        await _templateRepo.SaveChangesAsync(ct);
        _logger.LogInformation("Template {Id} ('{Name}') updated to v{Version}.", id, template.TemplateName, template.Version);
        // MapSections sorts by SectionOrder, so the returned sections can be in a different order
        // from the one the request listed.
        return ToDto(template, MapSections(template.Sections));
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // Sections are not needed here, so the plain GetByIdAsync load is used; the name is read
        // only for the log.
        var template = await _templateRepo.GetByIdAsync(id, ct)
                       ?? throw new NotFoundException(nameof(ConfigurationTemplate), id);

        // The job check runs before DeleteAsync, so nothing is removed or saved when generation
        // history exists.
        if (await _templateRepo.HasJobsAsync(id, ct))
            throw new DomainException("No se puede eliminar la plantilla porque tiene historial de generación asociado.");

        await _templateRepo.DeleteAsync(template, ct);
        await _templateRepo.SaveChangesAsync(ct);
        _logger.LogInformation("Template {Id} ('{Name}') deleted.", id, template.TemplateName);
    }

    /// <summary>
    /// The copy always starts at version 1 and active, with new timestamps and the current user as
    /// creator, whatever state the original is in.
    /// </summary>
    public async Task<TemplateDto> DuplicateAsync(int id, string newName, CancellationToken ct = default)
    {
        var original = await _templateRepo.GetWithSectionsAsync(id, ct)
                       ?? throw new NotFoundException(nameof(ConfigurationTemplate), id);

        // Unlike import, a name clash here fails outright instead of picking another name.
        if (await _templateRepo.NameExistsAsync(newName, null, ct))
            throw new DomainException($"A template named '{newName}' already exists.");

        var now = _clock.UtcNow;
        // CloneSection builds new section and parameter entities, so the copy shares no child
        // objects with the original. Sections are taken in SectionOrder order.
        var copy = new ConfigurationTemplate
        {
            TemplateName = newName,
            Description  = original.Description,
            Version      = 1,
            CreatedBy    = _currentUser.UserId,
            CreatedAt    = now,
            UpdatedAt    = now,
            IsActive     = true,
            Sections     = original.Sections
                             .OrderBy(s => s.SectionOrder)
                             .Select(CloneSection)
                             .ToList()
        };

        await _templateRepo.AddAsync(copy, ct);
        await _templateRepo.SaveChangesAsync(ct);

        _logger.LogInformation("Template {SourceId} duplicated as '{NewName}' (new id={NewId}).", id, newName, copy.Id);
        return ToDto(copy, MapSections(copy.Sections));
    }

    // ── Import / Export ───────────────────────────────────────────────────

    public async Task<TemplateDto> ImportFromJsonAsync(string filePath, CancellationToken ct = default)
    {
        // Checks that the file exists first, so a missing file surfaces as FileNotFoundException
        // carrying the path rather than as a later read error.
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Template file not found: {filePath}", filePath);

        var json = await File.ReadAllTextAsync(filePath, ct);

        TemplateFileJson? data;
        // Only JsonException is turned into a DomainException; I/O and cancellation errors
        // propagate unchanged.
        try   { data = JsonSerializer.Deserialize<TemplateFileJson>(json, JsonOpts); }
        catch (JsonException ex) { throw new DomainException($"Invalid template JSON: {ex.Message}"); }

        // data is null when the file holds the JSON literal null. Template stays null when the
        // "template" key is absent, despite its non-null declaration.
        if (data?.Template is null)
            throw new DomainException("Invalid template file: missing 'template' section.");

        var tpl = data.Template;

        if (string.IsNullOrWhiteSpace(tpl.Name))
            throw new DomainException("Invalid template file: template name is empty.");

        // Si el nombre ya existe, usar el nombre del archivo; si eso también existe, añadir timestamp
        var finalTemplateName = tpl.Name;
        // Name resolution example: a file named Base.json whose template name is taken becomes
        // "Base". If "Base" is also taken, it becomes "Base" followed by a UTC stamp in
        // yyyyMMdd_HHmmss format. Metadata from the file is never read here.
        if (await _templateRepo.NameExistsAsync(tpl.Name, null, ct))
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            finalTemplateName = await _templateRepo.NameExistsAsync(fileName, null, ct)
                ? $"{fileName} ({DateTime.UtcNow:yyyyMMdd_HHmmss})"
                : fileName;
        }

        var now      = _clock.UtcNow;
        // A missing sectionOrder or parameterOrder deserializes as -1 and falls back to the item's
        // position; a third section without an order gets 2. Explicit orders are kept as written.
        // Blank display names fall back to the parameter name, and missing descriptions become
        // empty strings.
        var template = new ConfigurationTemplate
        {
            TemplateName = finalTemplateName,
            Description  = tpl.Description ?? string.Empty,
            Version      = 1,
            CreatedBy    = _currentUser.UserId,
            CreatedAt    = now,
            UpdatedAt    = now,
            IsActive     = true,
            Sections     = (tpl.Sections ?? []).Select((s, i) => new TemplateSection
            {
                SectionType    = s.SectionType,
                SubsectionName = s.SubsectionName,
                Description    = s.Description ?? string.Empty,
                SectionOrder   = s.SectionOrder >= 0 ? s.SectionOrder : i,
                IsRequired     = s.IsRequired,
                Parameters     = (s.Parameters ?? []).Select((p, j) => new TemplateSectionParameter
                {
                    JsonPath          = p.JsonPath,
                    ParameterName     = p.ParameterName,
                    DisplayName       = string.IsNullOrWhiteSpace(p.DisplayName) ? p.ParameterName : p.DisplayName,
                    ParameterType     = p.ParameterType,
                    IsRequired        = p.IsRequired,
                    IsPersonalizable  = p.IsPersonalizable,
                    DefaultValue      = p.DefaultValue,
                    MinValue          = p.MinValue,
                    MaxValue          = p.MaxValue,
                    AllowedValues     = p.AllowedValues,
                    ValidationRegex   = p.ValidationRegex,
                    Description       = p.Description ?? string.Empty,
                    ParameterOrder    = p.ParameterOrder >= 0 ? p.ParameterOrder : j
                }).ToList()
            }).ToList()
        };

        // The whole template, section and parameter graph is added in one call and committed with
        // one save.
        await _templateRepo.AddAsync(template, ct);
        await _templateRepo.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Template '{Name}' imported from '{File}' (id={Id}).",
            template.TemplateName, Path.GetFileName(filePath), template.Id);
        return ToDto(template, MapSections(template.Sections));
    }

    public async Task ExportToJsonAsync(int id, string filePath, CancellationToken ct = default)
    {
        // Sections and parameters are written sorted by their order fields, so a later import
        // reproduces the same order even when positions would be used as the fallback.
        var template = await _templateRepo.GetWithSectionsAsync(id, ct)
                       ?? throw new NotFoundException(nameof(ConfigurationTemplate), id);

        var data = new TemplateFileJson
        {
            Template = new TemplateJson
            {
                Name        = template.TemplateName,
                Description = template.Description,
                Sections    = template.Sections
                    .OrderBy(s => s.SectionOrder)
                    .Select(s => new SectionJson
                    {
                        SectionType    = s.SectionType,
                        SubsectionName = s.SubsectionName,
                        Description    = s.Description,
                        SectionOrder   = s.SectionOrder,
                        IsRequired     = s.IsRequired,
                        Parameters     = s.Parameters
                            .OrderBy(p => p.ParameterOrder)
                            .Select(p => new ParameterJson
                            {
                                JsonPath         = p.JsonPath,
                                ParameterName    = p.ParameterName,
                                DisplayName      = p.DisplayName,
                                ParameterType    = p.ParameterType,
                                IsRequired       = p.IsRequired,
                                IsPersonalizable = p.IsPersonalizable,
                                DefaultValue     = p.DefaultValue,
                                MinValue         = p.MinValue,
                                MaxValue         = p.MaxValue,
                                AllowedValues    = p.AllowedValues,
                                ValidationRegex  = p.ValidationRegex,
                                Description      = p.Description,
                                ParameterOrder   = p.ParameterOrder
                            }).ToList()
                    }).ToList()
            },
            Metadata = new MetadataJson
            {
                ExportedAt = _clock.UtcNow,
                ExportedBy = _currentUser.Username,
                Version    = template.Version
            }
        };

        // Creates any missing parent folders. A bare file name gives an empty directory, so
        // nothing is created and the file is written relative to the current directory.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // WriteAllTextAsync replaces any existing file at that path.
        await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(data, JsonOpts), ct);
        _logger.LogInformation("Template {Id} exported to '{FilePath}'.", id, filePath);
    }

    // ── Private helpers ───────────────────────────────────────────────────

    private static TemplateDto ToDto(ConfigurationTemplate t, IEnumerable<TemplateSectionDto> sections)
        => new(t.Id, t.TemplateName, t.Description, t.Version,
               t.CreatedAt, t.UpdatedAt, t.IsActive, sections);

    /// <summary>
    /// No ToList is called, so the nested DTOs are built each time the returned sequence is
    /// enumerated, reading the entity collections at that moment. Sections are sorted by
    /// SectionOrder and each section's parameters by ParameterOrder.
    /// </summary>
    private static IEnumerable<TemplateSectionDto> MapSections(IEnumerable<TemplateSection> sections)
        => sections.OrderBy(s => s.SectionOrder).Select(s => new TemplateSectionDto(
            s.Id, s.SectionType, s.SubsectionName, s.Description, s.SectionOrder, s.IsRequired,
            s.Parameters.OrderBy(p => p.ParameterOrder).Select(p => new ParameterDto(
                p.Id, p.JsonPath, p.ParameterName, p.DisplayName, p.ParameterType,
                p.IsRequired, p.IsPersonalizable, p.DefaultValue, p.MinValue, p.MaxValue,
                p.AllowedValues, p.ValidationRegex, p.Description, p.ParameterOrder))));

    /// <summary>
    /// Used by UpdateAsync. Order values are taken from the request as given, with no positional
    /// fallback as import has.
    /// </summary>
    private static TemplateSection BuildSection(SectionRequest sr)
    {
        var section = new TemplateSection
        {
            SectionType    = sr.SectionType,
            SubsectionName = sr.SubsectionName,
            Description    = sr.Description,
            SectionOrder   = sr.SectionOrder,
            IsRequired     = sr.IsRequired
        };
        foreach (var pr in sr.Parameters)
            section.Parameters.Add(BuildParameter(pr));
        return section;
    }

    /// <summary>
    /// A blank or whitespace DisplayName falls back to ParameterName. All other values are copied
    /// straight from the request.
    /// </summary>
    private static TemplateSectionParameter BuildParameter(ParameterRequest pr) => new()
    {
        JsonPath         = pr.JsonPath,
        ParameterName    = pr.ParameterName,
        DisplayName      = string.IsNullOrWhiteSpace(pr.DisplayName) ? pr.ParameterName : pr.DisplayName,
        ParameterType    = pr.ParameterType,
        IsRequired       = pr.IsRequired,
        IsPersonalizable = pr.IsPersonalizable,
        DefaultValue     = pr.DefaultValue,
        MinValue         = pr.MinValue,
        MaxValue         = pr.MaxValue,
        AllowedValues    = pr.AllowedValues,
        ValidationRegex  = pr.ValidationRegex,
        Description      = pr.Description,
        ParameterOrder   = pr.ParameterOrder
    };

    /// <summary>
    /// Copies every field except Id, so the repository sees new child entities. Parameters are
    /// added in ParameterOrder order.
    /// </summary>
    private static TemplateSection CloneSection(TemplateSection s)
    {
        var clone = new TemplateSection
        {
            SectionType    = s.SectionType,
            SubsectionName = s.SubsectionName,
            Description    = s.Description,
            SectionOrder   = s.SectionOrder,
            IsRequired     = s.IsRequired
        };
        foreach (var p in s.Parameters.OrderBy(p => p.ParameterOrder))
        {
            clone.Parameters.Add(new TemplateSectionParameter
            {
                JsonPath         = p.JsonPath,
                ParameterName    = p.ParameterName,
                DisplayName      = p.DisplayName,
                ParameterType    = p.ParameterType,
                IsRequired       = p.IsRequired,
                IsPersonalizable = p.IsPersonalizable,
                DefaultValue     = p.DefaultValue,
                MinValue         = p.MinValue,
                MaxValue         = p.MaxValue,
                AllowedValues    = p.AllowedValues,
                ValidationRegex  = p.ValidationRegex,
                Description      = p.Description,
                ParameterOrder   = p.ParameterOrder
            });
        }
        return clone;
    }

    // ── JSON file DTOs (internal to this service) ─────────────────────────

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented       = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters          = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The root of the file format. With camel-case naming it reads and writes an object holding a
    /// "template" object and a "metadata" object.
    /// </summary>
    private class TemplateFileJson
    {
        public TemplateJson   Template { get; set; } = null!;
        public MetadataJson?  Metadata { get; set; }
    }

    private class TemplateJson
    {
        public string Name        { get; set; } = string.Empty;
        public string? Description { get; set; }
        public List<SectionJson>? Sections { get; set; }
    }

    private class SectionJson
    {
        public SectionType SectionType    { get; set; }
        public string SubsectionName      { get; set; } = string.Empty;
        public string? Description        { get; set; }
        /// <summary>
        /// -1 marks "not given" so import can use the list position instead. An explicit negative
        /// value in the file gets the same fallback.
        /// </summary>
        public int    SectionOrder        { get; set; } = -1;
        /// <summary>
        /// A section defaults to required when the field is omitted, whereas a parameter's
        /// IsRequired defaults to false.
        /// </summary>
        public bool   IsRequired          { get; set; } = true;
        public List<ParameterJson>? Parameters { get; set; }
    }

    private class ParameterJson
    {
        public string  JsonPath          { get; set; } = string.Empty;
        public string  ParameterName     { get; set; } = string.Empty;
        public string? DisplayName       { get; set; }
        public ParameterType ParameterType { get; set; }
        public bool    IsRequired        { get; set; }
        public bool    IsPersonalizable  { get; set; }
        public string? DefaultValue      { get; set; }
        public string? MinValue          { get; set; }
        public string? MaxValue          { get; set; }
        public string? AllowedValues     { get; set; }
        public string? ValidationRegex   { get; set; }
        public string? Description       { get; set; }
        /// <summary>
        /// Same -1 sentinel as SectionOrder; import replaces it with the parameter's index within
        /// its section.
        /// </summary>
        public int     ParameterOrder    { get; set; } = -1;
    }

    /// <summary>
    /// Filled in on export with the time, the user and the template version. Import deserializes it
    /// but does not use it, so an imported template starts at version 1.
    /// </summary>
    private class MetadataJson
    {
        public DateTime ExportedAt { get; set; }
        public string   ExportedBy { get; set; } = string.Empty;
        public int      Version    { get; set; }
    }
}
