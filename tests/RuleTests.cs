/*
 * Checks with xUnit facts how the Json helpers read a parsed document: which value kinds each
 * helper accepts, and when it falls back on missing, null, wrong-kind or default elements. It also
 * checks that the gateway setting comes from the startup argument and that ClientNet.Json yields a
 * JSON object. Doc is parsed once and shared by the three Json tests.
 */
using System.Text.Json;
using Xunit;

namespace DorroBex.Tests;

/// <summary>The rules the windows rest on: reading gateway JSON, settings, the client's network.</summary>
public class RuleTests
{
    /// <summary>
    /// Doc holds one property of each kind the tests probe; "big" is beyond Int32 range and "ts" is
    /// the string "true", not a boolean.
    /// </summary>
    private static readonly JsonElement Doc = JsonDocument.Parse("""
        {"s": "x", "empty": "", "nul": null, "n": 5, "f": 2.5, "t": true, "no": false, "ts": "true",
         "o": {"a": 1}, "arr": [1, 2], "big": 9999999999}
        """).RootElement;

    [Fact]
    public void JsonStr()
    {
        Assert.Equal("x", Json.Str(Doc, "s", "d"));
        Assert.Equal("", Json.Str(Doc, "empty", "d"));
        Assert.Equal("d", Json.Str(Doc, "missing", "d"));
        Assert.Equal("d", Json.Str(Doc, "nul", "d"));
        // Numbers and booleans come back as their JSON text, but an object gives the fallback.
        Assert.Equal("5", Json.Str(Doc, "n"));
        Assert.Equal("true", Json.Str(Doc, "t"));
        Assert.Equal("d", Json.Str(Doc, "o", "d"));
        Assert.Equal("d", Json.Str(default, "s", "d"));
        Assert.Equal("d", Json.Str(Json.Obj(Doc, "arr"), "s", "d"));
    }

    [Fact]
    public void JsonFlagsAndPresence()
    {
        Assert.True(Json.Bool(Doc, "t"));
        Assert.False(Json.Bool(Doc, "no"));
        // Only a JSON true counts; the string "true" reads as false.
        Assert.False(Json.Bool(Doc, "ts"));
        Assert.False(Json.Bool(Doc, "missing"));
        Assert.False(Json.Bool(default, "t"));
        Assert.True(Json.Has(Doc, "empty"));
        Assert.True(Json.Has(Doc, "no"));
        // A null value counts as absent, while an empty string or false counts as present.
        Assert.False(Json.Has(Doc, "nul"));
        Assert.False(Json.Has(Doc, "missing"));
        Assert.False(Json.Has(default, "s"));
    }

    [Fact]
    public void JsonContainersAndNumbers()
    {
        Assert.Equal(1, Json.Int(Json.Obj(Doc, "o"), "a", -1));
        Assert.Equal(JsonValueKind.Undefined, Json.Obj(Doc, "arr").ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Json.Obj(Doc, "s").ValueKind);
        Assert.Equal(2, Json.Arr(Doc, "arr").Count());
        Assert.Empty(Json.Arr(Doc, "o"));
        Assert.Empty(Json.Arr(Doc, "missing"));
        Assert.Empty(Json.Arr(default, "arr"));
        Assert.Equal(5, Json.Int(Doc, "n", -1));
        // Only whole numbers that fit an int are read; 2.5, a string, null and 9999999999 all give
        // the fallback.
        Assert.Equal(-1, Json.Int(Doc, "f", -1));
        Assert.Equal(-1, Json.Int(Doc, "s", -1));
        Assert.Equal(-1, Json.Int(Doc, "big", -1));
        Assert.Equal(-1, Json.Int(Doc, "nul", -1));
        Assert.Equal(30, Json.Int(default, "idleMin", 30));
    }

    [Fact]
    public void GatewayFromStartupArgumentWithoutRegistry()
    {
        try
        {
            // CommandLineGateway is static, so the finally resets it to null for later tests;
            // surrounding spaces are trimmed, and all-space input gives "".
            Settings.CommandLineGateway = "  gw.example.com/desk  ";
            Assert.Equal("gw.example.com/desk", Settings.Gateway);
            Assert.False(Settings.GatewayLocked);
            Settings.CommandLineGateway = "   ";
            Assert.Equal("", Settings.Gateway);
        }
        finally { Settings.CommandLineGateway = null; }
    }

    [Fact]
    public void ClientNetIsAJsonObject()
    {
        var net = JsonDocument.Parse(ClientNet.Json()).RootElement;
        Assert.Equal(JsonValueKind.Object, net.ValueKind);
        Assert.Contains(Json.Str(net, "kind"), new[] { "wifi", "ethernet", "other", "none" });
        // These checks hold on any machine: kind is one of four names and mbps is never negative.
        Assert.True(net.GetProperty("mbps").GetInt64() >= 0);
    }
}
