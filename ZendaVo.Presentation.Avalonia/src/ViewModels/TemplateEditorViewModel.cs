/*
 * Edits a configuration template made of a name, a description and sections of parameters built
 * from ConfJsonSchema. For an existing template the stored values are filled in; for a new one the
 * schema defaults stay. LoadNew or LoadExisting rebuilds Sections and subscribes to each parameter
 * so that edits mark the template dirty and re-evaluate the save command. The shared
 * _loadingTemplate flag keeps their own assignments from counting as edits. SaveAsync validates
 * every parameter, then creates or updates through ITemplateService and raises Saved. Cancel goes
 * through a discard dialog while there are unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class TemplateEditorViewModel : ViewModelBase
{
    private readonly ITemplateService _templateService;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Null means a template not yet stored. It is set by LoadExisting or right after the create
    /// call in SaveAsync, and it selects create or update, IsEditMode, the description sync and the
    /// language-change rebuild.
    /// </summary>
    private int? _templateId;

    // Límites de longitud de los campos de texto
    private const int TemplateNameMaxLength = 100;
    private const int DescriptionMaxLength  = 500;

    /// <summary>
    /// Computed, so OnTemplateNameChanged raises its change by hand. A 12-character name shows
    /// "12/100". The counter only displays the limit; nothing here enforces it.
    /// </summary>
    public string TemplateNameCharCount => $"{TemplateName.Length}/{TemplateNameMaxLength}";
    public string DescriptionCharCount  => $"{Description.Length}/{DescriptionMaxLength}";

    /// <summary>
    /// Hook run by the generated TemplateName setter. During a load it only refreshes the counter,
    /// so setting the loaded name neither marks the template dirty nor rewrites the device
    /// description.
    /// </summary>
    partial void OnTemplateNameChanged(string value)
    {
        OnPropertyChanged(nameof(TemplateNameCharCount));
        if (!_loadingTemplate)
        {
            IsTemplateDirty = true;
            // Only a template without an id keeps the device description in step with its name and
            // description.
            if (!_templateId.HasValue)
                SyncDeviceDescriptionDefault();
        }
    }

    partial void OnDescriptionChanged(string value)
    {
        OnPropertyChanged(nameof(DescriptionCharCount));
        if (!_loadingTemplate)
        {
            IsTemplateDirty = true;
            if (!_templateId.HasValue)
                SyncDeviceDescriptionDefault();
        }
    }

    /// <summary>
    /// Finds the first parameter whose JsonPath matches, ignoring case, and does nothing if the
    /// schema has none. Trimmed, non-empty parts are joined with " - ". For example, name "Sala A"
    /// and description "Planta 2" give "Sala A - Planta 2", a blank description gives "Sala A", and
    /// both blank give an empty string. Setting DefaultValue fires the parameter handlers, which
    /// mark the section modified.
    /// </summary>
    private void SyncDeviceDescriptionDefault()
    {
        var param = Sections
            .SelectMany(s => s.Parameters)
            .FirstOrDefault(p => string.Equals(p.JsonPath, "system.custom_identifier.description",
                                               StringComparison.OrdinalIgnoreCase));
        if (param is null) return;

        var parts = new[] { TemplateName.Trim(), Description.Trim() }
            .Where(s => !string.IsNullOrEmpty(s));
        param.DefaultValue = string.Join(" - ", parts);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSection))]
    private TemplateSectionViewModel? _selectedSection;

    public bool HasSelectedSection => SelectedSection is not null;

    public bool IsEditMode => _templateId.HasValue;

    [ObservableProperty]
    private bool _isTemplateDirty;

    [ObservableProperty]
    private bool _isDiscardTemplateDialogVisible;

    /// <summary>
    /// True only while LoadNew or LoadExisting fills the editor. The property hooks and parameter
    /// handlers skip dirty marking while it is set.
    /// </summary>
    private bool _loadingTemplate;

    public event EventHandler<TemplateDto>? Saved;
    public event EventHandler? Cancelled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _templateName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _description = string.Empty;

    [ObservableProperty]
    private int _version = 1;

    public ObservableCollection<TemplateSectionViewModel> Sections { get; } = new();

    public TemplateEditorViewModel(ITemplateService templateService, ILocalizationService loc)
    {
        _templateService = templateService;
        _loc = loc;
        // For a template without an id, a language change clears Sections and rebuilds them from
        // the schema in the new language. Parameter values edited so far are replaced by schema
        // defaults.
        _loc.LanguageChanged += (_, _) =>
        {
            if (!_templateId.HasValue)
                RebuildSchemaSections();
        };
    }

    /// <summary>
    /// Reconstruye las TemplateSectionViewModel del schema con las strings
    /// en el idioma actual.
    /// </summary>
    private void RebuildSchemaSections()
    {
        Sections.Clear();
        foreach (var section in ConfJsonSchema.BuildStandardSections(_loc))
            Sections.Add(section);
        SelectedSection = Sections.FirstOrDefault();
    }

    /// <summary>
    /// Inicializa el editor para una nueva plantilla.
    /// Carga el árbol completo de ConfJsonSchema.
    /// </summary>
    public void LoadNew()
    {
        // Raised before any assignment below, so resetting name and description does not mark the
        // template dirty or trigger the description sync.
        _loadingTemplate = true;
        _templateId      = null;
        TemplateName     = string.Empty;
        Description      = string.Empty;
        Version          = 1;
        Sections.Clear();

        foreach (var section in ConfJsonSchema.BuildStandardSections(_loc))
        {
            foreach (var p in section.Parameters)
                p.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ParameterViewModel.IsValueValid))
                        SaveCommand.NotifyCanExecuteChanged();
                    if (e.PropertyName == nameof(ParameterViewModel.DefaultValue) ||
                        e.PropertyName == nameof(ParameterViewModel.IsPersonalizable))
                    {
                        if (!_loadingTemplate) { IsTemplateDirty = true; section.IsModified = true; }
                    }
                };
            Sections.Add(section);
        }

        SelectedSection = Sections.FirstOrDefault();
        // Clears any dirty state left over from a template edited earlier in this same instance.
        IsTemplateDirty = false;
        _loadingTemplate = false;
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Carga una plantilla existente por su id.
    /// </summary>
    public async Task<TemplateDto?> LoadExistingAsync(int id)
    {
        // When the service returns null, the editor keeps its current state and the caller
        // receives null.
        var dto = await _templateService.GetByIdAsync(id);
        if (dto is not null)
            LoadExisting(dto);
        return dto;
    }

    public void LoadExisting(TemplateDto dto)
    {
        _loadingTemplate = true;
        _templateId      = dto.Id;
        TemplateName     = dto.TemplateName;
        Description      = dto.Description;
        Version          = dto.Version;
        Sections.Clear();

        // Índice de los parámetros guardados en la plantilla, para rellenar el árbol.
        var storedByPath = dto.Sections
            .SelectMany(s => s.Parameters)
            .ToDictionary(p => p.JsonPath, p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var section in ConfJsonSchema.BuildStandardSections(_loc))
        {
            foreach (var p in section.Parameters)
            {
                // Stored parameters missing from the schema are ignored, and schema parameters
                // missing from storage keep their defaults. A null stored DefaultValue keeps the
                // schema default, but IsPersonalizable is still copied.
                if (storedByPath.TryGetValue(p.JsonPath, out var stored))
                {
                    if (stored.DefaultValue is not null) p.DefaultValue = stored.DefaultValue;
                    p.IsPersonalizable = stored.IsPersonalizable;
                }
                p.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ParameterViewModel.IsValueValid))
                        SaveCommand.NotifyCanExecuteChanged();
                    if (e.PropertyName == nameof(ParameterViewModel.DefaultValue) ||
                        e.PropertyName == nameof(ParameterViewModel.IsPersonalizable))
                    {
                        if (!_loadingTemplate) { IsTemplateDirty = true; section.IsModified = true; }
                    }
                };
            }
            Sections.Add(section);
        }

        SelectedSection = Sections.FirstOrDefault();
        IsTemplateDirty = false;
        _loadingTemplate = false;
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Name and Description changes re-query this through their NotifyCanExecuteChangedFor
    /// attributes.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(TemplateName) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsBusy = true;
        ClearError();

        // Validation runs before the try, so invalid values produce one error line per parameter,
        // and the service is never called.
        var invalidParams = GetInvalidParameters();
        if (invalidParams.Count > 0)
        {
            ErrorMessage = string.Join("\n", invalidParams);
            IsBusy = false;
            return;
        }

        try
        {
            TemplateDto result;
            if (_templateId.HasValue)
            {
                var req = new UpdateTemplateRequest(
                    TemplateName, Description,
                    Sections.Select(s => s.ToRequest()).ToList());
                result = await _templateService.UpdateAsync(_templateId.Value, req, default, true);
            }
            else
            {
                // The create request carries only name and description; the sections go in the
                // update that follows, against the new id. The id is kept at once, so a save
                // retried after a failed update edits this template instead of creating another.
                var dto = await _templateService.CreateAsync(
                    new CreateTemplateRequest(TemplateName, Description));
                // Each of these UpdateAsync calls sends every section, not just the modified ones.
                _templateId = dto.Id;
                if (Sections.Count > 0)
                {
                    var updateReq = new UpdateTemplateRequest(
                        TemplateName, Description,
                        Sections.Select(s => s.ToRequest()).ToList());
                    result = await _templateService.UpdateAsync(dto.Id, updateReq, default, false);
                }
                else
                {
                    result = dto;
                }
            }
            // Reached only on success. On an exception the message is shown and the dirty flags
            // stay set, so the user can save again.
            IsTemplateDirty = false;
            foreach (var s in Sections) s.IsModified = false;
            Saved?.Invoke(this, result);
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

    [RelayCommand]
    private void Cancel()
    {
        // With unsaved changes, the command only opens the discard dialog. ConfirmDiscardTemplate
        // then closes the editor, while CancelDiscard keeps the edits.
        if (IsTemplateDirty) { IsDiscardTemplateDialogVisible = true; return; }
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ConfirmDiscardTemplate()
    {
        IsDiscardTemplateDialogVisible = false;
        // Clears the dirty flag before raising Cancelled, so the flag no longer reports the
        // dropped edits.
        IsTemplateDirty = false;
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CancelDiscard()
    {
        IsDiscardTemplateDialogVisible = false;
    }

    private List<string> GetInvalidParameters()
    {
        var invalid = new List<string>();
        foreach (var section in Sections)
        {
            foreach (var param in section.Parameters)
            {
                if (!param.IsValueValid)
                {
                    // DisplayName falls back to ParameterName. The suffix depends on which bounds
                    // exist: value 900 with bounds 1 and 600 reads "…: valor '900' fuera de rango
                    // (1-600)", and with no bounds it ends in " inválido".
                    var rangeInfo = (param.DisplayName ?? param.ParameterName) + ": valor '" + param.DefaultValue + "'";
                    if (!string.IsNullOrWhiteSpace(param.MinValue) && !string.IsNullOrWhiteSpace(param.MaxValue))
                        rangeInfo += $" fuera de rango ({param.MinValue}-{param.MaxValue})";
                    else if (!string.IsNullOrWhiteSpace(param.MinValue))
                        rangeInfo += $" menor que mínimo ({param.MinValue})";
                    else if (!string.IsNullOrWhiteSpace(param.MaxValue))
                        rangeInfo += $" mayor que máximo ({param.MaxValue})";
                    else
                        rangeInfo += " inválido";
                    
                    invalid.Add(rangeInfo);
                }
            }
        }
        return invalid;
    }
}
