/*
 * Runs Bridge inside the test process on a string reader and writer, covering the requests that
 * need no OPC server. Run feeds whole lines and waits for RunAsync to end at end of input, then
 * parses each output line as a JSON reply. Reply picks a reply by its id. Covered here are ping,
 * getState and disconnect on unknown sessions, listServers without a server, a shutdown that ends
 * a run whose input never closes, and the answers to malformed lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using OpcDaBridge;
using Xunit;

namespace OpcDaBridge.Tests;

// The jobs that need no OPC server, through Bridge as Program joins it.
public class ProtocolTests
{
    /// <summary>
    /// The adapter factory tries the custom interfaces first and the Automation wrapper second.
    /// </summary>
    internal static Bridge NewBridge(TextWriter output, BridgeOptions? options = null) => new(
        () => new FallbackOpcDaAdapter(() => new CustomOpcDaAdapter(), () => new AutomationOpcDaAdapter(null)),
        output, options);

    /// <summary>
    /// A trailing newline ends the last line too. RunAsync finishes when the reader reaches its
    /// end, and only then is the output collected.
    /// </summary>
    private static async Task<List<JsonObject>> Run(params string[] lines)
    {
        // NewLine is set to "\n" so that splitting on '\n' gives clean lines on every platform.
        var output = new StringWriter { NewLine = "\n" };
        await NewBridge(output).RunAsync(new StringReader(string.Join("\n", lines) + "\n"));
        return output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
    }

    /// <summary>
    /// Single throws on a missing or repeated id. Since a null id matches every reply without an
    /// id, this works for null only when exactly one such reply exists.
    /// </summary>
    private static JsonObject Reply(List<JsonObject> replies, string? id)
        => replies.Single(r => (string?)r["id"] == id);

    [Fact]
    public async Task PingAnswersPong()
    {
        var r = Reply(await Run("{\"id\":\"1\",\"method\":\"ping\"}"), "1");
        Assert.Equal("{\"id\":\"1\",\"ok\":true,\"result\":{\"pong\":true}}", r.ToJsonString());
    }

    [Fact]
    public async Task UnknownSessionIsDisconnectedAtGenerationZero()
    {
        var replies = await Run(
            "{\"id\":\"s\",\"method\":\"getState\",\"params\":{\"sessionId\":\"nobody\"}}",
            "{\"id\":\"d\",\"method\":\"disconnect\",\"params\":{\"sessionId\":\"nobody\"}}");
        // getState and disconnect both treat a session that was never opened as disconnected at
        // generation 0, not as an error.
        foreach (var id in new[] { "s", "d" })
            Assert.Equal("{\"state\":\"disconnected\",\"generation\":0}", Reply(replies, id)["result"]!.ToJsonString());
    }

    // No server class is loaded here: the custom path fails with REGDB_E_CLASSNOTREG, the
    // Automation path with OPC_COMPONENT_MISSING, and the first failure is the answer.
    [Fact]
    public async Task ListServersWithNoServerAnswersTheFirstFailure()
    {
        var error = Reply(await Run("{\"id\":\"l\",\"method\":\"listServers\"}"), "l")["error"]!;
        Assert.Equal(("OPC_SERVER_NOT_FOUND", "0x80040154"), ((string?)error["code"], (string?)error["hresult"]));
    }

    // Input that never ends: only the shutdown request can end the run.
    private sealed class OpenInput : TextReader
    {
        /// <summary>
        /// The whole text is handed out on the first read, and first becomes null afterwards.
        /// </summary>
        private string? first;
        public OpenInput(string text) { first = text; }
        public override Task<int> ReadAsync(char[] buffer, int index, int count)
        {
            // After the text, a read returns a task that never completes, so RunAsync never sees
            // end of input.
            if (first == null) return new TaskCompletionSource<int>().Task;
            first.CopyTo(0, buffer, index, first.Length);
            var n = first.Length;
            first = null;
            return Task.FromResult(n);
        }
    }

    [Fact]
    public async Task ShutdownEndsTheRunAfterItsReply()
    {
        var output = new StringWriter { NewLine = "\n" };
        var run = NewBridge(output).RunAsync(new OpenInput("{\"id\":\"2\",\"method\":\"shutdown\"}\n"));
        // The run must end before the 10 s delay does. Since the input stays open, only the
        // shutdown request can have ended it.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        // The output holds exactly the shutdown reply, so nothing is written after it.
        Assert.Equal("{\"id\":\"2\",\"ok\":true,\"result\":{}}\n", output.ToString());
    }

    [Fact]
    public async Task ProtocolErrorsAreAnsweredAndServingGoesOn()
    {
        // Eight lines: broken JSON, a numeric id, an unknown method, array params, a numeric
        // sessionId, a sessionId of 129 characters, an overlong line, and a good ping.
        var replies = await Run(
            "{not json",
            "{\"id\":7,\"method\":\"ping\"}",
            "{\"id\":\"u\",\"method\":\"explode\"}",
            "{\"id\":\"p\",\"method\":\"ping\",\"params\":[1]}",
            "{\"id\":\"f\",\"method\":\"getState\",\"params\":{\"sessionId\":5}}",
            "{\"id\":\"l\",\"method\":\"getState\",\"params\":{\"sessionId\":\"" + new string('s', 129) + "\"}}",
            new string('x', LineReader.MaxLine + 1),
            "{\"id\":\"after\",\"method\":\"ping\"}");
        // Every line, broken or not, gets exactly one reply.
        Assert.Equal(8, replies.Count);
        foreach (var r in replies.Where(r => (string?)r["id"] != "after"))
        {
            Assert.False((bool)r["ok"]!);
            Assert.Equal("OPC_PROTOCOL_ERROR", (string?)r["error"]!["code"]);
        }
        // Three replies carry no id: those for the unparsable line, for the numeric id, and for
        // the overlong line.
        Assert.Equal(3, replies.Count(r => r["id"] == null));
        Assert.Contains("explode", (string?)Reply(replies, "u")["error"]!["message"]);
        // The overlong line is answered with a message that names the 1 MiB limit.
        Assert.Contains(replies, r => r["id"] == null && ((string?)r["error"]!["message"])!.Contains("1 MiB"));
        // The final ping succeeds, so errors on earlier lines do not stop serving.
        Assert.True((bool)Reply(replies, "after")["ok"]!);
    }
}
