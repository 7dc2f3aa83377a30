/*
 * Tests the Bluetooth service from a TestHost. Discovery must return the two listed addresses.
 * Availability must read true, then false once a bluetoothctl script that reports no controller
 * comes first on PATH. The second test answers PIN prompts from progress handlers, checks that
 * wrong-PIN pairing and an unpaired write fail, then pairs, makes a failing write and re-pairs. It
 * ends by writing two files, checking what the device side received, and unpairing.
 */
using ZendaVo.Core.Services;
using Xunit;

namespace ZendaVo.Tests;

/// <summary>The Linux service against the stand-ins in stubs/ (bluetoothctl, bleak).</summary>
public class BluetoothTests
{
    /// <summary>
    /// Address of the device that asks for a PIN when pairing.
    /// </summary>
    private const string PinDevice = "C0:FF:EE:00:00:01";

    /// <summary>Answers a PIN prompt; <paramref name="seen"/> completes once an event matches <paramref name="awaited"/>.</summary>
    private static Progress<BluetoothTransferEvent> Answering(string answer, Func<BluetoothTransferEvent, bool>? awaited = null, TaskCompletionSource? seen = null)
        => new(e =>
        {
            // TrySetResult allows several matching events without throwing. Whenever awaited is
            // given, seen must be given too.
            if (awaited?.Invoke(e) == true) seen!.TrySetResult();
            // For a PIN prompt the event's Message holds a file path, and writing the answer into
            // that file supplies the PIN.
            if (e.EventType == BluetoothTransferEvent.PinRequired) File.WriteAllText(e.Message!, answer);
        });

    [Fact]
    public async Task Scan_FindsOnlyTheListedZenleMexDevices()
    {
        using var host = new TestHost();
        var found = await host.Get<IBluetoothService>().DiscoverBleDevicesAsync(1);
        // Ordering makes the comparison independent of discovery order.
        Assert.Equal(["C0:FF:EE:00:00:01", "C0:FF:EE:00:00:02"], found.Select(d => d.Id).Order());
        Assert.True(await host.Get<IBluetoothService>().IsBluetoothAvailableAsync());

        // A host with no adapter, where bluetoothctl finds no controller.
        var noAdapter = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Dir, "bin")).FullName, "bluetoothctl");
        // A script that only prints the no-controller message.
        File.WriteAllText(noAdapter, "#!/bin/sh\necho 'No default controller available'\n");
        // The owner execute bit lets the shell run the script when it is found on PATH.
        File.SetUnixFileMode(noAdapter, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending makes this script win the PATH lookup. The finally block restores PATH,
        // because the variable is shared by the whole process.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(noAdapter) + ":" + path);
        try { Assert.False(await host.Get<IBluetoothService>().IsBluetoothAvailableAsync()); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Pairing_FailsWithWrongPin_ThenWriteDeliversFilesAfterRightPin()
    {
        using var host = new TestHost();
        var ble = host.Get<IBluetoothService>();
        var received = Path.Combine(TestHost.Root, "sim", "C0_FF_EE_00_00_01");
        // A folder left by an earlier run is removed, so received.log holds only this run's lines.
        if (Directory.Exists(received)) Directory.Delete(received, true);
        var conf = Path.Combine(host.Dir, "conf.json");
        var key = Path.Combine(host.Dir, "vpn.key");
        // The 500 characters and the 3-byte "KEY" give the sizes expected in received.log.
        await File.WriteAllTextAsync(conf, new string('c', 500));
        await File.WriteAllTextAsync(key, "KEY");

        Assert.False((await ble.ConnectAndVerifyAsync(PinDevice, Answering("000000"))).Success);
        // With pairing failed, a write is refused as well. The number paired with each path
        // appears after FILE in received.log.
        Assert.False((await ble.WriteMultipleFilesAsync(PinDevice, [(conf, 1)])).Success);

        Assert.True((await ble.ConnectAndVerifyAsync(PinDevice, Answering("123456"))).Success);
        // A failed write leaves the device paired; pairing again goes through without a PIN.
        var fileError = new TaskCompletionSource();
        Assert.False((await ble.WriteMultipleFilesAsync(PinDevice, [(Path.Combine(host.Dir, "missing.pem"), 3)], true,
            Answering("", e => e.EventType == "error" && e.FileIndex == 0, fileError))).Success);
        // Progress handlers run asynchronously, so the error event may arrive after the call
        // returns. The test waits up to ten seconds for it.
        await fileError.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // "000000" would fail if a PIN were asked, so success shows that the pairing survived the
        // failed write.
        Assert.True((await ble.ConnectAndVerifyAsync(PinDevice, Answering("000000"))).Success);

        var lastFileDone = new TaskCompletionSource();
        // File indexes follow list order, so index 1 is conf.json, the last file.
        var result = await ble.WriteMultipleFilesAsync(PinDevice, [(key, 6), (conf, 1)], true,
            Answering("", e => e.EventType == "file_done" && e.FileIndex == 1, lastFileDone));
        Assert.True(result.Success, result.Message);

        Assert.Equal(new string('c', 500), await File.ReadAllTextAsync(Path.Combine(received, "conf.json")));
        // Entries follow the order of the list and end with RESTART.
        Assert.Equal(["FILE 6 vpn.key 3", "FILE 1 conf.json 500", "RESTART"], await File.ReadAllLinesAsync(Path.Combine(received, "received.log")));
        await lastFileDone.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(await ble.UnpairDeviceAsync(PinDevice));
    }
}
