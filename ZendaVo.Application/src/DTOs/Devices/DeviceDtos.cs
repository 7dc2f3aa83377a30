namespace ZendaVo.Application.DTOs.Devices;

/// <summary>
/// Carries none of the backup state or ZipSeed held on Device.
/// </summary>
public record DeviceDto(
    int Id,
    string DeviceId,
    string Name,
    string Description,
    long Number,
    string Location,
    string PortLabel,
    bool EnableLastGasp,
    bool EnableTempAlert,
    bool EnableSwitchAlert,
    bool EnableVpn,
    bool EnableMqtt
);

/// <summary>
/// Mirrors UpdateDeviceRequest; any feature flag left out defaults to false.
/// </summary>
public record CreateDeviceRequest(
    string Name,
    string Description,
    long Number,
    string Location,
    string PortLabel,
    bool EnableLastGasp = false,
    bool EnableTempAlert = false,
    bool EnableSwitchAlert = false,
    bool EnableVpn = false,
    bool EnableMqtt = false
);

public record CsvImportResultDto(
    int TotalRows,
    int Imported,
    int Errors,
    IReadOnlyList<string> ErrorMessages
);
