using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OpcDaBridge;

// .NET Framework 4.8 lacks the dictionary helpers GetValueOrDefault(key) and
// Remove(key, out value). These local extensions stand in for them.
internal static class Compat
{
    public static int GetValueOrDefault(this Dictionary<string, int> d, string k)
        => d.TryGetValue(k, out var v) ? v : 0;

    /// <summary>
    /// Returns false with v left at its default when k is absent; otherwise hands back the value
    /// and removes the entry.
    /// </summary>
    public static bool Take<T>(this Dictionary<string, T> d, string k, out T v)
    {
        if (!d.TryGetValue(k, out v!)) return false;
        d.Remove(k);
        return true;
    }

    // Mono has no COM activation: Type.GetTypeFromProgID throws there, and creating a
    // GetTypeFromCLSID type aborts the process. Under Mono these two find the class among the
    // loaded assemblies by its [ProgId] or [Guid], as RegAsm would register it; on .NET Framework
    // they are the framework's own calls.
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>Null when no class has the ProgID.</summary>
    public static Type? TypeFromProgID(string progId)
        => !OnMono ? Type.GetTypeFromProgID(progId, false)
            : Loaded(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);

    /// <summary>Throws REGDB_E_CLASSNOTREG when no class has the CLSID, as Windows does.</summary>
    public static Type TypeFromCLSID(Guid clsid, string? server)
        => !OnMono ? Type.GetTypeFromCLSID(clsid, server, true)!
            : Loaded(t => t.IsClass && t.IsDefined(typeof(GuidAttribute), false) && t.GUID == clsid)
              ?? throw new COMException("Class not registered", unchecked((int)0x80040154));

    private static Type? Loaded(Func<Type, bool> match)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.IsDynamic) continue;
            Type[] types;
            try { types = assembly.GetExportedTypes(); }
            catch { continue; }   // its types can't be listed
            foreach (var t in types)
                if (match(t)) return t;
        }
        return null;
    }
}
