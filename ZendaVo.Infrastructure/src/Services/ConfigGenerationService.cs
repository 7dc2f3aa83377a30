using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Generation;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.DTOs.Validation;
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Core.Enums;
using ZendaVo.Core.Exceptions;
using ZendaVo.Core.Interfaces.Repositories;
using ZendaVo.Core.Interfaces.Services;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Infrastructure.Services;

/// <summary>
/// Generates JSON configuration files for ZenleMex devices by rendering
/// parameter values from a template into a structured JSON document.
/// </summary>
/// <remarks>
/// <para>
/// <b>Generation pipeline per device</b>:
/// </para>
/// <list type="number">
///   <item>Load the template and its sections (the preview path receives an
///   already mapped template — no DB round-trip).</item>
///   <item>For each parameter, resolve the value:
///   per-device override → shared default → parameter's <c>DefaultValue</c>.</item>
///   <item>Build a nested <see cref="Dictionary{TKey,TValue}"/> from the
///   parameter's <c>json_path</c> (e.g. <c>connectivity.LTE.enable_LTE</c>).</item>
///   <item>Serialize to a JSON string.</item>
///   <item>Optionally write to
///   <c>{exportPath}/{deviceId}/conf.json</c>.</item>
/// </list>
/// <para>
/// <b>Parameter resolution order</b> (highest → lowest priority):
/// </para>
/// <list type="number">
///   <item>Per-device override in <see cref="GenerationRequest.DeviceOverrides"/>.</item>
///   <item>Shared value in <see cref="GenerationRequest.SharedParameters"/>.</item>
///   <item>Parameter's <c>DefaultValue</c> from the template definition.</item>
/// </list>
/// <para>
/// Values are type-coerced into the appropriate JSON scalar:
/// <c>bool</c> / <c>int</c> / <c>long</c> / <c>string</c>.
/// </para>
/// </remarks>
public class ConfigGenerationService : IConfigGenerationService
{
    private readonly ITemplateRepository _templateRepo;
    private readonly IJobRepository _jobRepo;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeService _clock;
    private readonly IValidationService _validationService;
    private readonly ILogger<ConfigGenerationService> _logger;

    public ConfigGenerationService(
        ITemplateRepository templateRepo,
        IJobRepository jobRepo,
        ICurrentUserService currentUser,
        IDateTimeService clock,
        IValidationService validationService,
        ILogger<ConfigGenerationService> logger)
    {
        _templateRepo = templateRepo;
        _jobRepo = jobRepo;
        _currentUser = currentUser;
        _clock = clock;
        _validationService = validationService;
        _logger = logger;
    }

    // ── Public API ──────────────────────────────────────────────────────────

    /// <inheritdoc/>
    /// <remarks>
    /// Calls the internal overload with <c>generateZip</c> = <c>true</c>
    /// so every device folder gets a <c>&lt;Name&gt;_conf_only.zip</c>.
    /// </remarks>
    public Task<GenerationResult> GenerateForDeviceAsync(
        int templateId,
        DeviceDto device,
        Dictionary<string, string> parameters,
        string? exportPath,
        CancellationToken ct = default)
        => GenerateForDeviceInternalAsync(templateId, device, parameters, exportPath,
                                          generateZip: true, ct);

