using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendaVo.Application.DTOs.Templates;
using ZendaVo.Core.Enums;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

/// <summary>One section of the conf.json schema tree, with its parameters.</summary>
public partial class TemplateSectionViewModel : ObservableObject
{
    public SectionType SectionType { get; init; }
    public string SubsectionName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int SectionOrder { get; init; }
    public bool IsRequired { get; init; }
    public ObservableCollection<ParameterViewModel> Parameters { get; } = new();

    [ObservableProperty]
    private bool _isModified;

    /// <summary>The conf.json path the section lives under, e.g. "system.rtc".</summary>
    public string SectionCode => Parameters.Count > 0 && Parameters[0].JsonPath.LastIndexOf('.') is var dot and > 0
        ? Parameters[0].JsonPath[..dot]
        : SubsectionName;

    public string ParameterCountText => $"{Parameters.Count} parámetro(s)";

    /// <summary>Links each parameter to the one of this section named by its DependsOnParameterName.</summary>
    public void WireDependencies()
    {
        foreach (var p in Parameters.Where(p => p.DependsOnParameterName is not null))
            if (Parameters.FirstOrDefault(d => d.ParameterName == p.DependsOnParameterName) is { } dependsOn)
                p.SetDependency(dependsOn);
    }

    public SectionRequest ToRequest() => new(
        SectionType, SubsectionName, Description, SectionOrder, IsRequired,
        Parameters.Select(p => p.ToRequest()).ToList());
}
