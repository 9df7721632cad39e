// The dispatcher: stdin lines in, stdout lines out, everything COM on one thread, sessions
// isolated from each other, and a dying session can blank one answer but never the wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace OpcDaBridge;

public sealed class Bridge
{
    private readonly Func<IOpcDaAdapter> factory;
    private readonly TextWriter output;
    private readonly BridgeOptions opt;
    /// <summary>
    /// Every read and write of sessions, generations and Session fields happens on this thread
    /// through Submit, so none of them takes a lock.
    /// </summary>
    private readonly StaThread sta = new();
    /// <summary>
    /// Write is reached both from request handlers and from STA-thread events, so the lock keeps
    /// each JSON line whole and flushed before the next one starts.
    /// </summary>
    private readonly object writeLock = new();
    private readonly Dictionary<string, Session> sessions = new();
    // generation per session id survives removal, so reconnect keeps counting
    private readonly Dictionary<string, int> generations = new();
    /// <summary>
    /// Completed once, after the reply to a shutdown request has been written;
    /// RunContinuationsAsynchronously keeps the read loop from resuming inline inside that
    /// request's handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> stop = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Bridge(Func<IOpcDaAdapter> factory, TextWriter output, BridgeOptions? options = null)
    {
        this.factory = factory;
        this.output = output;
        this.opt = options ?? new BridgeOptions();
    }

    /// <summary>
    /// Lines are not awaited one by one: each becomes its own task, so a slow browse never holds up
    /// the requests read after it. Only the STA thread orders the COM work.
    /// </summary>
    public async Task RunAsync(TextReader input)
    {
        var lines = new LineReader(input);
        var pending = new List<Task>();
        while (true)
        {
            var read = lines.ReadLineAsync();
            // Racing the read against stop lets a shutdown end the loop without waiting for
            // another input line; the unfinished read is left behind.
            if (await Task.WhenAny(read, stop.Task) != read) break;
            var line = await read;
            if (line == null) break;
            pending.Add(HandleLineAsync(line));
            // Pruning keeps the list down to requests still in flight, so a long-running process
            // does not grow it without bound.
            pending.RemoveAll(t => t.IsCompleted);
        }
        // All replies are written before teardown; only then are adapters disposed on the STA
        // thread they were created on, and the thread gets five seconds to stop.
        await Task.WhenAll(pending);
        await sta.Submit(() => { DisposeAll(); return 0; });
        sta.Stop(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Each line gets exactly one reply, success or error envelope; when the failure comes before
    /// id is parsed, the error reply carries a null id.
    /// </summary>
    private async Task HandleLineAsync(string line)
    {
        string? id = null;
        string? method = null;
        try
        {
            if (line == LineReader.TooLong) throw OpcException.Protocol("line exceeds 1 MiB");
            JsonObject obj;
            try { obj = JsonNode.Parse(line) as JsonObject ?? throw OpcException.Protocol("request must be an object"); }
            catch (System.Text.Json.JsonException) { throw OpcException.Protocol("invalid JSON"); }
            // A numeric id is rejected just like a missing one, and that error reply has a null id
            // because id is still unset.
            if (obj["id"] is JsonValue idv && idv.TryGetValue<string>(out var i)) id = i;
            else throw OpcException.Protocol("id must be a string");
            if (obj["method"] is JsonValue mv && mv.TryGetValue<string>(out var m)) method = m;
            else throw OpcException.Protocol("method must be a string");
            // An absent params and a JSON null params both become an empty object; any other
            // non-object is refused.
            var p = obj["params"] switch { null => new JsonObject(), JsonObject o => o, _ => throw OpcException.Protocol("params must be an object") };

            JsonNode result;
            // ping is answered without touching the STA thread, so it still replies while COM work
            // is queued or stuck.
            if (method == "ping") result = new JsonObject { ["pong"] = true };
            else
            {
                // The method is checked here, before submitting, so an unknown name never takes a
                // turn on the STA thread.
                if (method != "listServers" && method != "connect" && method != "disconnect"
                    && method != "getState" && method != "shutdown" && method != "browse"
                    && method != "read" && method != "subscribe" && method != "unsubscribe"
                    && method != "write")
                    throw OpcException.Protocol("unknown method: " + method);
                var work = sta.Submit(() => Dispatch(method, p));
                var longRunning = method is "browse" or "connect" or "disconnect" or "shutdown";
                var budget = longRunning ? opt.BrowseTimeout : opt.Timeout;
                var t = Task.Delay(budget);
                // A timeout only abandons the wait: the submitted work is not cancelled and keeps
                // the STA thread until it ends, so later requests queue behind it.
                if (await Task.WhenAny(work, t) != work)
                    throw new OpcException("OPC_TIMEOUT", method + " timed out", null);
                result = await work;
            }
            Write(new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result });
        }
        catch (Exception e)
        {
            // Exceptions that are not already OpcException go through ComErrors.Map, with
            // OPC_PROTOCOL_ERROR as the fallback code.
            var err = e as OpcException ?? ComErrors.Map(e, "OPC_PROTOCOL_ERROR");
            var env = new JsonObject { ["code"] = err.Code, ["message"] = err.Message };
            if (err.Hresult != null) env["hresult"] = err.Hresult;
            Write(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = env });
        }
        // Set after the reply, and also when shutdown failed or timed out, so the process still
        // winds down.
        if (method == "shutdown") stop.TrySetResult(true);
    }

