/*
 * Wraps a DeviceBackupSummary as a read-only row for one device, copying its fields once in the
 * constructor. The badge text and colours come only from the two backup flags, so they stay fixed
 * for the object's lifetime.
 */
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public class DeviceBackupItemViewModel
{
    public int DeviceId { get; }
    public string DeviceName { get; }
    public string DeviceInternalId { get; }
    public bool HasBackup { get; }
    public bool BackupIncludesCerts { get; }
    public bool HasGeneratedJson { get; }

    /// <summary>
    /// Certificates count only when HasBackup is true, so (false, true) falls to the default "Sin
    /// copia de seguridad" badge.
    /// </summary>
    public string BadgeLabel => (HasBackup, BackupIncludesCerts) switch
    {
        (true, true) => "conf.json + certificados",
        (true, false) => "Solo conf.json",
        _ => "Sin copia de seguridad",
    };

    /// <summary>
    /// The colour switches use the same cases as the label, so all three must change together.
    /// </summary>
    public string BadgeBackground => (HasBackup, BackupIncludesCerts) switch
    {
        (true, true) => "#E8F5E9",
        (true, false) => "#E3F2FD",
        _ => "#F5F5F5",
    };

    public string BadgeForeground => (HasBackup, BackupIncludesCerts) switch
    {
        (true, true) => "#2E7D32",
        (true, false) => "#1565C0",
        _ => "#757575",
    };

    public DeviceBackupItemViewModel(DeviceBackupSummary s)
    {
        DeviceId = s.DeviceId;
        DeviceName = s.DeviceName;
        DeviceInternalId = s.DeviceInternalId;
        HasBackup = s.HasBackup;
        BackupIncludesCerts = s.BackupIncludesCerts;
        HasGeneratedJson = s.HasGeneratedJson;
    }
}
