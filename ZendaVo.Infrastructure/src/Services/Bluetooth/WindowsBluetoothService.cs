using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZendaVo.Core.Services;

namespace ZendaVo.Infrastructure.Services.Bluetooth;

/// <summary>
/// Bluetooth LE on Windows through the BleWinPairer helper, which sits next to the
/// application and prints the JSON line events described on <see cref="BluetoothServiceBase"/>.
/// The write pairs first when the device is not paired yet, so "pairing", "paired" and
/// "pin_required" events may come before the file events.
/// </summary>
public class WindowsBluetoothService : BluetoothServiceBase
{
    private static readonly string HelperPath = Path.Combine(AppContext.BaseDirectory, "BleWinPairer.exe");

    public WindowsBluetoothService(ILogger<BluetoothServiceBase> logger) : base(logger)
    {
    }

    private Task<BluetoothWriteResult> RunHelperAsync(string op, IProgress<BluetoothTransferEvent>? progress,
        CancellationToken ct, params string[] arguments)
        => RunTransferAsync(op, HelperPath, arguments, null, progress, ct);

    public override async Task<bool> IsBluetoothAvailableAsync(CancellationToken cancellationToken = default)
        => (await RunHelperAsync("IsBluetoothAvailableAsync", null, cancellationToken, "check")).Success;

    public override async Task<IReadOnlyList<BluetoothDeviceInfo>> DiscoverBleDevicesAsync(
        int timeoutSeconds = 5,
        IProgress<BluetoothDeviceInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var devices = new List<BluetoothDeviceInfo>();
        // A "device" event carries "address|name" in Message and the RSSI in PercentComplete.
        var found = new Progress<BluetoothTransferEvent>(e =>
        {
            var parts = (e.Message ?? string.Empty).Split('|', 2);
            if (e.EventType != "device" || parts.Length < 2) return;
            var info = new BluetoothDeviceInfo(parts[0], parts[1], e.PercentComplete, DateTimeOffset.UtcNow);
            lock (devices) devices.Add(info);
            progress?.Report(info);
        });
        await RunHelperAsync("DiscoverBleDevicesAsync", found, cancellationToken, "scan", timeoutSeconds.ToString());
        lock (devices) return devices.ToList().AsReadOnly();
    }

    public override Task<BluetoothWriteResult> ConnectAndVerifyAsync(
        string deviceId,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default)
        => RunHelperAsync("ConnectAndVerifyAsync", progress, cancellationToken, "pair", deviceId);

    public override async Task<bool> UnpairDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
        => (await RunHelperAsync("UnpairDeviceAsync", null, cancellationToken, "unpair", deviceId)).Success;

    public override async Task<bool> ResetBluetoothAdapterAsync(CancellationToken cancellationToken = default)
        => (await RunHelperAsync("ResetBluetoothAdapterAsync", null, cancellationToken, "reset")).Success;

    /// <summary>The file list goes to the helper as a JSON file of FileEntry objects.</summary>
    public override async Task<BluetoothWriteResult> WriteMultipleFilesAsync(
        string deviceId,
        IReadOnlyList<(string FilePath, int FunctionCode)> files,
        bool restartAfter = true,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var listPath = Path.Combine(Path.GetTempPath(), $"zendavo_files_{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(listPath, JsonSerializer.Serialize(files.Select(f => new
        {
            path = f.FilePath,
            fncode = f.FunctionCode,
            device_filename = Path.GetFileName(f.FilePath)
        })), cancellationToken);
        try
        {
            return await RunHelperAsync("WriteMultipleFilesAsync", progress, cancellationToken,
                "write", deviceId, listPath, restartAfter ? "1" : "0");
        }
        finally
        {
            File.Delete(listPath);
        }
    }
}
