using System;

namespace ZendaVo.Core.Services;

/// <summary>Information about a nearby Bluetooth LE device found during discovery.</summary>
/// <param name="Id">Unique device identifier (BLE address or platform device ID).</param>
/// <param name="Name">Human-readable device name as advertised.</param>
/// <param name="SignalStrength">Received Signal Strength Indicator in dBm (closer to 0 = stronger).</param>
/// <param name="DiscoveredAt">UTC timestamp when the device was first or most recently seen.</param>
public record BluetoothDeviceInfo(
    string  Id,
    string  Name,
    int     SignalStrength,
    DateTimeOffset DiscoveredAt);

/// <summary>Result of a single-file Bluetooth write operation.</summary>
public record BluetoothWriteResult(
    bool    Success,
    string  Message,
    Exception? Exception = null);

/// <summary>
/// An event that reports file-transfer progress and status.
/// </summary>
/// <param name="EventType">
/// One of the event-type constants declared on this record.
/// </param>
/// <param name="Passkey">Passkey to show when a PIN is required.</param>
/// <param name="FileIndex">Index of the file the event refers to, or -1 when it refers to none.</param>
public record BluetoothTransferEvent(
    string   EventType,
    int      PercentComplete = 0,
    string?  Message         = null,
    int?     ErrorCode       = null,
    string?  Passkey         = null,
    int      FileIndex       = -1)
{
    /// <summary>
    /// EventType holds these literal strings, and the record never checks it against them, so any
    /// text is accepted. Editing a value breaks code that compares against the old text.
    /// </summary>
    public const string Connecting  = "connecting";
    public const string Connected   = "connected";
    public const string UploadStart = "upload_start";
    /// <summary>
    /// The record does not clamp PercentComplete, so values outside 0 to 100 pass through
    /// unchanged.
    /// </summary>
    public const string Progress    = "progress";
    public const string Done        = "done";
    public const string Error       = "error";
    public const string Prescan     = "prescan";
    public const string Retry       = "retry";
    public const string Verifying   = "verifying";
    /// <summary>
    /// Nothing ties Passkey to this type; the record accepts a passkey on any event.
    /// </summary>
    public const string PinRequired = "pin_required";
    public const string FileStart   = "file_start";
    public const string FileDone    = "file_done";
    public const string FileRetry   = "file_retry";
}
