// Stand-in for an OPC DA 2.05a group, for a machine without COM: item management, synchronous
// read and write, and data-change callbacks from its own timer, in the native array forms of the
// custom interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using OpcDaBridge.Interop;

namespace OpcDaStandIn;

public sealed class StandInGroup : IOPCItemMgt, IOPCSyncIO, IConnectionPointContainer
{
    private const int Good = 0xC0;
    private static readonly int VariantSize = IntPtr.Size == 8 ? 24 : 16;

    private sealed class Member
    {
        public AddressSpace.Item Item = null!;
        public int ClientHandle;
        public object? SentValue;   // null until first sent: item values are never null
    }

    private readonly StandInServerBase server;
    private readonly int hClientGroup;
    private readonly Dictionary<int, Member> members = new();
    private readonly ConnectionPoint<IOPCDataCallback> dataPoint;
    private readonly Timer? timer;
    private readonly object ticking = new();
    private int nextHandle;

    internal StandInGroup(StandInServerBase server, int hClientGroup, bool active, int updateRateMs)
    {
        this.server = server;
        this.hClientGroup = hClientGroup;
        dataPoint = new ConnectionPoint<IOPCDataCallback>(server.Check);
        // An inactive group never starts its timer here and cannot be activated later, unlike a
        // real group, whose active state the client can change.
        if (active) timer = new Timer(_ => SendChanges(), null, updateRateMs, updateRateMs);
    }

    internal void Stop() => timer?.Dispose();

    [DllImport("oleaut32.dll")]
    private static extern int VariantClear(IntPtr pvarg);

    private Member? Find(int hServer)
    {
        lock (members) return members.TryGetValue(hServer, out var m) ? m : null;
    }

    private static IntPtr Alloc(int bytes)
    {
        var p = Marshal.AllocCoTaskMem(Math.Max(bytes, 1));
        Marshal.Copy(new byte[bytes], 0, p, bytes);
        return p;
    }

    // --- IOPCItemMgt ---

    public void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors)
    {
        server.Check();
        var size = Marshal.SizeOf<OPCITEMRESULT>();
        ppAddResults = Alloc(dwCount * size);
        ppErrors = Alloc(dwCount * 4);
        lock (members)
            for (var i = 0; i < dwCount; i++)
            {
                var item = AddressSpace.Find(pItemArray[i].szItemID);
                if (item == null)
                {
                    Marshal.WriteInt32(ppErrors, 4 * i, AddressSpace.OPC_E_UNKNOWNITEMID);
                    continue;
                }
                // The access path, the requested type and the item's active flag are ignored,
                // where a real server honours them and sends callbacks only for active items.
                members[++nextHandle] = new Member { Item = item, ClientHandle = pItemArray[i].hClient };
                var result = new OPCITEMRESULT { hServer = nextHandle, vtCanonicalDataType = item.Vt, dwAccessRights = item.Writable ? 3 : 1 };
                Marshal.StructureToPtr(result, ppAddResults + i * size, false);
            }
    }

    /// <summary>
    /// This throws here, while a real group checks the items without adding them.
    /// </summary>
    public void ValidateItems(int dwCount, OPCITEMDEF[] pItemArray, int bBlobUpdate, out IntPtr ppValidationResults,
        out IntPtr ppErrors) => throw new NotImplementedException();

    public void RemoveItems(int dwCount, int[] phServer, out IntPtr ppErrors)
    {
        server.Check();
        ppErrors = Alloc(dwCount * 4);
        lock (members)
            for (var i = 0; i < dwCount; i++)
                if (!members.Remove(phServer[i])) Marshal.WriteInt32(ppErrors, 4 * i, AddressSpace.OPC_E_INVALIDHANDLE);
    }

    // --- IOPCSyncIO ---

    public void Read(int dwSource, int dwCount, int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors)
    {
        server.Check();
        var stateSize = 16 + VariantSize;
        ppItemValues = Alloc(dwCount * stateSize);
        ppErrors = Alloc(dwCount * 4);
        for (var i = 0; i < dwCount; i++)
        {
            var m = Find(phServer[i]);
            if (m == null) { Marshal.WriteInt32(ppErrors, 4 * i, AddressSpace.OPC_E_INVALIDHANDLE); continue; }
            // dwSource is ignored and the quality is always good, where a real server reads from
            // cache or device and reports the item's actual quality.
            var (value, time) = AddressSpace.Read(m.Item);
            var state = ppItemValues + i * stateSize;
            Marshal.WriteInt32(state, 0, m.ClientHandle);
            Marshal.WriteInt64(state, 4, time.ToFileTimeUtc());
            Marshal.WriteInt16(state, 12, (short)Good);
            Marshal.GetNativeVariantForObject(value, state + 16);
        }
    }

    public void Write(int dwCount, int[] phServer, IntPtr pItemValues, out IntPtr ppErrors)
    {
        server.Check();
        ppErrors = Alloc(dwCount * 4);
        string? shutdownReason = null;
        for (var i = 0; i < dwCount; i++)
        {
            var m = Find(phServer[i]);
            var hr = m == null ? AddressSpace.OPC_E_INVALIDHANDLE
                : AddressSpace.Write(m.Item, Marshal.GetObjectForNativeVariant(pItemValues + i * VariantSize));
            Marshal.WriteInt32(ppErrors, 4 * i, hr);
            if (hr == 0 && m!.Item.Id == AddressSpace.Control) shutdownReason = (string)AddressSpace.Read(m.Item).Value;
        }
        if (shutdownReason != null) StandInServerBase.ShutdownAll(shutdownReason);
    }

    // --- IConnectionPointContainer: the data callback ---

    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
    {
        server.Check();
        ppCP = riid == typeof(IOPCDataCallback).GUID ? dataPoint : throw ConnectionPoint<IOPCDataCallback>.NoConnection();
    }

    // Timer tick: calls OnDataChange with the items whose value changed since they were last sent
    // (every item on its first callback). One tick at a time.
    private void SendChanges()
    {
        if (!Monitor.TryEnter(ticking)) return;
        try
        {
            var sinks = dataPoint.Sinks;
            if (sinks.Length == 0) return;
            var changed = new List<(Member M, object Value, DateTime Time)>();
            lock (members)
                foreach (var m in members.Values)
                {
                    var (value, time) = AddressSpace.Read(m.Item);
                    if (Equals(value, m.SentValue)) continue;
                    m.SentValue = value;
                    changed.Add((m, value, time));
                }
            if (changed.Count == 0) return;

            var n = changed.Count;
            IntPtr handles = Alloc(4 * n), values = Alloc(VariantSize * n), qualities = Alloc(2 * n),
                times = Alloc(8 * n), errors = Alloc(4 * n);
            try
            {
                for (var i = 0; i < n; i++)
                {
                    Marshal.WriteInt32(handles, 4 * i, changed[i].M.ClientHandle);
                    Marshal.GetNativeVariantForObject(changed[i].Value, values + i * VariantSize);
                    Marshal.WriteInt16(qualities, 2 * i, (short)Good);
                    Marshal.WriteInt64(times, 8 * i, changed[i].Time.ToFileTimeUtc());
                }
                foreach (var sink in sinks)
                    sink.OnDataChange(0, hClientGroup, AddressSpace.S_OK, AddressSpace.S_OK, n, handles, values, qualities, times, errors);
            }
            finally
            {
                for (var i = 0; i < n; i++) VariantClear(values + i * VariantSize);
                foreach (var p in new[] { handles, values, qualities, times, errors }) Marshal.FreeCoTaskMem(p);
            }
        }
        finally { Monitor.Exit(ticking); }
    }
}
