using Microsoft.Extensions.Logging;
using ZendaVo.Core.Services;

namespace ZendaVo.Infrastructure.Services.Bluetooth;

/// <summary>
/// Bluetooth LE service implementation for Linux using BlueZ.
///
/// Detection: four-stage strategy:
///   1. /sys/class/bluetooth/hci* — kernel-provided adapter list (no subprocess).
///   2. rfkill list bluetooth       — is the radio soft/hard blocked?
///   3. bluetoothctl show fallback  — catches environments without sysfs.
///   4. systemctl is-active bluetooth — last resort service check.
///
/// Discovery: Bleak (Python) scanner, because BlueZ's D-Bus API is asynchronous
/// and complex to invoke directly from .NET.
///
/// scan output format (one line per unique device): &lt;Address&gt;|&lt;Name&gt;|&lt;RSSI&gt;|&lt;ServiceUuids&gt;
/// </summary>
public class LinuxBluetoothService : BluetoothServiceBase
{
    private const string ZenleMexAdvertisementUuid = "10e97758-c20f-3da6-914b-d84e137c2a9f";

    public LinuxBluetoothService(ILogger<BluetoothServiceBase> logger) : base(logger)
    {
    }

    public override async Task<bool> IsBluetoothAvailableAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            LogOperationStart("LinuxBluetoothService.IsBluetoothAvailableAsync");

