using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace OpcDaBridge.Tests;

// Jobs 2 to 14, through the program started with the stand-in OPC DA server.
public class JobTests
{
    private const string Connect = "{\"sessionId\":\"s\",\"progId\":\"StandIn.OpcDa.1\"}";

    /// <summary>
    /// Builds read, subscribe or unsubscribe params for session "s". For example, Ids("a","b")
    /// gives {"sessionId":"s","itemIds":["a","b"]}. IDs are pasted in without escaping, so they
    /// must hold no quote or backslash.
    /// </summary>
    private static string Ids(params string[] ids) => "{\"sessionId\":\"s\",\"itemIds\":[" + string.Join(",", ids.Select(i => "\"" + i + "\"")) + "]}";

    /// <summary>
    /// Single throws when no sample, or more than one, has this itemId, so each ID may appear only
    /// once in the request.
    /// </summary>
    private static JsonObject Sample(JsonNode samples, string id) => samples.AsArray().Single(x => (string?)x!["itemId"] == id)!.AsObject();

    [Fact]
    public void ListServersSortsTheStandInServers()
    {
        using var p = new StandInProcess();
        // The ProgIDs come back sorted, and the wrapper "custom" shows that the custom interfaces,
        // not the Automation wrapper, answered.
        Assert.Equal("{\"servers\":[\"StandIn.OpcDa.1\",\"StandIn.OpcDa.Flat.1\"],\"wrapper\":\"custom\"}",
            p.Call("listServers", "{\"host\":\"localhost\"}").ToJsonString());
    }

    [Fact]
    public void ConnectCountsGenerationsAndAFailedConnectLeavesNoSession()
    {
        using var p = new StandInProcess();
        // The first connect of a session gives generation 1, and connecting the same session again
        // raises it to 2.
        Assert.Equal(1, (int)p.Call("connect", Connect)["generation"]!);
        Assert.Equal("{\"state\":\"connected\",\"serverName\":\"StandIn.OpcDa.1\",\"generation\":2,\"wrapper\":\"custom\"}",
            p.Call("connect", Connect).ToJsonString());
        var unknown = p.Send("connect", "{\"sessionId\":\"s\",\"progId\":\"No.Such.Server\"}");
        Assert.Equal("OPC_SERVER_NOT_FOUND", (string?)unknown["error"]!["code"]);
        // The failed connect leaves the session disconnected but keeps generation 2 rather than
        // resetting it.
        Assert.Equal("{\"state\":\"disconnected\",\"generation\":2}", p.Call("getState", "{\"sessionId\":\"s\"}").ToJsonString());
    }

