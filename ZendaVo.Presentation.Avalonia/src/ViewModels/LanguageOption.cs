/*
 * Pairs a language code with its display name, flagging "es" and "en" codes.
 */
namespace ZendaVo.Presentation.Avalonia.ViewModels;

public sealed record LanguageOption(string Code, string DisplayName)
{
    /// <summary>
    /// Comparison is exact and case-sensitive, so "ES" gives false.
    /// </summary>
    public bool IsSpanish => Code == "es";
    public bool IsEnglish => Code == "en";
}
