using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace TalroVan;

/// <summary>
/// One server of the subscription, from a vless://uuid@host:port?params#name link. PingMs is
/// filled in by PingService and stays null for an unreachable node.
/// </summary>
public sealed class VlessNode
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public int? PingMs { get; set; }
    /// <summary>
    /// The link's query: type, security, sni, fp, pbk, sid, flow, path and the like.
    /// </summary>
    public NameValueCollection Params { get; set; } = new();

    /// <summary>
    /// Null for anything that is not a vless link with a uuid, host and port.
    /// </summary>
    public static VlessNode? Parse(string link)
    {
        link = link.Trim();
        if (!link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Port <= 0 || uri.UserInfo.Length == 0 || uri.Host.Length == 0) return null;
        return new VlessNode
        {
            Uuid = Uri.UnescapeDataString(uri.UserInfo),
            Host = uri.Host.Trim('[', ']'),
            Port = uri.Port,
            Params = HttpUtility.ParseQueryString(uri.Query),
            // A link without a name falls back to its address.
            Name = uri.Fragment.Length > 1 ? Uri.UnescapeDataString(uri.Fragment.Substring(1)) : $"{uri.Host}:{uri.Port}",
        };
    }

    /// <summary>
    /// The subscription body is base64 of the links, one a line, or the plain links themselves;
    /// lines that are not vless links are skipped.
    /// </summary>
    public static List<VlessNode> ParseSubscription(string body)
    {
        string text = body.Trim();
        if (!text.Contains("://"))
        {
            try
            {
                // Some servers drop the base64 padding.
                string b64 = text.Replace("\r", "").Replace("\n", "").Replace('-', '+').Replace('_', '/');
                text = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')));
            }
            catch (FormatException)
            {
                return new List<VlessNode>();
            }
        }
        return text.Split('\n').Select(Parse).Where(n => n != null).Select(n => n!).ToList();
    }
}
