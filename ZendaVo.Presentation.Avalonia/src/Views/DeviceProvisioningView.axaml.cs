/*
 * Code-behind for the device provisioning page: it builds the list item templates, turns the view
 * model's file-selection requests into native file pickers, keeps the page scrolled to the newest
 * write-log entry, and re-checks Bluetooth status on a one-second timer while the view is loaded.
 * Event handlers move from the old view model to the new one whenever the DataContext changes.
 * Loaded runs the first status check and starts the timer, and Unloaded stops it. Each picker
 * handler opens the dialog in the folder of the field's current path and writes the chosen local
 * path back to the view model.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

/// <summary>
/// The device provisioning page.
/// </summary>
public partial class DeviceProvisioningView : UserControl
{
    /// <summary>
    /// Created on each Loaded and set back to null on Unloaded, so it is non-null only while the
    /// view is loaded.
    /// </summary>
    private DispatcherTimer? _bluetoothCheckTimer;
    /// <summary>
    /// Holds the view model whose events this view subscribed to, because by the time
    /// DataContextChanged fires, DataContext already holds the new value and the old one can only
    /// be reached here.
    /// </summary>
    private DeviceProvisioningViewModel? _viewModel;

    public DeviceProvisioningView()
    {
        InitializeComponent();
        DevicesList.ItemTemplate = new FuncDataTemplate<BluetoothDeviceItemViewModel>((_, _) => BuildDeviceItem());
        WriteLogList.ItemTemplate = new FuncDataTemplate<WriteLogEntry>((_, _) => ItemTemplates.BuildStatusMessage());

        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The previous view model's handlers are detached first, so a view model assigned again
        // gets them once and a view left behind is not kept alive by it.
        if (_viewModel is { } old)
        {
            old.SelectConfJsonRequested -= OnSelectConfJson;
            old.SelectVpnPrivateKeyRequested -= OnSelectVpnPrivateKey;
            old.SelectVpnPublicKeyRequested -= OnSelectVpnPublicKey;
            old.SelectMqttCaCertRequested -= OnSelectMqttCaCert;
            old.SelectMqttClientCertRequested -= OnSelectMqttClientCert;
            old.SelectMqttClientKeyRequested -= OnSelectMqttClientKey;
            old.WriteProgressLog.CollectionChanged -= OnWriteLogChanged;
        }
        _viewModel = DataContext as DeviceProvisioningViewModel;
        if (_viewModel is { } vm)
        {
            vm.SelectConfJsonRequested += OnSelectConfJson;
            vm.SelectVpnPrivateKeyRequested += OnSelectVpnPrivateKey;
            vm.SelectVpnPublicKeyRequested += OnSelectVpnPublicKey;
            vm.SelectMqttCaCertRequested += OnSelectMqttCaCert;
            vm.SelectMqttClientCertRequested += OnSelectMqttClientCert;
            vm.SelectMqttClientKeyRequested += OnSelectMqttClientKey;
            vm.WriteProgressLog.CollectionChanged += OnWriteLogChanged;
        }
    }

    private void OnWriteLogChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll the page; removals, replacements and resets leave the scroll
        // position alone.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            // Background priority lets pending layout measure the new entry first, so ScrollToEnd
            // reaches the real bottom and does not stop short of it.
            Dispatcher.UIThread.Post(() =>
            {
                MainScrollViewer.ScrollToEnd();
            }, DispatcherPriority.Background);
        }
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        if (DataContext is DeviceProvisioningViewModel vm)
        {
            // The returned task is not awaited, so the status check and timer start while
            // initialization may still be running.
            vm.InitializeAsync();
            vm.CheckBluetoothStatusCommand.Execute(null);
            // The countdown starts at 10 to match the check issued just above.
            vm.RemainingSeconds = 10;

            _bluetoothCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Captured by the tick lambda, so each Loaded starts its own count from zero.
            var checkCounter = 0;
            _bluetoothCheckTimer.Tick += (_, _) =>
            {
                checkCounter++;
                // Ticks 1 to 9 show 9 down to 1; tick 10 gives 10 - 0 = 10 and runs a check, so
                // the countdown resets at every check, ten seconds apart.
                vm.RemainingSeconds = 10 - (checkCounter % 10);
                if (checkCounter % 10 == 0)
                {
                    vm.CheckBluetoothStatusCommand.Execute(null);
                }
            };
            _bluetoothCheckTimer.Start();
        }
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        // Stopping the timer matters because a later Loaded builds a new one, and an old timer
        // left running would keep ticking against the same view model.
        if (_bluetoothCheckTimer != null)
        {
            _bluetoothCheckTimer.Stop();
            _bluetoothCheckTimer = null;
        }
    }

    private async void OnSelectConfJson(object? sender, EventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null || DataContext is not DeviceProvisioningViewModel vm)
            return;

        var pickOptions = new FilePickerOpenOptions
        {
            Title = "Select conf.json",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("JSON files") { Patterns = new[] { "*.json" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } }
            }
        };

        // The stored path may name a folder or a file; for a file such as "/data/conf.json" the
        // dialog opens in "/data".
        var rootDir = Directory.Exists(vm.ConfJsonPath) ? vm.ConfJsonPath : Path.GetDirectoryName(vm.ConfJsonPath);
        if (!string.IsNullOrEmpty(rootDir) && Directory.Exists(rootDir))
        {
            // If the folder cannot be resolved, the lookup may yield null, and the picker then
            // uses its own default location.
            pickOptions.SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(rootDir);
        }

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(pickOptions);
        if (result.Count > 0)
        {
            var file = result[0];
            // Items with no local file-system path give an empty string, which is stored as the
            // new path.
            var localPath = file.TryGetLocalPath() ?? string.Empty;
            // The property is only assigned when the path actually changes, so picking the same
            // file again does not set it.
            if (localPath != vm.ConfJsonPath)
            {
                vm.ConfJsonPath = localPath;
            }
        }
    }

    private async void OnSelectVpnPrivateKey(object? sender, EventArgs e)
    {
        if (DataContext is not DeviceProvisioningViewModel vm) return;
        // The setter lambda lets the one shared picker routine write to any of the five
        // certificate and key fields.
        await PickCertFile(vm.VpnPrivateKeyPath, path => vm.VpnPrivateKeyPath = path);
    }

    private async void OnSelectVpnPublicKey(object? sender, EventArgs e)
    {
        if (DataContext is not DeviceProvisioningViewModel vm) return;
        await PickCertFile(vm.VpnPublicKeyPath, path => vm.VpnPublicKeyPath = path);
    }

    private async void OnSelectMqttCaCert(object? sender, EventArgs e)
    {
        if (DataContext is not DeviceProvisioningViewModel vm) return;
        await PickCertFile(vm.MqttCaCertPath, path => vm.MqttCaCertPath = path);
    }

    private async void OnSelectMqttClientCert(object? sender, EventArgs e)
    {
        if (DataContext is not DeviceProvisioningViewModel vm) return;
        await PickCertFile(vm.MqttClientCertPath, path => vm.MqttClientCertPath = path);
    }

    private async void OnSelectMqttClientKey(object? sender, EventArgs e)
    {
        if (DataContext is not DeviceProvisioningViewModel vm) return;
        await PickCertFile(vm.MqttClientKeyPath, path => vm.MqttClientKeyPath = path);
    }

    /// <summary>
    /// Picks a certificate or key file for any of the certificate fields.
    /// </summary>
    private async Task PickCertFile(string currentPath, Action<string> setPath)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var pickOptions = new FilePickerOpenOptions
        {
            Title = "Select certificate / key file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Certificate files") { Patterns = new[] { "*.pem", "*.crt", "*.key", "*.p12", "*.pfx" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } }
            }
        };

        // Chooses the start folder the same way as the conf.json picker: a folder path is used as
        // is, and a file path gives its parent.
        var rootDir = Directory.Exists(currentPath) ? currentPath : Path.GetDirectoryName(currentPath);
        if (!string.IsNullOrEmpty(rootDir) && Directory.Exists(rootDir))
        {
            pickOptions.SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(rootDir);
        }

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(pickOptions);
        // A cancelled dialog returns no files, so the field keeps its current path.
        if (result.Count > 0)
        {
            var localPath = result[0].TryGetLocalPath() ?? string.Empty;
            // Unlike the conf.json picker, the path is set even when it equals the current one.
            setPath(localPath);
        }
    }
}
