// Stand-in for an OPC DA server's address space: the items that the stand-in DA servers and the
// stand-in OPC Automation wrapper serve, held in this process. Item IDs are dot-separated paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OpcDaStandIn;

internal static class AddressSpace
{
    public const short VtI2 = 2, VtI4 = 3, VtR4 = 4, VtR8 = 5, VtBstr = 8, VtBool = 11;
    public const int S_OK = 0, S_FALSE = 1;
    public const int E_FAIL = unchecked((int)0x80004005), E_INVALIDARG = unchecked((int)0x80070057);
    public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001), OPC_E_BADTYPE = unchecked((int)0xC0040004);
    public const int OPC_E_BADRIGHTS = unchecked((int)0xC0040006), OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);

    /// <summary>Its value is the whole seconds since the stand-in started.</summary>
    public const string Ticking = "Plant.Clock.Seconds";
    /// <summary>Writing a text here shuts the stand-in DA servers down with that text as the reason.</summary>
    public const string Control = "Server.Shutdown";

    public sealed class Item
    {
        public string Id = "";
        public short Vt;
        public bool Writable;
        public object Value = "";
        public DateTime Time = DateTime.UtcNow;
    }

    private static readonly DateTime Started = DateTime.UtcNow;
    private static readonly List<Item> Items = new()
    {
        new() { Id = "Plant.Line1.Running", Vt = VtBool, Writable = true, Value = true },
        new() { Id = "Plant.Line1.Mode", Vt = VtI2, Writable = true, Value = (short)2 },
        new() { Id = "Plant.Line1.Count", Vt = VtI4, Writable = true, Value = 1200 },
        new() { Id = "Plant.Line1.Speed", Vt = VtR4, Writable = true, Value = 1.5f },
        new() { Id = "Plant.Line1.Temperature", Vt = VtR8, Writable = true, Value = 21.25 },
        new() { Id = "Plant.Line1.Recipe", Vt = VtBstr, Writable = true, Value = "standard" },
        new() { Id = "Plant.Line1.SerialNo", Vt = VtI4, Writable = false, Value = 40117 },
        new() { Id = Ticking, Vt = VtI4, Writable = false, Value = 0 },
        new() { Id = Control, Vt = VtBstr, Writable = true, Value = "" },
    };

    public static IEnumerable<string> AllIds => Items.Select(i => i.Id);

    public static Item? Find(string id) => Items.FirstOrDefault(i => i.Id == id);

    public static (object Value, DateTime Time) Read(Item item)
    {
        if (item.Id == Ticking)
        {
            var seconds = (int)(DateTime.UtcNow - Started).TotalSeconds;
            return (seconds, Started.AddSeconds(seconds));
        }
        lock (item) return (item.Value, item.Time);
    }

    /// <summary>Converts the value to the item's type and stores it; returns the HRESULT.</summary>
    public static int Write(Item item, object value)
    {
        if (!item.Writable) return OPC_E_BADRIGHTS;
        object converted;
        try { converted = Convert.ChangeType(value, Read(item).Value.GetType(), CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return OPC_E_BADTYPE; }
        lock (item) { item.Value = converted; item.Time = DateTime.UtcNow; }
        return S_OK;
    }

    // --- the hierarchy: a branch is a path that prefixes an item ID ---

    public static string Join(string path, string name) => path.Length == 0 ? name : path + "." + name;

    public static bool IsBranch(string path) => path.Length == 0 || Items.Any(i => i.Id.StartsWith(path + ".", StringComparison.Ordinal));

    private static IEnumerable<string[]> Below(string path)
        => Items.Where(i => path.Length == 0 || i.Id.StartsWith(path + ".", StringComparison.Ordinal))
            .Select(i => (path.Length == 0 ? i.Id : i.Id.Substring(path.Length + 1)).Split('.'));

    public static List<string> Branches(string path) => Below(path).Where(s => s.Length > 1).Select(s => s[0]).Distinct().ToList();

    public static List<string> Leaves(string path) => Below(path).Where(s => s.Length == 1).Select(s => s[0]).ToList();
}
