using System.Text;
using System.Text.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Storage.Streams;

namespace BleWinPairer;

/// <summary>
/// Usage: check | scan &lt;seconds&gt; | pair &lt;address&gt; | unpair &lt;address&gt; | reset |
/// write &lt;address&gt; &lt;files.json&gt; &lt;restart 0|1&gt;.
/// Every command ends with a "done" event and exit code 0, or an "error" event and exit code 1.
/// </summary>
static class Program
{
	/// <summary>
	/// A missing argument or a malformed number throws here as well, so it ends as an "error" event
	/// with exit code 1 instead of a crash.
	/// </summary>
	static async Task<int> Main(string[] args)
	{
		try
		{
			var ok = args[0] switch
			{
				"check" => await CheckAsync(),
				"scan" => await ScanAsync(int.Parse(args[1])),
				"pair" => await PairAsync(await OpenAsync(args[1])),
				"unpair" => await UnpairAsync(await OpenAsync(args[1])),
				"reset" => await ResetAsync(),
				"write" => await WriteAsync(await OpenAsync(args[1]),
					JsonSerializer.Deserialize<List<FileEntry>>(File.ReadAllText(args[2]))!, args[3] == "1"),
				_ => throw new ArgumentException($"Unknown command '{args[0]}'")
			};
			// A false result exits with 1 and no "done". Only PairAsync emits its own "error"
			// first; check, unpair and reset leave the exit code as the only signal.
			if (!ok) return 1;
			Emit("done");
			return 0;
		}
		catch (Exception ex)
		{
			Emit("error", m: ex.Message);
			return 1;
		}
	}

	/// <summary>
	/// FromBluetoothAddressAsync yields null when no device answers to the address, and that null
	/// is turned into an exception.
	/// </summary>
	static async Task<BluetoothLEDevice> OpenAsync(string address)
		=> await BluetoothLEDevice.FromBluetoothAddressAsync(ParseAddress(address))
		   ?? throw new InvalidOperationException($"Dispositivo {address} no encontrado");

	static async Task<bool> CheckAsync()
	{
		var adapter = await BluetoothAdapter.GetDefaultAsync();
		// No adapter, no LE support or a radio that is not on all give false rather than an
		// exception.
		if (adapter is null || !adapter.IsLowEnergySupported) return false;
		return (await adapter.GetRadioAsync()).State == RadioState.On;
	}

	static async Task<bool> ScanAsync(int seconds)
	{
		// Advertisements repeat and arrive on other threads, so the locked set reports each
		// address once per scan.
		var seen = new HashSet<ulong>();
		// Active scanning asks for scan responses, which can carry the local name and more service
		// UUIDs.
		var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
		watcher.Received += (_, e) =>
		{
			// Only devices listing at least one of the two UUIDs are reported.
			if (!e.Advertisement.ServiceUuids.Contains(ServiceUuid) && !e.Advertisement.ServiceUuids.Contains(AdvertisementUuid)) return;
			lock (seen)
				if (seen.Add(e.BluetoothAddress))
					Emit("device", p: e.RawSignalStrengthInDBm, m: $"{FormatAddress(e.BluetoothAddress)}|{e.Advertisement.LocalName}");
		};
		watcher.Start();
		// The scan always runs the full time given; 0 stops it almost at once.
		await Task.Delay(TimeSpan.FromSeconds(seconds));
		watcher.Stop();
		return true;
	}

