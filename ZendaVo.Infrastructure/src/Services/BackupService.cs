/*
 * Keeps one backup folder per device under the application-data directory and exports from it.
 * CreateInternalBackupAsync writes conf.json and optional certificate copies there, and persists
 * the device's HasBackup, BackupIncludesCerts and random ZipSeed. The folder-based export and
 * detail methods need that state and otherwise throw or return null. Zip exports are AES-encrypted
 * with a password derived by PBKDF2 from the seed, the zipCustomSalt setting and the string
 * DeviceId, so GetZipPasswordAsync can rebuild it later.
 */
using ZendaVo.Application.Services;
using ZendaVo.Core.Entities;
using ZendaVo.Infrastructure.Data;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace ZendaVo.Infrastructure.Services;

public class BackupService : IBackupService
{
    /// <summary>
    /// Resolves to &lt;ApplicationData&gt;/ZendaVo/backups. Each device's folder is named by its
    /// string DeviceId, not by the integer key that the methods take as deviceId.
    /// </summary>
    private static readonly string BackupRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZendaVo", "backups");

    private readonly AppDbContext _context;
    private readonly ISettingsService _settings;
    private readonly ILogger<BackupService> _logger;

    public BackupService(
        AppDbContext context,
        ISettingsService settings,
        ILogger<BackupService> logger)
    {
        _context = context;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Null or empty paths are ignored, and an unknown device id throws. The seed is only assigned
    /// in memory and is stored by the final SaveChangesAsync, so an exception while writing files
    /// leaves no seed saved.
    /// </summary>
    public async Task CreateInternalBackupAsync(
        int deviceId,
        string confJsonContent,
        string? vpnPrivateKeyPath,
        string? vpnPublicKeyPath,
        string? mqttCaCertPath,
        string? mqttClientCertPath,
        string? mqttClientKeyPath,
        CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct)
            ?? throw new InvalidOperationException($"Device {deviceId} not found.");

        // Generate seed on first backup only — fixed for device lifetime
        if (device.ZipSeed is null || device.ZipSeed.Length == 0)
            device.ZipSeed = RandomNumberGenerator.GetBytes(16);

        Directory.CreateDirectory(Path.Combine(BackupRoot, device.DeviceId));

        var backupDir = Path.Combine(BackupRoot, device.DeviceId);
        await File.WriteAllTextAsync(Path.Combine(backupDir, "conf.json"), confJsonContent, ct);

        var certPairs = new[]
            {
                vpnPrivateKeyPath, vpnPublicKeyPath,
                mqttCaCertPath, mqttClientCertPath, mqttClientKeyPath
            }.Where(p => !string.IsNullOrEmpty(p))
             .Select(p => p!)
             .ToArray();

        // Certificates are all-or-nothing. If three paths are given and one is missing,
        // includeCerts is false, nothing is copied, and certificates from an earlier backup are
        // deleted below. Copies keep only the file name, so two sources with the same name end up
        // as one file.
        var includeCerts = certPairs.Length > 0 &&
                           certPairs.All(File.Exists);

        if (includeCerts)
        {
            foreach (var src in certPairs)
                File.Copy(src, Path.Combine(backupDir, Path.GetFileName(src)), overwrite: true);
        }

        // Files left by an earlier backup and not part of this one are removed, so the folder
        // matches BackupIncludesCerts.
        var current = certPairs.Where(_ => includeCerts).Select(Path.GetFileName).Append("conf.json");
        // current is re-evaluated for each file, and names compare case-sensitively. Only an exact
        // "conf.json" and the copied certificate names survive.
        foreach (var old in Directory.GetFiles(backupDir).Where(f => !current.Contains(Path.GetFileName(f))))
            File.Delete(old);

        device.HasBackup = true;
        device.BackupIncludesCerts = includeCerts;
        device.UpdatedAt = DateTime.UtcNow;
        // One save persists the seed together with HasBackup. This is what lets
        // DeliverToExportFolderAsync treat ZipSeed as non-null once HasBackup is set.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Internal backup created for device {DeviceId} (certs={IncludeCerts}).",
            device.DeviceId, includeCerts);
    }

    public async Task<string> DeliverToExportFolderAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct)
            ?? throw new InvalidOperationException($"Device {deviceId} not found.");

        if (!device.HasBackup)
            throw new InvalidOperationException($"No internal backup found for device '{device.DeviceName}'.");

        var backupDir = Path.Combine(BackupRoot, device.DeviceId);

        var exportPath = await _settings.GetAsync("exportPath", ct: ct);
        if (string.IsNullOrWhiteSpace(exportPath))
            exportPath = GetDefaultExportPath();

        Directory.CreateDirectory(exportPath);

        // The name uses local time to the minute. Two exports of one device in the same minute get
        // the same name, and File.Create overwrites the first.
        var zipName = $"{device.DeviceName}_backup_{DateTime.Now:yyyyMMdd_HHmm}.zip";
        var zipPath = Path.Combine(exportPath, zipName);

        // DeviceId is the string identifier, the same value used as the folder name, so this
        // matches what GetZipPasswordAsync returns.
        var password = await DerivePassword(device.ZipSeed!, device.DeviceId, ct);

        // Zipping and encryption are synchronous, so they run on the thread pool. The token is
        // only checked before that work starts.
        await Task.Run(() => CreateEncryptedZip(backupDir, zipPath, password), ct);

        _logger.LogInformation(
            "Backup delivered to export folder for device {DeviceId}: {ZipPath}.",
            device.DeviceId, zipPath);
        return zipPath;
    }

    /// <summary>
    /// Returns null when the device is missing or has no seed yet. Otherwise it equals the password
    /// of that device's zip exports for as long as zipCustomSalt is unchanged.
    /// </summary>
    public async Task<string?> GetZipPasswordAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct);
        if (device?.ZipSeed is null || device.ZipSeed.Length == 0)
            return null;
        return await DerivePassword(device.ZipSeed, device.DeviceId, ct);
    }

    public async Task<string> ExportLastGeneratedConfJsonAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct)
            ?? throw new InvalidOperationException($"Device {deviceId} not found.");

        // Takes the newest job with stored JSON, ordered by GeneratedAt, or by CompletedAt where
        // GeneratedAt is null. This reads the database and needs no internal backup.
        var lastJob = await _context.ConfigurationJobs
            .Where(j => j.DeviceId == deviceId && j.GeneratedJsonContent != null)
            .OrderByDescending(j => j.GeneratedAt ?? j.CompletedAt)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException(
                $"No generated conf.json found for device '{device.DeviceName}'.");

        var exportPath = await _settings.GetAsync("exportPath", ct: ct);
        if (string.IsNullOrWhiteSpace(exportPath))
            exportPath = GetDefaultExportPath();

        Directory.CreateDirectory(exportPath);

        // Uses the same name pattern as ExportRawConfJsonAsync, so both exports of one device in
        // the same minute share a path and the later one wins.
        var jsonName = $"{device.DeviceName}_conf_{DateTime.Now:yyyyMMdd_HHmm}.json";
        var destPath = Path.Combine(exportPath, jsonName);
        await File.WriteAllTextAsync(destPath, lastJob.GeneratedJsonContent!, ct);

        _logger.LogInformation(
            "Last generated conf.json exported for device {DeviceId}: {DestPath}.",
            device.DeviceId, destPath);
        return destPath;
    }

    public async Task<IReadOnlyList<DeviceBackupSummary>> GetAllBackupSummariesAsync(CancellationToken ct = default)
    {
        var devices = await _context.Devices
            .OrderBy(d => d.DeviceName)
            .ToListAsync(ct);

        var withJsonIds = await _context.ConfigurationJobs
            .Where(j => j.GeneratedJsonContent != null)
            .Select(j => j.DeviceId)
            .Distinct()
            .ToListAsync(ct);

        // Keyed by the integer Device.Id that ConfigurationJobs reference, the set gives each
        // summary a constant-time check instead of a query per device.
        var withJsonSet = new HashSet<int>(withJsonIds);

        return devices.Select(d => new DeviceBackupSummary(
            d.Id,
            d.DeviceName,
            d.DeviceId,
            d.HasBackup,
            d.BackupIncludesCerts,
            withJsonSet.Contains(d.Id)))
            .ToList()
            .AsReadOnly();
    }

    public async Task<string> ExportRawConfJsonAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct)
            ?? throw new InvalidOperationException($"Device {deviceId} not found.");

        if (!device.HasBackup)
            throw new InvalidOperationException($"No internal backup found for device '{device.DeviceName}'.");

        var confJsonPath = Path.Combine(BackupRoot, device.DeviceId, "conf.json");
        if (!File.Exists(confJsonPath))
            throw new FileNotFoundException($"conf.json not found in backup for device '{device.DeviceName}'.");

        var exportPath = await _settings.GetAsync("exportPath", ct: ct);
        if (string.IsNullOrWhiteSpace(exportPath))
            exportPath = GetDefaultExportPath();

        Directory.CreateDirectory(exportPath);

        var destName = $"{device.DeviceName}_conf_{DateTime.Now:yyyyMMdd_HHmm}.json";
        var destPath = Path.Combine(exportPath, destName);
        File.Copy(confJsonPath, destPath, overwrite: true);

        _logger.LogInformation("conf.json exported (plain) for device {DeviceId}: {DestPath}.", device.DeviceId, destPath);
        return destPath;
    }

    /// <summary>
    /// Returns null rather than throwing when the device is unknown, is not flagged as backed up,
    /// or its conf.json is gone. Every other file in the folder is listed as a certificate name,
    /// sorted.
    /// </summary>
    public async Task<BackupDetails?> GetBackupDetailsAsync(int deviceId, CancellationToken ct = default)
    {
        var device = await _context.Devices.FindAsync(new object[] { deviceId }, ct);
        if (device is null || !device.HasBackup) return null;

        var backupDir = Path.Combine(BackupRoot, device.DeviceId);
        var confJsonPath = Path.Combine(backupDir, "conf.json");
        if (!File.Exists(confJsonPath)) return null;

        var confJson = await File.ReadAllTextAsync(confJsonPath, ct);

        var certFileNames = Directory.EnumerateFiles(backupDir)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(f => !string.Equals(f, "conf.json", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f)
            .ToList();

        return new BackupDetails(confJson, certFileNames);
    }

    // --- private helpers ---

    private async Task<string> DerivePassword(byte[] zipSeed, string deviceInternalId, CancellationToken ct)
    {
        // The salt is the zipCustomSalt setting, empty by default, followed by the device's string
        // id. Changing that setting therefore changes every device's zip password.
        var customSalt = await _settings.GetAsync("zipCustomSalt", "", ct);
        var saltBytes = Encoding.UTF8.GetBytes(customSalt + deviceInternalId);

        var hash = Rfc2898DeriveBytes.Pbkdf2(
            zipSeed,
            saltBytes,
            iterations: 100_000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 12);

        // The 12 PBKDF2 bytes (seed as password, 100,000 SHA-256 iterations) encode to exactly 16
        // Base64 characters with no padding, as 4 groups of 3 bytes. After + and / become - and _,
        // Substring keeps all 16.
        return Convert.ToBase64String(hash)
            .Replace('+', '-').Replace('/', '_').Replace("=", "")
            .Substring(0, 16);
    }

    /// <summary>
    /// Writes each file directly inside sourceDir as a flat entry, encrypted with AES-256 under the
    /// given password and stamped with the local time.
    /// </summary>
    private static void CreateEncryptedZip(string sourceDir, string zipPath, string password)
    {
        const int zipCompressionLevel = 5;

        // using var disposes in reverse order, so the zip stream writes its central directory
        // before the file stream closes.
        using var fs = File.Create(zipPath);
        using var zipStream = new ZipOutputStream(fs);
        zipStream.SetLevel(zipCompressionLevel);
        zipStream.Password = password;

        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var entry = new ZipEntry(Path.GetFileName(file))
            {
                AESKeySize = 256,
                DateTime = DateTime.Now
            };
            zipStream.PutNextEntry(entry);
            using var src = File.OpenRead(file);
            src.CopyTo(zipStream);
            zipStream.CloseEntry();
        }
    }

    private static string GetDefaultExportPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
}
