using System.Text.Json;
using Xunit;

namespace DorroBex.Tests;

/// <summary>Each job's gateway calls, made in the order and form of MainWindow and LaunchProgress.</summary>
public class JobTests
{
    [Fact]
    public async Task Connect()
    {
        // A bare host gets https and the /vdi/ path, and surrounding spaces are trimmed.
        Assert.Equal("https://gw.example.com/vdi/", GatewayClient.Normalize("  gw.example.com ", out _)!.ToString());
        // An explicit scheme, port and path are kept, the query and fragment are dropped, and the
        // path gets a trailing slash.
        Assert.Equal("http://gw.example.com:8080/rd/", GatewayClient.Normalize("http://gw.example.com:8080/rd?x=1#top", out _)!.ToString());
        // Empty, blank, a scheme other than http or https, and a scheme with no host all give null
        // with a reason.
        foreach (var bad in new[] { "", "   ", "ftp://gw.example.com", "http://" })
        {
            Assert.Null(GatewayClient.Normalize(bad, out var why));
            Assert.False(string.IsNullOrEmpty(why));
        }

        await using var stub = await Stub.Start();
        using var gw = stub.Client();
        var me = await gw.Me();
        Assert.Equal("signin", Json.Str(me, "state"));
        Assert.Equal("Northwind Workspace", Json.Str(Json.Obj(me, "brand"), "title"));

        // A path where no gateway answers: the status is named in a plain sentence.
        using var wrong = new GatewayClient(GatewayClient.Normalize(stub.Base + "nothing", out _)!);
        var gx = await Assert.ThrowsAsync<GatewayException>(wrong.Me);
        Assert.Equal(404, gx.Status);
        Assert.Contains("404", gx.Message);
    }

    [Fact]
    public async Task ConnectWhereNothingListens()
    {
        // Port 0 takes a free port, and stopping the listener leaves nothing there, so the
        // connection is refused.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var gw = new GatewayClient(GatewayClient.Normalize("http://127.0.0.1:" + port, out _)!);
        var gx = await Assert.ThrowsAsync<GatewayException>(gw.Me);
        // No HTTP answer came back, so the status is 0, yet the message still says what went
        // wrong.
        Assert.Equal(0, gx.Status);
        Assert.NotEmpty(gx.Message);
    }

    [Fact]
    public async Task SignIn()
    {
        await using var stub = await Stub.Start();
        using var gw = stub.Client();
        // The gateway's own sentence comes through as the exception message.
        var gx = await Assert.ThrowsAsync<GatewayException>(() => gw.Login("anna", "wrong"));
        Assert.Equal(401, gx.Status);
        Assert.Equal("The user name or password is not right.", gx.Message);

        await gw.Login("anna", "Demo-2026");
        // This account asks for a code after the password.
        Assert.Equal("totp", Json.Str(await gw.Me(), "state"));
    }

    [Fact]
    public async Task TwoStep()
    {
        await using var stub = await Stub.Start();
        using var gw = await stub.SignedIn("anna");
        var data = await gw.Totp("000000", false);
        // The demo code is not a recovery code, so the answer has no recoveryLeft and Int gives
        // its fallback.
        Assert.Equal(-1, Json.Int(data, "recoveryLeft", -1));
        Assert.Equal("ok", Json.Str(await gw.Me(), "state"));

        // A recovery code reports what is left and works once; remember trusts this client.
        await gw.Logout();
        await gw.Login("anna", "Demo-2026");
        // Two left after one use means this account starts with three recovery codes.
        Assert.Equal(2, Json.Int(await gw.Totp("4821-7730", true), "recoveryLeft", -1));
        await gw.Logout();
        await gw.Login("anna", "Demo-2026");
        // This client now holds the trust cookie, so the code is skipped.
        Assert.Equal("ok", Json.Str(await gw.Me(), "state"));

        // A second client has no trust cookie, so it is asked for a code, and the recovery code
        // spent above is refused.
        using var other = await stub.SignedIn("anna");
        Assert.Equal("totp", Json.Str(await other.Me(), "state"));
        Assert.Equal(401, (await Assert.ThrowsAsync<GatewayException>(() => other.Totp("4821-7730", false))).Status);
    }

    [Fact]
    public async Task Workspace()
    {
        await using var stub = await Stub.Start();
        using var gw = stub.Client();
        // LoadTiles routes to sign-in on this status.
        Assert.Equal(401, (await Assert.ThrowsAsync<GatewayException>(gw.Tiles)).Status);

        await gw.Login("carla", "Demo-2026");
        Assert.Equal("ok", Json.Str(await gw.Me(), "state"));
        var items = Json.Arr(await gw.Tiles(), "items").ToList();
        // Tiles come back in the gateway's item order.
        Assert.Equal(new[] { "pool-win11", "pool-linux", "app-ledger", "app-cad" }, items.Select(i => Json.Str(i, "key")));
        Assert.Equal(new[] { "desktop", "desktop", "app", "app" }, items.Select(i => Json.Str(i, "kind")));
        // Nothing has been launched in a fresh gateway, so no tile has a session.
        Assert.False(Json.Has(items[0], "session"));
    }

    [Fact]
    public async Task Favourite()
    {
        await using var stub = await Stub.Start();
        using var gw = await stub.SignedIn("carla");
        var it = Json.Arr(await gw.Tiles(), "items").First(i => Json.Str(i, "key") == "pool-linux");
        // ToggleFav flips the tile's own flag, then reloads.
        await gw.Fav(Json.Str(it, "key"), !Json.Bool(it, "fav"));
        var items = Json.Arr(await gw.Tiles(), "items").ToList();
        // This holds only if the user starts with no favourites, so the flip turns pool-linux on.
        Assert.Equal(new[] { "pool-linux" }, items.Where(i => Json.Bool(i, "fav")).Select(i => Json.Str(i, "key")));
    }

