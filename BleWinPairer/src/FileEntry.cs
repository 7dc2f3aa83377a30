/*
 * Pairs a path with an integer code and a device file name in one record, and makes Config's
 * static members usable without qualification throughout the project.
 */
global using static BleWinPairer.Config;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Web;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Management.Deployment;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BleWinPairer
{
	/// <summary>
	/// As a record, two entries compare equal when all three properties match, and the init
	/// accessors allow changed copies through with-expressions.
	/// </summary>
	record FileEntry(string path, int fncode, string device_filename) {
		public string path { get; init; } = path;
		public int fncode { get; init; } = fncode;
		public string device_filename { get; init; } = device_filename;
	}
}
