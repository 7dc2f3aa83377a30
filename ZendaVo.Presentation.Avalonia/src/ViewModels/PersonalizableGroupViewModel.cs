/*
 * Holds one subsection's parameter rows for display, with a capitalized label, a snapshot list of
 * the rows, and an opacity of 0.98 when the group is read-only.
 */
using System.Collections.Generic;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public class PersonalizableGroupViewModel
{
    public string SubsectionLabel { get; }
    public IReadOnlyList<ParameterViewModel> Parameters { get; }

    public bool IsReadOnly { get; init; }

    public double GroupOpacity => IsReadOnly ? 0.98 : 1.0;

    public PersonalizableGroupViewModel(string subsectionName, IEnumerable<ParameterViewModel> parameters)
    {
        // An empty name is returned unchanged so that index 0 is never read; "wifi" becomes
        // "Wifi".
        SubsectionLabel = subsectionName.Length > 0
            ? char.ToUpperInvariant(subsectionName[0]) + subsectionName[1..]
            : subsectionName;
        var list = new List<ParameterViewModel>();
        foreach (var p in parameters) list.Add(p);
        Parameters = list.AsReadOnly();
    }
}