    [Fact]
    public async Task RecentSignIns()
    {
        await using var stub = await Stub.Start();
        using var gw = stub.Client();
        await Assert.ThrowsAsync<GatewayException>(() => gw.Login("carla", "nope"));
        await gw.Login("carla", "Demo-2026");
        var events = Json.Arr(await gw.Events(), "events").ToList();
        // Events are newest first, so the good sign-in comes before the refused one.
        Assert.Equal(new[] { "login", "refused" }, events.Select(e => Json.Str(e, "ev")));
        Assert.All(events, e => Assert.Equal("127.0.0.1", Json.Str(e, "ip")));
        Assert.True(DateTime.TryParse(Json.Str(events[0], "at"), out _));
    }

    /// <summary>LaunchProgress.Run without its window: resend after a wait, ask for the password once.</summary>
    private static async Task<(JsonElement Result, int Waits, int Prompts)> Launch(GatewayClient gw, JsonElement it, string client, CancellationToken ct = default)
    {
        int waits = 0, prompts = 0;
        string? password = null;
        while (true)
        {
            // The tick is always sent, so a recorded item never stops at needAck.
            var body = new Dictionary<string, object?>
            {
                ["poolId"] = Json.Str(it, "poolId"), ["appId"] = Json.Str(it, "appId"),
                ["ack"] = true, ["kbd"] = "", ["client"] = client, ["net"] = "",
            };
            // The password goes only on the call after needPassword and is cleared after it,
            // because the gateway remembers it for this sign-in.
            if (password != null) body["password"] = password;
            var res = await gw.Launch(body, ct);
            password = null;
            if (Json.Bool(res, "needPassword")) { prompts++; password = "Demo-2026"; }
            else if (Json.Bool(res, "wait")) { waits++; Assert.Equal(2, Json.Int(res, "retryAfterSec", 5)); }
            else return (res, waits, prompts);
            // Four rounds is the limit, so a gateway that keeps answering wait or needPassword
            // fails the test instead of looping.
            Assert.True(waits + prompts < 5, "the launch does not end");
        }
    }

    [Fact]
    public async Task LaunchTile()
    {
        await using var stub = await Stub.Start();
        using var gw = await stub.SignedIn("carla");
        var items = Json.Arr(await gw.Tiles(), "items").ToDictionary(i => Json.Str(i, "key"));

        var (res, waits, prompts) = await Launch(gw, items["app-ledger"], "html5");
        // The password check comes before preparing, so the calls are a prompt, then a wait, then
        // the connect.
        Assert.Equal((1, 1), (waits, prompts));
        Assert.Equal(JsonValueKind.Object, res.ValueKind);
        Assert.False(Json.Has(res, "native"));
        // A client other than rdp or spice gets a session object carrying the host, not a file.
        Assert.Equal("apps-01.desktops.internal", Json.Str(res, "host"));

        (res, waits, _) = await Launch(gw, items["pool-win11"], "rdp");
        // A new session waits once before it connects.
        Assert.Equal(1, waits);
        var native = Json.Obj(res, "native");
        Assert.Equal("rdp", Json.Str(native, "kind"));
        Assert.EndsWith(".rdp", Json.Str(native, "fileName"));
        Assert.Contains("full address:s:win11-01.desktops.internal", Json.Str(native, "content"));

        // A session that runs is resumed without waiting, and the tile shows it.
        Assert.Equal(0, (await Launch(gw, items["pool-win11"], "html5")).Waits);
        var win11 = Json.Arr(await gw.Tiles(), "items").First(i => Json.Str(i, "key") == "pool-win11");
        Assert.Equal("running", Json.Str(Json.Obj(win11, "session"), "state"));

        // Cancel in LaunchProgress cancels the pending call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Launch(gw, items["pool-linux"], "html5", new CancellationToken(true)));
    }

    [Fact]
    public async Task SignOut()
    {
        // This is not under await using, because the stub is disposed partway through.
        var stub = await Stub.Start();
        using var gw = await stub.SignedIn("carla");
        await gw.Logout();
        Assert.Equal("signin", Json.Str(await gw.Me(), "state"));

        await gw.Login("carla", "Demo-2026");
        await stub.DisposeAsync();
        // Sign-out completes even with the gateway gone, and only the next call fails.
        await gw.Logout();
        // Sign-out then shows sign-in from this failure, not from the old state.
        await Assert.ThrowsAsync<GatewayException>(() => gw.Me());
    }

    [Fact]
    public async Task SessionWindow()
    {
        await using var stub = await Stub.Start();
        using var gw = await stub.SignedIn("carla");
        Assert.Contains(gw.Cookies(), c => c.Name == "gw_session" && c.Value.Length > 0);

        // Any path or query under the gateway's origin matches.
        Assert.True(GatewayClient.OriginIs(gw.Base + "?host=win", gw.Origin));
        // Scheme and host are compared without regard to case.
        Assert.True(GatewayClient.OriginIs(gw.Origin.ToUpperInvariant() + "/other", gw.Origin));
        var other = new UriBuilder(gw.Base) { Port = gw.Base.Port + 1 }.Uri.ToString();
        Assert.False(GatewayClient.OriginIs(other, gw.Origin));
        // The same host and port over https is another origin.
        Assert.False(GatewayClient.OriginIs("https" + gw.Base.ToString()[4..], gw.Origin));
        // Text that is not a URI gives false rather than throwing.
        Assert.False(GatewayClient.OriginIs("not a uri", gw.Origin));
    }
}