    private void Write(JsonObject o)
    {
        // Serialising outside the lock keeps the time the lock is held to the write and flush.
        var s = o.ToJsonString();
        lock (writeLock) { output.WriteLine(s); output.Flush(); }
    }

    // ---------- STA-thread work ----------

    private JsonNode Dispatch(string method, JsonObject p)
    {
        // The only method that passes the check in HandleLineAsync without a case here is
        // shutdown, so the default branch is shutdown: it disposes every session and answers with
        // an empty object.
        switch (method)
        {
            case "listServers":   return ListServers(p);
            case "connect":       return Connect(p);
            case "disconnect":    return Disconnect(p);
            case "getState":      return GetState(p);
            case "browse":        return Browse(p);
            case "read":          return Read(p);
            case "subscribe":     return Subscribe(p);
            case "unsubscribe":   return Unsubscribe(p);
            case "write":         return WriteItems(p);
            default:
                DisposeAll();
                return new JsonObject();
        }
    }

    /// <summary>
    /// An absent key or JSON null yields dflt when the key is optional, and dflt can be null, as
    /// for browse parentId. Length is counted in UTF-16 chars; for example, max 128 accepts 1 to
    /// 128 chars.
    /// </summary>
    private static string Str(JsonObject p, string key, int max, bool required = true, string? dflt = null)
    {
        if (p[key] == null) { if (!required) return dflt!; throw OpcException.Protocol(key + " is required"); }
        if (p[key] is not JsonValue v || !v.TryGetValue<string>(out var s)) throw OpcException.Protocol(key + " must be a string");
        if (s.Length is < 1 || s.Length > max) throw OpcException.Protocol(key + " length must be 1.." + max);
        return s;
    }

    /// <summary>
    /// An unknown session id becomes OPC_DISCONNECTED rather than a protocol error.
    /// </summary>
    private Session Need(JsonObject p, out string sessionId)
    {
        sessionId = Str(p, "sessionId", 128);
        if (!sessions.TryGetValue(sessionId, out var s))
            throw new OpcException("OPC_DISCONNECTED", "no such session: " + sessionId, null);
        return s;
    }

    // ---------- connection ----------

