/*
 * Loads every device's backup summary from the backup service and wraps each one in an item view
 * model. Only the items that match the search text are shown. Selecting an item resets all detail
 * state. If the item has a backup, its conf.json text, certificate file names and zip password
 * then load in the background. Two commands deliver the backup to the export folder or export a
 * conf.json, and each reports a ✓ or ✗ message with a success or error flag. Derived flags refresh
 * through NotifyPropertyChangedFor or explicit OnPropertyChanged calls, because collection changes
 * raise no notice for them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>Devices with their backup state; details, zip password, delivery and conf.json export of one.</summary>
public partial class RecoveryViewModel : ViewModelBase
{
    /// <summary>
    /// Shown at this fixed length in place of the real password, and also when no password has been
    /// loaded.
    /// </summary>
    private const string PasswordMask = "••••••••••••••••";
    private readonly IBackupService _backupService;
    /// <summary>
    /// The full unfiltered list. LoadAsync replaces it as a whole, and DeviceBackupItems holds the
    /// subset of it that matches the search.
    /// </summary>
    private List<DeviceBackupItemViewModel> _all = new();
    /// <summary>
    /// Null until LoadDetailsAsync fetches it, and set back to null on every selection change.
    /// </summary>
    private string? _zipPassword;

    public RecoveryViewModel(IBackupService backupService) => _backupService = backupService;

    /// <summary>
    /// Rebuilt from _all by ApplyFilter on each load and each search change.
    /// </summary>
    public ObservableCollection<DeviceBackupItemViewModel> DeviceBackupItems { get; } = new();
    public ObservableCollection<string> ECertFileNames { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearchActive))]
    private string _searchText = string.Empty;

    /// <summary>
    /// Every change runs OnSelectedItemChanged, which clears the previous device's details before
    /// any new ones load.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailOpen), nameof(HasBackup), nameof(IsBackupMissing), nameof(ShowConfJsonExport), nameof(CanDeliver), nameof(CanExportConfJson))]
    private DeviceBackupItemViewModel? _selectedItem;

    [ObservableProperty] private string _confJsonText = string.Empty;
    [ObservableProperty] private bool _hasDetails;
    [ObservableProperty] private bool _isPasswordVisible;

    /// <summary>
    /// True while a delivery runs, which makes CanDeliver false so the command can't be started
    /// twice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeliver))]
    private bool _isDelivering;

    [ObservableProperty] private string _deliverMessage = string.Empty;
    [ObservableProperty] private bool _isDeliverSuccess;
    [ObservableProperty] private bool _isDeliverError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExportConfJson))]
    private bool _isExportingConfJson;

    [ObservableProperty] private string _confJsonExportMessage = string.Empty;
    [ObservableProperty] private bool _isConfJsonExportSuccess;
    [ObservableProperty] private bool _isConfJsonExportError;

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchText);
    public bool IsEmpty => DeviceBackupItems.Count == 0;
    /// <summary>
    /// For example, "3 / 10" when the search matches 3 of 10 devices.
    /// </summary>
    public string FilteredCountDisplay => $"{DeviceBackupItems.Count} / {_all.Count}";
    public bool IsDetailOpen => SelectedItem is not null;
    public bool HasBackup => SelectedItem?.HasBackup == true;
    /// <summary>
    /// False when nothing is selected, which differs from !HasBackup.
    /// </summary>
    public bool IsBackupMissing => SelectedItem is { HasBackup: false };
    public bool HasECerts => ECertFileNames.Count > 0;
    /// <summary>
    /// Also true for a device with no backup but with a generated JSON, which ExportConfJsonAsync
    /// then exports instead.
    /// </summary>
    public bool ShowConfJsonExport => SelectedItem is { } s && (s.HasBackup || s.HasGeneratedJson);
    public bool CanDeliver => HasBackup && !IsDelivering;
    public bool CanExportConfJson => ShowConfJsonExport && !IsExportingConfJson;
    public string ZipPasswordDisplay => IsPasswordVisible ? _zipPassword ?? string.Empty : PasswordMask;

    /// <summary>
    /// The view subscribes and performs the clipboard write itself.
    /// </summary>
    public event EventHandler<string>? CopyToClipboardRequested;

    public async Task LoadAsync()
    {
        // A call made while a load is running returns without reloading.
        if (IsBusy) return;
        IsBusy = true;
        ClearError();
        try
        {
            // If the service throws, _all keeps its previous contents and the list is not
            // refiltered.
            _all = (await _backupService.GetAllBackupSummariesAsync()).Select(s => new DeviceBackupItemViewModel(s)).ToList();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // The id is captured before the list is cleared so the same device can be selected again
        // afterwards. If the device is filtered out, SelectedItem becomes null and the detail pane
        // closes.
        var selectedId = SelectedItem?.DeviceId;
        DeviceBackupItems.Clear();
        // A blank or whitespace-only search shows every item. Otherwise the name or internal id
        // must contain the text, ignoring case; for example, "lab" matches "Lab Meter".
        foreach (var item in _all.Where(i => !IsSearchActive
                     || i.DeviceName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                     || i.DeviceInternalId.Contains(SearchText, StringComparison.OrdinalIgnoreCase)))
            DeviceBackupItems.Add(item);
        SelectedItem = DeviceBackupItems.FirstOrDefault(i => i.DeviceId == selectedId);
        // Both values depend on the collection and _all, which raise no change notice for these
        // properties.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(FilteredCountDisplay));
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Resets every detail, message and flag first, so nothing from the previous device is shown
    /// under the new one.
    /// </summary>
    partial void OnSelectedItemChanged(DeviceBackupItemViewModel? value)
    {
        ConfJsonText = string.Empty;
        ECertFileNames.Clear();
        HasDetails = false;
        _zipPassword = null;
        IsPasswordVisible = false;
        DeliverMessage = ConfJsonExportMessage = string.Empty;
        IsDeliverSuccess = IsDeliverError = IsConfJsonExportSuccess = IsConfJsonExportError = false;
        OnPropertyChanged(nameof(HasECerts));
        OnPropertyChanged(nameof(ZipPasswordDisplay));
        // Not awaited. LoadDetailsAsync catches its own errors into ErrorMessage.
        if (value is { HasBackup: true })
            _ = LoadDetailsAsync(value);
    }

    private async Task LoadDetailsAsync(DeviceBackupItemViewModel item)
    {
        try
        {
            var details = await _backupService.GetBackupDetailsAsync(item.DeviceId);
            _zipPassword = await _backupService.GetZipPasswordAsync(item.DeviceId);
            // If the user selected another device while the calls ran, this result is dropped and
            // nothing shown is updated.
            if (SelectedItem != item) return;
            OnPropertyChanged(nameof(ZipPasswordDisplay));
            // With no details, the password is still shown, but the conf.json text and certificate
            // list stay empty and HasDetails stays false.
            if (details is null) return;
            ConfJsonText = details.ConfJson;
            foreach (var name in details.CertFileNames)
                ECertFileNames.Add(name);
            HasDetails = true;
            OnPropertyChanged(nameof(HasECerts));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// ZipPasswordDisplay is computed, so it must be re-announced whenever visibility changes.
    /// </summary>
    partial void OnIsPasswordVisibleChanged(bool value) => OnPropertyChanged(nameof(ZipPasswordDisplay));

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand]
    private void CopyPassword()
    {
        // Nothing is copied while no password is loaded.
        if (!string.IsNullOrEmpty(_zipPassword))
            CopyToClipboardRequested?.Invoke(this, _zipPassword);
    }

    [RelayCommand]
    private async Task DeliverDownloadAsync()
    {
        if (SelectedItem is null) return;
        // Clearing both flags keeps the previous outcome from showing while the new call runs.
        IsDelivering = true;
        IsDeliverSuccess = IsDeliverError = false;
        try
        {
            // Success shows the service's returned text after ✓. A failure shows the exception
            // message after ✗.
            DeliverMessage = "✓ " + await _backupService.DeliverToExportFolderAsync(SelectedItem.DeviceId);
            IsDeliverSuccess = true;
        }
        catch (Exception ex)
        {
            DeliverMessage = "✗ " + ex.Message;
            IsDeliverError = true;
        }
        finally
        {
            IsDelivering = false;
        }
    }

    /// <summary>Exports the backed-up conf.json, or the last generated one when there is no backup.</summary>
    [RelayCommand]
    private async Task ExportConfJsonAsync()
    {
        // The item is captured locally so the branch and the service call both use the device that
        // was selected when the command started.
        if (SelectedItem is not { } item) return;
        IsExportingConfJson = true;
        IsConfJsonExportSuccess = IsConfJsonExportError = false;
        try
        {
            // A device with a backup exports its backed-up file. Otherwise the last generated
            // conf.json is exported.
            ConfJsonExportMessage = "✓ " + (item.HasBackup
                ? await _backupService.ExportRawConfJsonAsync(item.DeviceId)
                : await _backupService.ExportLastGeneratedConfJsonAsync(item.DeviceId));
            IsConfJsonExportSuccess = true;
        }
        catch (Exception ex)
        {
            ConfJsonExportMessage = "✗ " + ex.Message;
            IsConfJsonExportError = true;
        }
        finally
        {
            IsExportingConfJson = false;
        }
    }
}
