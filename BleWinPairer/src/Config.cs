using System.Text.Json;

namespace BleWinPairer;

/// <summary>
/// The device protocol (see ZendaVo.Infrastructure's BluetoothServiceBase) and the JSON line
/// events this helper prints for WindowsBluetoothService.
/// </summary>
static class Config
{
	public static readonly Guid ServiceUuid = Guid.Parse("00000001-d551-4b67-b495-71402ca5b0fb");
	/// <summary>Also advertised by ZenleMex devices, as LinuxBluetoothService accepts it.</summary>
	public static readonly Guid AdvertisementUuid = Guid.Parse("10e97758-c20f-3da6-914b-d84e137c2a9f");
	public static readonly Guid FileCharacteristicUuid = Guid.Parse("00000002-d551-4b67-b495-71402ca5b0fb");
	public const int ChunkSize = 180;
	public const int ConnectAttempts = 3;
	/// <summary>A little longer than the application's own 20 s PIN countdown.</summary>
	public const int PinAnswerSeconds = 25;

	public static void Emit(string t, int i = -1, int p = 0, string? m = null, string? k = null)
		=> Console.WriteLine(JsonSerializer.Serialize(new { t, i, p, m, k }));

	public static ulong ParseAddress(string address) => Convert.ToUInt64(address.Replace(":", ""), 16);

	public static string FormatAddress(ulong address)
		=> string.Join(":", BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("X2")));
}
