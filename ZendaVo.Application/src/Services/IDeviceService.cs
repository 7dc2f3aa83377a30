/*
 * Declares device listing, lookups by string device id or by name, create, update and delete keyed
 * by integer id, and CSV import.
 */
using ZendaVo.Application.DTOs.Devices;

namespace ZendaVo.Application.Services;


public interface IDeviceService
{
    Task<IEnumerable<DeviceDto>> GetAllAsync(CancellationToken ct = default);
    Task<DeviceDto> GetByDeviceIdAsync(string deviceId, CancellationToken ct = default);
    Task<DeviceDto> GetByNameAsync(string name, CancellationToken ct = default);
    Task<DeviceDto> CreateAsync(CreateDeviceRequest request, CancellationToken ct = default);
    Task<DeviceDto> UpdateAsync(int id, UpdateDeviceRequest request, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<CsvImportResultDto> ImportFromCsvAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// Returns a parse result, which is a separate type from the import result of
    /// ImportFromCsvAsync.
    /// </summary>
    Task<ParsedCsvResultDto> ParseCsvAsync(string filePath, CancellationToken ct = default);
}
