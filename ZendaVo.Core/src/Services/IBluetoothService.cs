using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZendaVo.Core.Services;

/// <summary>
/// Interface for Bluetooth Low Energy configuration service.
/// Allows writing functions to already-paired devices via BLE.
/// </summary>
public interface IBluetoothService
{
    /// <summary>
    /// Checks if Bluetooth is available on this device
    /// </summary>
    Task<bool> IsBluetoothAvailableAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Discovers available BLE devices within range
    /// </summary>
    Task<IReadOnlyList<BluetoothDeviceInfo>> DiscoverBleDevicesAsync(
        int timeoutSeconds = 5,
        IProgress<BluetoothDeviceInfo>? progress = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Connects to a BLE device and verifies connection
    /// </summary>
    Task<BluetoothWriteResult> ConnectAndVerifyAsync(
        string deviceId,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Unpairs a BLE device
    /// </summary>
    Task<bool> UnpairDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Resets the BLE adapter
    /// </summary>
    Task<bool> ResetBluetoothAdapterAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Sends restart command to device
    /// </summary>
    Task<BluetoothWriteResult> RestartDeviceAsync(
        string deviceId,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Writes multiple files to a device in one operation
    /// </summary>
    Task<BluetoothWriteResult> WriteMultipleFilesAsync(
        string deviceId,
        IReadOnlyList<(string FilePath, int FunctionCode)> files,
        bool restartAfter = true,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Writes one file to a BLE device
    /// </summary>
    Task<BluetoothWriteResult> WriteToDeviceAsync(
        string deviceId,
        string filePath,
        int functionCode = 1,
        IProgress<BluetoothTransferEvent>? progress = null,
        CancellationToken cancellationToken = default);
}
