using Avalonia.Styling;
using ZendaVo.Application.Services;

namespace ZendaVo.Presentation.Avalonia.Services;

/// <summary>Switches the running application between its light and dark theme variants.</summary>
public class AvaloniaThemeService : IThemeService
{
    public void ApplyTheme(string themeName)
    {
        if (global::Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = themeName == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