    [Fact]
    public void BrowseWalksHierarchicalAndFlatServers()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // Browsing with no parentId gives the top level. On the hierarchical server that is two
        // branches, each with hasChildren true.
        Assert.Equal("[{\"itemId\":\"Plant\",\"displayName\":\"Plant\",\"hasChildren\":true},{\"itemId\":\"Server\",\"displayName\":\"Server\",\"hasChildren\":true}]",
            p.Call("browse", "{\"sessionId\":\"s\"}")["items"]!.ToJsonString());
        var line = p.Call("browse", "{\"sessionId\":\"s\",\"parentId\":\"Plant.Line1\"}")["items"]!.AsArray();
        // On the hierarchical server, displayName is only the last segment of the item ID.
        Assert.Contains(line, i => (string?)i!["itemId"] == "Plant.Line1.Speed" && (string?)i["displayName"] == "Speed" && !(bool)i["hasChildren"]!);
        p.Call("connect", "{\"sessionId\":\"f\",\"progId\":\"StandIn.OpcDa.Flat.1\"}");
        var flat = p.Call("browse", "{\"sessionId\":\"f\"}")["items"]!.AsArray();
        // On the flat server, displayName is the whole item ID.
        Assert.Contains(flat, i => (string?)i!["itemId"] == "Plant.Clock.Seconds" && (string?)i["displayName"] == "Plant.Clock.Seconds");
        // A session that was never connected is refused as OPC_DISCONNECTED, not answered with an
        // empty list.
        Assert.Equal("OPC_DISCONNECTED", (string?)p.Send("browse", "{\"sessionId\":\"nobody\"}")["error"]!["code"]);
    }

    [Fact]
    public void ReadReturnsEachTypeAndFailsAnUnknownItemAlone()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // The unknown item is placed last, so Take(5) covers only the known ones. This relies on
        // samples coming back in request order.
        var samples = p.Call("read", Ids("Plant.Line1.Running", "Plant.Line1.Mode", "Plant.Line1.Speed", "Plant.Line1.Temperature", "Plant.Line1.Recipe", "No.Such"))["samples"]!;
        // A bool, an integer, two floating-point values and a string each map to their plain JSON
        // form.
        Assert.Equal(new[] { "true", "2", "1.5", "21.25", "\"standard\"" },
            samples.AsArray().Take(5).Select(x => x!["value"]!.ToJsonString()));
        // The unknown item fails only its own sample; the other samples stay good.
        Assert.All(samples.AsArray().Take(5), x => Assert.Equal("good", (string?)x!["qualityKind"]));
        Assert.Equal("OPC_ITEM_NOT_FOUND", (string?)Sample(samples, "No.Such")["error"]!["code"]);
    }

    [Fact]
    public void WriteLandsOrNamesTheReason()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // One item per outcome: two writes land, 40000 is refused as a bad value (as Coerce
        // refuses it for vt 2), SerialNo is not writable, and the last ID does not exist.
        var results = p.Call("write", "{\"sessionId\":\"s\",\"items\":[{\"itemId\":\"Plant.Line1.Count\",\"value\":77},{\"itemId\":\"Plant.Line1.Recipe\",\"value\":\"fast\"},"
            + "{\"itemId\":\"Plant.Line1.Mode\",\"value\":40000},{\"itemId\":\"Plant.Line1.SerialNo\",\"value\":1},{\"itemId\":\"No.Such\",\"value\":1}]}")["results"]!.AsArray();
        Assert.Equal(new[] { "ok", "ok", "OPC_BAD_VALUE", "OPC_ACCESS_DENIED", "OPC_ITEM_NOT_FOUND" },
            results.Select(r => (bool)r!["ok"]! ? "ok" : (string?)r["error"]!["code"]));
        var samples = p.Call("read", Ids("Plant.Line1.Count", "Plant.Line1.Recipe", "Plant.Line1.Mode"))["samples"]!;
        // Mode still reads 2 after its refused write, so a failed write leaves the value
        // unchanged.
        Assert.Equal(new[] { "77", "\"fast\"", "2" }, samples.AsArray().Select(x => x!["value"]!.ToJsonString()));
    }

    [Fact]
    public void SubscribeSendsChangesUntilUnsubscribed()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // Connecting twice makes generation 2, and the first change event must carry that number.
        p.Call("connect", Connect);
        // Subscribing reports only the unknown item as failed, and the other two are subscribed.
        var failed = p.Call("subscribe", "{\"sessionId\":\"s\",\"itemIds\":[\"Plant.Clock.Seconds\",\"Plant.Line1.Count\",\"No.Such\"],\"updateRateMs\":100}")["failed"]!.AsArray();
        Assert.Equal("No.Such", (string?)failed.Single()!["itemId"]);
        // The first itemsChanged event carries both subscribed items.
        var first = p.Event("itemsChanged", _ => true)!;
        Assert.Equal(2, (int)first["generation"]!);
        Assert.Equal(2, first["items"]!.AsArray().Count);
        // Another event with Plant.Clock.Seconds is awaited, so the clock item keeps sending
        // changes while subscribed.
        Assert.NotNull(p.Event("itemsChanged", e => e["items"]!.AsArray().Any(i => (string?)i!["itemId"] == "Plant.Clock.Seconds")));

        p.Call("unsubscribe", Ids("Plant.Clock.Seconds"));
        // This discards clock changes that were sent before the unsubscribe took effect, so they
        // are not taken for later events.
        p.Drop(300);   // events already on their way
        p.Call("write", "{\"sessionId\":\"s\",\"items\":[{\"itemId\":\"Plant.Line1.Count\",\"value\":5}]}");
        var after = p.Event("itemsChanged", _ => true)!;
        // After the write, only Count changes, so the clock item no longer reports.
        Assert.Equal("Plant.Line1.Count", (string?)after["items"]!.AsArray().Single()!["itemId"]);
        // No further event arrives within 1.5 s, confirming that the unsubscribed clock is silent.
        Assert.Null(p.Event("itemsChanged", _ => true, 1500));
    }

    [Fact]
    public void ServerShutdownNoticeDisconnectsTheSession()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        p.Call("write", "{\"sessionId\":\"s\",\"items\":[{\"itemId\":\"Server.Shutdown\",\"value\":\"maintenance\"}]}");
        var e = p.Event("connectionState", _ => true)!;
        Assert.Equal(("disconnected", "OPC_DISCONNECTED", "maintenance"), ((string?)e["state"], (string?)e["error"]!["code"], (string?)e["error"]!["message"]));
        Assert.Equal("disconnected", (string?)p.Call("getState", "{\"sessionId\":\"s\"}")["state"]);
    }

    [Fact]
    public void SilentLossReconnectsAndRenewsSubscriptions()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        p.Call("subscribe", "{\"sessionId\":\"s\",\"itemIds\":[\"Plant.Clock.Seconds\"],\"updateRateMs\":100}");
        // An empty reason still ends the connection; the event then carries a default message
        // instead.
        p.Call("write", "{\"sessionId\":\"s\",\"items\":[{\"itemId\":\"Server.Shutdown\",\"value\":\"\"}]}");
        Assert.Equal("the server is shutting down", (string?)p.Event("connectionState", _ => true)!["error"]!["message"]);
        var dead = Sample(p.Call("read", Ids("Plant.Line1.Count"))["samples"]!, "Plant.Line1.Count");
        // While the connection is dead, a read fails per item with 0x800706BA, which ComErrors
        // maps to OPC_DISCONNECTED.
        Assert.Equal("0x800706BA", (string?)dead["error"]!["hresult"]);
        // The wait must outlast the bridge's reconnect delay. Events queued from the old
        // connection are thrown away with it.
        p.Drop(5200);   // DeadReconnectAfter; the old connection's events go
        var read = p.Call("read", Ids("Plant.Line1.Count"));
        // After the wait, the same read succeeds, so the session has been reconnected.
        Assert.Equal(1200, (int)Sample(read["samples"]!, "Plant.Line1.Count")["value"]!);
        Assert.NotNull(p.Event("connectionState", e => (string?)e["state"] == "reconnecting"));
        Assert.NotNull(p.Event("connectionState", e => (string?)e["state"] == "connected"));
        // The renewed subscription sends changes again under generation 1, so this automatic
        // reconnect does not raise the generation as a second connect does.
        Assert.NotNull(p.Event("itemsChanged", e => (int)e["generation"]! == 1, 3000));
    }

    [Fact]
    public void DisconnectEndsTheSession()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // Disconnect answers with the new state and keeps the generation, and getState afterwards
        // reports the same.
        Assert.Equal("{\"state\":\"disconnected\",\"generation\":1}", p.Call("disconnect", "{\"sessionId\":\"s\"}").ToJsonString());
        Assert.Equal("{\"state\":\"disconnected\",\"generation\":1}", p.Call("getState", "{\"sessionId\":\"s\"}").ToJsonString());
        // Requests on a disconnected session are refused as a whole with OPC_DISCONNECTED, not
        // failed item by item.
        Assert.Equal("OPC_DISCONNECTED", (string?)p.Send("read", Ids("Plant.Line1.Count"))["error"]!["code"]);
    }

    [Fact]
    public void ShutdownReleasesOpenSessionsAndEnds()
    {
        using var p = new StandInProcess();
        p.Call("connect", Connect);
        // The subscription is left open on purpose: shutdown must release it, reply with an empty
        // result, and let the process exit.
        p.Call("subscribe", "{\"sessionId\":\"s\",\"itemIds\":[\"Plant.Clock.Seconds\"]}");
        Assert.Equal("{}", p.Call("shutdown").ToJsonString());
        Assert.True(p.Exited(10000));
    }

    [Fact]
    public void AutomationWrapperServesWhenTheCustomInterfacesCannot()
    {
        using var p = new StandInProcess(customOff: true);
        Assert.Equal("{\"servers\":[\"StandIn.OpcDa.1\",\"StandIn.OpcDa.Flat.1\"],\"wrapper\":\"OPC.Automation.1\"}", p.Call("listServers").ToJsonString());
        Assert.Equal("OPC.Automation.1", (string?)p.Call("connect", Connect)["wrapper"]);
        // Through the wrapper, browsing still gives the same two top-level branches.
        Assert.Equal(new[] { "Plant", "Server" }, p.Call("browse", "{\"sessionId\":\"s\"}")["items"]!.AsArray().Select(i => (string?)i!["itemId"]));
        var clock = p.Call("browse", "{\"sessionId\":\"s\",\"parentId\":\"Plant.Clock\"}")["items"]!.AsArray().Single()!;
        // Through the wrapper, a leaf also gets its last segment as displayName and hasChildren
        // false.
        Assert.Equal("{\"itemId\":\"Plant.Clock.Seconds\",\"displayName\":\"Seconds\",\"hasChildren\":false}", clock.ToJsonString());
        var samples = p.Call("read", Ids("Plant.Line1.Temperature", "No.Such"))["samples"]!;
        // Reads work through the wrapper, and an unknown item again fails alone.
        Assert.Equal(21.25, (double)Sample(samples, "Plant.Line1.Temperature")["value"]!);
        Assert.Equal("OPC_ITEM_NOT_FOUND", (string?)Sample(samples, "No.Such")["error"]!["code"]);
        // Through the wrapper, write and subscribe are refused for the whole request with
        // OPC_NOT_SUPPORTED.
        Assert.Equal("OPC_NOT_SUPPORTED", (string?)p.Send("write", "{\"sessionId\":\"s\",\"items\":[{\"itemId\":\"Plant.Line1.Count\",\"value\":1}]}")["error"]!["code"]);
        Assert.Equal("OPC_NOT_SUPPORTED", (string?)p.Send("subscribe", Ids("Plant.Line1.Count"))["error"]!["code"]);
    }
}
