// Stand-in for the remote-desktop gateway, which can't be had here: it answers the calls of
// shared/gateway-api.md under /vdi/ from gateway.json, with all state in memory. It starts no
// desktop; a launch hands back a connection file or a session object built from the item's host.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DorroBex.Stubs;

public static class GatewayStub
{
    private const string SessionCookie = "gw_session", TrustCookie = "gw_trust", CookiePath = "/vdi";
    private const string Expired = "Your sign-in has expired - sign in again.", NotAvailable = "This desktop or app is not available.";
    // The one authenticator code the demo accepts, at sign-in and at enrolment alike.
    private const string DemoCode = "000000", WrongCode = "That code is not right - try again.";

    private sealed class Account
    {
        public required JsonObject Data;
        public string User => (string)Data["user"]!;
        public List<string> Recovery = new();
        public readonly HashSet<string> Fav = new();
        public readonly Dictionary<string, string> Sessions = new();   // item key -> running | disconnected
        public readonly HashSet<string> Preparing = new();             // items that were told to wait
        public readonly List<JsonObject> Events = new();               // newest first
    }

    private sealed class SignIn
    {
        public required Account Account;
        public required string State;
        public bool PasswordGiven;
    }

    /// <summary>The stand-in, built from gateway.json beside the program; args as for any web host (--urls).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gateway.json")))!.AsObject();
        var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "page.html"));
        var accounts = data["users"]!.AsArray().Select(u => new Account { Data = u!.AsObject(), Recovery = u["recovery"]!.AsArray().Select(c => (string)c!).ToList() }).ToList();
        var items = data["items"]!.AsArray().Select(i => i!.AsObject()).ToList();
        var signIns = new Dictionary<string, SignIn>();
        var trusted = new Dictionary<string, string>();   // trust token -> user
        var gate = new object();

        static IResult Error(int status, string sentence) => Results.Json(new { error = sentence }, statusCode: status);
        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        static void SetCookie(HttpContext ctx, string name, string value, DateTimeOffset? expires) =>
            ctx.Response.Cookies.Append(name, value, new CookieOptions { Path = CookiePath, HttpOnly = true, SameSite = SameSiteMode.Strict, Expires = expires });
        SignIn? Current(HttpContext ctx) => ctx.Request.Cookies[SessionCookie] is { } t && signIns.TryGetValue(t, out var s) ? s : null;
        SignIn? SignedIn(HttpContext ctx) => Current(ctx) is { State: "ok" } s ? s : null;
        void Event(Account a, HttpContext ctx, string ev, string detail = "") => a.Events.Insert(0, new JsonObject
        {
            ["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["ev"] = ev, ["detail"] = detail,
            ["ip"] = ctx.Connection.RemoteIpAddress?.ToString() ?? "",
        });

        var vdi = app.MapGroup("/vdi");
        vdi.MapGet("/", () => Results.Content(page, "text/html"));

        vdi.MapGet("/api/me", (HttpContext ctx) =>
        {
            lock (gate)
            {
                var s = Current(ctx);
                var me = new JsonObject
                {
                    ["state"] = s?.State ?? "signin", ["user"] = s?.Account.User ?? "", ["display"] = (string?)s?.Account.Data["display"] ?? "",
                };
                foreach (var k in new[] { "brand", "banner", "idleMin", "ackRequired", "trustedDevice", "demo" }) me[k] = data[k]!.DeepClone();
                // Demo users all share one password, which the sign-in screen shows.
                if ((bool)data["demo"]!)
                {
                    me["demoUsers"] = new JsonArray(accounts.Select(a => (JsonNode)new JsonObject { ["user"] = a.User }).ToArray());
                    me["demoPassword"] = (string)accounts[0].Data["password"]!;
                }
                return Results.Json(me);
            }
        });

        vdi.MapPost("/api/login", (HttpContext ctx, JsonObject body) =>
        {
            lock (gate)
            {
                var user = ((string?)body["user"] ?? "").Trim();
                var a = accounts.FirstOrDefault(x => string.Equals(x.User, user, StringComparison.OrdinalIgnoreCase));
                if (a == null || (string?)body["password"] != (string)a.Data["password"]!)
                {
                    if (a != null) Event(a, ctx, "refused", "wrong password");
                    return Error(401, "The user name or password is not right.");
                }
                if (ctx.Request.Cookies[SessionCookie] is { } old) signIns.Remove(old);
                // A device that was trusted after a two-step code skips the code for that user.
                var isTrusted = ctx.Request.Cookies[TrustCookie] is { } t && trusted.TryGetValue(t, out var tu) && tu == a.User;
                var state = (string)a.Data["twoStep"]! switch { "enrol" => "enrol", "totp" when !isTrusted => "totp", _ => "ok" };
                var token = Token();
                signIns[token] = new SignIn { Account = a, State = state };
                SetCookie(ctx, SessionCookie, token, null);
                Event(a, ctx, "login");
                return Results.Json(new { });
            }
        });

        vdi.MapPost("/api/totp", (HttpContext ctx, JsonObject body) =>
        {
            lock (gate)
            {
                if (Current(ctx) is not { State: "totp" } s) return Error(401, "Sign in with your password first.");
                var code = ((string?)body["code"] ?? "").Replace(" ", "");
                var answer = new JsonObject();
                // Each recovery code works once; the answer says how many are left.
                if (s.Account.Recovery.Remove(code)) answer["recoveryLeft"] = s.Account.Recovery.Count;
                else if (code != DemoCode) return Error(401, WrongCode);
                s.State = "ok";
                if ((bool?)body["remember"] == true && (bool)data["trustedDevice"]!)
                {
                    var t = Token();
                    trusted[t] = s.Account.User;
                    SetCookie(ctx, TrustCookie, t, DateTimeOffset.UtcNow.AddDays(30));
                }
                return Results.Json(answer);
            }
        });

        vdi.MapPost("/api/enrol", (HttpContext ctx, JsonObject body) =>
        {
            lock (gate)
            {
                if (Current(ctx) is not { State: "enrol" } s) return Error(401, "There is no authenticator to set up.");
                if (((string?)body["code"] ?? "").Replace(" ", "") != DemoCode) return Error(401, WrongCode);
                // From now on this user is asked for a code at sign-in.
                s.Account.Data["twoStep"] = "totp";
                s.State = "ok";
                Event(s.Account, ctx, "enrolled");
                return Results.Json(new { });
            }
        });

        vdi.MapPost("/api/logout", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Current(ctx) is { } s)
                {
                    signIns.Remove(ctx.Request.Cookies[SessionCookie]!);
                    // Running sessions stay on their hosts, disconnected, until the next sign-in resumes them.
                    foreach (var k in s.Account.Sessions.Keys.ToList()) s.Account.Sessions[k] = "disconnected";
                    Event(s.Account, ctx, "logout");
                }
                ctx.Response.Cookies.Delete(SessionCookie, new CookieOptions { Path = CookiePath });
                return Results.Json(new { });
            }
        });

        vdi.MapGet("/api/tiles", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (SignedIn(ctx) is not { } s) return Error(401, Expired);
                var list = new JsonArray();
                foreach (var it in items)
                {
                    var o = it.DeepClone().AsObject();
                    // Where the desktop runs and the password flag stay on the gateway.
                    o.Remove("host");
                    o.Remove("needsPassword");
                    var key = (string)it["key"]!;
                    o["fav"] = s.Account.Fav.Contains(key);
                    if (s.Account.Sessions.TryGetValue(key, out var st)) o["session"] = new JsonObject { ["state"] = st };
                    list.Add(o);
                }
                return Results.Json(new JsonObject { ["items"] = list });
            }
        });

        vdi.MapPost("/api/fav", (HttpContext ctx, JsonObject body) =>
        {
            lock (gate)
            {
                if (SignedIn(ctx) is not { } s) return Error(401, Expired);
                var key = (string?)body["key"] ?? "";
                if (!items.Any(i => (string)i["key"]! == key)) return Error(404, NotAvailable);
                if ((bool?)body["on"] == true) s.Account.Fav.Add(key); else s.Account.Fav.Remove(key);
                return Results.Json(new { });
            }
        });

        vdi.MapGet("/api/events", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (SignedIn(ctx) is not { } s) return Error(401, Expired);
                return Results.Json(new JsonObject { ["events"] = new JsonArray(s.Account.Events.Select(e => e.DeepClone()).ToArray()) });
            }
        });

        vdi.MapPost("/api/launch", (HttpContext ctx, JsonObject body) =>
        {
            lock (gate)
            {
                if (SignedIn(ctx) is not { } s) return Error(401, Expired);
                var it = items.FirstOrDefault(i => (string?)i["poolId"] == (string?)body["poolId"] && (string?)i["appId"] == (string?)body["appId"]);
                if (it == null) return Error(404, NotAvailable);
                var a = s.Account;
                string key = (string)it["key"]!, name = (string)it["name"]!, host = (string)it["host"]!;
                // A recorded item needs the user's tick where the account asks for it.
                var recorded = (bool?)it["policy"]?["recorded"] ?? true;
                if (recorded && (bool)data["ackRequired"]! && (bool?)body["ack"] != true) return Results.Json(new { needAck = true });
                if ((bool?)it["needsPassword"] == true && !s.PasswordGiven)
                {
                    if ((string?)body["password"] != (string)a.Data["password"]!) return Results.Json(new { needPassword = true });
                    s.PasswordGiven = true;
                }
                // A new session is prepared first: the first call waits, the next one connects.
                if (!a.Sessions.ContainsKey(key) && a.Preparing.Add(key))
                    return Results.Json(new { wait = true, message = "Preparing " + name + "...", retryAfterSec = 2 });
                a.Preparing.Remove(key);
                a.Sessions[key] = "running";
                Event(a, ctx, "launch", name);
                return (string?)body["client"] switch
                {
                    "rdp" => Results.Json(new { native = new { kind = "rdp", fileName = key + ".rdp",
                        content = "full address:s:" + host + "\r\nusername:s:" + a.User + "\r\nprompt for credentials:i:1\r\n" } }),
                    "spice" => Results.Json(new { native = new { kind = "spice", fileName = key + ".vv",
                        content = "[virt-viewer]\ntype=spice\nhost=" + host + "\nport=5900\nusername=" + a.User + "\ntitle=" + name + "\n" } }),
                    _ => Results.Json(new { sessionId = Token(), host, kbd = (string?)body["kbd"] ?? "", net = (string?)body["net"] ?? "" }),
                };
            }
        });
        return app;
    }
}
