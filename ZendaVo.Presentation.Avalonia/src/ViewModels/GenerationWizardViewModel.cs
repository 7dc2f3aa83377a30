/*
 * Walks one configuration run through five steps held in CurrentStep, where NextStep only advances
 * once the current step passes its check. Leaving step 2 builds SharedSections from the schema
 * filled with the chosen template's stored values, and it rebuilds them only when the template has
 * changed. Step 4 builds the personalizable parameters for each device on first view, starting
 * from the shared values, and caches them in _deviceGroups. GenerateAsync sends the shared values
 * plus, for each cached device, only the values that differ from them. File dialogs, focus,
 * scrolling, clipboard and closing are left to whoever handles the events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Devices;
using ZendaVo.Application.DTOs.Generation;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>
/// Generation in five steps: template, devices, shared values, per-device (personalizable)
/// values, then export folder, generation and results.
/// </summary>
public partial class GenerationWizardViewModel : ViewModelBase
{
    private readonly ITemplateService _templateService;
    private readonly IDeviceService _deviceService;
    private readonly IConfigGenerationService _generationService;
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _loc;

    /// <summary>Personalizable groups of each device, keyed by DeviceDto.Id.</summary>
    private readonly Dictionary<int, List<PersonalizableGroupViewModel>> _deviceGroups = new();
    /// <summary>
    /// The template that SharedSections was last built from, or null when nothing has been built;
    /// NextStep compares it with SelectedTemplate so the step-3 values survive going back and
    /// forth.
    /// </summary>
    private TemplateDto? _sectionsTemplate;

    public ObservableCollection<TemplateDto> Templates { get; } = new();
    public ObservableCollection<DeviceDto> WizardDevices { get; } = new();
    /// <summary>
    /// Row errors from the last CSV import; they are cleared at the start of each import.
    /// </summary>
    public ObservableCollection<string> CsvErrors { get; } = new();
    public ObservableCollection<TemplateSectionViewModel> SharedSections { get; } = new();
    public ObservableCollection<PersonalizableGroupViewModel> PersonalizableGroups { get; } = new();
    public ObservableCollection<GenerationResult> Results { get; } = new();

    /// <summary>
    /// Any change of step refreshes the five step flags, HasProgress and whether both navigation
    /// commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5), nameof(HasProgress))]
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand), nameof(PreviousStepCommand))]
    private int _currentStep = 1;

    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;
    public bool IsStep5 => CurrentStep == 5;

    /// <summary>True once the user has gone past the first step or added a device.</summary>
    public bool HasProgress => CurrentStep > 1 || WizardDevices.Count > 0;

    /// <summary>
    /// Picking a template enables Next on step 1.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand))]
    private TemplateDto? _selectedTemplate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveDeviceCommand))]
    private DeviceDto? _selectedWizardDevice;

    /// <summary>The device whose personalizable values step 4 shows.</summary>
    [ObservableProperty]
    private DeviceDto? _personalizeDevice;

    /// <summary>
    /// The step-2 form feeds AddDeviceAsync and is emptied after each device it adds.
    /// </summary>
    [ObservableProperty] private string _formName = string.Empty;
    [ObservableProperty] private string _formNumber = string.Empty;
    [ObservableProperty] private string _formDescription = string.Empty;
    [ObservableProperty] private string _formLocation = string.Empty;
    [ObservableProperty] private string _formPortLabel = string.Empty;
    [ObservableProperty] private bool _formEnableLastGasp;
    [ObservableProperty] private bool _formEnableTempAlert;
    [ObservableProperty] private bool _formEnableSwitchAlert;
    [ObservableProperty] private bool _formEnableVpn;
    [ObservableProperty] private bool _formEnableMqtt;

    /// <summary>
    /// Generate stays disabled while this is blank or whitespace.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private string _exportPath = string.Empty;

    /// <summary>
    /// While true, both Generate and CopyAll are disabled, so a run cannot start again or be copied
    /// before it ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand), nameof(CopyAllCommand))]
    private bool _isGenerating;

    [ObservableProperty] private int _progressPercent;
    [ObservableProperty] private string _runFolder = string.Empty;

    /// <summary>
    /// Only raised here; if no handler is attached, the matching command has no visible effect.
    /// </summary>
    public event EventHandler? Finished;
    public event EventHandler? SelectExportPathRequested;
    public event EventHandler? ImportCsvRequested;
    public event EventHandler? FocusStep2FirstFieldRequested;
    public event EventHandler? ScrollToStep1SelectedRequested;
    public event EventHandler? ScrollToStep2SelectedRequested;
    public event EventHandler<string>? CopyToClipboardRequested;

    public GenerationWizardViewModel(
        ITemplateService templateService,
        IDeviceService deviceService,
        IConfigGenerationService generationService,
        ISettingsService settingsService,
        ILocalizationService loc)
    {
        _templateService = templateService;
        _deviceService = deviceService;
        _generationService = generationService;
        _settingsService = settingsService;
        _loc = loc;
        // The device count drives both HasProgress and whether Next is enabled on step 2, so both
        // must be re-evaluated on every add or remove.
        WizardDevices.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasProgress));
            NextStepCommand.NotifyCanExecuteChanged();
        };
        // Copy All depends on Results.Count, so its enabled state is refreshed whenever results
        // are added or cleared.
        Results.CollectionChanged += (_, _) => CopyAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Starts a new generation from the first step; loading is not awaited.</summary>
    public void Initialize()
    {
        CurrentStep = 1;
        SelectedTemplate = null;
        WizardDevices.Clear();
        CsvErrors.Clear();
        SharedSections.Clear();
        PersonalizableGroups.Clear();
        // Clearing the cached groups and _sectionsTemplate together forces steps 3 and 4 to be
        // rebuilt for the new run.
        _deviceGroups.Clear();
        _sectionsTemplate = null;
        Results.Clear();
        RunFolder = string.Empty;
        ProgressPercent = 0;
        ClearForm();
        ClearError();
        // The task is discarded, but LoadAsync catches its own exceptions and shows them through
        // ErrorMessage.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The saved export folder is loaded on every load and replaces any path chosen
            // earlier.
            ExportPath = (await _settingsService.GetAllAsync()).ExportPath;
            Templates.Clear();
            foreach (var t in await _templateService.GetAllActiveAsync())
                Templates.Add(t);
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

    /// <summary>
    /// Step 5 has no Next; the run ends through Finish.
    /// </summary>
    private bool CanGoNext => CurrentStep switch
    {
        1 => SelectedTemplate is not null,
        2 => WizardDevices.Count > 0,
        3 or 4 => true,
        _ => false
    };

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void NextStep()
    {
        ClearError();
        // Shared sections are rebuilt only when the template differs from the one they came from,
        // and the device caches are dropped with them because they hold parameters of the old
        // template.
        if (CurrentStep == 2 && _sectionsTemplate != SelectedTemplate)
        {
            _sectionsTemplate = SelectedTemplate;
            _deviceGroups.Clear();
            SharedSections.Clear();
            foreach (var s in BuildSections(SelectedTemplate!))
                SharedSections.Add(s);
        }
        // Only devices already opened in step 4 have groups, so a device never shown there is not
        // checked and its values stay shared.
        var invalid = CurrentStep switch
        {
            3 => SharedSections.SelectMany(s => s.Parameters).Where(p => !p.IsValueValid).Select(p => p.DisplayName).ToList(),
            4 => WizardDevices.Where(d => _deviceGroups.ContainsKey(d.Id))
                .SelectMany(d => _deviceGroups[d.Id].SelectMany(g => g.Parameters).Where(p => !p.IsValueValid)
                    .Select(p => $"{d.Name}: {p.DisplayName}"))
                .ToList(),
            _ => []
        };
        if (invalid.Count > 0)
        {
            // The names are joined into one message, for example "Valores inválidos: Port,
            // Router1: Host".
            ErrorMessage = "Valores inválidos: " + string.Join(", ", invalid);
            return;
        }
        if (CurrentStep == 3)
        {
            // Setting null first makes the change handler run even when the first device is
            // already selected, so PersonalizableGroups is filled again.
            PersonalizeDevice = null;
            PersonalizeDevice = WizardDevices.FirstOrDefault();
        }
        CurrentStep++;
        if (CurrentStep == 2)
            FocusStep2FirstFieldRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Going back rebuilds nothing, so values typed in steps 3 and 4 remain when the user returns.
    /// </summary>
    private bool CanGoBack => CurrentStep > 1;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousStep()
    {
        ClearError();
        CurrentStep--;
        if (CurrentStep == 1)
            ScrollToStep1SelectedRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The schema tree filled with the template's stored values; parameters the template does not
    /// hold are left out, and so are sections left empty.
    /// </summary>
    private List<TemplateSectionViewModel> BuildSections(TemplateDto template)
    {
        // Keys ignore case, so two stored parameters whose JsonPath differs only in case make
        // ToDictionary throw.
        var stored = template.Sections.SelectMany(s => s.Parameters)
            .ToDictionary(p => p.JsonPath, p => p, StringComparer.OrdinalIgnoreCase);
        var sections = ConfJsonSchema.BuildStandardSections(_loc).ToList();
        foreach (var section in sections)
        {
            // The loop runs over a copy because parameters are removed from the live collection
            // during the loop.
            foreach (var p in section.Parameters.ToList())
            {
                if (!stored.TryGetValue(p.JsonPath, out var s))
                {
                    section.Parameters.Remove(p);
                    continue;
                }
                // A null stored value keeps the schema's own default.
                if (s.DefaultValue is not null) p.DefaultValue = s.DefaultValue;
                p.IsPersonalizable = s.IsPersonalizable;
            }
        }
        return sections.Where(s => s.Parameters.Count > 0).ToList();
    }

    /// <summary>Each device gets its own copies of the personalizable parameters, starting from the shared values.</summary>
    partial void OnPersonalizeDeviceChanged(DeviceDto? value)
    {
        PersonalizableGroups.Clear();
        if (value is null || SelectedTemplate is null) return;
        // Groups already cached are reused as they are; they are not refreshed when step 3 values
        // change later, and only a template change clears them.
        if (!_deviceGroups.TryGetValue(value.Id, out var groups))
        {
            var shared = SharedValues();
            // BuildSections creates new parameter objects, so each device's copies are separate
            // from SharedSections and from every other device.
            groups = BuildSections(SelectedTemplate)
                .Select(s => new PersonalizableGroupViewModel(s.DisplayName, s.Parameters.Where(p => p.IsPersonalizable)))
                .Where(g => g.Parameters.Count > 0)
                .ToList();
            foreach (var p in groups.SelectMany(g => g.Parameters))
                p.DefaultValue = shared[p.JsonPath];
            _deviceGroups[value.Id] = groups;
        }
        foreach (var g in groups)
            PersonalizableGroups.Add(g);
    }

    /// <summary>
    /// Holds each shared parameter's current value keyed by JsonPath; a JsonPath that appears twice
    /// makes ToDictionary throw.
    /// </summary>
    private Dictionary<string, string> SharedValues()
        => SharedSections.SelectMany(s => s.Parameters).ToDictionary(p => p.JsonPath, p => p.DefaultValue);

    // ---- Step 2: devices ----

    [RelayCommand]
    private async Task AddDeviceAsync()
    {
        ClearError();
        // The number must parse as a long that is zero or more: "12" passes, while "-1", "1.5" and
        // "" are rejected.
        if (string.IsNullOrWhiteSpace(FormName) || !long.TryParse(FormNumber, out var number) || number < 0)
        {
            ErrorMessage = "Nombre requerido y número entero no negativo.";
            return;
        }
        try
        {
            var device = await _deviceService.CreateAsync(new CreateDeviceRequest(
                FormName, FormDescription, number, FormLocation, FormPortLabel,
                FormEnableLastGasp, FormEnableTempAlert, FormEnableSwitchAlert, FormEnableVpn, FormEnableMqtt));
            WizardDevices.Add(device);
            SelectedWizardDevice = device;
            ClearForm();
            ScrollToStep2SelectedRequested?.Invoke(this, EventArgs.Empty);
            FocusStep2FirstFieldRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private void ClearForm()
    {
        FormName = FormNumber = FormDescription = FormLocation = FormPortLabel = string.Empty;
        FormEnableLastGasp = FormEnableTempAlert = FormEnableSwitchAlert = FormEnableVpn = FormEnableMqtt = false;
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private void RemoveDevice()
    {
        // The cached groups are dropped too, so a removed device contributes no overrides at
        // generation.
        _deviceGroups.Remove(SelectedWizardDevice!.Id);
        WizardDevices.Remove(SelectedWizardDevice);
        // Selection moves to the last remaining device, or null when the list is empty, which
        // disables Remove.
        SelectedWizardDevice = WizardDevices.LastOrDefault();
    }

    private bool HasSelectedDevice => SelectedWizardDevice is not null;

    [RelayCommand]
    private void ImportCsv() => ImportCsvRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Valid rows are saved as devices and listed; each bad row's error is shown.</summary>
    public async Task ImportCsvFileAsync(string filePath)
    {
        ClearError();
        CsvErrors.Clear();
        try
        {
            var parsed = await _deviceService.ParseCsvAsync(filePath);
            foreach (var error in parsed.ErrorMessages)
                CsvErrors.Add(error);
            // Devices are created one at a time with only name, description, number, location and
            // port label; if a creation fails, the devices created before it stay in the list and
            // the rest are skipped.
            foreach (var d in parsed.Devices)
                WizardDevices.Add(await _deviceService.CreateAsync(
                    new CreateDeviceRequest(d.Name, d.Description, d.Number, d.Location, d.PortLabel)));
            SelectedWizardDevice = WizardDevices.LastOrDefault();
            ScrollToStep2SelectedRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    // ---- Step 5: export and generation ----

    [RelayCommand]
    private void SelectExportPath() => SelectExportPathRequested?.Invoke(this, EventArgs.Empty);

    private bool CanGenerate => !IsGenerating && !string.IsNullOrWhiteSpace(ExportPath);

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        IsGenerating = true;
        ClearError();
        Results.Clear();
        ProgressPercent = 0;
        try
        {
            var shared = SharedValues();
            // One entry per cached device holding only the values that differ from the shared
            // ones: shared "a" and device "b" gives an override of "b", while device "a" gives
            // none.
            var overrides = _deviceGroups.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.SelectMany(g => g.Parameters)
                    .Where(p => p.DefaultValue != shared[p.JsonPath])
                    .ToDictionary(p => p.JsonPath, p => p.DefaultValue));
            // Progress<int> posts each report to the context it was created on, so ProgressPercent
            // is updated there.
            var results = await _generationService.GenerateForDevicesAsync(new GenerationRequest
            {
                TemplateId = SelectedTemplate!.Id,
                Devices = WizardDevices.ToList(),
                SharedParameters = shared,
                DeviceOverrides = overrides,
                ExportPath = ExportPath,
                FolderPrefix = "conf",
                GenerateZip = true
            }, new Progress<int>(p => ProgressPercent = p));
            foreach (var r in results)
                Results.Add(r);
            RunFolder = Path.GetDirectoryName(Path.GetDirectoryName(Results.FirstOrDefault(r => r.FilePath is not null)?.FilePath)) ?? string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsGenerating = false;
        }
    }

    private bool CanCopyAll => Results.Count > 0 && !IsGenerating;

    /// <summary>Copies the run folder and each device's conf.json path and result.</summary>
    [RelayCommand(CanExecute = nameof(CanCopyAll))]
    private void CopyAll()
        => CopyToClipboardRequested?.Invoke(this, string.Join(Environment.NewLine,
            Results.Select(r => $"{r.DeviceName}\t{r.FilePath}\t{(r.Success ? "OK" : r.ErrorMessage)}")
                .Prepend(RunFolder)));

    [RelayCommand]
    private void Finish() => Finished?.Invoke(this, EventArgs.Empty);
}
