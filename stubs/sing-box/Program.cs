// Stand-in for the sing-box VPN core, built as sing-box.exe for TalroVan to start with
// `run -c FILE`. It reads and checks the config, prints the server and the route rules it would
// use, and runs until it is stopped. It tunnels nothing and creates no interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
        {
            Console.Error.WriteLine("usage: sing-box run -c FILE");
            return 2;
        }
        if (!File.Exists(args[2]))
        {
            Console.Error.WriteLine($"FATAL: config not found: {args[2]}");
            return 1;
        }

        Dictionary<string, object>? config;
        try
        {
            config = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[2])) as Dictionary<string, object>;
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine($"FATAL: decode config: {e.Message}");
            return 1;
        }
        var vless = Items(config, "outbounds").FirstOrDefault(o => Text(o, "type") == "vless");
        if (vless == null || Text(vless, "server") == null || Text(vless, "uuid") == null || !vless.ContainsKey("server_port"))
        {
            Console.Error.WriteLine("FATAL: no vless outbound with server, server_port and uuid");
            return 1;
        }

        Console.WriteLine($"outbound vless[{Text(vless, "tag")}]: {Text(vless, "server")}:{vless["server_port"]}");
        var route = config!.TryGetValue("route", out var r) ? r as Dictionary<string, object> : null;
        foreach (var rule in Items(route, "rules"))
        {
            string target = Text(rule, "outbound") ?? Text(rule, "action") ?? "?";
            foreach (var match in rule.Where(p => p.Key != "outbound" && p.Key != "action"))
            {
                string value = match.Value is object[] list ? string.Join(", ", list) : match.Value?.ToString() ?? "";
                Console.WriteLine($"route: {match.Key} [{value}] => {target}");
            }
        }
        Console.WriteLine($"route: final => {Text(route, "final") ?? "?"}");
        Console.WriteLine("started (stand-in: no traffic is tunnelled)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object>? parent, string key) =>
        parent != null && parent.TryGetValue(key, out var value) && value is object[] list
            ? list.OfType<Dictionary<string, object>>()
            : Enumerable.Empty<Dictionary<string, object>>();

    static string? Text(Dictionary<string, object>? parent, string key) =>
        parent != null && parent.TryGetValue(key, out var value) ? value as string : null;
}
