using System.IO;

namespace TalroVan;

/// <summary>
/// Counts an install once: the first start that reaches the server writes a marker beside
/// settings.json, and later starts see it and send nothing.
/// </summary>
public static class InstallTracker
{
    private static string MarkerPath => AppSettings.FileBeside("installed");

    public static async Task FireFirstRunAsync()
    {
        if (File.Exists(MarkerPath)) return;
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        string installId = Guid.NewGuid().ToString("N");
        // A failure is silent and leaves no marker, so the next start tries again.
        if (!await AuthService.PostAnonymousAsync("/api/web/install", new { installId, version }).ConfigureAwait(false)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, installId);
        }
        catch
        {
        }
    }
}