    private JsonNode ListServers(JsonObject p)
    {
        var host = Str(p, "host", 255, false, "localhost");
        // A throwaway adapter serves this one listing and is disposed whichever way the call ends.
        var a = factory();
        try
        {
            var arr = new JsonArray();
            foreach (var s in a.ListServers(host)) arr.Add(s);
            return new JsonObject { ["servers"] = arr, ["wrapper"] = a.WrapperProgId };
        }
        catch (Exception e) { throw ComErrors.Map(e, "OPC_CONNECT_FAILED"); }
        finally { a.Dispose(); }
    }

    private JsonNode Connect(JsonObject p)
    {
        var sessionId = Str(p, "sessionId", 128);
        var host = Str(p, "host", 255, false, "localhost");
        var progId = Str(p, "progId", 255);
        // An existing session under the same id is removed and its adapter disposed before the new
        // connect; if that connect then fails, the old session stays gone.
        if (Compat.Take(sessions, sessionId, out var old)) old.Adapter.Dispose();
        var a = factory();
        try { a.Connect(progId, host); }
        catch (Exception e) { a.Dispose(); throw ComErrors.Map(e, "OPC_CONNECT_FAILED"); }
        // The generation only advances on success. For example, connect gives 1, disconnect, then
        // connect again gives 2, and events still tagged 1 are dropped by Current.
        generations[sessionId] = Compat.GetValueOrDefault(generations, sessionId) + 1;
        var s = new Session { Adapter = a, Generation = generations[sessionId], ServerName = progId, Host = host };
        sessions[sessionId] = s;
        Hook(sessionId, s.Generation, a);
        return new JsonObject { ["state"] = "connected", ["serverName"] = progId, ["generation"] = s.Generation, ["wrapper"] = a.WrapperProgId };
    }

    // Both callbacks are ignore-if-stale. Channel callbacks fire on whatever thread the client
    // has, so each one re-enters through the STA thread and checks the generation under it.
    private void Hook(string sid, int gen, IOpcDaAdapter a)
    {
        // The task returned by Submit is discarded, so the client's callback thread returns at
        // once and the work runs later on the STA thread.
        a.Faulted += reason => sta.Submit(() => OnFault(sid, gen, a, reason));
        a.DataChanged += samples => sta.Submit(() => OnData(sid, gen, a, samples));
    }

    /// <summary>
    /// The adapter reference check matters after Recover, which keeps the generation but swaps the
    /// adapter, so late callbacks from the old adapter fail this test.
    /// </summary>
    private bool Current(string sid, int gen, IOpcDaAdapter a, out Session s)
        => sessions.TryGetValue(sid, out s!) && s.Generation == gen && ReferenceEquals(s.Adapter, a);

    private int OnFault(string sid, int gen, IOpcDaAdapter a, string reason)
    {
        // A fault marks the session disconnected and reports it, but leaves it in the dictionary;
        // the return value only satisfies Submit's function shape.
        if (!Current(sid, gen, a, out var s)) return 0;
        StateEvent(sid, s, "disconnected", new OpcException("OPC_DISCONNECTED", reason, null));
        return 0;
    }

