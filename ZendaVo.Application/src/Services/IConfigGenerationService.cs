using ZendaVo.Application.DTOs.Generation;

namespace ZendaVo.Application.Services;

public interface IConfigGenerationService
{
    /// <summary>
    /// Generates for one device with caller-supplied parameters, writing under exportPath.
    /// </summary>
    Task<GenerationResult> GenerateForDeviceAsync(int templateId, DTOs.Devices.DeviceDto device, Dictionary<string, string> parameters, string exportPath, CancellationToken ct = default);
    /// <summary>
    /// Batch form of GenerateForDeviceAsync. Progress arrives as an int.
    /// </summary>
    Task<IEnumerable<GenerationResult>> GenerateForDevicesAsync(GenerationRequest request, IProgress<int>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Retourne le JSON généré pour un template sans écrire de fichier (aperçu).
    /// </summary>
    string PreviewJson(DTOs.Templates.TemplateDto template, Dictionary<string, string> parameters, DTOs.Devices.DeviceDto? device = null);
}
