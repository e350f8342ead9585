using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorroBex;

/// <summary>
/// The gateway's JSON API. One HttpClient with its own cookies carries the gateway's session
/// cookie on every call. Every failure reaches the caller as a GatewayException; Launch alone
/// lets a cancellation through.
/// </summary>
public sealed class GatewayClient : IDisposable
{
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;

    /// <summary>The gateway's address: absolute, ending in "/", for example https://gw.example.com/vdi/.</summary>
    public Uri Base { get; }

    /// <summary>Scheme, host and port of Base, as the session window compares page origins.</summary>
    public string Origin => Base.GetLeftPart(UriPartial.Authority);

    public GatewayClient(Uri baseUri)
    {
        Base = baseUri;
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.Agent + "/" + AppInfo.Version + " (" + AppInfo.Platform + ")");
    }

    /// <summary>
    /// What the user typed as a gateway address, or null with a sentence in why. A bare host gets
    /// https; only http and https are taken. An empty path becomes /vdi/, any other path ends in
    /// "/", and query and fragment go.
    /// </summary>
    public static Uri? Normalize(string? text, out string? why)
    {
        why = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0) { why = "Enter the address of your gateway."; return null; }
        if (!t.Contains("://")) t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps || u.Host.Length == 0)
        {
            why = "\"" + (text ?? "").Trim() + "\" is not a gateway address. Enter it as https://gateway.example.com.";
            return null;
        }
        var path = u.AbsolutePath is "" or "/" ? "/vdi/" : u.AbsolutePath.TrimEnd('/') + "/";
        return new Uri(u.Scheme + "://" + u.Authority + path);
    }

    /// <summary>True when uri parses and its scheme, host and port are the origin's.</summary>
    public static bool OriginIs(string? uri, string origin) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && Uri.TryCreate(origin, UriKind.Absolute, out var o)
        && Uri.Compare(u, o, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>The account's state, brand and settings; answers also when signed out.</summary>
    public Task<JsonElement> Me() => Send(HttpMethod.Get, "api/me", null, default);

    public Task Login(string user, string password) => Send(HttpMethod.Post, "api/login", new { user, password }, default);

    /// <summary>The two-step or recovery code; the answer holds recoveryLeft after a recovery code.</summary>
    public Task<JsonElement> Totp(string code, bool remember) => Send(HttpMethod.Post, "api/totp", new { code, remember }, default);

    /// <summary>Ends the sign-in at the gateway. Never throws, so local sign-out always goes on.</summary>
    public async Task Logout()
    {
        try { await Send(HttpMethod.Post, "api/logout", new { }, default); }
        catch (GatewayException) { }
    }

    /// <summary>{"items": [...]}; status 401 when not signed in.</summary>
    public Task<JsonElement> Tiles() => Send(HttpMethod.Get, "api/tiles", null, default);

    public Task Fav(string key, bool on) => Send(HttpMethod.Post, "api/fav", new { key, on }, default);

    /// <summary>{"events": [...]}, newest first.</summary>
    public Task<JsonElement> Events() => Send(HttpMethod.Get, "api/events", null, default);

    /// <summary>One pass of the launch: needAck, needPassword, wait, or the result.</summary>
    public Task<JsonElement> Launch(object body, CancellationToken ct) => Send(HttpMethod.Post, "api/launch", body, ct);

    /// <summary>The cookies for Base, which the session window copies into its browser.</summary>
    public CookieCollection Cookies() => _cookies.GetCookies(Base);

    public void Dispose() => _http.Dispose();

    private async Task<JsonElement> Send(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        try
        {
            using var res = await _http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonElement json = default;
            try { if (text.Length > 0) json = JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException) when (!res.IsSuccessStatusCode) { }
            catch (JsonException) { throw new GatewayException(0, "The gateway sent an answer that could not be read. Check the address."); }
            if (res.IsSuccessStatusCode) return json;
            // The gateway's own sentence wins; otherwise the status is named.
            var error = Json.Str(json, "error");
            throw new GatewayException((int)res.StatusCode, error.Length > 0 ? error : "The gateway answered with an error (" + (int)res.StatusCode + " " + res.ReasonPhrase + ").");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // HttpClient reports its own time-out as a cancellation.
        catch (OperationCanceledException) { throw new GatewayException(0, "The gateway did not answer in time."); }
        catch (HttpRequestException ex) { throw new GatewayException(0, "The gateway could not be reached: " + ex.Message); }
    }
}
