/*
 * ListServers and Connect each dispose the current adapter and try the factories in order, keeping
 * the first adapter whose call succeeds and forwarding its events. Browse, Read, Write, Subscribe
 * and Unsubscribe go only to that kept adapter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace OpcDaBridge;

// Tries each adapter factory in order and keeps the first one whose call succeeds.
public sealed class FallbackOpcDaAdapter : IOpcDaAdapter
{
    private readonly Func<IOpcDaAdapter>[] chain;
    private IOpcDaAdapter? active;

    public FallbackOpcDaAdapter(params Func<IOpcDaAdapter>[] chain)
    {
        this.chain = chain;
    }

    public string? WrapperProgId => active?.WrapperProgId;
    public event Action<string>? Faulted;
    public event Action<IReadOnlyList<RawSample>>? DataChanged;

    /// <summary>
    /// Every failed attempt is disposed and logged. If all of them fail, the first exception is
    /// rethrown; an empty chain raises OPC_COMPONENT_MISSING instead.
    /// </summary>
    private T First<T>(Func<IOpcDaAdapter, T> call)
    {
        Dispose();
        Exception? last = null;
        foreach (var factory in chain)
        {
            IOpcDaAdapter? attempt = null;
            try
            {
                attempt = factory();
                var result = call(attempt);
                active = attempt;
                // Handlers are attached only after the call succeeds, so adapters that were
                // discarded never raise this wrapper's events.
                attempt.Faulted += reason => Faulted?.Invoke(reason);
                attempt.DataChanged += samples => DataChanged?.Invoke(samples);
                return result;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("adapter " + (attempt?.WrapperProgId ?? "?") + " failed: " + e.Message);
                try { attempt?.Dispose(); } catch { /* already broken */ }
                last ??= e;
            }
        }

        throw last ?? new OpcException("OPC_COMPONENT_MISSING", "no OPC adapter configured");
    }

    /// <summary>
    /// ListServers also replaces the active adapter, which disposes any existing connection.
    /// </summary>
    public string[] ListServers(string host) => First(a => a.ListServers(host));
    public void Connect(string progId, string host) => First(a => { a.Connect(progId, host); return 0; });

    /// <summary>
    /// Until a ListServers or Connect call succeeds, every delegated call throws OPC_DISCONNECTED.
    /// </summary>
    private IOpcDaAdapter Active => active ?? throw new OpcException("OPC_DISCONNECTED", "not connected");

    public IReadOnlyList<BrowseItem> Browse(string? parentId) => Active.Browse(parentId);
    public IReadOnlyList<RawSample> Read(IReadOnlyList<string> itemIds) => Active.Read(itemIds);
    public IReadOnlyList<RawSample> Subscribe(IReadOnlyList<string> itemIds, int updateRateMs)
        => Active.Subscribe(itemIds, updateRateMs);
    public void Unsubscribe(IReadOnlyList<string> itemIds) => Active.Unsubscribe(itemIds);
    public IReadOnlyList<OpcException> Write(IReadOnlyList<string> itemIds, IReadOnlyList<JsonNode> values)
        => Active.Write(itemIds, values);

    public void Dispose()
    {
        active?.Dispose();
        active = null;
    }
}
