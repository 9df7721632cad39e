using System.Collections.Generic;

namespace OpcDaBridge;

// .NET Framework 4.8 lacks the dictionary helpers GetValueOrDefault(key) and
// Remove(key, out value). These local extensions stand in for them.
internal static class Compat
{
    public static int Gen(this Dictionary<string, int> d, string k)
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
}
