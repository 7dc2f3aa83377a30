using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Core.Enums;
namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class ParameterViewModel : ObservableObject
{
    /// <summary>
    /// Limits only feed the character counters; this class never truncates or rejects longer input.
    /// </summary>
    private const int ParameterNameMaxLength = 100;
    private const int JsonPathMaxLength = 200;

    [ObservableProperty]
    private string _jsonPath = string.Empty;

    [ObservableProperty]
    private string _parameterName = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    /// <summary>
    /// Dynamic character counter for ParameterName field (max 100 characters).
    /// Shows current length and maximum allowed length.
    /// </summary>
    public string ParameterNameCharCount => $"{ParameterName.Length}/{ParameterNameMaxLength}";

    /// <summary>
    /// Dynamic character counter for JsonPath field (max 200 characters).
    /// Shows current length and maximum allowed length.
    /// </summary>
    public string JsonPathCharCount => $"{JsonPath.Length}/{JsonPathMaxLength}";

    [ObservableProperty]
    private ParameterType _parameterType;

    [ObservableProperty]
    private bool _isRequired;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParamOpacity))]
    private bool _isPersonalizable;

    [ObservableProperty]
    private string _defaultValue = string.Empty;

    [ObservableProperty]
    private string _minValue = string.Empty;

    [ObservableProperty]
    private string _maxValue = string.Empty;

    [ObservableProperty]
    private string _allowedValues = string.Empty;

    [ObservableProperty]
    private string _validationRegex = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private int _parameterOrder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomApnSelected))]
    private EnumOption? _selectedEnumOption;

    [ObservableProperty]
    private string _customApnText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupSeparatorVisible))]
    private bool _isVisible = true;
    /// <summary>
    /// Guards against re-entry: DefaultValue, SelectedEnumOption and CustomApnText each update the
    /// others, and without this flag the change handlers would call each other without end.
    /// </summary>
    private bool _syncing;
    private ParameterViewModel? _dependsOnParam;

    // Two-way bool view of DefaultValue for CheckBox binding
    public bool DefaultValueBool
    {
        // Only "true" or "false" in any casing reads as checked or unchecked; blank or other text
        // reads as false. The setter always writes lowercase "true"/"false".
        get => bool.TryParse(DefaultValue, out var b) && b;
        set => DefaultValue = value.ToString().ToLowerInvariant();
    }

    /// <summary>When true, a thin horizontal divider is rendered above this row within its group.</summary>
    public bool GroupSeparatorBefore { get; init; }

    /// <summary>Renders as a visual section header above this row.</summary>
    public string? GroupTitle { get; init; }

    /// <summary>
    /// Enum selection options, used when ParameterType is Enum.
    /// </summary>
    public IReadOnlyList<EnumOption>? EnumOptions { get; init; }

    /// <summary>
    /// When true and EnumType, includes an extra "Personalizado" radio option.
    /// Used for APN where users can enter any carrier name.
    /// </summary>
    public bool IsCustomApn { get; init; }

    /// <summary>
    /// Name of the parameter this one depends on.
    /// </summary>
    public string? DependsOnParameterName { get; init; }

    /// <summary>Value the dependent must equal for this field to be visible.</summary>
    public string? DependsOnParameterValue { get; init; }

    /// <summary>When true, the standard name-label row is suppressed (label is rendered internally, e.g. inline checkbox labels).</summary>
    public bool IsLabelHidden { get; init; }

    /// <summary>When non-null, renders an inline checkbox with this text alongside a hidden label (CheckBox.IsChecked bound to DefaultValueBool).</summary>
    public string? CheckboxLabel { get; init; }

    /// <summary>When true, the controls are shown with a read-only treatment (no hover, no click, no focus).</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// The option lists of the auth method, UART, TCP, MQTT transport and switch alert pickers,
    /// besides the generic EnumOptions.
    /// </summary>
    public IReadOnlyList<EnumOption>? AuthEnumOptions { get; set; }
    public IReadOnlyList<EnumOption>? UartEnumOptions { get; set; }
    public IReadOnlyList<EnumOption>? TcpEnumOptions { get; set; }
    public IReadOnlyList<EnumOption>? MqttEnumOptions { get; set; }
    public IReadOnlyList<EnumOption>? SwitchAlertStateOptions { get; set; }

    /// <summary>
    /// When IsPersonalizable is true, the opacity is 1.0 (default behavior).
    /// When IsPersonalizable is false, the opacity is 0.9 to indicate non-interactive state in the UI.
    /// </summary>
    public double ParamOpacity => IsPersonalizable ? 1.0 : 0.9;

    /// <summary>
    /// An Enum parameter with no options falls back to the plain text editor through IsStringType.
    /// </summary>
    public bool IsEnumType => ParameterType == ParameterType.Enum && EnumOptions?.Count > 0;
    public bool IsBoolType => ParameterType == ParameterType.Boolean;
    public bool IsStringType => !IsEnumType && !IsBoolType;

    /// <summary>
    /// The custom APN choice is the option whose Value is the empty string.
    /// </summary>
    public bool IsCustomApnSelected => IsCustomApn && SelectedEnumOption?.Value == "";

    public bool HasRangeHint => IsStringType && (!string.IsNullOrEmpty(MinValue) || !string.IsNullOrEmpty(MaxValue));

    public string RangeHintText
    {
        get
        {
            var hasMin = !string.IsNullOrEmpty(MinValue);
            var hasMax = !string.IsNullOrEmpty(MaxValue);
            // With MinValue "1" and MaxValue "10" this gives "(1 – 10)".
            if (hasMin && hasMax) return $"({MinValue} – {MaxValue})";
            if (hasMin) return $"(mín. {MinValue})";
            if (hasMax) return $"(máx. {MaxValue})";
            return string.Empty;
        }
    }

    /// <summary>
    /// Hidden rows also hide their divider, so no separator shows without a row below it.
    /// </summary>
    public bool IsGroupSeparatorVisible => GroupSeparatorBefore && IsVisible;

    public void SetDependency(ParameterViewModel dependsOn)
    {
        _dependsOnParam = dependsOn;
        // Listening to IsVisible as well as DefaultValue makes hiding cascade down a chain: if the
        // parameter depended on is hidden, this one hides even when its value matches.
        dependsOn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DefaultValue) || e.PropertyName == nameof(IsVisible))
                UpdateVisibility();
        };
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        // Visible when there is no dependency or no required value; otherwise the match is exact
        // and case-sensitive.
        IsVisible = _dependsOnParam is null
            || string.IsNullOrEmpty(DependsOnParameterValue)
            || (_dependsOnParam.IsVisible && string.Equals(_dependsOnParam.DefaultValue, DependsOnParameterValue, System.StringComparison.Ordinal));
    }

    public ParameterViewModel() { }

    public ParameterViewModel(ParameterDto dto)
    {
        _jsonPath = dto.JsonPath;
        _parameterName = dto.ParameterName;
        _displayName = dto.DisplayName;
        _parameterType = dto.ParameterType;
        _isRequired = dto.IsRequired;
        _isPersonalizable = dto.IsPersonalizable;
        _defaultValue = dto.DefaultValue ?? string.Empty;
        _minValue = dto.MinValue ?? string.Empty;
        _maxValue = dto.MaxValue ?? string.Empty;
        _allowedValues = dto.AllowedValues ?? string.Empty;
        _validationRegex = dto.ValidationRegex ?? string.Empty;
        _description = dto.Description;
        _parameterOrder = dto.ParameterOrder;
        SyncEnumFromDefault();
    }

    /// <summary>
    /// Returns without change when EnumOptions is null or empty, so it has no effect until
    /// EnumOptions is set.
    /// </summary>
    public void SyncEnumFromDefault()
    {
        if (EnumOptions is null || EnumOptions.Count == 0) return;

        SelectedEnumOption = EnumOptions.FirstOrDefault(o => o.Value == DefaultValue);

        // Custom APN: anything not in the known list falls into the "Personalizado" (empty-value) option
        if (SelectedEnumOption is null && IsCustomApn)
        {
            // Selected under the sync guard, so picking custom does not clear the value first.
            _syncing = true;
            try { SelectedEnumOption = EnumOptions.FirstOrDefault(o => o.Value == ""); }
            finally { _syncing = false; }
            CustomApnText = DefaultValue;
        }
        else if (SelectedEnumOption is null)
        {
            // A value with no matching option and no custom APN falls back to the first option.
            SelectedEnumOption = EnumOptions[0];
        }

        // Ensure DefaultValue matches the selected option
        if (!IsCustomApnSelected && SelectedEnumOption is not null)
        {
            DefaultValue = SelectedEnumOption.Value;
        }
    }

    /// <summary>
    /// The counters are computed properties, so their change has to be raised here.
    /// </summary>
    partial void OnJsonPathChanged(string value)
    {
        OnPropertyChanged(nameof(JsonPathCharCount));
    }

    partial void OnParameterNameChanged(string value)
    {
        OnPropertyChanged(nameof(ParameterNameCharCount));
    }

    partial void OnDefaultValueChanged(string value)
    {
        // Skipped while another handler is already syncing, so only outside edits to DefaultValue
        // are mapped onto an option.
        if (!_syncing && EnumOptions is { Count: > 0 })
        {
            _syncing = true;
            try
            {
                SelectedEnumOption = EnumOptions.FirstOrDefault(o => o.Value == value);
                if (SelectedEnumOption is null && IsCustomApn)
                {
                    SelectedEnumOption = EnumOptions.FirstOrDefault(o => o.Value == "");
                    CustomApnText = value;
                }
                else if (SelectedEnumOption is null)
                {
                    SelectedEnumOption = EnumOptions[0];
                    // Runs while _syncing is set, so the nested change raises IsValueValid without
                    // matching the options again.
                    DefaultValue = EnumOptions[0].Value;
                }
            }
            finally { _syncing = false; }
        }

        // Raised on every change, including the nested ones made during syncing.
        OnPropertyChanged(nameof(IsValueValid));
    }

    partial void OnSelectedEnumOptionChanged(EnumOption? value)
    {
        if (_syncing || value is null) return;
        _syncing = true;
        try
        {
            // SelectedEnumOption already holds the new option here, so this checks the option just
            // picked. Picking custom starts with an empty text and value.
            if (IsCustomApnSelected)
            {
                CustomApnText = string.Empty;
                DefaultValue = string.Empty;
            }
            else
            {
                DefaultValue = value.Value;
            }
        }
        finally { _syncing = false; }
    }

    partial void OnCustomApnTextChanged(string value)
    {
        // Typed text only becomes the value while the custom option is selected.
        if (_syncing || !IsCustomApnSelected) return;
        _syncing = true;
        try { DefaultValue = value; }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Validates current value against min/max constraints for numeric types (Integer/Float).
    /// Returns false if the value is not a number (a whole one for Integer and Long) or is outside
    /// the allowed range.
    /// Empty constraints are treated as unbounded.
    /// </summary>
    public bool IsValueValid => ValidateValueAgainstConstraints();

    private bool ValidateValueAgainstConstraints()
    {
        if (ParameterType is not (ParameterType.Integer or ParameterType.Long or ParameterType.Float))
            return true;
        if (string.IsNullOrWhiteSpace(DefaultValue))
            return true;

        // Integer and Long values must be whole numbers, so "2.5" fails for them; a Float may
        // have a fraction, written with a point as in conf.json.
        if (ParameterType != ParameterType.Float && !long.TryParse(DefaultValue, out _))
            return false;
        if (!double.TryParse(DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            return false;

        // A bound that does not parse as a number is ignored, as if it were not set.
        if (!string.IsNullOrWhiteSpace(MinValue) && double.TryParse(MinValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var min) && val < min)
            return false;
        if (!string.IsNullOrWhiteSpace(MaxValue) && double.TryParse(MaxValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var max) && val > max)
            return false;

        return true;
    }

    /// <summary>
    /// Blank optional fields are sent as null. DefaultValue is sent as it is, even when empty.
    /// </summary>
    public ParameterRequest ToRequest() => new(
        JsonPath, ParameterName, DisplayName, ParameterType,
        IsRequired, IsPersonalizable, DefaultValue,
        string.IsNullOrWhiteSpace(MinValue) ? null : MinValue,
        string.IsNullOrWhiteSpace(MaxValue) ? null : MaxValue,
        string.IsNullOrWhiteSpace(AllowedValues) ? null : AllowedValues,
        string.IsNullOrWhiteSpace(ValidationRegex) ? null : ValidationRegex,
        Description,
        ParameterOrder);
}
