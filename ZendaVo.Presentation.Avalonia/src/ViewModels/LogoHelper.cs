/*
 * Loads four logo images from the application's embedded assets on first use and caches each in
 * its own static field, so later reads, such as the login screen's theme-driven logo lookups,
 * reuse that Bitmap.
 */
using Avalonia;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Platform;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

internal static class LogoHelper
{
    private const string Base = "avares://ZendaVo.Presentation.Avalonia/Assets/";

    private static Bitmap? _navBlack;
    private static Bitmap? _navWhite;
    private static Bitmap? _fullBlack;
    private static Bitmap? _fullWhite;

    public static Bitmap NavBlack   => _navBlack   ??= Load("logo-nav-black.png");
    public static Bitmap NavWhite   => _navWhite   ??= Load("logo-nav-white.png");
    public static Bitmap FullBlack  => _fullBlack  ??= Load("logo-black.png");
    public static Bitmap FullWhite  => _fullWhite  ??= Load("logo-white.png");

    /// <summary>
    /// Appends the file name to Base to form the avares URI, opens that asset's stream and decodes
    /// it into a new Bitmap.
    /// </summary>
    private static Bitmap Load(string filename) =>
        new(AssetLoader.Open(new Uri(Base + filename)));
}
