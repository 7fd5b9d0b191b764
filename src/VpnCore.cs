using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TalroVan;

/// <summary>
/// Runs the sing-box core beside TalroVan.exe with a config written for one node: a tun inbound,
/// the node as a vless outbound, a direct outbound for the bypass apps and, with threat
/// protection on, the ads rule set rejected.
/// </summary>
public sealed class VpnCore : IDisposable
{
    public const string InterfaceName = "TalroVan";

    private Process? _process;
    private bool _stopping;

    /// <summary>
    /// The core ended on its own, not through Stop. Raised on a pool thread.
    /// </summary>
    public event EventHandler? Exited;

    public bool IsRunning => _process is { HasExited: false };

    public static string ConfigPath => AppSettings.FileBeside("sing-box.json");

    private static string CorePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");

    /// <summary>
    /// False when the core is missing or exits within its first second, which is where a bad
    /// config or a missing driver shows.
    /// </summary>
    public async Task<bool> StartAsync(VlessNode node, AppSettings settings)
    {
        Stop();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, BuildConfig(node, settings));
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(CorePath, $"run -c \"{ConfigPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                },
                EnableRaisingEvents = true,
            };
            process.Exited += (_, _) =>
            {
                if (!_stopping) Exited?.Invoke(this, EventArgs.Empty);
            };
            _stopping = false;
            process.Start();
            _process = process;
            if (await Task.Run(() => process.WaitForExit(1000)))
            {
                _process = null;
                return false;
            }
            return true;
        }
        catch
        {
            _process = null;
            return false;
        }
    }

    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process == null) return;
        _stopping = true;
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch
        {
        }
        process.Dispose();
    }

    public void Dispose() => Stop();

    public static string BuildConfig(VlessNode node, AppSettings settings)
    {
        var proxy = new Dictionary<string, object>
        {
            ["type"] = "vless",
            ["tag"] = "proxy",
            ["server"] = node.Host,
            ["server_port"] = node.Port,
            ["uuid"] = node.Uuid,
        };
        if (node.Params["flow"] is { Length: > 0 } flow) proxy["flow"] = flow;
        string? security = node.Params["security"];
        if (security is "tls" or "reality")
        {
            var tls = new Dictionary<string, object> { ["enabled"] = true };
            if (node.Params["sni"] is { Length: > 0 } sni) tls["server_name"] = sni;
            if (node.Params["fp"] is { Length: > 0 } fp) tls["utls"] = new { enabled = true, fingerprint = fp };
            if (security == "reality")
                tls["reality"] = new { enabled = true, public_key = node.Params["pbk"] ?? "", short_id = node.Params["sid"] ?? "" };
            proxy["tls"] = tls;
        }
        // Plain tcp needs no transport; the others carry their path or service name.
        string? type = node.Params["type"];
        if (type is "ws" or "http" or "httpupgrade")
            proxy["transport"] = new { type, path = node.Params["path"] ?? "/" };
        else if (type == "grpc")
            proxy["transport"] = new { type, service_name = node.Params["serviceName"] ?? "" };

        var rules = new List<object>();
        if (settings.SplitTunnelBypassApps.Count > 0)
            rules.Add(new { process_name = settings.SplitTunnelBypassApps, outbound = "direct" });
        var ruleSets = new List<object>();
        if (settings.ThreatProtectionEnabled)
        {
            rules.Add(new { rule_set = "geosite-category-ads-all", action = "reject" });
            ruleSets.Add(new
            {
                tag = "geosite-category-ads-all",
                type = "remote",
                format = "binary",
                url = "https://raw.githubusercontent.com/SagerNet/sing-geosite/rule-set/geosite-category-ads-all.srs",
                download_detour = "proxy",
            });
        }

        var config = new
        {
            log = new { level = "info" },
            inbounds = new object[]
            {
                new
                {
                    type = "tun",
                    tag = "tun-in",
                    interface_name = InterfaceName,
                    address = new[] { "172.19.0.1/30" },
                    auto_route = true,
                    strict_route = true,
                    stack = "mixed",
                },
            },
            outbounds = new object[] { proxy, new { type = "direct", tag = "direct" } },
            route = new { rules, rule_set = ruleSets, final = "proxy", auto_detect_interface = true },
        };
        return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
    }
}
