/*
 * Checks, without any process or server, the rules the bridge is built on. LineReader splits input
 * into lines and marks lines that are too long. ValueMapper turns server values into JSON, turns
 * JSON into a given VARIANT type, and builds samples with a quality kind. ComErrors turns
 * exceptions into OPC error codes by HRESULT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using OpcDaBridge;
using Xunit;

namespace OpcDaBridge.Tests;

// The rules the jobs rest on: line framing, value mapping and HRESULT mapping.
public class RuleTests
{
    /// <summary>
    /// Collects lines until ReadLineAsync returns null at end of input.
    /// </summary>
    private static async Task<List<string?>> Lines(string text)
    {
        var reader = new LineReader(new StringReader(text));
        var lines = new List<string?>();
        string? line;
        while ((line = await reader.ReadLineAsync()) != null) lines.Add(line);
        return lines;
    }

    [Fact]
    public async Task LineReaderFramesLines()
    {
        // CRLF and LF both end a line, empty lines are skipped, and a last line without a newline
        // is still returned.
        Assert.Equal(new[] { "a", "b", "c" }, await Lines("a\r\n\n\r\nb\nc"));
        var max = new string('m', LineReader.MaxLine);
        // A line of exactly MaxLine characters is kept. One more character turns the line into the
        // TooLong marker, and reading then goes on with "z".
        Assert.Equal(new[] { max, LineReader.TooLong, "z" }, await Lines(max + "\n" + max + "m\nz\n"));
        // An overlong line cut off by end of input, with no newline, still yields TooLong.
        Assert.Equal(new[] { LineReader.TooLong }, await Lines(max + "mm"));
    }

    [Fact]
    public void MapTurnsValuesIntoJson()
    {
        Assert.Null(ValueMapper.Map(null!));
        Assert.Equal("true", ValueMapper.Map(true).ToJsonString());
        Assert.Equal("-7", ValueMapper.Map((short)-7).ToJsonString());
        // 9007199254740993 is 2^53+1, past the range where a double holds every integer exactly,
        // and it comes back as a JSON string.
        Assert.Equal("\"9007199254740993\"", ValueMapper.Map(9007199254740993L).ToJsonString());
        Assert.Equal("1.5", ValueMapper.Map(1.5f).ToJsonString());
        // NaN has no JSON number, so it is reported as unsupported with vt 5, which is VT_R8.
        Assert.Equal("{\"kind\":\"unsupported_complex\",\"vt\":5}", ValueMapper.Map(double.NaN).ToJsonString());
        // 8195 is 0x2003, VT_ARRAY with VT_I4, so an int array is not mapped.
        Assert.Equal("{\"kind\":\"unsupported_complex\",\"vt\":8195}", ValueMapper.Map(new[] { 1, 2 }).ToJsonString());
        // A byte array is sent as base64 ("AQI=" encodes bytes 1 and 2).
        Assert.Equal("{\"kind\":\"bytes\",\"base64\":\"AQI=\"}", ValueMapper.Map(new byte[] { 1, 2 }).ToJsonString());
        // UTC times are written in ISO form with milliseconds and a Z suffix.
        Assert.Equal("\"2024-01-02T03:04:05.600Z\"",
            ValueMapper.Map(new DateTime(2024, 1, 2, 3, 4, 5, 600, DateTimeKind.Utc)).ToJsonString());
    }

    // Values as the wire gives them: parsed from JSON text.
    private static object Coerce(string json, int vt) => ValueMapper.Coerce(JsonNode.Parse(json)!, vt);

    [Fact]
    public void CoerceConvertsOrRefuses()
    {
        // The second argument is a VARIANT type: 11 is VT_BOOL, 2 VT_I2, 4 VT_R4, 8 VT_BSTR and 0
        // VT_EMPTY. Numbers and numeric strings both convert, true becomes "True" for a string,
        // and VT_EMPTY gives a double.
        Assert.Equal(true, Coerce("1", 11));
        Assert.Equal(false, Coerce("\"false\"", 11));
        Assert.Equal((short)-5, Coerce("-5", 2));
        Assert.Equal(2.5f, Coerce("\"2.5\"", 4));
        Assert.Equal("True", Coerce("true", 8));
        Assert.Equal(3.0, Coerce("3", 0));
        // Each pair is refused. Examples: 2 is no bool, 40000 is above the VT_I2 maximum of 32767,
        // 3.5 is no integer for VT_I4, 1e39 is above the float range for VT_R4, and "yes" is no
        // bool.
        foreach (var (json, vt) in new[] { ("2", 11), ("40000", 2), ("3.5", 3), ("1e39", 4), ("\"NaN\"", 5), ("[1]", 3), ("\"yes\"", 11) })
            Assert.Equal("OPC_BAD_VALUE", Assert.Throws<OpcException>(() => Coerce(json, vt)).Code);
        // VT_CY (6) is refused with a different code: the type is unsupported, not the value bad.
        Assert.Equal("OPC_UNSUPPORTED_TYPE", Assert.Throws<OpcException>(() => Coerce("1", 6)).Code);
    }

    [Fact]
    public void SampleAndQualityKind()
    {
        // 0x44 counts as uncertain, 0x18 and 0x80 both count as bad.
        Assert.Equal(new[] { "good", "uncertain", "bad", "bad" },
            new[] { 0xC0, 0x44, 0x18, 0x80 }.Select(ValueMapper.QualityKind));
        var t = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Without an error, the sample carries the value, the raw quality number, its kind and a
        // UTC timestamp with milliseconds.
        Assert.Equal("{\"itemId\":\"a\",\"value\":12,\"quality\":192,\"qualityKind\":\"good\",\"timestamp\":\"2024-01-02T03:04:05.000Z\"}",
            ValueMapper.Sample(new RawSample("a", 12, 0xC0, t)).ToJsonString());
        // A null value with uncertain quality keeps its quality kind but gets the error
        // OPC_BAD_QUALITY.
        var empty = ValueMapper.Sample(new RawSample("b", null!, 0x40, t));
        Assert.Equal("uncertain", (string?)empty["qualityKind"]);
        Assert.Equal("OPC_BAD_QUALITY", (string?)empty["error"]!["code"]);
        // With an error, value 5 and quality 0xC0 are dropped: value is null and quality is 0.
        var failed = ValueMapper.Sample(new RawSample("c", 5, 0xC0, t, new OpcException("OPC_ITEM_NOT_FOUND", "gone", "0xC0040007")));
        Assert.Null(failed["value"]);
        Assert.Equal(0, (int)failed["quality"]!);
        Assert.Equal("{\"code\":\"OPC_ITEM_NOT_FOUND\",\"message\":\"gone\",\"hresult\":\"0xC0040007\"}", failed["error"]!.ToJsonString());
    }

    [Fact]
    public void ComErrorsMapHresults()
    {
        // The message is padded with spaces so that the trimming checked below shows.
        OpcException Map(uint hr) => ComErrors.Map(new COMException(" text ", unchecked((int)hr)), "FALLBACK");
        Assert.Equal("OPC_SERVER_NOT_FOUND", Map(0x80040154).Code);
        Assert.Equal("OPC_SERVER_NOT_FOUND", Map(0x800401F3).Code);
        // 0x800706BA, RPC server unavailable, means a lost connection.
        Assert.Equal("OPC_DISCONNECTED", Map(0x800706BA).Code);
        Assert.Equal("OPC_ACCESS_DENIED", Map(0xC0040006).Code);
        // RPC_E_ACCESS_DENIED is access denied; RPC_E_INVALID_OBJECT (a vanished object) is not.
        Assert.Equal(("OPC_ACCESS_DENIED", "FALLBACK"), (Map(0x8001011B).Code, Map(0x80010114).Code));
        Assert.Equal("OPC_ITEM_NOT_FOUND", Map(0xC0040007).Code);
        Assert.Equal("OPC_BAD_VALUE", Map(0xC0040004).Code);
        var other = Map(0x80004005);
        // An unknown HRESULT gets the fallback code, the trimmed message and the HRESULT as eight
        // hex digits.
        Assert.Equal(("FALLBACK", "text", "0x80004005"), (other.Code, other.Message, other.Hresult));
        // The COMException is found as the inner exception of a plain one.
        var inner = ComErrors.Map(new Exception("outer", new COMException("x", unchecked((int)0x80070005))), "F");
        Assert.Equal(("OPC_ACCESS_DENIED", "0x80070005"), (inner.Code, inner.Hresult));
        var plain = ComErrors.Map(new InvalidOperationException("boom"), "F");
        // An exception with no COMException gets the fallback code and no HRESULT.
        Assert.Equal(("F", null), (plain.Code, plain.Hresult));
        var own = new OpcException("OPC_TIMEOUT", "t");
        // An OpcException is returned as the very same instance, unchanged.
        Assert.Same(own, ComErrors.Map(own, "F"));
    }
}
