/*
 * Base for the view models: an observable busy flag and error message, plus the entry assembly's
 * version in three parts.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>The program's version, e.g. "1.0.0".</summary>
    public string AppVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    protected void ClearError() => ErrorMessage = string.Empty;
}
