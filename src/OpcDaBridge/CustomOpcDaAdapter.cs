/*
 * Talks to an OPC Data Access server through its COM custom interfaces. Connect turns the ProgID
 * into a CLSID, creates the server object and registers the shutdown sink, and Browse, Read, Write
 * and Subscribe all need that server. Read and Write share an inactive group that is created on
 * first use; each item is added once, and its server handle and canonical type are cached in
 * handles and types. Subscribe uses a second, active group whose callbacks are mapped back to item
 * IDs through subIds and then raised as DataChanged. Dispose tears down the subscription group,
 * the shutdown sink, the sync group and finally the server, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Nodes;
using OpcDaBridge.Interop;

namespace OpcDaBridge;

// Drives the OPC Data Access custom COM interfaces directly: enumerate the registered
// DA servers, browse a flat or hierarchical address space, and read/write synchronously
// through a private group. Subscriptions use a second, active group whose
// IOPCDataCallback.OnDataChange arrives through a connection point sink.
public sealed class CustomOpcDaAdapter : IOpcDaAdapter
{
    public const string Path = "custom";

    private const int LocaleId = Opc.LOCALE_SYSTEM_DEFAULT;
    private const int NsFlat = Opc.OPC_NS_FLAT;
    private const int BrowseBranch = Opc.OPC_BRANCH;
    private const int BrowseLeaf = Opc.OPC_LEAF;
    private const int BrowseFlat = Opc.OPC_FLAT;
    private const int BrowseUp = Opc.OPC_BROWSE_UP;
    private const int BrowseDown = Opc.OPC_BROWSE_DOWN;
    private const int BrowseTo = Opc.OPC_BROWSE_TO;
    private const int DataSourceDevice = Opc.OPC_DS_DEVICE;

    /// <summary>
    /// Raised with the reason string that the callback sink passes to its second delegate.
    /// </summary>
    public event Action<string>? Faulted;
    public event Action<IReadOnlyList<RawSample>>? DataChanged;

    /// <summary>
    /// The group handles are the server-side handles that RemoveGroup needs; zero means no group
    /// has been created yet.
    /// </summary>
    private object? server, group, subGroup;
    private int hGroup, hSubGroup;
    /// <summary>
    /// Shared counter for client handles across both groups, so every added item gets a new value
    /// starting at 1, including items the server then rejects.
    /// </summary>
    private int nextHandle;
    /// <summary>
    /// Zero means the namespace organization has not been queried yet; Browse caches it after its
    /// first call.
    /// </summary>
    private int nsType;

    private readonly Dictionary<string, int> handles = new();        // group member per itemId
    /// <summary>
    /// Canonical VARTYPE for each item, reported by AddItems; Write uses it to coerce the JSON
    /// value.
    /// </summary>
    private readonly Dictionary<string, short> types = new();
    private readonly Dictionary<string, int> subHandles = new();
    /// <summary>
    /// Maps client handles to item IDs; OnDataChange reads it from the sink callback while
    /// Subscribe, Unsubscribe and Dispose change it.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> subIds = new();
    private readonly OpcCallbackSink sink;
    /// <summary>
    /// Cookies returned by Advise; Unadvise needs them to detach the sink.
    /// </summary>
    private int dataCookie, shutdownCookie;
    private IConnectionPoint? dataCp, shutdownCp;

    public CustomOpcDaAdapter()
    {
        // One sink serves both connection points: data changes go to OnDataChange and shutdown
        // reasons go to Faulted.
        sink = new OpcCallbackSink(OnDataChange, reason => Faulted?.Invoke(reason));
    }

    public string WrapperProgId => Path;

    // --- server list ----------------------------------------------------

    private static bool IsLocal(string host)
        => string.IsNullOrEmpty(host)
           || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || host == "127.0.0.1"
           || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A local host passes a null server name, so the class is activated on this machine; any other
    /// host is handed to activation as a remote server.
    /// </summary>
    private static object Create(Guid clsid, string host)
    {
        var type = Compat.TypeFromCLSID(clsid, IsLocal(host) ? null : host);
        return Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Asks the OPC server list component on the host for every class in the DA server categories.
    /// It returns names that are sorted and distinct without regard to case, taking the ProgID or,
    /// when that is empty, the vendor text. A class whose details throw COMException is skipped.
    /// </summary>
    public string[] ListServers(string host)
    {
        object? list = null;
        object? enumerator = null;
        try
        {
            list = Create(Opc.CLSID_OpcServerList, host);
            var cat = Opc.CATID_OPCDAServers;
            IOPCEnumGUID enumGuid;
            ((IOPCServerList2)list).EnumClassesOfCategories(cat.Length, cat, 0, new Guid[1], out enumGuid);
            enumerator = enumGuid;

            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Classes are fetched 32 at a time; the same buffer is reused for each batch.
            var batch = new Guid[32];
            int hr;
            do
            {
                int fetched;
                // Next returns 0 only for a full batch. With 40 servers the first call gets 32 and
                // returns 0, the second gets 8 and returns a positive code, so the loop ends.
                hr = enumGuid.Next(batch.Length, batch, out fetched);
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                for (var i = 0; i < fetched; i++)
                {
                    try
                    {
                        var g = batch[i];
                        ((IOPCServerList2)list).GetClassDetails(ref g, out var progId, out _, out var vendor);
                        var name = string.IsNullOrEmpty(progId) ? vendor : progId;
                        if (!string.IsNullOrEmpty(name)) names.Add(name!);
                    }
                    catch (COMException)
                    {
                    }
                }
            } while (hr == 0);

            return names.ToArray();
        }
        finally
        {
            // Both COM objects are released even when enumeration throws.
            Release(enumerator);
            Release(list);
        }
    }

    // --- connect --------------------------------------------------------

    public void Connect(string progId, string host)
    {
        Guid clsid;
        // For a local host the ProgID is resolved in-process through Compat; remote hosts, or
        // ProgIDs that resolve to nothing, are looked up through the server list on that host.
        var type = IsLocal(host) ? Compat.TypeFromProgID(progId) : null;
        if (type != null)
        {
            clsid = type.GUID;
        }
        else
        {
            object? list = null;
            try { list = Create(Opc.CLSID_OpcServerList, host); ((IOPCServerList2)list).CLSIDFromProgID(progId, out clsid); }
            finally { Release(list); }
        }

        server = Create(clsid, host);
        // The cast fails right away if the object does not implement IOPCServer, before any
        // further setup.
        _ = (IOPCServer)server;

        try { ((IOPCCommon)server).SetClientName("Modbus Studio OPC DA bridge"); }
        catch { /* optional */ }

        try
        {
            // Failing to register the shutdown sink is only logged; the connection stays usable.
            shutdownCp = Advise(server, typeof(IOPCShutdown).GUID, out shutdownCookie);
        }
        catch (Exception e) { Console.Error.WriteLine("custom IOPCShutdown not advised: " + e.Message); }
    }

    /// <summary>
    /// Finds the connection point for the interface ID on the source object and attaches the shared
    /// sink to it.
    /// </summary>
    private IConnectionPoint Advise(object source, Guid iid, out int cookie)
    {
        var cpc = (IConnectionPointContainer)source;
        cpc.FindConnectionPoint(ref iid, out var cp);
        cp.Advise(sink, out cookie);
        return cp!;
    }

    private static void Unadvise(ref IConnectionPoint? cp, int cookie)
    {
        // Does nothing when nothing was advised; it nulls the reference so that a second Dispose
        // does nothing either.
        if (cp == null) return;
        try { cp.Unadvise(cookie); } catch { /* gone with the server */ }
        Release(cp);
        cp = null;
    }

    // --- browse ---------------------------------------------------------

    public IReadOnlyList<BrowseItem> Browse(string? parentId)
    {
        // Requires a prior Connect.
        var b = (IOPCBrowseServerAddressSpace)server!;

        if (nsType == 0)
            b.QueryOrganization(out nsType);

        var result = new List<BrowseItem>();

        // A flat space lists all its items only at the root; any non-empty parentId yields an
        // empty list.
        if (nsType == NsFlat)
        {
            if (string.IsNullOrEmpty(parentId))
                foreach (var n in Names(b, BrowseFlat)) result.Add(new BrowseItem(n, n, false));
            return result;
        }

        // The browse position is state kept on the server, so it has to be moved to the parent
        // before branches and then leaves are listed.
        MoveTo(b, parentId);
        foreach (var branch in Names(b, BrowseBranch))
            result.Add(new BrowseItem(ItemId(b, branch, parentId), branch, true));
        foreach (var item in Names(b, BrowseLeaf))
            result.Add(new BrowseItem(ItemId(b, item, parentId), item, false));
        return result;
    }

    /// <summary>
    /// First tries to jump straight to parentId (empty for the root). If the server rejects that,
    /// it climbs up until BrowseUp fails, at most 64 times, and then steps down one '.'-separated
    /// part at a time; for example "Plant.Line1" goes down to "Plant" and then to "Line1".
    /// </summary>
    private static void MoveTo(IOPCBrowseServerAddressSpace b, string? parentId)
    {
        try
        {
            b.ChangeBrowsePosition(BrowseTo, parentId ?? "");
            return;
        }
        catch (COMException)
        {
        }

        for (var i = 0; i < 64; i++)
        {
            try { b.ChangeBrowsePosition(BrowseUp, ""); }
            catch (COMException) { break; }
        }

        if (string.IsNullOrEmpty(parentId)) return;
        foreach (var name in parentId!.Split('.'))
            b.ChangeBrowsePosition(BrowseDown, name);
    }

    private static List<string> Names(IOPCBrowseServerAddressSpace b, int filter)
    {
        // An empty filter string with zero data type and access rights lists every name of the
        // requested kind; the HRESULT is logged before any failure is thrown.
        var hr = b.BrowseOPCItemIDs(filter, "", 0, 0, out var enumerator);
        Console.Error.WriteLine($"custom BrowseOPCItemIDs({filter}) -> {ComErrors.Hex(hr)}");
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);

        var names = new List<string>();
        if (enumerator == null) return names;
        // Next writes its count through a pointer, so four bytes of unmanaged memory hold it.
        var count = Marshal.AllocCoTaskMem(4);
        try
        {
            var chunk = new string[128];
            int got;
            do
            {
                // The count is reset before each call so that a server which writes no count gives
                // zero names.
                Marshal.WriteInt32(count, 0);
                got = enumerator.Next(chunk.Length, chunk, count);
                var n = Marshal.ReadInt32(count);
                for (var i = 0; i < n; i++) names.Add(chunk[i]);
            } while (got == 0);
        }
        finally
        {
            Marshal.FreeCoTaskMem(count);
            Release(enumerator);
        }

        return names;
    }

    /// <summary>
    /// Prefers the server's fully qualified ID; if that call fails or returns empty, it joins
    /// parentId and name with a '.'.
    /// </summary>
    private static string ItemId(IOPCBrowseServerAddressSpace b, string name, string? parentId)
    {
        try
        {
            b.GetItemID(name, out var id);
            if (!string.IsNullOrEmpty(id)) return id;
        }
        catch (COMException)
        {
        }

        return string.IsNullOrEmpty(parentId) ? name : parentId + "." + name;
    }

    // --- read / write ---------------------------------------------------

    private Dictionary<string, OpcException> InGroup(IReadOnlyList<string> itemIds)
    {
        // The shared group is inactive, requests a 1000 ms rate and uses client group handle 1.
        if (group == null)
        {
            var iid = typeof(IOPCItemMgt).GUID;
            ((IOPCServer)server!).AddGroup("bridge", 0, 1000, 1, IntPtr.Zero, IntPtr.Zero, LocaleId,
                out hGroup, out _, ref iid, out group);
        }

        var failed = new Dictionary<string, OpcException>();
        // Only items not yet in the group are added, once each even if listed twice; items that
        // failed before are tried again on every call.
        var newIds = itemIds.Where(i => !handles.ContainsKey(i)).Distinct().ToArray();
        if (newIds.Length > 0)
            AddItems(group!, newIds, failed,
                (id, hServer, _, vt) => { handles[id] = hServer; types[id] = vt; });
        return failed;
    }

    public IReadOnlyList<OpcException> Write(IReadOnlyList<string> itemIds, IReadOnlyList<JsonNode> values)
    {
        var failed = InGroup(itemIds);
        var results = new OpcException[itemIds.Count];
        var good = new List<int>();
        var pending = new List<object>();

        // values must line up with itemIds. An item that failed to add or failed coercion gets its
        // own error, and only the rest are sent to the server.
        for (var i = 0; i < itemIds.Count; i++)
        {
            if (failed.TryGetValue(itemIds[i], out var err)) { results[i] = err; continue; }
            try
            {
                pending.Add(ValueMapper.Coerce(values[i], types[itemIds[i]]));
                good.Add(i);
            }
            catch (OpcException e) { results[i] = e; }
        }

        if (good.Count == 0) return results;

        // done counts the VARIANTs actually filled, so cleanup clears only those if conversion
        // throws partway through.
        var variants = Marshal.AllocCoTaskMem(good.Count * VariantSize);
        int done = 0;
        try
        {
            for (; done < good.Count; done++)
                Marshal.GetNativeVariantForObject(pending[done], variants + done * VariantSize);

            ((IOPCSyncIO)group!).Write(good.Count, good.Select(k => handles[itemIds[k]]).ToArray(),
                variants, out var rc);
            try
            {
                for (var i = 0; i < good.Count; i++)
                {
                    // Per-item HRESULTs come back in a server-allocated array; entries that stay
                    // null in results mean the write succeeded.
                    var hr = Marshal.ReadInt32(rc, 4 * i);
                    if (hr < 0) results[good[i]] = Err(hr, "OPC_BAD_VALUE");
                }
            }
            finally { Marshal.FreeCoTaskMem(rc); }
        }
        finally
        {
            // Clearing frees whatever each VARIANT owns before the block itself is freed.
            for (var i = 0; i < done; i++)
                Opc.VariantClear(variants + i * VariantSize);
            Marshal.FreeCoTaskMem(variants);
        }

        return results;
    }

    public IReadOnlyList<RawSample> Read(IReadOnlyList<string> itemIds)
    {
        var failed = InGroup(itemIds);
        // A single synchronous read from the device covers every distinct item that has a handle.
        var known = itemIds.Where(handles.ContainsKey).Distinct().ToArray();
        var got = new Dictionary<string, RawSample>();
        if (known.Length > 0)
        {
            ((IOPCSyncIO)group!).Read(DataSourceDevice, known.Length,
                known.Select(i => handles[i]).ToArray(), out var states, out var errors);
            try
            {
                for (var i = 0; i < known.Length; i++)
                {
                    // Each OPCITEMSTATE takes ItemStateSize bytes, so item i starts at i times
                    // that stride.
                    var state = states + i * ItemStateSize;
                    var hr = Marshal.ReadInt32(errors, 4 * i);
                    // A value that cannot be converted fails only its own item, with
                    // OPC_UNSUPPORTED_TYPE.
                    try { got[known[i]] = hr < 0 ? Failed(known[i], Err(hr, "OPC_ITEM_NOT_FOUND")) : ParseState(state, known[i]); }
                    catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidCastException)
                    { got[known[i]] = Failed(known[i], new OpcException("OPC_UNSUPPORTED_TYPE", "value not convertible (" + e.GetType().Name + ")")); }
                }
            }
            finally
            {
                for (var i = 0; i < known.Length; i++)
                    Opc.VariantClear(states + i * ItemStateSize + 16);
                Marshal.FreeCoTaskMem(states);
                Marshal.FreeCoTaskMem(errors);
            }
        }

        // Results follow the request order, duplicates included; items that never got a handle
        // carry their AddItems error.
        return itemIds.Select(i => got.TryGetValue(i, out var s) ? s : Failed(i, failed[i])).ToList();
    }

    /// <summary>
    /// Adds the IDs as active items, each with a new client handle. The server-allocated result and
    /// error arrays are freed here, along with any blob inside each result. The callback receives
    /// the ID, the server handle, the client handle and the canonical type for each item the server
    /// accepts.
    /// </summary>
    private void AddItems(object grp, string[] ids, Dictionary<string, OpcException> failed,
                          Action<string, int, int, short> added)
    {
        var defs = ids.Select(id => new OPCITEMDEF
        {
            szAccessPath = "",
            szItemID = id,
            bActive = 1,
            hClient = ++nextHandle,
        }).ToArray();

        ((IOPCItemMgt)grp).AddItems(defs.Length, defs, out var results, out var errors);
        var size = Marshal.SizeOf<OPCITEMRESULT>();
        try
        {
            for (var i = 0; i < ids.Length; i++)
            {
                var r = Marshal.PtrToStructure<OPCITEMRESULT>(results + i * size);
                if (r.pBlob != IntPtr.Zero) Marshal.FreeCoTaskMem(r.pBlob);
                var hr = Marshal.ReadInt32(errors, 4 * i);
                if (hr < 0)
                {
                    failed[ids[i]] = Err(hr, "OPC_ITEM_NOT_FOUND");
                    continue;
                }
                added(ids[i], r.hServer, defs[i].hClient, r.vtCanonicalDataType);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(results);
            Marshal.FreeCoTaskMem(errors);
        }
    }

    // --- subscriptions --------------------------------------------------

    public IReadOnlyList<RawSample> Subscribe(IReadOnlyList<string> itemIds, int updateRateMs)
    {
        // The active group is created on the first call with client group handle 2; updateRateMs
        // only takes effect at that point, and later calls keep the first rate.
        if (subGroup == null)
        {
            var iid = typeof(IOPCItemMgt).GUID;
            ((IOPCServer)server!).AddGroup("bridge-sub", 1, updateRateMs, 2, IntPtr.Zero, IntPtr.Zero,
                LocaleId, out hSubGroup, out _, ref iid, out subGroup);
            dataCp = Advise(subGroup!, typeof(IOPCDataCallback).GUID, out dataCookie);
        }

        var failed = new Dictionary<string, OpcException>();
        var newIds = itemIds.Where(i => !subHandles.ContainsKey(i)).Distinct().ToArray();
        if (newIds.Length > 0)
            AddItems(subGroup!, newIds, failed,
                (id, hServer, hClient, _) => { subHandles[id] = hServer; subIds[hClient] = id; });

        // Only failures are returned; accepted items produce no sample until OnDataChange fires.
        return failed.Select(f => Failed(f.Key, f.Value)).ToList();
    }

    public void Unsubscribe(IReadOnlyList<string> itemIds)
    {
        // IDs that are not subscribed are ignored.
        var gone = itemIds.Where(subHandles.ContainsKey).Distinct().ToArray();
        if (gone.Length == 0) return;

        // The client handle mappings are removed first, so callbacks that arrive during
        // RemoveItems are dropped by ParseChange.
        foreach (var kv in subIds.Where(p => gone.Contains(p.Value)).ToList())
            subIds.TryRemove(kv.Key, out _);

        ((IOPCItemMgt)subGroup!).RemoveItems(gone.Length, gone.Select(i => subHandles[i]).ToArray(), out var rc);
        Marshal.FreeCoTaskMem(rc);
        foreach (var id in gone) subHandles.Remove(id);
    }

    // Forwards raw values together with their OPC quality; the quality is not
    // interpreted here.
    private void OnDataChange(int count, IntPtr clientHandles, IntPtr values, IntPtr qualities,
                              IntPtr timestamps, IntPtr errors)
    {
        // Handles with no mapping give null and are skipped.
        var change = ParseChange(count, clientHandles, values, qualities, timestamps, errors,
            h => subIds.TryGetValue(h, out var id) ? id : null);
        if (change.Count > 0) DataChanged?.Invoke(change);
    }

    /// <summary>
    /// The arrays run in parallel: handles and errors take 4 bytes per entry, qualities 2, FILETIME
    /// timestamps 8, and VARIANTs VariantSize. On x64 entry 2's value starts at byte 48.
    /// </summary>
    internal static List<RawSample> ParseChange(int count, IntPtr clientHandles, IntPtr values,
        IntPtr qualities, IntPtr timestamps, IntPtr errors, Func<int, string?> idOf)
    {
        var change = new List<RawSample>(count);
        for (var i = 0; i < count; i++)
        {
            var id = idOf(Marshal.ReadInt32(clientHandles, 4 * i));
            if (id == null) continue;
            var error = Marshal.ReadInt32(errors, 4 * i);
            if (error < 0)
            {
                change.Add(Failed(id, ComErrors.Map(new COMException(ComErrors.Hex(error), error),
                    "OPC_ITEM_NOT_FOUND")));
                continue;
            }

            var q = (ushort)Marshal.ReadInt16(qualities, 2 * i);
            var t = Marshal.ReadInt64(timestamps, 8 * i);
            change.Add(new RawSample(id, Marshal.GetObjectForNativeVariant(values + i * VariantSize), q,
                ValueMapper.FileTime(t), null));
        }
        return change;
    }

    // Decodes one OPCITEMSTATE (ftTimeStamp at 4, wQuality at 12, VARIANT at 16) into a
    // RawSample, without clearing the VARIANT.
    internal static RawSample ParseState(IntPtr p, string id)
    {
        // The FILETIME's low half sits at offset 4 and its high half at offset 8; they are
        // combined without sign extension.
        var t = ((long)(uint)Marshal.ReadInt32(p, 8) << 32) | (uint)Marshal.ReadInt32(p, 4);
        var q = (ushort)Marshal.ReadInt16(p, 12);
        return new RawSample(id, Marshal.GetObjectForNativeVariant(p + 16), q, ValueMapper.FileTime(t), null);
    }

    /// <summary>
    /// A failed sample has no value, quality 0 and the current UTC time.
    /// </summary>
    private static RawSample Failed(string id, OpcException e)
        => new(id, null, 0, DateTime.UtcNow, e);

    /// <summary>
    /// Uses the server's text for the HRESULT when it gives one, otherwise the hex form; Map then
    /// picks the code from the HRESULT.
    /// </summary>
    private OpcException Err(int hr, string fallback)
    {
        string? text = null;
        try { ((IOPCServer)server!).GetErrorString(hr, LocaleId, out text); }
        catch { /* server may be gone */ }
        return ComErrors.Map(new COMException(string.IsNullOrWhiteSpace(text) ? ComErrors.Hex(hr) : text!.Trim(), hr),
            fallback);
    }

    // --- teardown -------------------------------------------------------

    public void Dispose()
    {
        // Detaching the data sink and clearing subIds first means any late callback is ignored.
        // Every server call below is wrapped so that Dispose still finishes when the server has
        // died, and the fields are reset so a second call does nothing.
        Unadvise(ref dataCp, dataCookie);
        subIds.Clear();
        try
        {
            if (subGroup != null && subHandles.Count > 0)
            {
                ((IOPCItemMgt)subGroup).RemoveItems(subHandles.Count, subHandles.Values.ToArray(), out var rc);
                Marshal.FreeCoTaskMem(rc);
            }
        }
        catch { /* server may already be gone */ }

        subHandles.Clear();
        Release(subGroup);
        subGroup = null;
        // The second argument, 1, forces removal even if references to the group remain.
        try { if (server != null && hSubGroup != 0) ((IOPCServer)server).RemoveGroup(hSubGroup, 1); }
        catch { /* server may already be gone */ }
        hSubGroup = 0;

        Unadvise(ref shutdownCp, shutdownCookie);

        try
        {
            if (group != null && handles.Count > 0)
            {
                ((IOPCItemMgt)group).RemoveItems(handles.Count, handles.Values.ToArray(), out var rc);
                Marshal.FreeCoTaskMem(rc);
            }
        }
        catch { /* server may already be gone */ }

        handles.Clear();
        types.Clear();
        Release(group);
        group = null;
        try { if (server != null && hGroup != 0) ((IOPCServer)server).RemoveGroup(hGroup, 1); }
        catch { /* server may already be gone */ }
        hGroup = 0;

        Release(server);
        server = null;
    }

    private static void Release(object? o)
    {
        // FinalReleaseComObject drops every reference the runtime wrapper holds; objects that are
        // not COM objects are left alone.
        if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o);
    }

    // OPCITEMSTATE: hClient, ftTimeStamp and wQuality fill the first 16 bytes, then the
    // VARIANT follows (16 bytes on x86, 24 on x64).
    internal static readonly int VariantSize = IntPtr.Size == 8 ? 24 : 16;
    /// <summary>
    /// On x64 this gives 24 and 40 bytes; on x86, 16 and 32.
    /// </summary>
    internal static readonly int ItemStateSize = 16 + VariantSize;
}

