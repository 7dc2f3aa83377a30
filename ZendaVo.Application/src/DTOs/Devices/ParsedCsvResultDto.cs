/*
 * Record pairing parsed devices with a total row count, an error count and messages.
 */
namespace ZendaVo.Application.DTOs.Devices;

public record ParsedCsvResultDto(
    IReadOnlyList<DeviceDto> Devices,
    int TotalRows,
    int Errors,
    IReadOnlyList<string> ErrorMessages
);
