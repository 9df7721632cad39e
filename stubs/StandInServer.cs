// Stand-in for an OPC DA 2.05a server reached through the custom COM interfaces, for a machine
// without COM: the bridge creates these classes by ProgID/CLSID (Compat.TypeFromProgID and
// TypeFromCLSID) and calls them straight through its own Interop interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OpcDaBridge.Interop;

namespace OpcDaStandIn;

/// <summary>The hierarchical stand-in server.</summary>
[ComVisible(true), ProgId("StandIn.OpcDa.1"), Guid("6A0E2B53-2D8C-4E61-9C3B-5B1D7C3A9E01"), ClassInterface(ClassInterfaceType.None)]
public sealed class StandInServer : StandInServerBase
{
    public StandInServer() : base(flat: false) { }
}

/// <summary>The flat stand-in server: its browse lists whole item IDs.</summary>
[ComVisible(true), ProgId("StandIn.OpcDa.Flat.1"), Guid("6A0E2B53-2D8C-4E61-9C3B-5B1D7C3A9E02"), ClassInterface(ClassInterfaceType.None)]
public sealed class StandInFlatServer : StandInServerBase
{
    public StandInFlatServer() : base(flat: true) { }
}

public abstract class StandInServerBase : IOPCServer, IOPCCommon, IOPCBrowseServerAddressSpace, IConnectionPointContainer
{
    private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);

    // Every connection made since the last shutdown; a shutdown ends them all.
    private static readonly List<StandInServerBase> Live = new();

    private readonly bool flat;
    private readonly Dictionary<int, StandInGroup> groups = new();
    private readonly ConnectionPoint<IOPCShutdown> shutdownPoint;
    private int nextGroup;
    private string position = "";
    private volatile bool exited;

    protected StandInServerBase(bool flat)
    {
        StandInServerList.RefuseWhenCustomOff();
        this.flat = flat;
        shutdownPoint = new ConnectionPoint<IOPCShutdown>(Check);
        lock (Live) Live.Add(this);
    }

    /// <summary>A server process that has exited answers every call with RPC_S_SERVER_UNAVAILABLE.</summary>
    internal void Check()
    {
        if (exited) throw new COMException("The RPC server is unavailable.", RPC_S_SERVER_UNAVAILABLE);
    }

    /// <summary>Sends ShutdownRequest to every advised sink, then acts as an exited server on those connections.</summary>
    internal static void ShutdownAll(string reason)
    {
        StandInServerBase[] ending;
        lock (Live) { ending = Live.ToArray(); Live.Clear(); }
        foreach (var server in ending)
        {
            foreach (var sink in server.shutdownPoint.Sinks)
                sink.ShutdownRequest(reason);
            server.exited = true;
            lock (server.groups)
                foreach (var g in server.groups.Values) g.Stop();
        }
    }

    // --- IOPCServer ---

    public void AddGroup(string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup, IntPtr pTimeBias,
        IntPtr pPercentDeadband, int dwLCID, out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid, out object ppUnk)
    {
        Check();
        var group = new StandInGroup(this, hClientGroup, bActive != 0, dwRequestedUpdateRate);
        lock (groups) groups[phServerGroup = ++nextGroup] = group;
        // The name, time bias, deadband, locale and riid are ignored, and the requested rate is
        // echoed back, whereas a real server may revise the rate and rejects a duplicate group
        // name.
        pRevisedUpdateRate = dwRequestedUpdateRate;
        ppUnk = group;
    }

    public void GetErrorString(int dwError, int dwLocale, out string ppString)
    {
        Check();
        ppString = dwError switch
        {
            AddressSpace.OPC_E_BADTYPE => "The value could not be converted to the item's type.",
            AddressSpace.OPC_E_BADRIGHTS => "The item's access rights do not allow the operation.",
            AddressSpace.OPC_E_UNKNOWNITEMID => "The item ID is not in the server's address space.",
            AddressSpace.OPC_E_INVALIDHANDLE => "The handle is not valid.",
            _ => throw new COMException("Unknown error code", AddressSpace.E_INVALIDARG),
        };
    }

    /// <summary>
    /// Both of these throw here, while a real server finds a group by its name and returns its
    /// status.
    /// </summary>
    public void GetGroupByName(string szName, ref Guid riid, out object ppUnk) => throw new NotImplementedException();
    public void GetStatus(out IntPtr ppServerStatus) => throw new NotImplementedException();

    public void RemoveGroup(int hServerGroup, int bForce)
    {
        Check();
        lock (groups)
        {
            // bForce is ignored here, where a real server may report that a group it was not
            // forced to remove is still in use.
            if (!groups.TryGetValue(hServerGroup, out var group)) throw new COMException("No such group", AddressSpace.E_INVALIDARG);
            groups.Remove(hServerGroup);
            group.Stop();
        }
    }

    // --- IOPCCommon ---

    void IOPCCommon.SetLocaleID(int dwLcid) => throw new NotImplementedException();
    /// <summary>
    /// The locale members and GetErrorString throw, and SetClientName drops the name, where a real
    /// server keeps a locale and the client's name.
    /// </summary>
    void IOPCCommon.GetLocaleID(out int pdwLcid) => throw new NotImplementedException();
    void IOPCCommon.QueryAvailableLocaleIDs(out int pdwCount, out IntPtr pdwLcid) => throw new NotImplementedException();
    void IOPCCommon.GetErrorString(int dwError, out string ppString) => throw new NotImplementedException();
    void IOPCCommon.SetClientName(string szName) => Check();

    // --- IOPCBrowseServerAddressSpace ---

    public void QueryOrganization(out int pNameSpaceType)
    {
        Check();
        pNameSpaceType = flat ? 2 : 1;
    }

    public void ChangeBrowsePosition(int dwBrowseDirection, string szString)
    {
        Check();
        var target = dwBrowseDirection switch
        {
            1 when position.Length > 0 => position.Substring(0, Math.Max(0, position.LastIndexOf('.'))),
            2 => AddressSpace.Join(position, szString ?? ""),
            3 => szString ?? "",
            _ => null,
        };
        if (flat || target == null || !AddressSpace.IsBranch(target))
            throw new COMException("No such branch", AddressSpace.E_FAIL);
        position = target;
    }

    public int BrowseOPCItemIDs(int dwBrowseFilterType, string szFilterCriteria, short vtDataTypeFilter,
        int dwAccessRightsFilter, out IEnumString ppIEnumString)
    {
        Check();
        // The filter text and the data type and access rights filters are ignored, where a real
        // server narrows the list by them.
        var names = (dwBrowseFilterType, flat) switch
        {
            (3, _) or (2, true) => AddressSpace.AllIds.ToList(),
            (1, true) => new List<string>(),
            (1, false) => AddressSpace.Branches(position),
            (2, false) => AddressSpace.Leaves(position),
            _ => null,
        };
        ppIEnumString = null!;
        if (names == null) return AddressSpace.E_INVALIDARG;
        ppIEnumString = new StringEnumerator(names);
        return names.Count > 0 ? AddressSpace.S_OK : AddressSpace.S_FALSE;
    }

    public void GetItemID(string szItemDataID, out string szItemID)
    {
        Check();
        szItemID = flat ? szItemDataID : AddressSpace.Join(position, szItemDataID);
        if (AddressSpace.Find(szItemID) == null && !AddressSpace.IsBranch(szItemID))
            throw new COMException("No such item", AddressSpace.E_INVALIDARG);
    }

    // --- IConnectionPointContainer: the shutdown notice ---

    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
    {
        Check();
        ppCP = riid == typeof(IOPCShutdown).GUID ? shutdownPoint : throw ConnectionPoint<IOPCShutdown>.NoConnection();
    }

    private sealed class StringEnumerator : IEnumString
    {
        private readonly List<string> names;
        private int next;

        public StringEnumerator(List<string> names) { this.names = names; }

        public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
        {
            var n = Math.Max(0, Math.Min(celt, names.Count - next));
            names.CopyTo(next, rgelt, 0, n);
            next += n;
            if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, n);
            return n == celt ? AddressSpace.S_OK : AddressSpace.S_FALSE;
        }

        /// <summary>
        /// Skip, Reset and Clone throw here, though a real enumerator supports them.
        /// </summary>
        public int Skip(int celt) => throw new NotImplementedException();
        public void Reset() => throw new NotImplementedException();
        public void Clone(out IEnumString ppenum) => throw new NotImplementedException();
    }
}

/// <summary>A connection point that keeps its advised sinks; every call first asks its server if it still runs.</summary>
internal sealed class ConnectionPoint<T> : IConnectionPoint where T : class
{
    private readonly Action check;
    private readonly Dictionary<int, T> sinks = new();
    private int nextCookie;

    public ConnectionPoint(Action check) { this.check = check; }

    public T[] Sinks { get { lock (sinks) return sinks.Values.ToArray(); } }

    internal static COMException NoConnection() => new("No such connection", unchecked((int)0x80040200));

    public void Advise(object pUnkSink, out int pdwCookie)
    {
        check();
        var sink = pUnkSink as T ?? throw new COMException("The sink lacks the interface", unchecked((int)0x80040202));
        lock (sinks) sinks[pdwCookie = ++nextCookie] = sink;
    }

    public void Unadvise(int dwCookie)
    {
        check();
        lock (sinks)
            if (!sinks.Remove(dwCookie)) throw NoConnection();
    }

    /// <summary>
    /// These throw here, while a real connection point reports its interface, its container and its
    /// connections.
    /// </summary>
    public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();
    public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => throw new NotImplementedException();
    public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();
}