public sealed class OpcException : Exception
{
    /// <summary>
    /// Code is one of the bridge's error codes; Hresult is the hex HRESULT, or null when there was
    /// none.
    /// </summary>
    public string Code { get; }
    public string? Hresult { get; }

    public OpcException(string code, string message, string? hresult = null) : base(message)
    {
        Code = code;
        Hresult = hresult;
    }

    public static OpcException Protocol(string message) => new("OPC_PROTOCOL_ERROR", message);
}

// Maps COM and OPC DA HRESULTs onto the bridge's error codes; anything unknown gets
// the caller's fallback code.
public static class ComErrors
{
    /// <summary>
    /// For example, unchecked((int)0x80040154) gives "0x80040154".
    /// </summary>
    public static string Hex(int hr) => "0x" + ((uint)hr).ToString("X8");

    /// <summary>
    /// An OpcException passes through unchanged. Otherwise the HRESULT is taken from the exception
    /// or its inner COMException; zero or an unlisted value gives the fallback code. For example,
    /// 0xC0040007 maps to OPC_ITEM_NOT_FOUND.
    /// </summary>
    public static OpcException Map(Exception e, string fallback)
    {
        if (e is OpcException o) return o;
        var hr = e is COMException c ? c.HResult : e.InnerException is COMException c2 ? c2.HResult : 0;

        var code = (uint)hr switch
        {
            0x80040154 or 0x800401F3 => "OPC_SERVER_NOT_FOUND",
            0x80010108 or 0x800706BA or 0x800706BE or 0x800706BF => "OPC_DISCONNECTED",
            0x8001011B or 0x80070005 or 0xC0040006 => "OPC_ACCESS_DENIED",
            0xC0040007 or 0xC0040008 or 0xC004000A => "OPC_ITEM_NOT_FOUND",
            0xC0040004 or 0xC004000B => "OPC_BAD_VALUE",
            _ => fallback,
        };

        return new OpcException(code, e.Message.Trim(), hr == 0 ? null : Hex(hr));
    }
}
