/*
 * Holds user preferences, traffic counters, the window position and the details of a pending
 * payment, stored as one JSON file in a folder under roaming application data. Load returns
 * defaults when the file is missing, unreadable or malformed. Save creates the folder and
 * overwrites the file, so no exception ever reaches the caller.
 */
using System.IO;
using System.Text.Json;

namespace TalroVan;

public sealed class AppSettings
{
    public bool LaunchOnStartup { get; set; }
    public bool AutoConnectOnLaunch { get; set; }

    public long TotalBytesToday { get; set; }
    public long TotalBytesAllTime { get; set; }
    public string? StatsDate { get; set; }

    public List<string> SplitTunnelBypassApps { get; set; } = new();
    public bool ThreatProtectionEnabled { get; set; } = true;
    public List<string> FavoriteServerHosts { get; set; } = new();

    public int? WindowX { get; set; }
    public int? WindowY { get; set; }

    public string? PendingPaymentId { get; set; }
    public string? PendingPaymentMethod { get; set; }
    public string? PendingPaymentUrl { get; set; }
    public string? PendingPaymentBybitUid { get; set; }
    public double PendingPaymentBybitUsdtAmount { get; set; }
    public double PendingPaymentBybitRubRate { get; set; }
    public string? PendingPaymentStatusToken { get; set; }

    /// <summary>
    /// Its folder is also where FileBeside places the other files.
    /// </summary>
    private static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalroVan", "settings.json");

    /// <summary>
    /// The session, the install marker and the core's config are kept in the same folder.
    /// </summary>
    internal static string FileBeside(string name) => Path.Combine(Path.GetDirectoryName(PathOnDisk)!, name);

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(PathOnDisk))
            {
                return new AppSettings();
            }

            string json = File.ReadAllText(PathOnDisk);
            // Deserialize returns null for a JSON literal null, and that case also falls back to
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            // A corrupt file is not deleted; it is simply overwritten on the next Save.
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
            // Every public property is written, including the pending payment fields.
            File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(this));
        }
        catch
        {
        }
    }
}
