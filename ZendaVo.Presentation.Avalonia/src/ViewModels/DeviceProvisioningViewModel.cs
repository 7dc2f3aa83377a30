/*
 * Runs a device provisioning flow. It loads and validates a conf.json file and reads its VPN and
 * MQTT flags and device name from it. It takes the paths of the certificate files that are needed,
 * scans for BLE devices, and then sends every file to the chosen device over Bluetooth. Three busy
 * flags (IsDiscovering, IsWriting, IsResettingBluetooth) feed the CanExecute predicates, so scan,
 * deselect and adapter reset are blocked while another operation runs. On platforms other than
 * Windows, the write first pairs the device; PIN prompts are answered by writing a response into a
 * file whose path comes from the pairing events. After a successful write the device is unpaired,
 * an internal backup is saved when the device exists in the database, and the form is cleared and
 * prefilled again from settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Validation;
using ZendaVo.Application.Services;
using ZendaVo.Core.Services;
using System;
using Serilog;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class DeviceProvisioningViewModel : ViewModelBase
{
    /// <summary>
    /// Set only by InitializeAsync, from the ExportPath value in settings, and only when that value
    /// is not blank.
    /// </summary>
    public string ExportPath { get; private set; } = string.Empty;

    /// <summary>
    /// The Bluetooth service does availability checks, scanning, adapter reset, pairing, multi-file
    /// transfer and unpairing. The other services cover conf.json validation, settings, backups and
    /// device lookup by name.
    /// </summary>
    private readonly IBluetoothService _bluetoothService;
    private readonly IValidationService _validationService;
    private readonly ISettingsService _settingsService;
    private readonly IBackupService _backupService;
    private readonly IDeviceService _deviceService;

    public DeviceProvisioningViewModel(
        IBluetoothService bluetoothService,
        IValidationService validationService,
        ISettingsService settingsService,
        IBackupService backupService,
        IDeviceService deviceService)
    {
        _bluetoothService = bluetoothService;
        _validationService = validationService;
        _settingsService = settingsService;
        _backupService = backupService;
        _deviceService = deviceService;
    }

    /// <summary>
    /// Filled by the scan progress callback and kept sorted by reordering items in place with Move,
    /// so the bound list keeps the same item instances.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BluetoothDeviceItemViewModel> discoveredDevices = new();

    /// <summary>
    /// Only a non-null value runs OnSelectedDeviceChanged's reset of the write progress.
    /// WriteToDeviceCommand needs a device here before it can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    private BluetoothDeviceItemViewModel? selectedDevice;

    /// <summary>
    /// True for the whole of DiscoverDevicesAsync, including its finally block. While it is set,
    /// scan, deselect and adapter reset are disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeselectDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetBluetoothAdapterCommand))]
    private bool isDiscovering;

    [ObservableProperty]
    private string discoverStatus = string.Empty;

    /// <summary>
    /// Updated by CheckBluetoothStatusAsync and again after a successful adapter reset. A scan
    /// cannot start while it is false.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private bool _isBluetoothAvailable = false;

    /// <summary>
    /// True only inside ResetBluetoothAdapterAsync. Its finally block clears it even after a
    /// timeout or an exception.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetBluetoothAdapterCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeselectDeviceCommand))]
    private bool _isResettingBluetooth;

    [ObservableProperty]
    private string _bluetoothStatusMessage = string.Empty;

    /// <summary>
    /// A failed availability check counts as "not available", so the scan button stays disabled and
    /// the exception text is shown instead of thrown.
    /// </summary>
    [RelayCommand]
    private async Task CheckBluetoothStatusAsync()
    {
        try
        {
            IsBluetoothAvailable = await _bluetoothService.IsBluetoothAvailableAsync();
            BluetoothStatusMessage = IsBluetoothAvailable
                ? string.Empty
                : "Por favor, activa Bluetooth en tu PC y vuelve a esta aplicación.";
        }
        catch (Exception ex)
        {
            IsBluetoothAvailable = false;
            BluetoothStatusMessage = $"Error al verificar Bluetooth: {ex.Message}";
        }
    }

    /// <summary>
    /// An adapter reset must not run while a scan or a write is using the adapter, or while another
    /// reset is in progress.
    /// </summary>
    private bool CanResetBluetoothAdapter => !IsResettingBluetooth && !IsDiscovering && !IsWriting;

    [RelayCommand(CanExecute = nameof(CanResetBluetoothAdapter))]
    private async Task ResetBluetoothAdapterAsync()
    {
        IsResettingBluetooth = true;
        DiscoverStatus = "🔄 Reiniciando adaptador Bluetooth...";

        try
        {
            // Races the service reset against a 15-second delay. The reset call itself gets no
            // token, so a timeout only stops the wait here, and the finally block still re-enables
            // the buttons.
            var resetTask = _bluetoothService.ResetBluetoothAdapterAsync();
            var timeoutTask = Task.Delay(15000); // 15 second timeout for the whole reset

            var completed = await Task.WhenAny(resetTask, timeoutTask);
            if (completed == timeoutTask)
            {
                DiscoverStatus = "⚠ El reinicio está tardando demasiado. Por favor, reinicia el Bluetooth manualmente desde Windows.";
                return;
            }

            // The reset task has already finished at this point, so awaiting it returns its bool
            // at once or rethrows its exception into the catch below.
            var success = await resetTask;
            if (success)
            {
                DiscoverStatus = "✓ Adaptador Bluetooth reiniciado — puedes escanear de nuevo";
                // Refresh availability right away so the next scan sees the current adapter state.
                IsBluetoothAvailable = await _bluetoothService.IsBluetoothAvailableAsync();
            }
            else
            {
                DiscoverStatus = "⚠ No se pudo reiniciar automáticamente. Ve a Configuración → Bluetooth y desactiva/reactiva el Bluetooth.";
            }
        }
        catch (Exception ex)
        {
            DiscoverStatus = $"⚠ Error al reiniciar: {ex.Message}";
        }
        finally
        {
            IsResettingBluetooth = false;
        }
    }

    /// <summary>
    /// Clearing only on a non-null selection means that setting SelectedDevice to null after a
    /// successful write leaves that write's log and percentage on screen.
    /// </summary>
    partial void OnSelectedDeviceChanged(BluetoothDeviceItemViewModel? value)
    {
        if (value != null)
        {
            // Clear any previous write status when the user selects a new device
            // so stale messages from the previous operation do not linger.
            WriteStatus = string.Empty;
            WriteProgressPercent = 0;
            WriteProgressLog.Clear();
            // ShowWriteProgress depends on the log count and the percentage, and neither of those
            // raises a change for it, so the notification is raised by hand after they are reset.
            OnPropertyChanged(nameof(ShowWriteProgress));
        }
    }

    /// <summary>
    /// Re-evaluated each time the command queries it, so the File.Exists checks run against the
    /// current paths. For example, with VPN enabled and only the private key file present, the
    /// result is false until the public key path names an existing file.
    /// </summary>
    public bool CanDiscoverDevices =>
        !IsDiscovering &&
        !IsWriting &&
        !IsResettingBluetooth &&
        IsBluetoothAvailable &&
        ConfJsonLoaded &&
        (!EnableVpn  || (File.Exists(VpnPrivateKeyPath) && File.Exists(VpnPublicKeyPath))) &&
        (!EnableMqtt || (File.Exists(MqttCaCertPath) && File.Exists(MqttClientCertPath) && File.Exists(MqttClientKeyPath)));

    [RelayCommand(CanExecute = nameof(CanDiscoverDevices))]
    private async Task DiscoverDevicesAsync()
    {
        IsDiscovering = true;
        // Starts the visible countdown at 10, the same value that is passed to
        // DiscoverBleDevicesAsync below.
        RemainingSeconds = 10;
        using var timerCts = new CancellationTokenSource();

        // Countdown timer - cancels when DiscoverBleDevicesAsync returns
        var countdownTask = Task.Run(async () =>
        {
            try
            {
                while (RemainingSeconds > 0 && !timerCts.Token.IsCancellationRequested)
                {
                    await Task.Delay(1000, timerCts.Token);
                    Dispatcher.UIThread.Post(() =>
                    {
                        // A posted decrement can run after the value has already reached 0 or been
                        // reset, so the guard keeps the counter from going negative.
                        if (RemainingSeconds > 0) RemainingSeconds--;
                    });
                }
            }
            catch (OperationCanceledException) { }
        });

        // Show discovering status
        DiscoverStatus = "📡 Buscando dispositivos ZenleMex...";
        
        // Results from the previous scan and any earlier write state are discarded before the new
        // scan begins. Setting SelectedDevice to null here does not reset anything, because the
        // change hook acts only on non-null values.
        DiscoveredDevices.Clear();
        SelectedDevice = null;
        WriteStatus = string.Empty;
        WriteProgressPercent = 0;
        WriteProgressLog.Clear();
        OnPropertyChanged(nameof(ShowWriteProgress));
        VpnCertError = string.Empty;
        MqttCertError = string.Empty;

        try
        {
            // Each discovered device report is applied on the UI thread, because it changes the
            // bound DiscoveredDevices collection.
            var progress = new Progress<BluetoothDeviceInfo>(device =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Devices are matched by Id, so a repeated report for the same device only
                    // updates its signal strength and never adds a duplicate.
                    var existing = DiscoveredDevices.FirstOrDefault(d => d.Id == device.Id);
                    if (existing != null)
                    {
                        existing.SignalStrength = device.SignalStrength;
                    }
                    else
                    {
                        DiscoveredDevices.Add(new BluetoothDeviceItemViewModel(device));
                    }

                    // Sorts by signal, strongest first, by moving items into place one by one.
                    // Example: signals [-70, -50] sort to [-50, -70]; at i=0 the -50 item sits at
                    // index 1, so Move(1, 0) runs and the list ends up ordered.
                    var sorted = DiscoveredDevices.OrderByDescending(d => d.SignalStrength).ToList();
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        var currentIndex = DiscoveredDevices.IndexOf(sorted[i]);
                        if (currentIndex != i)
                            DiscoveredDevices.Move(currentIndex, i);
                    }

                    DiscoverStatus = DiscoveredDevices.Count == 1
                        ? "✓ 1 dispositivo encontrado — haz clic en \"Seleccionar\" para continuar"
                        : $"✓ {DiscoveredDevices.Count} dispositivos encontrados — selecciona uno para continuar";
                });
            });

            try
            {
                // Given CancellationToken.None, so nothing here can stop the scan early. It
                // returns when the service finishes.
                await _bluetoothService
                    .DiscoverBleDevicesAsync(10, progress, CancellationToken.None);

                if (DiscoveredDevices.Count == 0 && !timerCts.IsCancellationRequested)
                {
                    DiscoverStatus = "❌ No se encontraron dispositivos — verifique que el dispositivo esté encendido y en rango";
                }
            }
            catch (Exception ex)
            {
                DiscoverStatus = $"❌ Error al buscar dispositivos: {ex.Message}";
            }
        }
        finally
        {
            // Stops the countdown and waits for its task to end before IsDiscovering is cleared.
            // Any exception from that task is ignored.
            timerCts.Cancel();
            try { await countdownTask; } catch { }
            IsDiscovering = false;
        }
    }

    [RelayCommand]
    private void SelectDevice(BluetoothDeviceItemViewModel device)
    {
        SelectedDevice = device;
        DiscoverStatus = string.Empty;
    }

    private bool CanDeselectDevice => !IsDiscovering && !IsWriting && !IsResettingBluetooth;

    [RelayCommand(CanExecute = nameof(CanDeselectDevice))]
    private void DeselectDevice()
    {
        SelectedDevice = null;
        DiscoveredDevices.Clear();
        DiscoverStatus = string.Empty;
    }

    /// <summary>
    /// Each change runs OnConfJsonPathChanged, which marks the file as not loaded and starts a
    /// delayed automatic load.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadConfJsonCommand))]
    private string _confJsonPath = string.Empty;

    [ObservableProperty]
    private bool _isValidatingConfJson;

    [ObservableProperty]
    private string _confJsonStatus = string.Empty;

    /// <summary>
    /// Set to true only by LoadConfJson when validation passes. Scan and write both require it, and
    /// the picker visibility and step numbers depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    [NotifyPropertyChangedFor(nameof(VpnEnabled))]
    [NotifyPropertyChangedFor(nameof(VpnDisabled))]
    [NotifyPropertyChangedFor(nameof(MqttEnabled))]
    [NotifyPropertyChangedFor(nameof(MqttDisabled))]
    [NotifyPropertyChangedFor(nameof(VpnPickersVisible))]
    [NotifyPropertyChangedFor(nameof(MqttPickersVisible))]
    [NotifyPropertyChangedFor(nameof(MqttStepNumber))]
    [NotifyPropertyChangedFor(nameof(BleStepNumber))]
    [NotifyPropertyChangedFor(nameof(WriteStepNumber))]
    private bool _confJsonLoaded;

    /// <summary>
    /// Picks the status color from the first glyph of the text: ✗ gives red, ✓ green, ⏳ orange, and
    /// anything else, including empty text, gives grey.
    /// </summary>
    public string ConfJsonStatusColor => ConfJsonStatus.StartsWith("✗") ? "#C62828"
                                       : ConfJsonStatus.StartsWith("✓") ? "#2E7D32"
                                       : ConfJsonStatus.StartsWith("⏳") ? "#EF6C00"
                                       : "#5A6A72";

    partial void OnConfJsonStatusChanged(string value)
    {
        OnPropertyChanged(nameof(ConfJsonStatusColor));
    }

    /// <summary>
    /// Set from connectivity.vpn.enable_vpn in conf.json during a load. When true, the scan and
    /// write commands need both VPN key files to exist.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VpnSectionEnabled))]
    [NotifyPropertyChangedFor(nameof(VpnEnabled))]
    [NotifyPropertyChangedFor(nameof(VpnDisabled))]
    [NotifyPropertyChangedFor(nameof(VpnPickersVisible))]
    [NotifyPropertyChangedFor(nameof(MqttStepNumber))]
    [NotifyPropertyChangedFor(nameof(BleStepNumber))]
    [NotifyPropertyChangedFor(nameof(WriteStepNumber))]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    private bool _enableVpn = false;

    public bool VpnSectionEnabled => EnableVpn;

    /// <summary>
    /// Set from connectivity.mqtt.enable_mqtt in conf.json. When true, the CA, client certificate
    /// and client key files must all exist.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MqttSectionEnabled))]
    [NotifyPropertyChangedFor(nameof(MqttEnabled))]
    [NotifyPropertyChangedFor(nameof(MqttDisabled))]
    [NotifyPropertyChangedFor(nameof(MqttPickersVisible))]
    [NotifyPropertyChangedFor(nameof(BleStepNumber))]
    [NotifyPropertyChangedFor(nameof(WriteStepNumber))]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    private bool _enableMqtt = false;

    public bool MqttSectionEnabled => EnableMqtt;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<ValidationIssueViewModel> _confJsonIssues = new();

    /// <summary>
    /// InitializeAsync prefills this and the four path properties below with the settings
    /// ExportPath whenever they are empty.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private string _vpnPrivateKeyPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private string _vpnPublicKeyPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private string _mqttCaCertPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private string _mqttClientCertPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    private string _mqttClientKeyPath = string.Empty;

    /// <summary>
    /// Filled by WriteToDeviceAsync when a VPN file fails ValidateCertFile. MqttCertError below
    /// receives MQTT file failures in the same way.
    /// </summary>
    [ObservableProperty]
    private string _vpnCertError = string.Empty;

    [ObservableProperty]
    private string _mqttCertError = string.Empty;

    [ObservableProperty]
    private string _writeStatus = string.Empty;

    /// <summary>
    /// Success covers both ✓ and ✅. Any other text, including progress messages and empty text, is
    /// shown in orange.
    /// </summary>
    public string WriteStatusColor => WriteStatus.StartsWith("✗") ? "#C62828"
                                    : (WriteStatus.StartsWith("✓") || WriteStatus.StartsWith("✅")) ? "#2E7D32"
                                    : "#EF6C00";

    partial void OnWriteStatusChanged(string value)
    {
        OnPropertyChanged(nameof(WriteStatusColor));
    }

    /// <summary>
    /// Blocks scan, deselect, adapter reset and a second write while it is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteToDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverDevicesCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeselectDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetBluetoothAdapterCommand))]
    [NotifyPropertyChangedFor(nameof(ShowWriteProgress))]
    private bool _isWriting;

    /// <summary>
    /// Transfer progress uses at most 85, the "done" event sets 90, and a fully successful finish
    /// sets 100.
    /// </summary>
    [ObservableProperty]
    private int _writeProgressPercent;

    /// <summary>
    /// Reset to false at the start of each write and set to true on pairing or transfer failure.
    /// Certificate validation failures do not set it.
    /// </summary>
    [ObservableProperty]
    private bool _writeFailed;

    [ObservableProperty]
    private ObservableCollection<WriteLogEntry> _writeProgressLog = new();

    public bool ShowWriteProgress => IsWriting || WriteProgressPercent > 0 || WriteProgressLog.Count > 0;

    /// <summary>
    /// Shows the PIN prompt. Turning it on brings the main window to the front through
    /// OnIsPinRequiredChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isPinRequired;

    /// <summary>
    /// True when the pairing event carried a passkey to confirm with yes or no; false when the user
    /// must type a PIN.
    /// </summary>
    [ObservableProperty]
    private bool _isPinConfirmation;

    [ObservableProperty]
    private string _pinPromptMessage = string.Empty;

    [ObservableProperty]
    private string _pinEntry = string.Empty;

    /// <summary>
    /// Seconds the user has to answer a PIN prompt before StartPinTimeout answers with a rejection.
    /// </summary>
    private const int PinTimeoutSeconds = 20;

    [ObservableProperty]
    private int _pinSecondsRemaining;

    partial void OnIsPinRequiredChanged(bool value)
    {
        Log.Information("[UI-PIN] IsPinRequired -> {Value} (IsPinConfirmation={Confirm})", value, IsPinConfirmation);
        if (value)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Acts only under the classic desktop lifetime and only when a main window exists.
                // In any other case the prompt appears without refocusing.
                if (global::Avalonia.Application.Current?.ApplicationLifetime is
                    global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow is { } window)
                {
                    Log.Information("[UI-PIN] Forcing app window to foreground for PIN entry");
                    if (window.WindowState == global::Avalonia.Controls.WindowState.Minimized)
                        window.WindowState = global::Avalonia.Controls.WindowState.Normal;
                    window.Activate();
                    // Turning Topmost on and then straight off raises the window above other apps
                    // without keeping it pinned on top.
                    window.Topmost = true;
                    window.Topmost = false;
                }
            });
        }
    }

    [RelayCommand]
    private async Task SubmitPinAsync()
    {
        Log.Information("[UI-PIN] SubmitPinCommand invoked (IsPinConfirmation={Confirm}, entryLength={Length})", IsPinConfirmation, PinEntry?.Length ?? 0);
        if (_pinFilePath == null) return;
        if (!IsPinConfirmation && string.IsNullOrWhiteSpace(PinEntry)) return;
        // The timeout is cancelled before the file is written, so the countdown cannot later
        // overwrite this answer with an empty rejection.
        _pinTimeoutCts.Cancel();
        string response = IsPinConfirmation ? "yes" : PinEntry;
        await File.WriteAllTextAsync(_pinFilePath, response);
        IsPinRequired = false;
        PinEntry = string.Empty;
    }

    [RelayCommand]
    private async Task RejectPinAsync()
    {
        Log.Information("[UI-PIN] RejectPinCommand invoked");
        if (_pinFilePath == null) return;
        _pinTimeoutCts.Cancel();
        await File.WriteAllTextAsync(_pinFilePath, string.Empty);
        IsPinRequired = false;
        PinEntry = string.Empty;
    }

    partial void OnPinEntryChanged(string value)
    {
        Log.Information("[UI-PIN] PinEntry changed, length={Length}", value?.Length ?? 0);
    }

    /// <summary>
    /// Starts a 20-second countdown that updates PinSecondsRemaining about once per second. Without
    /// an answer it writes an empty response to the PIN file, hides the prompt, shows a timeout
    /// message and cancels _operationCts, which aborts the pairing or transfer call that holds that
    /// token.
    /// </summary>
    private void StartPinTimeout()
    {
        Log.Information("[UI-PIN] StartPinTimeout: {Seconds}s countdown begins", PinTimeoutSeconds);
        _pinTimeoutCts = new CancellationTokenSource();
        var ct = _pinTimeoutCts.Token;

        // The token goes to Task.Run as well, so a cancellation that arrives before the task
        // starts means the countdown never runs.
        Task.Run(async () =>
        {
            for (int i = PinTimeoutSeconds; i >= 0; i--)
            {
                if (ct.IsCancellationRequested) return;
                Dispatcher.UIThread.Post(() => PinSecondsRemaining = i);
                // At 0 the loop stops without a further delay, so the prompt closes about 20
                // seconds after the first tick.
                if (i == 0) break;
                try { await Task.Delay(1_000, ct); }
                catch (OperationCanceledException) { return; }
            }

            Log.Warning("[UI-PIN] Timeout elapsed with no user response — auto-rejecting");

            if (_pinFilePath != null)
                await File.WriteAllTextAsync(_pinFilePath, string.Empty, CancellationToken.None);

            Dispatcher.UIThread.Post(() =>
            {
                IsPinRequired = false;
                PinEntry = string.Empty;
                WriteStatus = "✗ Tiempo agotado — no se confirmó el emparejamiento. Inténtelo de nuevo.";
                // Cancelling the shared operation token is what ends the waiting service call;
                // hiding the prompt alone would not stop it.
                _operationCts.Cancel();
            });
        }, ct);
    }

    /// <summary>
    /// These events are how the view model asks for file pickers; it opens no dialogs itself. A
    /// handler can then set ConfJsonPath or the matching certificate path property.
    /// </summary>
    public event EventHandler? SelectConfJsonRequested;

    public event EventHandler? SelectVpnPrivateKeyRequested;

    public event EventHandler? SelectVpnPublicKeyRequested;

    public event EventHandler? SelectMqttCaCertRequested;

    public event EventHandler? SelectMqttClientCertRequested;

    public event EventHandler? SelectMqttClientKeyRequested;

    [RelayCommand]
    private void SelectConfJson()
    {
        SelectConfJsonRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The file is checked again each time the command queries this, so a path to a deleted file
    /// disables loading.
    /// </summary>
    private bool CanLoadConfJson => !string.IsNullOrEmpty(ConfJsonPath) && File.Exists(ConfJsonPath);

    /// <summary>
    /// Directory of the last conf.json that passed validation; Reset clears it.
    /// </summary>
    private string _confJsonDirectory = string.Empty;

    /// <summary>
    /// Set by LoadConfJson when the file's device name matches an existing DB device.
    /// -1 means the device is new (not in DB).
    /// </summary>
    private int _loadedDbDeviceId = -1;

    /// <summary>
    /// Debounces automatic loading. Every path change cancels the pending wait and starts a new
    /// 3-second one, and it drops the loaded state at once. For example, three edits within 3
    /// seconds lead to a single load, of the last path.
    /// </summary>
    partial void OnConfJsonPathChanged(string value)
    {
        _validateDelayCts?.Cancel();
        _validateDelayCts = new CancellationTokenSource();
        var cts = _validateDelayCts;

        ConfJsonStatus = string.Empty;
        ConfJsonLoaded = false;
        ConfJsonIssues.Clear();
        _loadedDbDeviceId = -1;
        // _suppressWriteProgressClear is true while the post-write InitializeAsync sets the path,
        // so the success log of the finished write stays visible.
        if (!string.IsNullOrEmpty(value) && !_suppressWriteProgressClear)
        {
            WriteStatus = string.Empty;
            WriteProgressPercent = 0;
            WriteProgressLog.Clear();
            OnPropertyChanged(nameof(ShowWriteProgress));
        }

        // Empty or nonexistent paths stop here with no spinner, for example the empty path set
        // during a form reset.
        if (!File.Exists(value))
            return;

        IsValidatingConfJson = true;
        ConfJsonStatus = string.Empty;

        // The 3-second wait runs off the UI thread. The command is then checked again on the UI
        // thread, because the file may have disappeared during the delay.
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(3000, cts.Token);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (LoadConfJsonCommand.CanExecute(null))
                    {
                        // Execute starts the async command without awaiting it; LoadConfJson
                        // clears IsValidatingConfJson in its own finally block.
                        LoadConfJsonCommand.Execute(null);
                    }
                    else
                    {
                        IsValidatingConfJson = false;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.UIThread.InvokeAsync(() => IsValidatingConfJson = false);
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanLoadConfJson))]
    private async Task LoadConfJson()
    {
        ClearError();
        IsValidatingConfJson = true;
        ConfJsonStatus = string.Empty;
        ConfJsonLoaded = false;
        EnableVpn = false;
        EnableMqtt = false;
        ConfJsonIssues.Clear();

        try
        {
            var path = ConfJsonPath;

            // Reading, JSON parsing and validation run on the thread pool; the four results come
            // back together as one tuple.
            var (vpnFlag, mqttFlag, deviceName, result) = await Task.Run(() =>
            {
                var rawJson = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;

                bool vpn = false, mqtt = false;
                string name = string.Empty;

                // A missing connectivity, vpn, mqtt or flag property counts as false. A flag that
                // is present but not a JSON boolean makes GetBoolean throw, and that ends in the
                // "Error al cargar el archivo" status.
                if (root.TryGetProperty("connectivity", out var connEl))
                {
                    vpn = connEl.TryGetProperty("vpn", out var vpnEl) &&
                        vpnEl.TryGetProperty("enable_vpn", out var vpnFlagEl) && vpnFlagEl.GetBoolean();
                    mqtt = connEl.TryGetProperty("mqtt", out var mqttEl) &&
                        mqttEl.TryGetProperty("enable_mqtt", out var mqttFlagEl) && mqttFlagEl.GetBoolean();
                }

                // The device name comes from system.custom_identifier.name. If any level is
                // missing, the name stays empty and no database lookup happens.
                if (root.TryGetProperty("system", out var sysEl) &&
                    sysEl.TryGetProperty("custom_identifier", out var idEl) &&
                    idEl.TryGetProperty("name", out var nameEl))
                {
                    name = nameEl.GetString() ?? string.Empty;
                }

                // Validation is handed the path and works from the file on disk, separately from
                // the parse above.
                var validation = _validationService.ValidateFromFile(path);
                return (vpn, mqtt, name, validation);
            });

            // These run after the await, back in the command's context, so the bound properties
            // change there and not on the thread pool.
            EnableVpn = vpnFlag;
            EnableMqtt = mqttFlag;

            // Resolve device ID from DB so the backup can be grouped by device
            _loadedDbDeviceId = -1;
            // The name is matched against the database. With no match, or no name, the id stays
            // -1, and the post-write backup is skipped because it needs an id above 0.
            if (!string.IsNullOrEmpty(deviceName))
            {
                var dbDevice = await _deviceService.GetByNameAsync(deviceName);
                _loadedDbDeviceId = dbDevice?.Id ?? -1;
            }

            foreach (var issue in result.Issues)
            {
                ConfJsonIssues.Add(new ValidationIssueViewModel(issue));
            }

            // Both counts are only used for the status text; whether the file is accepted depends
            // on result.IsValid alone.
            var errorCount = result.Issues.Count(i => i.Severity == Core.Enums.ValidationSeverity.Error);
            var warningCount = result.Issues.Count(i => i.Severity == Core.Enums.ValidationSeverity.Warning);

            if (result.IsValid)
            {
                ConfJsonLoaded = true;
                _confJsonDirectory = Path.GetDirectoryName(ConfJsonPath) ?? string.Empty;
                ConfJsonStatus = warningCount > 0
                    ? $"✓ Archivo válido — {warningCount} advertencia(s)"
                    : "✓ Archivo válido";
            }
            else
            {
                ConfJsonStatus = $"✗ {errorCount} error(es) de validación — revisa los detalles";
            }
        }
        catch (Exception ex)
        {
            // Any read, parse or lookup exception puts its message in ErrorMessage and leaves
            // ConfJsonLoaded false.
            ErrorMessage = ex.Message;
            ConfJsonStatus = "✗ Error al cargar el archivo";
        }
        finally
        {
            IsValidatingConfJson = false;
        }
    }

    [RelayCommand]
    private void SelectVpnPrivateKey() => SelectVpnPrivateKeyRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SelectVpnPublicKey() => SelectVpnPublicKeyRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SelectMqttCaCert() => SelectMqttCaCertRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SelectMqttClientCert() => SelectMqttClientCertRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SelectMqttClientKey() => SelectMqttClientKeyRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returns true when <paramref name="path"/> exists and has an allowed extension.
    /// </summary>
    private static (bool Ok, string? Error) ValidateCertFile(string path, string label)
    {
        // Checks that the file exists, then checks its extension case-insensitively. "client.PEM"
        // passes as .pem, while "key.txt" fails with a message that lists the allowed extensions.
        // Any of the four extensions is accepted for any label.
        if (!File.Exists(path))
            return (false, $"Archivo no encontrado: {label}");
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not ".pem" and not ".crt" and not ".cer" and not ".key")
            return (false, $"{label}: extensión no válida ({ext}) — use .pem, .crt, .cer o .key");
        return (true, null);
    }

    /// <summary>
    /// Same file-existence rules as CanDiscoverDevices, but this one requires a selected device and
    /// does not look at the scan or reset flags.
    /// </summary>
    private bool CanWriteToDevice =>
        SelectedDevice != null &&
        ConfJsonLoaded &&
        !IsWriting &&
        (!EnableVpn  || (File.Exists(VpnPrivateKeyPath) && File.Exists(VpnPublicKeyPath))) &&
        (!EnableMqtt || (File.Exists(MqttCaCertPath) && File.Exists(MqttClientCertPath) && File.Exists(MqttClientKeyPath)));

    [RelayCommand(CanExecute = nameof(CanWriteToDevice))]
    private async Task WriteToDeviceAsync()
    {
        IsWriting = true;
        WriteFailed = false;
        // A new token source for each write. StartPinTimeout cancels whichever instance is
        // current, so a PIN timeout aborts this run.
        _operationCts = new CancellationTokenSource();
        ClearError();
        WriteProgressLog.Clear();
        WriteProgressPercent = 0;
        VpnCertError = string.Empty;
        MqttCertError = string.Empty;
        OnPropertyChanged(nameof(ShowWriteProgress));

        // Name and Id are captured now, because SelectedDevice is set to null later while the
        // messages still need them.
        var deviceName = SelectedDevice!.Name;
        var deviceId   = SelectedDevice.Id;

        // 1. Explicit pairing with PIN on non-Windows platforms — must succeed before transfer
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WriteStatus = $"🔐 Iniciando emparejamiento con {deviceName}...";
            WriteProgressLog.Add(new WriteLogEntry($"⏳ Emparejando con {deviceName}...", WriteLogStatus.Active));

            // Reports pin_required by opening the PIN prompt with the response file path from
            // evt.Message. Other event types map to status text, and "log" and unknown types keep
            // the current status.
            var pairingProgress = new Progress<BluetoothTransferEvent>(evt =>
            {
                if (evt.EventType == "pin_required")
                {
                    _pinFilePath = evt.Message;
                    IsPinConfirmation = !string.IsNullOrEmpty(evt.Passkey);
                    PinPromptMessage = IsPinConfirmation
                        ? $"El dispositivo muestra el código {evt.Passkey}. ¿Confirmar emparejamiento?"
                        : "Ingrese el PIN de 6 dígitos numéricos para realizar el emparejamiento con el dispositivo ZenleMex";
                    IsPinRequired = true;
                    WriteStatus = "🔐 Esperando confirmación de emparejamiento...";
                    StartPinTimeout();
                    return;
                }
                WriteStatus = evt.EventType switch
                {
                    "prescan"   => $"📡 Buscando {deviceName} para emparejar...",
                    "connecting" => $"⏳ Conectando con {deviceName}...",
                    "retry"     => "🔄 Reintentando conexión...",
                    "verifying" => "🔍 Verificando servicios Bluetooth...",
                    "connected" => $"🔗 Conexión establecida con {deviceName}",
                    "error"     => $"✗ {evt.Message}",
                    "log"       => WriteStatus,
                    _           => WriteStatus
                };
            });

            // A failed or cancelled pairing, including a PIN timeout, must come back with Success
            // false before any file is sent.
            var pairingResult = await _bluetoothService.ConnectAndVerifyAsync(
                deviceId, pairingProgress, _operationCts.Token);

            if (!pairingResult.Success)
            {
                // Replaces the "pairing" entry added above with the failure entry. It falls back
                // to appending if the log is empty.
                if (WriteProgressLog.Count > 0)
                    WriteProgressLog[^1] = new WriteLogEntry($"✗ No se pudo emparejar con {deviceName}", WriteLogStatus.Error);
                else
                    WriteProgressLog.Add(new WriteLogEntry($"✗ No se pudo emparejar con {deviceName}", WriteLogStatus.Error));
                WriteStatus = $"✗ Error de emparejamiento — {pairingResult.Message}";
                IsWriting   = false;
                WriteFailed = true;
                OnPropertyChanged(nameof(ShowWriteProgress));
                return;
            }

            // Mark pairing as successful in the log
            if (WriteProgressLog.Count > 0)
                WriteProgressLog[^1] = new WriteLogEntry($"✓ Emparejado con {deviceName}", WriteLogStatus.Success);
        }

        // 2. Validate cert files
        var files = new System.Collections.Generic.List<(string Path, int Code, string Label)>();
        // Order matters: the progress handler uses evt.FileIndex as an index into this list for
        // labels and counts. Codes 6 and 7 mark VPN files, 3 to 5 MQTT files, and 1 conf.json.
        if (EnableVpn)
        {
            files.Add((VpnPrivateKeyPath,  6, "Clave privada VPN"));
            files.Add((VpnPublicKeyPath,   7, "Clave pública VPN"));
        }
        if (EnableMqtt)
        {
            files.Add((MqttCaCertPath, 3, "Certificado CA (MQTT)"));
            files.Add((MqttClientCertPath, 4, "Certificado cliente (MQTT)"));
            files.Add((MqttClientKeyPath,  5, "Clave cliente (MQTT)"));
        }
        files.Add((ConfJsonPath, 1, "Configuración (conf.json)"));

        // conf.json is skipped, because LoadConfJson has already validated it and ".json" is not
        // among the extensions ValidateCertFile accepts.
        foreach (var f in files.Where(f => f.Code != 1))
        {
            var (ok, err) = ValidateCertFile(f.Path, f.Label);
            if (!ok)
            {
                // Codes 6 and 7 send the message to the VPN section; any other code sends it to
                // the MQTT section. The write stops at the first bad file.
                if (f.Code is 6 or 7) VpnCertError = err ?? string.Empty;
                else MqttCertError = err ?? string.Empty;
                IsWriting = false;
                return;
            }
        }

        // 3. Transfer
        int perFilePct = files.Count > 0 ? (85 / files.Count) : 85;
        // Shared with the progress callback below. filesCompleted counts finished files; activeIdx
        // and doneLogIdx remember which log rows to update in place.
        int filesCompleted = 0;
        int activeIdx = -1;
        int doneLogIdx = -1;

        var progress = new Progress<BluetoothTransferEvent>(evt =>
        {
            int idx = evt.FileIndex;

            switch (evt.EventType)
            {
                case "pin_required":
                    _pinFilePath = evt.Message;
                    IsPinConfirmation = !string.IsNullOrEmpty(evt.Passkey);
                    PinPromptMessage = IsPinConfirmation
                        ? $"El dispositivo muestra el código {evt.Passkey}. ¿Confirmar emparejamiento?"
                        : "Ingrese el PIN de 6 dígitos numéricos para realizar el emparejamiento con el dispositivo ZenleMex";
                    IsPinRequired = true;
                    WriteStatus = "🔐 Esperando verificación de emparejamiento...";
                    StartPinTimeout();
                    break;

                case "file_start":
                    // Stores the row index of the new entry, so progress, retry, done and error
                    // events rewrite that same row instead of adding new ones.
                    activeIdx = WriteProgressLog.Count;
                    WriteProgressLog.Add(new WriteLogEntry(
                        $"📤 ({idx + 1}/{files.Count}) {files[idx].Label}...", WriteLogStatus.Active));
                    WriteStatus = $"📤 Enviando {files[idx].Label} ({idx + 1} de {files.Count})...";
                    break;

                case "progress":
                    // Completed files plus a share of the current one. Example: with 28 per file,
                    // 1 file done and the current one at 50 percent, this gives 28 + 14 = 42.
                    WriteProgressPercent = (filesCompleted * perFilePct) +
                                           (evt.PercentComplete * perFilePct / 100);
                    if (activeIdx >= 0 && activeIdx < WriteProgressLog.Count && idx >= 0 && idx < files.Count)
                        WriteProgressLog[activeIdx] = new WriteLogEntry(
                            $"📤 ({idx + 1}/{files.Count}) {files[idx].Label}... {evt.PercentComplete}%",
                            WriteLogStatus.Active);
                    break;

                case "file_done":
                    if (activeIdx >= 0 && activeIdx < WriteProgressLog.Count)
                        WriteProgressLog[activeIdx] = new WriteLogEntry(
                            $"✓ ({idx + 1}/{files.Count}) {files[idx].Label} — enviado",
                            WriteLogStatus.Success);
                    filesCompleted++;
                    WriteProgressPercent = filesCompleted * perFilePct;
                    break;

                case "done":
                    // Remembers the "restarting device" row, so it can be marked done once the
                    // transfer call returns successfully.
                    doneLogIdx = WriteProgressLog.Count;
                    WriteProgressLog.Add(new WriteLogEntry("🔄 Reiniciando dispositivo...", WriteLogStatus.Active));
                    WriteStatus = "🔄 Reiniciando dispositivo...";
                    WriteProgressPercent = 90;
                    break;

                case "file_retry":
                    if (activeIdx >= 0 && activeIdx < WriteProgressLog.Count &&
                        idx >= 0 && idx < files.Count)
                        WriteProgressLog[activeIdx] = new WriteLogEntry(
                            $"↺ ({idx + 1}/{files.Count}) {files[idx].Label} — reintentando...",
                            WriteLogStatus.Active);
                    WriteStatus = idx >= 0 && idx < files.Count
                        ? $"↺ Reintentando {files[idx].Label}..."
                        : "↺ Reintentando...";
                    break;

                case "error":
                    // When the event gives a usable file index and there is an active row, that
                    // row is marked failed; otherwise a separate error entry carrying the event
                    // message is added.
                    if (idx >= 0 && idx < files.Count && activeIdx >= 0 && activeIdx < WriteProgressLog.Count)
                        WriteProgressLog[activeIdx] = new WriteLogEntry(
                            $"✗ ({idx + 1}/{files.Count}) {files[idx].Label}: error en la transferencia",
                            WriteLogStatus.Error);
                    else
                        WriteProgressLog.Add(new WriteLogEntry($"✗ Error en la transferencia: {evt.Message}", WriteLogStatus.Error));
                    WriteStatus = $"✗ Error en la transferencia: {evt.Message}";
                    break;

                // These pairing and connection events cover pairing that happens inside the
                // transfer call. The pin_required case above opens the same prompt as the explicit
                // pairing phase.
                case "pairing":
                    WriteStatus = $"🔐 Emparejando con {deviceName}...";
                    if (WriteProgressLog.Count > 0)
                        WriteProgressLog[^1] = new WriteLogEntry($"⏳ Emparejando con {deviceName}...", WriteLogStatus.Active);
                    else
                        WriteProgressLog.Add(new WriteLogEntry($"⏳ Emparejando con {deviceName}...", WriteLogStatus.Active));
                    break;

                case "retry":
                    WriteStatus = $"🔄 Reintentando emparejamiento con {deviceName}...";
                    WriteProgressLog.Add(new WriteLogEntry($"↺ Emparejamiento fallido, reintentando con {deviceName}...", WriteLogStatus.Active));
                    break;

                case "paired":
                    if (WriteProgressLog.Count > 0)
                        WriteProgressLog[^1] = new WriteLogEntry($"✓ Emparejado con {deviceName}", WriteLogStatus.Success);
                    WriteStatus = "⏳ Estableciendo conexión GATT...";
                    break;

                case "connecting":
                    WriteStatus = "⏳ Estableciendo conexión GATT...";
                    break;

                case "connected":
                    WriteProgressLog.Add(new WriteLogEntry(
                        "🔗 Conexión establecida — iniciando transferencia", WriteLogStatus.Success));
                    WriteStatus = "🔗 Conexión establecida — preparando archivos...";
                    break;

                case "log":
                    // Blank log messages are dropped. Others update the status and are added to
                    // the log when the last entry's Message differs from the event text.
                    if (!string.IsNullOrWhiteSpace(evt.Message))
                    {
                        WriteStatus = $"⏳ {evt.Message}";
                        if (WriteProgressLog.Count == 0 ||
                            WriteProgressLog[^1].Message != evt.Message)
                            WriteProgressLog.Add(new WriteLogEntry($"ℹ {evt.Message}", WriteLogStatus.Active));
                    }
                    break;
            }
        });

        var fileList = files.Select(f => (f.Path, f.Code)).ToList();
        // restartAfter asks the service to restart the device after the files. The "done" event
        // that follows is shown as the device restarting.
        var result = await _bluetoothService.WriteMultipleFilesAsync(
            deviceId, fileList, restartAfter: true, progress, _operationCts.Token);

        if (!result.Success)
        {
            // A more specific ✗ status already set by an "error" event is kept; otherwise the
            // result message becomes the status.
            if (string.IsNullOrEmpty(WriteStatus) || !WriteStatus.StartsWith("✗"))
                WriteStatus = $"✗ {result.Message}";

            // The failure is added to the log only when no entry is marked as an error yet, so the
            // same failure is not listed twice.
            if (WriteProgressLog.All(e => !e.IsError))
                WriteProgressLog.Add(new WriteLogEntry($"✗ {result.Message}", WriteLogStatus.Error));

            // Add guidance for the user and attempt automatic recovery
            WriteProgressLog.Add(new WriteLogEntry(
                "⚠ Si el dispositivo no aparece en el próximo scan, reinícialo físicamente.",
                WriteLogStatus.Warning));

            // When the failure message mentions GATT, "servicios" or "intentos", an adapter reset
            // is started without being awaited. The method is called directly, so
            // CanResetBluetoothAdapter is not checked even though IsWriting is still true.
            if (result.Message.Contains("GATT") || result.Message.Contains("servicios") || result.Message.Contains("intentos"))
            {
                WriteProgressLog.Add(new WriteLogEntry(
                    "🔄 Reiniciando adaptador BT para limpiar caché...",
                    WriteLogStatus.Active));
                _ = ResetBluetoothAdapterAsync();
            }

            IsWriting   = false;
            WriteFailed = true;
            OnPropertyChanged(nameof(ShowWriteProgress));
            return;
        }

        // Mark Done as successful
        if (doneLogIdx >= 0 && doneLogIdx < WriteProgressLog.Count)
            WriteProgressLog[doneLogIdx] = new WriteLogEntry("✓ Dispositivo reiniciado", WriteLogStatus.Success);

        // Unpair so the device disappears from Bluetooth settings
        WriteStatus = "🔓 Desvinculando dispositivo...";
        // The unpair call gets its own 10-second token, separate from _operationCts. The log entry
        // below is added after the call returns, whatever it reported.
        using var unpairCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await _bluetoothService.UnpairDeviceAsync(deviceId, unpairCts.Token);
        WriteProgressLog.Add(new WriteLogEntry("✓ Dispositivo desvinculado — listo para el próximo", WriteLogStatus.Success));

        WriteProgressPercent = 100;
        WriteStatus = $"✅ ¡{deviceName} configurado correctamente! ({files.Count} archivo(s) transferidos)";
        IsWriting   = false;
        // Setting this to null does not clear the log, because OnSelectedDeviceChanged acts only
        // on non-null values.
        SelectedDevice         = null;
        OnPropertyChanged(nameof(ShowWriteProgress));

        // Save local backup if device is in the DB
        if (_loadedDbDeviceId > 0)
        {
            try
            {
                // conf.json is passed as its contents, while the certificate files are passed as
                // paths, or null for a disabled feature.
                var confContent = await File.ReadAllTextAsync(ConfJsonPath, _operationCts.Token);
                var vpnPriv = EnableVpn  ? VpnPrivateKeyPath : null;
                var vpnPub  = EnableVpn  ? VpnPublicKeyPath  : null;
                var mqttCa  = EnableMqtt ? MqttCaCertPath    : null;
                var mqttClientCert = EnableMqtt ? MqttClientCertPath : null;
                var mqttClientKey  = EnableMqtt ? MqttClientKeyPath  : null;

                await _backupService.CreateInternalBackupAsync(
                    _loadedDbDeviceId,
                    confContent,
                    vpnPriv, vpnPub,
                    mqttCa, mqttClientCert, mqttClientKey,
                    _operationCts.Token);
                WriteProgressLog.Add(new WriteLogEntry("💾 Copia de seguridad interna guardada", WriteLogStatus.Success));
            }
            catch (Exception backupEx)
            {
                // A backup failure becomes a warning in the log; the device write has already
                // succeeded and is still reported as a success.
                WriteProgressLog.Add(new WriteLogEntry($"⚠ Copia de seguridad no guardada: {backupEx.Message}", WriteLogStatus.Warning));
            }
        }

        IsWriting              = false;
        SelectedDevice         = null;
        DiscoveredDevices.Clear();

        // Reset form to empty state for the next device
        ConfJsonPath       = string.Empty;
        ConfJsonStatus     = string.Empty;
        ConfJsonLoaded     = false;
        ConfJsonIssues.Clear();
        EnableVpn          = false;
        EnableMqtt         = false;
        VpnPrivateKeyPath  = string.Empty;
        VpnPublicKeyPath   = string.Empty;
        MqttCaCertPath     = string.Empty;
        MqttClientCertPath = string.Empty;
        MqttClientKeyPath  = string.Empty;
        VpnCertError       = string.Empty;
        MqttCertError      = string.Empty;
        ClearError();

        // Re-initialize to restore default paths
        _suppressWriteProgressClear = true;
        try { await InitializeAsync(); } finally { _suppressWriteProgressClear = false; }
    }

    private int _remainingSeconds = 10;

    /// <summary>
    /// Set from the UI-thread callbacks of the scan countdown and read by that countdown's
    /// background loop.
    /// </summary>
    public int RemainingSeconds
    {
        get => _remainingSeconds;
        set => SetProperty(ref _remainingSeconds, value);
    }

    /// <summary>
    /// The certificate pickers appear only once a valid conf.json is loaded and has turned the
    /// feature on.
    /// </summary>
    public bool VpnPickersVisible => ConfJsonLoaded && EnableVpn;

    public bool MqttPickersVisible => ConfJsonLoaded && EnableMqtt;

    // Step numbering — steps shift depending on enabled features

    public bool VpnEnabled  => ConfJsonLoaded && EnableVpn;

    public bool VpnDisabled => ConfJsonLoaded && !EnableVpn;

    public bool MqttEnabled  => ConfJsonLoaded && EnableMqtt;

    public bool MqttDisabled => ConfJsonLoaded && !EnableMqtt;

    public int VpnStepNumber   => 2;

    /// <summary>
    /// The steps shift with the enabled features. With both VPN and MQTT, MQTT is step 3, BLE step
    /// 4 and write step 5; with neither, BLE is step 2 and write step 3.
    /// </summary>
    public int MqttStepNumber  => VpnPickersVisible ? 3 : 2;

    public int BleStepNumber   => 2 + (VpnPickersVisible ? 1 : 0) + (MqttPickersVisible ? 1 : 0);

    public int WriteStepNumber => BleStepNumber + 1;

    public void Reset()
    {
        _confJsonDirectory      = string.Empty;
        ConfJsonPath            = string.Empty;
        ConfJsonStatus          = string.Empty;
        ConfJsonLoaded          = false;
        ConfJsonIssues.Clear();
        EnableVpn               = false;
        EnableMqtt              = false;
        VpnPrivateKeyPath       = string.Empty;
        VpnPublicKeyPath        = string.Empty;
        MqttCaCertPath          = string.Empty;
        MqttClientCertPath      = string.Empty;
        MqttClientKeyPath       = string.Empty;
        VpnCertError            = string.Empty;
        MqttCertError           = string.Empty;
        WriteStatus             = string.Empty;
        WriteProgressPercent    = 0;
        WriteProgressLog.Clear();
        IsWriting               = false;
        DiscoverStatus          = string.Empty;
        IsDiscovering           = false;
        SelectedDevice          = null;
        DiscoveredDevices.Clear();
        BluetoothStatusMessage  = string.Empty;
        ClearError();
        // Fire async init to restore the default paths
        _ = InitializeAsync();
    }

    public async Task InitializeAsync()
    {
        try
        {
            var settings = await _settingsService.GetAllAsync();
            if (string.IsNullOrWhiteSpace(settings.ExportPath)) return;

            ExportPath = settings.ExportPath;

            if (string.IsNullOrEmpty(ConfJsonPath))
                ConfJsonPath = settings.ExportPath;
            if (string.IsNullOrEmpty(VpnPrivateKeyPath))
                VpnPrivateKeyPath = settings.ExportPath;
            if (string.IsNullOrEmpty(VpnPublicKeyPath))
                VpnPublicKeyPath = settings.ExportPath;
            if (string.IsNullOrEmpty(MqttCaCertPath))
                MqttCaCertPath = settings.ExportPath;
            if (string.IsNullOrEmpty(MqttClientCertPath))
                MqttClientCertPath = settings.ExportPath;
            if (string.IsNullOrEmpty(MqttClientKeyPath))
                MqttClientKeyPath = settings.ExportPath;
        }
        catch { }
    }

    /// <summary>
    /// Replaced at the start of each write. Its initial instance lets a PIN timeout cancel
    /// something even before any write has started.
    /// </summary>
    private CancellationTokenSource _operationCts = new();
    /// <summary>
    /// Created up front, so SubmitPinAsync and RejectPinAsync can cancel it safely before any PIN
    /// timeout has been started.
    /// </summary>
    private CancellationTokenSource _pinTimeoutCts = new();
    private CancellationTokenSource? _validateDelayCts;
    /// <summary>
    /// Response file path from the latest pin_required event. It stays set after the prompt is
    /// answered, and the PIN commands do nothing while it is null.
    /// </summary>
    private string? _pinFilePath;
    private bool _suppressWriteProgressClear = false;
}
