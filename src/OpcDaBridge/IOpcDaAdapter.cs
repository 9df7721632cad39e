using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace OpcDaBridge;

// One way of driving an OPC DA server: the custom COM interfaces, the OPC Automation wrapper, or
// a chain of those. A session holds one adapter; the bridge disposes it when the session ends.
public interface IOpcDaAdapter : IDisposable
{
    /// <summary>The path in use, reported as "wrapper" in listServers and connect replies.</summary>
    string? WrapperProgId { get; }

    /// <summary>Raised with the reason when the server says it is shutting down.</summary>
    event Action<string>? Faulted;

    /// <summary>Raised with the subscribed items whose value or quality changed.</summary>
    event Action<IReadOnlyList<RawSample>>? DataChanged;

    string[] ListServers(string host);
    void Connect(string progId, string host);
    IReadOnlyList<BrowseItem> Browse(string? parentId);
    IReadOnlyList<RawSample> Read(IReadOnlyList<string> itemIds);

    /// <summary>Returns only the items the server refused.</summary>
    IReadOnlyList<RawSample> Subscribe(IReadOnlyList<string> itemIds, int updateRateMs);
    void Unsubscribe(IReadOnlyList<string> itemIds);

    /// <summary>One entry per item, aligned with itemIds: null where the write succeeded.</summary>
    IReadOnlyList<OpcException> Write(IReadOnlyList<string> itemIds, IReadOnlyList<JsonNode> values);
}
