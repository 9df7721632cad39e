// Stand-in for the OPC server list (OPCEnum's IOPCServerList2), for a machine without COM: lists
// the stand-in DA servers of this assembly by category and resolves their ProgIDs.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using OpcDaBridge.Interop;

namespace OpcDaStandIn;

/// <summary>
/// Where OPCEnum reads the servers it lists from the registry, this stub lists only its own fixed
/// server types.
/// </summary>
[ComVisible(true), Guid("13486D51-4821-11D2-A494-3CB306C10000"), ClassInterface(ClassInterfaceType.None)]
public sealed class StandInServerList : IOPCServerList2
{
    private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
    private const int CO_E_CLASSSTRING = unchecked((int)0x800401F3);

    /// <summary>The stand-in servers all implement OPC DA 2.0 (CATID_OPCDAServer20).</summary>
    private static readonly Guid DaServer20 = new("63D5F432-CFE4-11d1-B2C8-0060083BA1FB");
    private static readonly Type[] Servers = { typeof(StandInServer), typeof(StandInFlatServer) };

    public StandInServerList()
    {
        RefuseWhenCustomOff();
    }

    /// <summary>
    /// OPC_STANDIN_CUSTOM=off: the custom-interface classes are not registered, as on a machine
    /// where only the OPC Automation wrapper reaches the server.
    /// </summary>
    internal static void RefuseWhenCustomOff()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("OPC_STANDIN_CUSTOM"), "off", StringComparison.OrdinalIgnoreCase))
            throw new COMException("Class not registered", REGDB_E_CLASSNOTREG);
    }

    internal static string ProgIdOf(Type server) => server.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Single().Value;

    internal static string[] ProgIds => Servers.Select(ProgIdOf).ToArray();

    public void EnumClassesOfCategories(int cImplemented, Guid[] rgcatidImpl, int cRequired, Guid[] rgcatidReq,
        out IOPCEnumGUID ppenumClsid)
    {
        // This stub lists its fixed servers only when DA 2.0 is among the implemented categories
        // and every required category is DA 2.0; otherwise the list is empty.
        var listed = rgcatidImpl.Take(cImplemented).Contains(DaServer20) && rgcatidReq.Take(cRequired).All(c => c == DaServer20);
        ppenumClsid = new GuidEnumerator(listed ? Servers.Select(s => s.GUID).ToArray() : new Guid[0]);
    }

    public void GetClassDetails(ref Guid clsid, out string ppszProgID, out string ppszUserType, out string ppszVerIndProgID)
    {
        var id = clsid;
        var server = Servers.FirstOrDefault(s => s.GUID == id) ?? throw new COMException("Class not registered", REGDB_E_CLASSNOTREG);
        ppszProgID = ProgIdOf(server);
        ppszUserType = "Stand-in OPC DA server (" + ppszProgID + ")";
        // OPCEnum reads the version-independent ProgID from the registry; this stub cuts the
        // ProgID at its last dot instead.
        ppszVerIndProgID = ppszProgID.Substring(0, ppszProgID.LastIndexOf('.'));
    }

    public void CLSIDFromProgID(string szProgId, out Guid clsid)
    {
        clsid = (Servers.FirstOrDefault(s => ProgIdOf(s) == szProgId) ?? throw new COMException("Invalid class string", CO_E_CLASSSTRING)).GUID;
    }

    private sealed class GuidEnumerator : IOPCEnumGUID
    {
        private readonly Guid[] clsids;
        private int next;

        public GuidEnumerator(Guid[] clsids) { this.clsids = clsids; }

        public int Next(int celt, Guid[] rgelt, out int pceltFetched)
        {
            pceltFetched = Math.Max(0, Math.Min(celt, clsids.Length - next));
            Array.Copy(clsids, next, rgelt, 0, pceltFetched);
            next += pceltFetched;
            return pceltFetched == celt ? 0 : 1;
        }
    }
}
