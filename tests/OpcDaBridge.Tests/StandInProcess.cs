using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace OpcDaBridge.Tests;

// The program as it is started here: mono OpcDaStandIn.exe, fed request lines on standard input,
// its reply and event lines read from standard output.
internal sealed class StandInProcess : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<JsonObject> incoming = new();
    private readonly List<JsonObject> unclaimed = new();
    private int nextId;

    public StandInProcess(bool customOff = false)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpcDaStandIn.exe");
        var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        if (customOff) info.EnvironmentVariables["OPC_STANDIN_CUSTOM"] = "off";
        process = Process.Start(info)!;
        new Thread(() =>
        {
            string? line;
            while ((line = process.StandardOutput.ReadLine()) != null) incoming.Add(JsonNode.Parse(line)!.AsObject());
            incoming.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public bool Exited(int ms) => process.WaitForExit(ms);

    /// <summary>Sends a request and returns its whole reply line.</summary>
    public JsonObject Send(string method, string paramsJson = "{}")
    {
        var id = "r" + ++nextId;
        process.StandardInput.WriteLine("{\"id\":\"" + id + "\",\"method\":\"" + method + "\",\"params\":" + paramsJson + "}");
        process.StandardInput.Flush();
        return Next(l => (string?)l["id"] == id, 15000) ?? throw new TimeoutException(method + " got no reply");
    }

    /// <summary>Sends a request that must succeed and returns its result.</summary>
    public JsonNode Call(string method, string paramsJson = "{}")
    {
        var reply = Send(method, paramsJson);
        Assert.True((bool)reply["ok"]!, reply.ToJsonString());
        return reply["result"]!;
    }

    /// <summary>The first line not yet taken that matches, waiting up to ms for it; null when none came.</summary>
    public JsonObject? Next(Func<JsonObject, bool> match, int ms = 10000)
    {
        var found = unclaimed.Find(l => match(l));
        if (found != null) { unclaimed.Remove(found); return found; }
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (incoming.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
        {
            if (match(line)) return line;
            unclaimed.Add(line);
        }
        return null;
    }

    /// <summary>Waits ms, then forgets every line not yet taken.</summary>
    public void Drop(int ms)
    {
        Next(_ => false, ms);
        unclaimed.Clear();
    }

    public JsonObject? Event(string kind, Func<JsonObject, bool> match, int ms = 10000)
        => Next(l => (string?)l["event"] == kind && match(l), ms);

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
