/*
 * Declares keyed string lookup, the current language, a setter and a language-change event.
 */
namespace ZendaVo.Application.Services;

public interface ILocalizationService
{
    string CurrentLanguage { get; }
    string this[string key] { get; }
    void SetLanguage(string lang);
    event EventHandler? LanguageChanged;
}
