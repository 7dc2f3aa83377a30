/*
 * Record carrying a device's editable fields, where each of the five feature flags defaults to
 * false when a caller omits it.
 */
namespace ZendaVo.Application.DTOs.Devices;

public record UpdateDeviceRequest(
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
