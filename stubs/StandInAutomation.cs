// Stand-in for the OPC Automation wrapper (OPC.Automation.1), for a machine without COM: only the
// members AutomationOpcDaAdapter calls through `dynamic`, serving the stand-in address space that
// the stand-in DA servers serve.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace OpcDaStandIn;

[ComVisible(true), ProgId("OPC.Automation.1"), Guid("6A0E2B53-2D8C-4E61-9C3B-5B1D7C3A9E10")]
public sealed class StandInAutomationServer
{
    private bool flat;

    public object GetOPCServers(string host) => StandInServerList.ProgIds;

    public void Connect(string progId, string host)
    {
        if (!StandInServerList.ProgIds.Contains(progId))
            throw new COMException("Invalid class string", unchecked((int)0x800401F3));
        flat = progId == StandInServerList.ProgIdOf(typeof(StandInFlatServer));
    }

    public void Disconnect() { }

    public AutomationBrowser CreateBrowser() => new(flat);

    public AutomationGroups OPCGroups { get; } = new();
}

public sealed class AutomationBrowser
{
    private readonly bool flat;
    private string position = "";
    private List<string> shown = new();

    internal AutomationBrowser(bool flat) { this.flat = flat; }

    public void MoveToRoot() => position = "";

    public void MoveDown(string branch)
    {
        var target = AddressSpace.Join(position, branch);
        if (flat || !AddressSpace.IsBranch(target)) throw new COMException("No such branch", AddressSpace.E_FAIL);
        position = target;
    }

    public void ShowBranches() => shown = flat ? new List<string>() : AddressSpace.Branches(position);

    public void ShowLeafs() => shown = flat ? AddressSpace.AllIds.ToList() : AddressSpace.Leaves(position);

    public int Count => shown.Count;

    /// <summary>1-based, as the wrapper's collections are.</summary>
    public string Item(int index) => shown[index - 1];

    public string GetItemID(string name) => flat ? name : AddressSpace.Join(position, name);
}

public sealed class AutomationGroups
{
    public AutomationGroup Add(string name) => new();
}

public sealed class AutomationGroup
{
    public AutomationItems OPCItems { get; } = new();
}

public sealed class AutomationItems
{
    public AutomationItem AddItem(string itemId, int clientHandle)
        => new(AddressSpace.Find(itemId) ?? throw new COMException("Unknown item ID", AddressSpace.OPC_E_UNKNOWNITEMID));
}

public sealed class AutomationItem
{
    private readonly AddressSpace.Item item;

    internal AutomationItem(AddressSpace.Item item) { this.item = item; }

    public void Read(int source, ref object value, ref object quality, ref object timestamp)
    {
        var (v, t) = AddressSpace.Read(item);
        value = v;
        // Quality is always good here and the source argument is ignored, where the real wrapper
        // reads from cache or device and reports the server's own quality.
        quality = (short)0xC0;
        timestamp = t;
    }
}
