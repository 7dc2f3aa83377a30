using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.Services;

/// <summary>
/// Swaps the localization dictionary merged into the application's resources, so every
/// DynamicResource text follows at once; the indexer reads the same dictionary.
/// </summary>
public class AvaloniaLocalizationService : ILocalizationService
{
    private static readonly string[] Languages = ["es", "en"];

    public string CurrentLanguage { get; private set; } = "es";

    public event EventHandler? LanguageChanged;

    public string this[string key] =>
        Dictionary() is { } dict && dict.TryGetResource(key, null, out var value) && value is string text ? text : key;

    public void SetLanguage(string lang)
    {
        ApplySavedLanguage(lang);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies a language without raising LanguageChanged; unknown codes fall back to Spanish.</summary>
    public void ApplySavedLanguage(string lang)
    {
        CurrentLanguage = Languages.Contains(lang) ? lang : "es";
        if (global::Avalonia.Application.Current is not { } app) return;
        var merged = app.Resources.MergedDictionaries;
        if (Dictionary() is { } old) merged.Remove(old);
        merged.Add(new ResourceInclude((Uri?)null)
        {
            Source = new Uri($"avares://ZendaVo.Presentation.Avalonia/Resources/Localization/{CurrentLanguage}.axaml")
        });
    }

    private static ResourceInclude? Dictionary()
        => global::Avalonia.Application.Current?.Resources.MergedDictionaries.OfType<ResourceInclude>()
            .FirstOrDefault(r => r.Source?.AbsolutePath.Contains("/Resources/Localization/") == true);
}
