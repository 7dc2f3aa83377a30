namespace ZendaVo.Application.Services;

/// <summary>
/// Gère le pipeline de sauvegarde :
///   1. Sauvegarde interne (BDD BLOB + ZIP chiffré)
///   2. Livraison vers dossier d'export (ZIP chiffré ou clair)
///   3. Récupération du mot de passe pour affichage
///   4. Consultation des sauvegardes (mot de passe + état fichiers)
/// </summary>
public interface IBackupService
{
    // ---- Sauvegarde ----
    Task CreateInternalBackupAsync(
        int deviceId,
        string confJsonContent,
        string vpnPrivateKeyPath, string vpnPublicKeyPath,
        string mqttCaCertPath, string mqttClientCertPath, string mqttClientKeyPath,
        CancellationToken ct = default);

    /// <summary>
    /// Second step of the pipeline above. It takes only the device id, so it works from the
    /// internal backup already stored for that device.
    /// </summary>
    Task<string> DeliverToExportFolderAsync(int deviceId, CancellationToken ct = default);

    // ---- Récupération mot de passe ----
    Task<string> GetZipPasswordAsync(int deviceId, CancellationToken ct = default);

    // ---- Consultation sauvegardes ----
    /// <summary>Résumé de toutes les sauvegardes (mot de passe + fichiers présents ou non).</summary>
    Task<IReadOnlyList<DeviceBackupSummary>> GetAllBackupSummariesAsync(CancellationToken ct = default);

    /// <summary>JSON brut sauvegardé à la création de l'index (base rétablissement).</summary>
    Task<string> ExportRawConfJsonAsync(int deviceId, CancellationToken ct = default);

    /// <summary>JSON du dernier ZIP généré (dernière configuration active).</summary>
    Task<string> ExportLastGeneratedConfJsonAsync(int deviceId, CancellationToken ct = default);

    /// <summary>Détails complets d'une sauvegarde : mot de passe + tous les chemins de fichiers.</summary>
    Task<BackupDetails> GetBackupDetailsAsync(int deviceId, CancellationToken ct = default);
}

/// <summary>DeviceId is the database key, DeviceInternalId the device's generated identifier.</summary>
public record DeviceBackupSummary(int DeviceId, string DeviceName, string DeviceInternalId,
    bool HasBackup, bool BackupIncludesCerts, bool HasGeneratedJson);

public record BackupDetails(string ConfJson, IReadOnlyList<string> CertFileNames);