    private void StateEvent(string sid, Session s, string state, OpcException? error)
    {
        // State is stored before the event is written, so a later getState reports the same state
        // the event announced.
        s.State = state;
        var e = new JsonObject
        {
            ["event"] = "connectionState", ["sessionId"] = sid, ["generation"] = s.Generation, ["state"] = state,
        };
        if (error != null)
            e["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message, ["at"] = ValueMapper.Iso(DateTime.UtcNow) };
        Write(e);
    }

    private int OnData(string sid, int gen, IOpcDaAdapter a, IReadOnlyList<RawSample> raw)
    {
        if (!Current(sid, gen, a, out var s)) return 0;
        var items = new JsonArray();
        foreach (var r in raw) items.Add(ValueMapper.Sample(r));
        // gen equals s.Generation here because Current has just checked it.
        Write(new JsonObject { ["event"] = "itemsChanged", ["sessionId"] = sid, ["generation"] = gen, ["items"] = items });
        return 0;
    }

    private JsonNode Disconnect(JsonObject p)
    {
        var sid = Str(p, "sessionId", 128);
        // Disconnect succeeds even for an unknown id and reports the last generation, or 0 if
        // none. Generations are kept, so a later connect keeps counting.
        var gen = Compat.GetValueOrDefault(generations, sid);
        if (Compat.Take(sessions, sid, out var s)) s.Adapter.Dispose();
        return new JsonObject { ["state"] = "disconnected", ["generation"] = gen };
    }

    private JsonNode GetState(JsonObject p)
    {
        var sid = Str(p, "sessionId", 128);
        // A missing session is reported as disconnected rather than an error, together with its
        // last generation.
        if (!sessions.TryGetValue(sid, out var s))
            return new JsonObject { ["state"] = "disconnected", ["generation"] = Compat.GetValueOrDefault(generations, sid) };
        return new JsonObject { ["state"] = s.State, ["generation"] = s.Generation, ["serverName"] = s.ServerName };
    }

    // ---------- browse / read / subscribe ----------

    private JsonNode Browse(JsonObject p)
    {
        var s = Need(p, out _);
        // An absent parentId reaches the adapter as null.
        var parent = Str(p, "parentId", BridgeOptions.MaxItemIdLength, false);
        var arr = new JsonArray();
        try
        {
            foreach (var it in s.Adapter.Browse(parent))
                arr.Add(new JsonObject { ["itemId"] = it.ItemId, ["displayName"] = it.DisplayName, ["hasChildren"] = it.HasChildren });
        }
        catch (Exception e) { throw ComErrors.Map(e, "OPC_DISCONNECTED"); }
        return new JsonObject { ["items"] = arr };
    }

    private static List<string> ItemIds(JsonObject p)
    {
        // Duplicate ids are kept and passed on as given.
        if (p["itemIds"] is not JsonArray a || a.Count is < 1 or > BridgeOptions.MaxReadBatch) throw OpcException.Protocol("itemIds must be an array of 1.." + BridgeOptions.MaxReadBatch);
        var ids = new List<string>();
        foreach (var n in a)
        {
            if (n is not JsonValue v || !v.TryGetValue<string>(out var s) || s.Length is < 1 or > BridgeOptions.MaxItemIdLength)
                throw OpcException.Protocol("itemId must be a string of 1.." + BridgeOptions.MaxItemIdLength + " chars");
            ids.Add(s);
        }
        return ids;
    }

    // A session that answers no server item for DeadReconnectAfter has silently lost its
    // server. Item-level codes stay item facts; only proof that the call never reached the
    // server counts, which for SYNC IO means 0x80004005 or an OPC_DISCONNECTED we minted.
    private static OpcException Lost(Exception e, string what)
    {
        // An OpcException passes through unchanged, so an OPC_DISCONNECTED raised below still
        // counts as dead in DeadError.
        if (e is OpcException o) return o;
        var m = ComErrors.Map(e, "OPC_DISCONNECTED");
        return new OpcException(m.Code, what + " failed (" + (m.Hresult ?? e.GetType().Name) + ")", m.Hresult);
    }

    /// <summary>
    /// A not-supported refusal is not turned into per-item failures: it propagates as the request's
    /// error and never triggers recovery.
    /// </summary>
    private static bool Refusal(Exception e) => e is OpcException { Code: "OPC_NOT_SUPPORTED" };

    private static bool DeadError(OpcException? e)
        => e is { Code: "OPC_DISCONNECTED" }
           || e?.Hresult == "0x80004005";

    /// <summary>
    /// A sample without an error counts as dead only when it has no value and quality 0.
    /// </summary>
    private static bool DeadSample(RawSample r) => r.Error != null ? DeadError(r.Error) : r.Value == null && r.Quality == 0;

    private static IReadOnlyList<RawSample> ReadRaw(Session s, List<string> ids)
    {
        try { return s.Adapter.Read(ids); }
        catch (Exception e) when (!Refusal(e))
        {
            // One shared error is copied to every requested id, giving Recover a uniform batch to
            // judge.
            var lost = Lost(e, "read");
            return ids.Select(i => new RawSample(i, null, 0, DateTime.UtcNow, lost)).ToList();
        }
    }

    private bool Recover(string sid, Session s, bool dead)
    {
        // Any live result clears the dead timer, so only an unbroken run of dead results leads to
        // a reconnect.
        if (!dead) { s.DeadSince = null; return false; }
        var now = DateTime.UtcNow;
        s.DeadSince ??= now;
        // Say DeadReconnectAfter were 30 s: the first dead result at t starts the timer, and a
        // dead result at t+10 s returns false. At t+31 s the reconnect proceeds.
        if (now - s.DeadSince.Value < opt.DeadReconnectAfter) return false;
        // Restarting the timer here spaces further attempts a full interval apart when this
        // reconnect fails.
        s.DeadSince = now;
        StateEvent(sid, s, "reconnecting", new OpcException("OPC_DISCONNECTED", "the server answered no item for " + opt.DeadReconnectAfter.TotalSeconds + " s; reconnecting", null));
        // The old adapter goes before the new one connects: a COM call against a server the client
        // has not quite released can wedge the STA thread, which is the one thing recovery must not.
        try { s.Adapter.Dispose(); } catch (Exception e) { Console.Error.WriteLine("dispose failed: " + e.Message); }
        var a = factory();
        // The Session object and its generation are kept, so clients see the same generation, with
        // state events marking the gap.
        s.Adapter = a;
        Hook(sid, s.Generation, a);   // stays even when reconnect fails, so the next attempt reports too
        try
        {
            a.Connect(s.ServerName, s.Host);
            // Every remembered item is subscribed again at the stored rate.
            if (s.Subscribed.Count > 0) a.Subscribe(s.Subscribed.ToList(), s.UpdateRateMs);
        }
        catch (Exception e)
        {
            var m = ComErrors.Map(e, "OPC_CONNECT_FAILED");
            StateEvent(sid, s, "reconnecting", new OpcException(m.Code, "reconnect failed" + (m.Hresult != null ? " (" + m.Hresult + ")" : "") + "; retrying", null));
            // On failure the new adapter stays in the session; a dead result after the next
            // interval retries.
            return false;
        }
        s.DeadSince = null;
        StateEvent(sid, s, "connected", null);
        return true;
    }

    private JsonNode Read(JsonObject p)
    {
        var s = Need(p, out var sid);
        var ids = ItemIds(p);
        var raw = ReadRaw(s, ids);
        // Only a successful reconnect leads to a second read; otherwise the first, dead samples
        // are returned.
        if (Recover(sid, s, raw.All(DeadSample))) raw = ReadRaw(s, ids);
        var arr = new JsonArray();
        foreach (var r in raw) arr.Add(ValueMapper.Sample(r));
        return new JsonObject { ["samples"] = arr };
    }

    private JsonNode Subscribe(JsonObject p)
    {
        var s = Need(p, out _);
        var ids = ItemIds(p);
        var rate = BridgeOptions.DefaultUpdateRateMs;
        if (p["updateRateMs"] != null)
        {
            // Fractional or non-numeric values fail TryGetValue<int>, and any out-of-range value
            // is refused before the adapter is called.
            if (p["updateRateMs"] is not JsonValue v || !v.TryGetValue<int>(out rate) || rate is < 50 or > 60000)
                throw OpcException.Protocol("updateRateMs must be an integer of 50..60000");
        }
        IReadOnlyList<RawSample> snap;
        // The returned samples describe only the items that failed to subscribe, which is why the
        // reply calls them failed.
        try { snap = s.Adapter.Subscribe(ids, rate); }
        catch (Exception e) { throw ComErrors.Map(e, "OPC_DISCONNECTED"); }
        // Only the first rate on an empty set is kept. For example, subscribing at 500 and then at
        // 2000 keeps 500, which is the rate Recover resubscribes with.
        if (s.Subscribed.Count == 0) s.UpdateRateMs = rate;
        // Failed items are left out, so a reconnect does not retry them.
        s.Subscribed.UnionWith(ids.Except(snap.Select(r => r.ItemId)));
        var failed = new JsonArray();
        foreach (var r in snap) failed.Add(ValueMapper.Sample(r));
        return new JsonObject { ["failed"] = failed };
    }

    private JsonNode Unsubscribe(JsonObject p)
    {
        var s = Need(p, out _);
        var ids = ItemIds(p);
        try { s.Adapter.Unsubscribe(ids); }
        catch (Exception e) { throw ComErrors.Map(e, "OPC_DISCONNECTED"); }
        // Ids that were never subscribed are simply ignored by ExceptWith.
        s.Subscribed.ExceptWith(ids);
        return new JsonObject();
    }

    // Write is NOT retryable above this layer: a write that times out may still land.
    private JsonNode WriteItems(JsonObject p)
    {
        var s = Need(p, out var sid);
        if (p["items"] is not JsonArray a || a.Count is < 1 or > BridgeOptions.MaxWriteBatch) throw OpcException.Protocol("items must be an array of 1.." + BridgeOptions.MaxWriteBatch);
        var ids = new List<string>();
        var values = new List<JsonNode>();

        // Re-reads its inputs, which never change.
        IReadOnlyList<OpcException?> WriteRaw()
        {
            try { return s.Adapter.Write(ids, values); }
            catch (Exception e) when (!Refusal(e))
            {
                var lost = Lost(e, "write");
                return ids.Select(_ => lost).ToList();
            }
        }

        // Every item is validated before anything is written, so one malformed item rejects the
        // whole batch.
        foreach (var n in a)
        {
            if (n is not JsonObject it) throw OpcException.Protocol("each item must be {itemId, value}");
            ids.Add(Str(it, "itemId", BridgeOptions.MaxItemIdLength));
            // A JSON null value reads as null here and is refused like a missing one.
            values.Add(it["value"] ?? throw OpcException.Protocol("value is required"));
        }
        var errs = WriteRaw();
        if (Recover(sid, s, errs.All(DeadError))) errs = WriteRaw();   // batches are homogeneous, so the new session decides
        var results = new JsonArray();
        // Results follow the request order: errs[k] belongs to ids[k].
        for (var k = 0; k < ids.Count; k++)
        {
            var r = new JsonObject { ["itemId"] = ids[k], ["ok"] = errs[k] == null };
            if (errs[k] != null)
            {
                var e = new JsonObject { ["code"] = errs[k]!.Code, ["message"] = errs[k]!.Message };
                if (errs[k]!.Hresult != null) e["hresult"] = errs[k]!.Hresult;
                r["error"] = e;
            }
            results.Add(r);
        }
        return new JsonObject { ["results"] = results };
    }

    /// <summary>
    /// Each dispose is guarded so one failure cannot stop the rest; generations are left untouched.
    /// </summary>
    private void DisposeAll()
    {
        foreach (var s in sessions.Values)
        {
            try { s.Adapter.Dispose(); }
            catch (Exception e) { Console.Error.WriteLine("dispose failed: " + e.Message); }
        }
        sessions.Clear();
    }

    /// <summary>
    /// Mutable per-session state, read and changed only on the STA thread.
    /// </summary>
    private sealed class Session
    {
        public IOpcDaAdapter Adapter = null!;
        public int Generation;
        public string State = "connected";
        public string ServerName = "";
        public string Host = "";
        public readonly HashSet<string> Subscribed = new();
        public int UpdateRateMs = BridgeOptions.DefaultUpdateRateMs;
        /// <summary>
        /// Null means the last read or write reached the server; otherwise it holds the start of
        /// the current dead run.
        /// </summary>
        public DateTime? DeadSince;
    }
}