    /// <summary>
    /// Core generation work-unit. <paramref name="generateZip"/> controls whether
    /// a <c>&lt;Name&gt;_conf_only.zip</c> is created alongside the raw JSON file.
    /// </summary>
    /// <remarks>
    /// The bulk <see cref="GenerateForDevicesAsync"/> path passes the request's
    /// <c>GenerateZip</c> flag.
    /// </remarks>
    private async Task<GenerationResult> GenerateForDeviceInternalAsync(
        int templateId,
        DeviceDto device,
        Dictionary<string, string> parameters,
        string? exportPath,
        bool generateZip,
        CancellationToken ct = default)
    {
        // The template is loaded outside the try block, so a missing template throws
        // NotFoundException to the caller instead of becoming a failed result. In the bulk loop
        // this stops the whole run.
        var template = await _templateRepo.GetWithSectionsAsync(templateId, ct)
            ?? throw new NotFoundException(nameof(Core.Entities.ConfigurationTemplate), templateId);

        var dto = MapToDto(template);

        _logger.LogInformation(
            "Generating conf.json for device '{DeviceId}' (template={TemplateId}).",
            device.DeviceId, templateId);

        // Any exception from here on, including file, zip, save or cancellation errors, is turned
        // into a failed GenerationResult rather than propagated.
        try
        {
            // ── 1. Build JSON ─────────────────────────────────────────────────
            var json = BuildConfigJson(dto, parameters, device);

            // ── 2. Validate ───────────────────────────────────────────────────
            var validation = _validationService.ValidateJson(json);

            // ── 3. Save to file (per-device subfolder + _conf_only.zip) ────────
            string? filePath = null;
            // A null or blank export path keeps the output in memory only. filePath then stays
            // null, and the job records no path.
            if (!string.IsNullOrWhiteSpace(exportPath))
            {
                // DeviceId is used as the folder name exactly as given.
                var deviceFolder = Path.Combine(exportPath, device.DeviceId);
                Directory.CreateDirectory(deviceFolder);
                filePath = Path.Combine(deviceFolder, "conf.json");
                // Encoding.UTF8 writes a byte-order mark at the start of conf.json.
                await File.WriteAllTextAsync(filePath, json, Encoding.UTF8, ct);

                // ── 4. ZIP (<name>_conf_only.zip) ─────────────────────────────
                // Only when requested.
                if (generateZip)
                {
                    // Name is used in the file name as given. An earlier zip of this device is
                    // replaced, since ZipArchiveMode.Create fails on an existing file.
                    var zipPath = Path.Combine(deviceFolder, $"{device.Name}_conf_only.zip");
                    File.Delete(zipPath);
                    using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                    // The entry is read back from the file just written, so the zip holds the same
                    // bytes as conf.json.
                    zip.CreateEntryFromFile(filePath, "conf.json");
                }
            }

            // ── 5. Record job ─────────────────────────────────────────────────
            var now = _clock.UtcNow;
            // A job is recorded even when validation fails; Status is then Failed. GeneratedAt and
            // CompletedAt share one timestamp.
            var job = new ConfigurationJob
            {
                DeviceId = device.Id,
                TemplateId = templateId,
                UserId = _currentUser.UserId,
                Status = validation.IsValid ? JobStatus.Completed : JobStatus.Failed,
                GeneratedJsonPath = filePath,
                GeneratedJsonContent = json,
                GeneratedAt = now,
                CompletedAt = now,
                ErrorMessage = validation.IsValid
                    ? null
                    : string.Join("; ", validation.Issues
                        .Where(i => i.Severity == ValidationSeverity.Error)
                        .Select(i => i.Message)),
            };

            // If saving throws, the catch below reports failure, but conf.json and the zip stay on
            // disk.
            await _jobRepo.AddAsync(job, ct);
            await _jobRepo.SaveChangesAsync(ct);

            if (validation.IsValid)
            {
                _logger.LogInformation(
                    "conf.json generated for '{DeviceId}' → {FilePath}.",
                    device.DeviceId, filePath ?? "(in-memory)");
            }
            else
            {
                _logger.LogWarning(
                    "conf.json for '{DeviceId}' has {ErrorCount} validation error(s).",
                    device.DeviceId,
                    validation.Issues.Count(i => i.Severity == ValidationSeverity.Error));
            }

            // Success follows validation only. An invalid document is still written to disk and
            // recorded.
            return new GenerationResult
            {
                DeviceId = device.DeviceId,
                DeviceName = device.Name,
                Success = validation.IsValid,
                FilePath = filePath,
                JsonContent = json,
                ErrorMessage = job.ErrorMessage,
                Validation = validation,
            };
        }
        catch (Exception ex)
        {
            // Failure results carry no FilePath, JsonContent or Validation.
            _logger.LogError(ex, "Failed to generate conf.json for device '{DeviceId}'.", device.DeviceId);
            return new GenerationResult
            {
                DeviceId = device.DeviceId,
                DeviceName = device.Name,
                Success = false,
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<GenerationResult>> GenerateForDevicesAsync(
        GenerationRequest request,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<GenerationResult>();
        // The device list is materialized once so that the total and the loop see the same
        // devices.
        var deviceList = request.Devices.ToList();
        var total = deviceList.Count;
        var count = 0;

        _logger.LogInformation(
            "Starting bulk generation for {Count} device(s).", total);

        // ── Create a timestamped sub-folder for this generation run ──────────
        // Format: {prefix}_yyyyMMdd_HHmmss  (prefix defaults to "conf")
        // All device sub-folders live inside this run folder
        // so successive generations never overwrite each other.
        string? effectiveExportPath = request.ExportPath;
        // With no export path, every device is generated in memory and no run folder is created.
        if (!string.IsNullOrWhiteSpace(request.ExportPath))
        {
            var ts         = _clock.UtcNow.ToString("yyyyMMdd_HHmmss");
            var prefix     = string.IsNullOrWhiteSpace(request.FolderPrefix) ? "conf" : request.FolderPrefix;
            // For example, prefix "site" gives "site_yyyyMMdd_HHmmss". The timestamp has
            // one-second resolution, so two runs with the same prefix in the same second share a
            // folder and their zip creation collides.
            var runFolder  = Path.Combine(request.ExportPath, $"{prefix}_{ts}");
            Directory.CreateDirectory(runFolder);
            effectiveExportPath = runFolder;
        }

        foreach (var device in deviceList)
        {
            // Cancellation is checked between devices. Output already written for earlier devices
            // is kept.
            ct.ThrowIfCancellationRequested();

            // Merge shared parameters with any per-device overrides.
            var mergedParams = MergeParameters(
                request.SharedParameters,
                request.DeviceOverrides.TryGetValue(device.Id, out var perDevice)
                    ? perDevice
                    : new Dictionary<string, string>());

            // A missing template throws here on the first device, and the results gathered so far
            // are not returned.
            var result = await GenerateForDeviceInternalAsync(
                request.TemplateId, device, mergedParams, effectiveExportPath, request.GenerateZip, ct);
            results.Add(result);

            // Integer percentage. With 3 devices this reports 33, 66, 100. total is at least 1
            // inside the loop.
            progress?.Report(++count * 100 / total);
        }

        _logger.LogInformation(
            "Bulk generation complete: {Success}/{Total} succeeded.",
            results.Count(r => r.Success), total);

        return results;
    }

    /// <inheritdoc/>
    public string PreviewJson(
        TemplateDto template,
        Dictionary<string, string> parameters,
        DeviceDto? device = null)
        => BuildConfigJson(template, parameters, device, JsonOptsWithIndent);

    /// <inheritdoc/>
    /// <remarks>
    /// Calls <see cref="BuildConfigJson"/> with <see cref="JsonOptsMinified"/> so the
    /// output has no indentation.
    /// </remarks>
    public string PreviewJsonMinified(
        TemplateDto template,
        Dictionary<string, string> parameters,
        DeviceDto? device = null)
        => BuildConfigJson(template, parameters, device, JsonOptsMinified);

    // ── Shared / private helpers ─────────────────────────────────────────────

    /// <summary>
    /// Serializes the filled parameter values into the device's <c>conf.json</c>
    /// shape. Exposed <c>internal</c> so other generators can reuse it.
    /// </summary>
    internal static string BuildConfigJson(
        TemplateDto template,
        Dictionary<string, string> parameters,
        DeviceDto? device,
        JsonSerializerOptions? jsonOpts = null)
    {
        // Preview and generation both default to compact output unless options are passed.
        jsonOpts ??= JsonOptsMinified;

        // Single shared root. Using `object?` values lets us hold nested dictionaries
        // AND scalar boxed values at any depth through one structure.
        var configTree = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Always create the four top-level `connectivity` children so downstream
        // consumers get a consistent shape (even when the template doesn't
        // populate a given child).
        configTree["system"] = new Dictionary<string, object?>(StringComparer.Ordinal);
        configTree["connectivity"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["LTE"] = new Dictionary<string, object?>(StringComparer.Ordinal),
            ["vpn"] = new Dictionary<string, object?>(StringComparer.Ordinal),
            ["bridge"] = new Dictionary<string, object?>(StringComparer.Ordinal),
            ["mqtt"] = new Dictionary<string, object?>(StringComparer.Ordinal),
        };
        configTree["notification"] = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Sections are processed in the order given. A later parameter with the same JsonPath
        // overwrites an earlier one.
        foreach (var section in template.Sections)
        {
            // Parameters are ordered by ParameterOrder within each section, so the last writer of
            // a shared path is deterministic.
            foreach (var param in section.Parameters.OrderBy(p => p.ParameterOrder))
            {
                // Prefer the user-supplied value, fall back to the template default.
                // Keys may arrive either as the `JsonPath` (dot-path,
                // e.g. "connectivity.LTE.enable_LTE") or as the parameter name.
                // We accept both so templates that define params with only one
                // or the other still resolve to a concrete value.
                string? rawValue;
                // A key matching JsonPath wins over a key matching ParameterName when both are
                // present.
                if (parameters.TryGetValue(param.JsonPath, out var byJsonPath))
                    rawValue = byJsonPath;
                else if (parameters.TryGetValue(param.ParameterName, out var byName))
                    rawValue = byName;
                else
                    rawValue = param.DefaultValue ?? (param.ParameterType switch
                    {
                        ParameterType.Boolean => "false",
                        ParameterType.String => "",
                        _ => null,
                    });

                // Integer, Long, Double and other non-string types with no value anywhere are left
                // out of the tree entirely.
                if (rawValue is null)
                {
                    // No value anywhere — skip rather than emit `null` keys in
                    // conf.json. Strings/booleans still get an explicit empty
                    // value so the device schema sees the key it expects.
                    if (param.ParameterType is not (ParameterType.String or ParameterType.Boolean))
                        continue;
                    // Only String and Boolean reach this line. Boolean "" becomes false in
                    // ParseBool.
                    rawValue = string.Empty;
                }

                // Unparseable Integer or Long input becomes 0 rather than an error.
                var jsonValue = ConvertToJsonValue(rawValue, param.ParameterType);

                // Navigate / create the nested dictionary path.
                SetNestedValue(configTree, param.JsonPath, jsonValue);
            }
        }

        // Fold in the per-device fields that don't live in the TemplateParameter
        // schema (identity + notification/connectivity toggles).
        if (device is not null)
        {
            // Custom identifier (nested under system.custom_identifier).
            SetNestedValue(configTree, "system.custom_identifier.name",        device.Name);
            // Device fields are written after all template parameters, so they overwrite any
            // template value at the same path. Null properties are written as JSON null.
            SetNestedValue(configTree, "system.custom_identifier.description", device.Description);
            SetNestedValue(configTree, "system.custom_identifier.number",      device.Number);
            SetNestedValue(configTree, "system.custom_identifier.location",    device.Location);
            SetNestedValue(configTree, "system.custom_identifier.port_label",  device.PortLabel);

            // Notifications.
            SetNestedValue(configTree, "notification.last_gasp.enable_last_gasp",   device.EnableLastGasp);
            SetNestedValue(configTree, "notification.temp.enable_temp_alert",       device.EnableTempAlert);
            SetNestedValue(configTree, "notification.switch.enable_switch_alert",   device.EnableSwitchAlert);

            // Connectivity toggles that aren't part of the per-parameter list.
            SetNestedValue(configTree, "connectivity.vpn.enable_vpn",   device.EnableVpn);
            SetNestedValue(configTree, "connectivity.mqtt.enable_mqtt", device.EnableMqtt);
        }

        // The dictionaries serialize as nested JSON objects, with keys in insertion order.
        return JsonSerializer.Serialize(configTree, jsonOpts);
    }

    /// <summary>
    /// Interprets the raw string value using the parameter type and returns
    /// a .NET type that will serialize to the correct JSON scalar.
    /// </summary>
    private static object? ConvertToJsonValue(string raw, ParameterType type) => type switch
    {
        ParameterType.Integer => int.TryParse(raw, out var i) ? i : 0,
        ParameterType.Long => long.TryParse(raw, out var l) ? l : 0L,
        ParameterType.Boolean => ParseBool(raw),
        ParameterType.Double => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (object)raw,
        _ => raw,   // Other types → keep as string
    };

    /// <summary>
    /// Sets a value deep inside a nested dictionary structure using a dot-path key.
    /// Intermediate nodes are created as new <see cref="Dictionary{TKey,TValue}"/> instances
    /// unless they already exist.
    /// </summary>
    /// <example>
    /// SetNestedValue(root, "connectivity.LTE.enable_LTE", true)
    /// → root["connectivity"]["LTE"]["enable_LTE"] = true
    /// </example>
    private static void SetNestedValue(
        Dictionary<string, object?> node, string path, object? value)
    {
        // A path with no dot sets a root key directly. Empty segments, as in "a..b", become ""
        // keys.
        var parts = path.Split('.');
        var current = node;

        for (var i = 0; i < parts.Length - 1; i++)
        {
            // A scalar already sitting on the path is replaced by a new dictionary, and its value
            // is lost.
            if (!current.TryGetValue(parts[i], out var child) ||
                child is not Dictionary<string, object?> childDict)
            {
                childDict = new Dictionary<string, object?>(StringComparer.Ordinal);
                current[parts[i]] = childDict;
            }
            current = childDict;
        }

        // The leaf is always overwritten, with no check for an existing value.
        current[parts[^1]] = value;
    }

    /// <summary>
    /// Merges shared parameters with per-device overrides.
    /// Device overrides take priority.
    /// </summary>
    private static Dictionary<string, string> MergeParameters(
        Dictionary<string, string> shared,
        Dictionary<string, string> deviceOverrides)
    {
        // This returns the shared dictionary itself, so every device without overrides gets the
        // same instance. Callers must not mutate it.
        if (deviceOverrides.Count == 0)
            return shared;

        // The copy keeps the comparer of the shared dictionary, so override keys match under the
        // same rules.
        var merged = new Dictionary<string, string>(shared);
        foreach (var (key, value) in deviceOverrides)
            merged[key] = value;

        return merged;
    }

    /// <summary>Maps an EF entity to a DTO.</summary>
    private static TemplateDto MapToDto(ConfigurationTemplate t) => new(
        t.Id, t.TemplateName, t.Description, t.Version,
        t.CreatedAt, t.UpdatedAt, t.IsActive,
        t.Sections.OrderBy(s => s.SectionOrder).Select(s => new TemplateSectionDto(
            s.Id, s.SectionType, s.SubsectionName, s.Description,
            s.SectionOrder, s.IsRequired,
            s.Parameters.OrderBy(p => p.ParameterOrder).Select(p => new ParameterDto(
                p.Id, p.JsonPath, p.ParameterName, p.DisplayName,
                p.ParameterType, p.IsRequired, p.IsPersonalizable,
                p.DefaultValue, p.MinValue, p.MaxValue,
                p.AllowedValues, p.ValidationRegex, p.Description, p.ParameterOrder))
        )));

    /// <summary>
    /// Parses a boolean value. Accepts "true"/"false" (any case), "1" and
    /// "yes" (any case) as true; everything else is false.
    /// </summary>
    private static bool ParseBool(string raw)
    {
        // bool.TryParse accepts "true"/"false" in any case. "1" must match exactly, so " 1" is
        // false.
        if (bool.TryParse(raw, out var b)) return b;
        return raw is "1" || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    // ── Cached serializer options ────────────────────────────────────────────
    // Reused across every call to BuildConfigJson.
    private static readonly JsonSerializerOptions JsonOptsWithIndent = new() { WriteIndented = true };
    /// <summary>
    /// JsonSerializerOptions is immutable after first use, so one static instance can serve all
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptsMinified   = new() { WriteIndented = false };
}
