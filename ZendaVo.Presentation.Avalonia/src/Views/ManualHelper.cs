using System;
using System.IO;
using Avalonia.Platform;

namespace ZendaVo.Presentation.Avalonia.Views;

internal static class ManualHelper
{
    // Extracts the user manual pdf from assets into the Downloads folder and opens it
    public static void OpenManual()
    {
        // Any failure, such as a missing Downloads folder, is swallowed and nothing opens.
        try
        {
            var uri = new Uri("avares://ZendaVo.Presentation.Avalonia/Assets/manual_usuario.pdf");
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // File.Create overwrites an earlier copy of the manual each time.
            var destPath = Path.Combine(downloads, "Manual_ZenleMex.pdf");
            // The copy is closed before the viewer starts, so it finds the whole file.
            using (var stream = AssetLoader.Open(uri, null))
            using (var fs = File.Create(destPath))
                stream.CopyTo(fs);
            // UseShellExecute is required so the PDF opens in its default viewer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = destPath,
                UseShellExecute = true
            });
        }
        catch { }
    }
}
