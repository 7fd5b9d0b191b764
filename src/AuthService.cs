using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TalroVan;

/// <summary>
/// The session with the service's account API: sign-in, the account (MeResult), password change,
/// and the authorised requests that PaymentService makes. The token is kept in a file beside
/// settings.json, so a restart stays signed in; any 401 answer signs out.
/// </summary>
public sealed class AuthService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // The service's JSON is camelCase; Web defaults also read numbers and names leniently.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private string? _token;

    /// <summary>
    /// TALROVAN_API_URL points the client at another backend (a local stand-in in tests and
    /// start.sh); without it the production service is used.
    /// </summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("TALROVAN_API_URL") is { Length: > 0 } url ? url : "https://vpn-service.example").TrimEnd('/');

    private static string TokenPath => AppSettings.FileBeside("session");

    public AuthService()
    {
        try
        {
            _token = File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null;
        }
        catch
        {
            _token = null;
        }
    }

    public bool IsSignedIn => !string.IsNullOrEmpty(_token);

    /// <summary>
    /// Sends body as JSON with the Bearer token. The body text comes back for failed statuses too,
    /// because callers read the server's error from it; a network failure gives status 0 and no
    /// body.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string? Body)> AuthorizedRequestAsync(HttpMethod method, string path, object? body)
    {
        try
        {
            using var request = new HttpRequestMessage(method, BaseUrl + path);
            if (IsSignedIn)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // The server no longer knows this session, so the next start begins at sign-in.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                SignOut();
            return (response.IsSuccessStatusCode, (int)response.StatusCode, text);
        }
        catch
        {
            return (false, 0, null);
        }
    }

    /// <summary>
    /// Returns the server's error text on failure, so the sign-in view can show it as is.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SignInAsync(string email, string password)
    {
        var (success, _, data) = await AuthorizedRequestAsync(HttpMethod.Post, "/api/web/auth/login", new { email, password });
        string? token = success ? ReadString(data, "token") : null;
        if (string.IsNullOrEmpty(token))
            return (false, ReadString(data, "error") ?? "Не удалось войти. Проверьте подключение к интернету.");

        _token = token;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, token);
        }
        catch
        {
        }
        return (true, null);
    }

    public void SignOut()
    {
        _token = null;
        try
        {
            File.Delete(TokenPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null when the request fails; after a 401 IsSignedIn is false as well.
    /// </summary>
    public async Task<MeResult?> GetMeAsync()
    {
        var (success, _, data) = await AuthorizedRequestAsync(HttpMethod.Get, "/api/web/me", null);
        if (!success) return null;
        try
        {
            return JsonSerializer.Deserialize<MeResult>(data!, Json);
        }
        catch
        {
            return null;
        }
    }

    public async Task<(bool Ok, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var (success, _, data) = await AuthorizedRequestAsync(
            HttpMethod.Post, "/api/web/auth/change-password", new { currentPassword, newPassword });
        return success ? (true, null) : (false, ReadString(data, "error"));
    }

    /// <summary>
    /// The subscription link is a full URL of its own and needs no token.
    /// </summary>
    public static async Task<string?> DownloadAsync(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch
        {
            return null;
        }
    }

    internal static async Task<bool> PostAnonymousAsync(string path, object body)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(BaseUrl + path, content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadString(string? json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json!);
            return doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
