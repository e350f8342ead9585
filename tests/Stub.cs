using DorroBex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace DorroBex.Tests;

/// <summary>The stand-in gateway of stubs/Gateway, started in-process on a free loopback port.</summary>
internal sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;
    public Uri Base { get; }

    private Stub(WebApplication app) { _app = app; Base = new Uri(app.Urls.First() + "/vdi/"); }

    public static async Task<Stub> Start()
    {
        var app = GatewayStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>A client for the typed address, as MainWindow.ConnectGateway makes it.</summary>
    public GatewayClient Client() => new(GatewayClient.Normalize(Base.ToString(), out _)!);

    /// <summary>A client signed in with the password, as MainWindow.SignIn leaves it.</summary>
    public async Task<GatewayClient> SignedIn(string user)
    {
        var gw = Client();
        await gw.Login(user, "Demo-2026");
        return gw;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
