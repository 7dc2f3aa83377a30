using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Validation;

namespace ZendaVo.Application.DTOs.Generation;

public class GenerationRequest
{
    public int TemplateId { get; init; }
    public IEnumerable<DeviceDto> Devices { get; init; } = [];
    /// <summary>Values for every device, keyed by JsonPath or parameter name.</summary>
    public Dictionary<string, string> SharedParameters { get; init; } = new();
    /// <summary>Per-device values keyed by DeviceDto.Id; they win over the shared ones.</summary>
    public Dictionary<int, Dictionary<string, string>> DeviceOverrides { get; init; } = new();
    /// <summary>With no path nothing is written to disk.</summary>
    public string? ExportPath { get; init; }
    public string? FolderPrefix { get; init; }
    public bool GenerateZip { get; init; } = true;
}

public class GenerationResult
{
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? JsonContent { get; init; }
    public string? ErrorMessage { get; init; }
    public ValidationResult? Validation { get; init; }
}