            // ── Stage 1: sysfs — is there at least one hci* adapter? ─────────
            if (Directory.Exists("/sys/class/bluetooth"))
            {
                var hciAdapters = Directory.GetDirectories("/sys/class/bluetooth", "hci*");
                Logger.LogDebug(
                    "sysfs: found {Count} BT adapter(s): [{Names}]",
                    hciAdapters.Length,
                    string.Join(", ", hciAdapters.Select(Path.GetFileName)));

                if (hciAdapters.Length > 0)
                {
                    // ── Stage 2: rfkill — not soft/hard blocked? ─────────────
                    var (rfkillOut, rfkillErr) = await RunProcessAsync(
                        "rfkill", "list bluetooth",
                        cancellationToken, timeoutSeconds: 3);

                    Logger.LogDebug("rfkill stdout: '{Out}' stderr: '{Err}'",
                        rfkillOut.Trim(), rfkillErr.Trim());

                    // The rfkill result is trusted only if its output mentions Bluetooth;
                    // otherwise stages 3 and 4 decide.
                    if (rfkillOut.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                    {
                        // The checks are case-sensitive and match rfkill's own line format; either
                        // block type makes the adapter unavailable.
                        var blocked = rfkillOut.Contains("Soft blocked: yes") ||
                                      rfkillOut.Contains("Hard blocked: yes");
                        Logger.LogDebug("rfkill reports BT blocked={Blocked}", blocked);
                        if (!blocked)
                        {
                            LogOperationSuccess(
                                "LinuxBluetoothService.IsBluetoothAvailableAsync (sysfs+rfkill OK)");
                        }
                        // An rfkill answer is final here: a blocked radio returns false without
                        // consulting bluetoothctl or systemctl.
                        return !blocked;
                    }

                    // rfkill not installed or returned no info — try the other strategies.
                    Logger.LogDebug(
                        "rfkill returned no Bluetooth info — falling through to other strategies");
                }
            }

            // ── Stage 3: bluetoothctl show -- fallback (no sysfs access) ──────
            var (bctlOut, bctlErr) = await RunProcessAsync(
                "bluetoothctl", "show", cancellationToken, timeoutSeconds: 4);

            Logger.LogDebug("bluetoothctl stdout: '{Out}' stderr: '{Err}'",
                bctlOut.Trim(), bctlErr.Trim());

            // Any output naming a controller counts as available, without checking whether it is
            // powered. The match is case-sensitive, so "No default controller available" does not
            // count.
            if (bctlOut.Contains("Controller", StringComparison.Ordinal))
            {
                LogOperationSuccess("LinuxBluetoothService.IsBluetoothAvailableAsync (bluetoothctl OK)");
                return true;
            }

            // Stage 4: systemctl is-active bluetooth
            var (sysctlOut, _) = await RunProcessAsync(
                "systemctl", "is-active bluetooth", cancellationToken, timeoutSeconds: 3);

            Logger.LogDebug("systemctl is-active bluetooth: '{Out}'", sysctlOut.Trim());

            // TrimEnd drops the trailing newline; any other state such as "inactive" or "failed",
            // or empty output, gives false.
            var btActive = sysctlOut.TrimEnd() == "active";
            // Success is logged even when the result is false, because the check itself completed.
            LogOperationSuccess("LinuxBluetoothService.IsBluetoothAvailableAsync");
            return btActive;
        }
        catch (Exception ex)
        {
            LogOperationError("LinuxBluetoothService.IsBluetoothAvailableAsync", ex);
            return false;
        }
    }

    public override async Task<IReadOnlyList<BluetoothDeviceInfo>> DiscoverBleDevicesAsync(
        int timeoutSeconds = 5,
        IProgress<BluetoothDeviceInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            LogOperationStart("LinuxBluetoothService.DiscoverBleDevicesAsync");

            var devices = new List<BluetoothDeviceInfo>();

            // Caps the scan at 8 seconds whatever the caller asks for, e.g. timeoutSeconds 20
            // scans for 8; the helper process then gets 8 + 5 = 13 seconds before its own timeout.
            var (output, errorOutput) = await RunBleakScanAsync(
                Math.Min(timeoutSeconds, 8), cancellationToken);

            Logger.LogDebug("Bleak stdout: {Output}", output);
            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                Logger.LogWarning("Bleak stderr: {Error}", errorOutput);
            }

            // Empty output returns an empty list; Bleak errors are only logged, never thrown.
            if (string.IsNullOrWhiteSpace(output))
            {
                Logger.LogInformation("No BLE devices found in scan (empty bleak output)");
                LogOperationSuccess("LinuxBluetoothService.DiscoverBleDevicesAsync (no devices)");
                return devices.AsReadOnly();
            }

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Logger.LogDebug("Bleak found {Total} raw BLE device(s) in scan", lines.Length);

            foreach (var line in lines)
            {
                // The name is split on '|' too, so a device name containing '|' shifts the RSSI
                // and UUID fields to the right.
                var parts = line.Trim().Split('|');
                // Format: address|name|rssi|service_uuids
                if (parts.Length < 2) continue;

                var addr = parts[0].Trim();
                var name = parts[1].Trim();
                // A missing or non-numeric RSSI field becomes -70 rather than dropping the device.
                var rssi = parts.Length >= 3 && int.TryParse(parts[2].Trim(), out var r) ? r : -70;
                var uuids = parts.Length >= 4 ? parts[3].Trim() : string.Empty;

                // Needs both address and name; the script prints 'Unknown' for nameless devices,
                // so this only skips malformed lines.
                if (string.IsNullOrEmpty(addr) || string.IsNullOrEmpty(name)) continue;

                // Matching is a case-insensitive substring test on the comma-joined UUID list, so
                // either identifier anywhere in the field qualifies; devices with no UUID field
                // never match.
                var isUuidMatch =
                    uuids.Contains(ZenleMexAdvertisementUuid, StringComparison.OrdinalIgnoreCase) ||
                    uuids.Contains("00000001-d551-4b67-b495-71402ca5b0fb", StringComparison.OrdinalIgnoreCase);

                if (isUuidMatch)
                {
                    var deviceInfo = new BluetoothDeviceInfo(addr, name, rssi, DateTimeOffset.UtcNow);
                    devices.Add(deviceInfo);
                    // Progress is reported per matching device as each line is parsed, after the
                    // whole scan has ended, not while scanning.
                    progress?.Report(deviceInfo);
                }
            }

            Logger.LogInformation(
                "Discovered {DeviceCount} ZenleMex device(s)", devices.Count);

            LogOperationSuccess("LinuxBluetoothService.DiscoverBleDevicesAsync");
            return devices.AsReadOnly();
        }
        catch (Exception ex)
        {
            LogOperationError("LinuxBluetoothService.DiscoverBleDevicesAsync", ex);
            return new List<BluetoothDeviceInfo>().AsReadOnly();
        }
    }

    /// <summary>
    /// Runs a Python script that uses Bleak to scan for <paramref name="scanSeconds"/>
    /// and outputs one line per device in the format: Address|Name|RSSI|ServiceUuids
    ///
    /// The script is passed to python3 on standard input.
    /// </summary>
    private static Task<(string Output, string Error)> RunBleakScanAsync(
        int scanSeconds,
        CancellationToken cancellationToken)
    {
        // scanSeconds is formatted into the script as an integer followed by ".0", e.g. 8 becomes
        // timeout=8.0.
        var script =
            "import asyncio\n" +
            "from bleak import BleakScanner\n" +
            "async def scan():\n" +
            $"    results = await BleakScanner.discover(timeout={scanSeconds}.0, return_adv=True)\n" +
            "    for addr, (device, adv) in results.items():\n" +
            "        name  = device.name or 'Unknown'\n" +
            "        uuids = ','.join(str(u) for u in (adv.service_uuids or []))\n" +
            "        print(f'{device.address}|{name}|{adv.rssi}|{uuids}')\n" +
            "asyncio.run(scan())\n";

        // The process timeout is five seconds longer than the scan so python3 start-up, the Bleak
        // import and printing can finish after BleakScanner.discover returns.
        return RunProcessWithStdinAsync(
            "python3",
            "-",
            script,
            cancellationToken,
            timeoutSeconds: scanSeconds + 5);
    }
}
