namespace ZendaVo.Application.Services;

/// <summary>
/// Switches the application between the two themes named in ApplyTheme.
/// </summary>
public interface IThemeService
{
    /// <summary>Applique le thème "Dark" ou "Light" sur Application.Current.Resources.</summary>
    void ApplyTheme(string themeName);
}
