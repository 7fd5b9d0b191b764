/*
 * Exercises the functions beneath the server list and the tunnel without any form or backend:
 * VlessNode.ParseSubscription and Parse, VpnCore.BuildConfig and TrafficMonitor.FormatBytes. Two
 * vless links, one using reality over tcp and one using websocket over tls, feed both the parser
 * and the config builder.
 */
using System.Text;

namespace TalroVan.Tests;

/// <summary>
/// The rules under the server list and the tunnel: subscription parsing, the core's config and the
/// byte units.
/// </summary>
public class ParsingTests
{
    const string Reality = "vless://11111111-2222-4333-8444-555555555555@nl.example.net:443?type=tcp&security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision#%D0%9D%D0%B8%D0%B4%D0%B5%D1%80%D0%BB%D0%B0%D0%BD%D0%B4%D1%8B";
    const string Ws = "vless://66666666-7777-4888-9999-000000000000@de.example.net:8443?type=ws&security=tls&sni=de.example.net&path=%2Fws";

    [Fact]
    public void Subscription_is_read_as_base64_without_padding_or_plain_and_bad_lines_are_skipped()
    {
        // Only the two vless links with a host and a port are valid. The plain text, the vmess
        // link and the vless link without a port must be dropped, and the CRLF after the first
        // link must not break it.
        string plain = Reality + "\r\nnot a link\nvmess://abc\nvless://no-port-here\n" + Ws + "\n";
        // Trimming the '=' padding checks that unpadded base64 is accepted. The same list is then
        // parsed again as plain text.
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)).TrimEnd('=');

        foreach (var body in new[] { base64, plain })
        {
            var nodes = VlessNode.ParseSubscription(body);
            Assert.Equal(2, nodes.Count);
            Assert.Equal(("Нидерланды", "nl.example.net", 443, "11111111-2222-4333-8444-555555555555"), (nodes[0].Name, nodes[0].Host, nodes[0].Port, nodes[0].Uuid));
            Assert.Equal("PUBKEY", nodes[0].Params["pbk"]);
            // The second link has no fragment, so its name is expected to fall back to host:port.
            Assert.Equal("de.example.net:8443", nodes[1].Name);
        }
        // A body that is neither valid base64 nor a list of valid links yields an empty list
        // rather than an exception.
        Assert.Empty(VlessNode.ParseSubscription("%%% not base64 %%%"));
    }

    [Fact]
    public void Config_carries_tls_reality_and_transport_from_the_link_and_drops_the_ads_rule_when_protection_is_off()
    {
        // With protection off no geosite rule is expected, and with no bypass apps set no
        // process_name is expected either.
        var settings = new AppSettings { ThreatProtectionEnabled = false };
        string reality = VpnCore.BuildConfig(VlessNode.Parse(Reality)!, settings);
        Assert.Contains("\"public_key\": \"PUBKEY\"", reality);
        Assert.Contains("\"short_id\": \"ab12\"", reality);
        Assert.Contains("\"fingerprint\": \"chrome\"", reality);
        Assert.Contains("\"flow\": \"xtls-rprx-vision\"", reality);
        Assert.DoesNotContain("geosite", reality);
        // A tcp link must produce no transport section; only the ws link gets one, carrying its
        // decoded path.
        Assert.DoesNotContain("transport", reality);
        Assert.DoesNotContain("process_name", reality);

        string ws = VpnCore.BuildConfig(VlessNode.Parse(Ws)!, settings);
        Assert.Contains("\"path\": \"/ws\"", ws);
        Assert.Contains("\"server_name\": \"de.example.net\"", ws);
        Assert.DoesNotContain("reality", ws);
    }

    [Fact]
    public void Bytes_are_shown_in_the_largest_unit_up_to_gigabytes()
    {
        Assert.Equal("512 Б", TrafficMonitor.FormatBytes(512));
        // 1536 / 1024 = 1.5, and the expected text is built with the current culture's decimal
        // separator.
        Assert.Equal(1.5.ToString("0.#") + " КБ", TrafficMonitor.FormatBytes(1536));
        Assert.Equal("3 МБ", TrafficMonitor.FormatBytes(3L << 20));
        // 2048 GiB stays in ГБ because gigabytes are the largest unit.
        Assert.Equal("2048 ГБ", TrafficMonitor.FormatBytes(2048L << 30));
    }
}