	/// <summary>
	/// Pairs when the device is not paired yet. A PIN or a passkey to confirm goes to the
	/// application as "pin_required" with the path of the file it answers into.
	/// </summary>
	static async Task<bool> PairAsync(BluetoothLEDevice device)
	{
		var pairing = device.DeviceInformation.Pairing;
		if (pairing.IsPaired)
		{
			Emit("paired");
			return true;
		}
		Emit("pairing");
		// The deferral holds the pairing open while AskUser blocks this thread waiting for the
		// answer file.
		pairing.Custom.PairingRequested += (_, e) =>
		{
			var deferral = e.GetDeferral();
			try
			{
				switch (e.PairingKind)
				{
					case DevicePairingKinds.ConfirmOnly:
						e.Accept();
						break;
					// An empty answer, or any kind not matched below, leaves the request
					// unaccepted.
					case DevicePairingKinds.ProvidePin when AskUser(null) is { Length: > 0 } pin:
						e.Accept(pin);
						break;
					// Only the exact text "yes", after trimming, confirms the shown passkey.
					case DevicePairingKinds.ConfirmPinMatch when AskUser(e.Pin) == "yes":
						e.Accept();
						break;
				}
			}
			finally
			{
				deferral.Complete();
			}
		};
		// The kinds offered must stay in step with the cases the handler accepts.
		var result = await pairing.Custom.PairAsync(
			DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch,
			DevicePairingProtectionLevel.Encryption);
		if (result.Status is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
		{
			Emit("paired");
			return true;
		}
		Emit("error", m: $"No se pudo emparejar ({result.Status})");
		return false;
	}

	static string AskUser(string? passkey)
	{
		// A new GUID per prompt keeps a leftover answer file from an earlier prompt from being
		// read.
		var answerFile = Path.Combine(Path.GetTempPath(), $"blewinpairer_pin_{Guid.NewGuid():N}.txt");
		Emit("pin_required", m: answerFile, k: passkey);
		// Polls every 200 ms, so PinAnswerSeconds * 5 polls span about PinAnswerSeconds seconds;
		// 30 gives 150 polls.
		for (var waited = 0; waited < PinAnswerSeconds * 5 && !File.Exists(answerFile); waited++)
			Thread.Sleep(200);
		// A timeout returns an empty string, which both pairing cases treat as a refusal.
		if (!File.Exists(answerFile)) return string.Empty;
		// Gives the other side a moment to finish writing after the file first appears.
		Thread.Sleep(100);
		var answer = File.ReadAllText(answerFile).Trim();
		File.Delete(answerFile);
		return answer;
	}

	static async Task<bool> UnpairAsync(BluetoothLEDevice device)
	{
		var result = await device.DeviceInformation.Pairing.UnpairAsync();
		return result.Status is DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired;
	}

	static async Task<bool> ResetAsync()
	{
		var radio = (await Radio.GetRadiosAsync()).FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
		if (radio is null) return false;
		await radio.SetStateAsync(RadioState.Off);
		// Only the switch back on decides the result; a failed switch off is not checked.
		await Task.Delay(2000);
		return await radio.SetStateAsync(RadioState.On) == RadioAccessStatus.Allowed;
	}

	/// <summary>Pairs if needed, then sends each file as header line and chunks, then the restart.</summary>
	static async Task<bool> WriteAsync(BluetoothLEDevice device, List<FileEntry> files, bool restart)
	{
		if (!await PairAsync(device)) return false;
		GattDeviceService? service = null;
		// Retries with uncached lookups and throws on the ConnectAttempts-th failure; a
		// ConnectAttempts below 1 would never throw.
		for (var attempt = 1; service is null; attempt++)
		{
			Emit("connecting");
			var services = await device.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached);
			if (services.Status == GattCommunicationStatus.Success && services.Services.Count > 0)
				service = services.Services[0];
			else if (attempt == ConnectAttempts)
				throw new InvalidOperationException("Servicio GATT no encontrado tras varios intentos");
			else
				Emit("retry");
		}
		var characteristics = await service.GetCharacteristicsForUuidAsync(FileCharacteristicUuid, BluetoothCacheMode.Uncached);
		// Only the first characteristic with this UUID is used.
		var target = characteristics.Characteristics.FirstOrDefault()
			?? throw new InvalidOperationException("Característica GATT no encontrada en los servicios del dispositivo");
		Emit("connected");

		for (var i = 0; i < files.Count; i++)
		{
			try
			{
				// The file is read whole before "file_start", so an unreadable file fails this
				// index before anything is sent.
				var data = File.ReadAllBytes(files[i].path);
				Emit("file_start", i);
				// Header format: "FILE <fncode> <byte length> <device_filename>\n", followed by
				// exactly that many raw bytes.
				await SendWithRetryAsync(target, Encoding.UTF8.GetBytes($"FILE {files[i].fncode} {data.Length} {files[i].device_filename}\n"), i);
				// An empty file sends only the header and emits no "progress".
				for (var offset = 0; offset < data.Length; offset += ChunkSize)
				{
					await SendWithRetryAsync(target, data.Skip(offset).Take(ChunkSize).ToArray(), i);
					// Rounds down and is capped for the last chunk; 1000 bytes in chunks of 244
					// give 24, 48, 73, 97, 100.
					Emit("progress", i, Math.Min(100, (offset + ChunkSize) * 100 / data.Length));
				}
			}
			catch (Exception ex)
			{
				// The first failing file ends the run, so later files and the restart are never
				// sent.
				Emit("error", i, m: ex.Message);
				return false;
			}
			Emit("file_done", i);
		}
		if (restart)
			await SendAsync(target, Encoding.UTF8.GetBytes("RESTART\n"));
		return true;
	}

	/// <summary>A write of file <paramref name="file"/> that fails is tried again, up to ConnectAttempts in all.</summary>
	static async Task SendWithRetryAsync(GattCharacteristic target, byte[] bytes, int file)
	{
		// Makes ConnectAttempts tries in all; the filter is false on the last one, so that failure
		// propagates.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				await SendAsync(target, bytes);
				return;
			}
			catch (Exception) when (attempt < ConnectAttempts)
			{
				Emit("file_retry", file);
			}
		}
	}

	static async Task SendAsync(GattCharacteristic target, byte[] bytes)
	{
		var writer = new DataWriter();
		writer.WriteBytes(bytes);
		// With a response, each chunk is acknowledged before the next; a non-success status
		// becomes an IOException for the retry loop.
		var result = await target.WriteValueWithResultAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
		if (result.Status != GattCommunicationStatus.Success)
			throw new IOException($"Escritura GATT rechazada ({result.Status})");
	}
}
