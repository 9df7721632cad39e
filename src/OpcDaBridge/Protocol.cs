using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpcDaBridge
{
    /// <summary>
    /// One navigation step: the item id, its display name and whether it has children.
    /// </summary>
    public sealed record BrowseItem(string ItemId, string DisplayName, bool HasChildren);

    /// <summary>
    /// One read result. <c>Error</c> set ⇔ this item failed: <c>value=null</c>,
    /// <c>quality=0</c>, <c>timestamp</c>=now, plus an "error" object. Error items sit
    /// alongside good ones and never abort the read.
    /// </summary>
    public sealed record RawSample(string ItemId, object Value, int Quality, DateTime Timestamp,
        OpcException Error = null);

    /// <summary>
    /// Newline-framed reader: an inbound line is capped at <see cref="MaxLine"/> characters and an
    /// over-long line is REJECTED — returned as <c>TooLong</c>, never the beginning of it handed to
    /// the parser. Blank lines are skipped; an unterminated final line is a normal line at EOF;
    /// \r\n behaves as \n.
    /// </summary>
    public sealed class LineReader
    {
        /// <summary>
        /// Returned in place of the text of any line longer than MaxLine, so the caller can answer
        /// that line with an error and keep reading.
        /// </summary>
        public const string TooLong = "\0too-long";
        /// <summary>
        /// Counted in UTF-16 chars, not bytes, and a trailing \r counts before it is trimmed. A
        /// line of exactly MaxLine chars passes; one more char rejects it.
        /// </summary>
        public const int MaxLine = 1_048_576;

        private readonly TextReader reader;
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// One read can hold several lines; the extras wait here and are handed out, in order,
        /// before the next read.
        /// </summary>
        private readonly Queue<string> ready = new Queue<string>();
        private readonly char[] buf = new char[8192];
        private bool overflow;

        public LineReader(TextReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// The next line; <see cref="TooLong"/> for a rejected over-long line; null at EOF.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ReadLineAsync()
        {
            while (true)
            {
                if (ready.Count > 0) return ready.Dequeue();
                int n = await reader.ReadAsync(buf, 0, buf.Length);
                if (n == 0)
                {
                    // An over-long final line with no newline still yields exactly one TooLong at
                    // EOF.
                    if (overflow) { overflow = false; sb.Clear(); return TooLong; }
                    if (sb.Length > 0) { string tail = sb.ToString(); sb.Clear(); return tail; }
                    return null; // EOF
                }
                for (int i = 0; i < n; i++)
                {
                    char c = buf[i];
                    if (c == '\n')
                    {
                        // An over-long line is reported once, at its newline; none of its text is
                        // kept.
                        if (overflow) ready.Enqueue(TooLong);
                        else
                        {
                            // All trailing \r are removed, so a line of only \r counts as blank
                            // and is skipped below.
                            string line = sb.ToString().TrimEnd('\r');
                            if (line.Length > 0) ready.Enqueue(line);
                        }
                        overflow = false;
                        sb.Clear();
                        continue;
                    }
                    // While latched, every char up to the next newline is dropped.
                    if (overflow) continue;
                    sb.Append(c);
                    // Reject BEFORE the line reaches the parser. Latch once and release the
                    // memory, so the rest of an over-long line is not buffered.
                    if (sb.Length > MaxLine) { overflow = true; sb.Clear(); }
                }
            }
        }
    }

    /// <summary>
    /// The single-threaded apartment. Every call into a server object runs here, in order.
    /// </summary>
    public sealed class StaThread
    {
        /// <summary>
        /// Unbounded, so Add never blocks the caller; jobs run strictly in the order added.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<Action> queue
            = new System.Collections.Concurrent.BlockingCollection<Action>();
        private readonly System.Threading.Thread thread;

        public StaThread()
        {
            thread = new System.Threading.Thread(() =>
            {
                // GetConsumingEnumerable ends once the queue is completed AND drained — so work
                // queued before Stop still runs, and everything queued after it fails fast in Submit.
                foreach (Action job in queue.GetConsumingEnumerable()) job();
            })
            {
                // A background thread, so a job still running after Stop's Join times out cannot
                // keep the process alive.
                IsBackground = true,
                Name = "opc-sta",
            };
            // The apartment state must be set before Start; it cannot change afterwards.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }

        public System.Threading.Tasks.Task<T> Submit<T>(Func<T> work)
        {
            // Continuations run off the apartment thread, so an awaiting caller's code never runs
            // inline on it and stalls later jobs.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<T>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                queue.Add(() =>
                {
                    // A failing job faults only its own task; the loop goes on to the next job.
                    try { tcs.SetResult(work()); }
                    catch (Exception e) { tcs.SetException(e); }
                });
            }
            catch (InvalidOperationException)
            {
                // The queue was completed by Stop: the apartment is shutting down.
                tcs.SetException(new OpcException("OPC_DISCONNECTED", "sidecar is shutting down"));
            }
            return tcs.Task;
        }

        public void Stop(TimeSpan wait)
        {
            queue.CompleteAdding();
            // Returns after the timeout even if queued jobs have not finished.
            thread.Join(wait);
        }
    }

    /// <summary>
    /// OPC VARIANT ⇄ JSON value mapping.
    /// </summary>
    public static class ValueMapper
    {
        /// <summary>yyyy-MM-dd'T'HH:mm:ss.fff'Z' — always three milliseconds, never trims.</summary>
        public const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        // The VARIANT type codes used below.
        private static class VarType
        {
            public const int EMPTY = 0;
            public const int I2 = 2;
            public const int I4 = 3;
            public const int R4 = 4;
            public const int R8 = 5;
            public const int CY = 6;
            public const int DATE = 7;
            public const int BSTR = 8;
            public const int BOOL = 11;
            public const int VARIANT = 12;
            public const int I1 = 16;
            public const int UI1 = 17;
            public const int UI2 = 18;
            public const int UI4 = 19;
            public const int I8 = 20;
            public const int UI8 = 21;
            public const int INT = 22;
            public const int UINT = 23;
            public const int ARRAY = 0x2000;
        }

        /// <summary>
        /// A DateTime of Kind Unspecified is treated as local time by ToUniversalTime.
        /// </summary>
        public static string Iso(DateTime t) =>
            t.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture);

        public static string QualityKind(int quality)
        {
            // Only bits 0xC0 decide: 0xC0 gives good, 0x44 gives uncertain (0x44 & 0xC0 = 0x40),
            // and 0x18 or 0x80 gives bad.
            if ((quality & 0xC0) == 0xC0) return "good";
            if ((quality & 0xC0) == 0x40) return "uncertain";
            return "bad";
        }

        /// <summary>
        /// A FILETIME as a UTC time. A stamp of 0 or beyond the range of <see cref="DateTime"/>
        /// is not a request failure, so it degrades to "received now".
        /// </summary>
        public static DateTime FileTime(long ft)
        {
            // FromFileTimeUtc throws for negative or too-large values; this guard keeps one bad
            // stamp from failing the whole read.
            if (ft <= 0 || ft > DateTime.MaxValue.ToFileTimeUtc()) return DateTime.UtcNow;
            return DateTime.FromFileTimeUtc(ft);
        }

        /// <summary>
        /// A read value as JSON. Empty/null is JSON null; a complex type gets the minimal
        /// <code>{"kind":"unsupported_complex","vt":N}</code>; a non-finite float is
        /// unrepresentable and takes the same branch.
        /// </summary>
        public static JsonNode Map(object v)
        {
            if (v == null) return null; // VT_EMPTY
            switch (v)
            {
                case bool b: return JsonValue.Create(b);
                // These all fit exactly in a double, so they stay JSON numbers.
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                    return JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                case long l: return JsonValue.Create(l.ToString(CultureInfo.InvariantCulture)); // string — double loses 2^53
                // Same string form as long: 9007199254740993 would come back as 9007199254740992
                // through a double.
                case ulong l: return JsonValue.Create(l.ToString(CultureInfo.InvariantCulture));
                // NaN or ±Infinity is reported as unsupported_complex with vt 4 (8-byte floats: vt
                // 5), not as a number.
                case float f: return IsFinite(f) ? JsonValue.Create((double)f) : Unsupported(VarType.R4);
                case double d: return IsFinite(d) ? JsonValue.Create(d) : Unsupported(VarType.R8);
                // Currency goes through double, so digits beyond double precision are rounded.
                case decimal m: return JsonValue.Create((double)m);
                case string s: return JsonValue.Create(s);
                case DateTime t: return JsonValue.Create(Iso(t));
                // byte[] is matched here, so it never reaches the array branch of Vt.
                case byte[] a: return new JsonObject { ["kind"] = "bytes", ["base64"] = Convert.ToBase64String(a) };
                default: return Unsupported(Vt(v));
            }
        }

        private static bool IsFinite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

        private static JsonNode Unsupported(int vt) =>
            new JsonObject { ["kind"] = "unsupported_complex", ["vt"] = vt };

        // The VT reported for an unsupported value: an array carries the array flag PLUS the
        // element type.
        private static int Vt(object v)
        {
            switch (v)
            {
                case null: return VarType.EMPTY;
                // For example int[] gives 0x2000 | 3 = 0x2003. A nested array or unlisted element
                // type contributes 0, giving 0x2000.
                case Array a: return VarType.ARRAY | Vt(a.GetType().GetElementType());
                case Type t: return VtOfType(t);
                default: return VtOfType(v.GetType());
            }
        }

        // The VT a declared .NET TYPE would carry, without the array flag.
        private static int Vt(Type t) => VtOfType(t);

        /// <summary>
        /// INT and UINT are never returned: int and uint map to I4 and UI4. Unlisted types give
        /// EMPTY (0).
        /// </summary>
        private static int VtOfType(Type t)
        {
            if (t == typeof(short)) return VarType.I2;
            if (t == typeof(int)) return VarType.I4;
            if (t == typeof(float)) return VarType.R4;
            if (t == typeof(double)) return VarType.R8;
            if (t == typeof(decimal)) return VarType.CY;
            if (t == typeof(DateTime)) return VarType.DATE;
            if (t == typeof(string)) return VarType.BSTR;
            if (t == typeof(bool)) return VarType.BOOL;
            if (t == typeof(object)) return VarType.VARIANT;
            if (t == typeof(sbyte)) return VarType.I1;
            if (t == typeof(byte)) return VarType.UI1;
            if (t == typeof(ushort)) return VarType.UI2;
            if (t == typeof(uint)) return VarType.UI4;
            if (t == typeof(long)) return VarType.I8;
            if (t == typeof(ulong)) return VarType.UI8;
            return VarType.EMPTY;
        }

        // The integer VTs Coerce handles, keyed by VT → (label, min, max, converter).
        private static readonly Dictionary<int, (string Name, decimal Min, decimal Max, Func<decimal, object> Conv)> Ints =
            new Dictionary<int, (string, decimal, decimal, Func<decimal, object>)>
            {
                // The range check in Coerce runs before these explicit casts, which throw outside
                // their range. Name is the label in the error text; INT/UINT reuse the
                // INT32/UINT32 bounds.
                [VarType.I1] = ("INT8", sbyte.MinValue, sbyte.MaxValue, d => (sbyte)d),
                [VarType.UI1] = ("UINT8", decimal.Zero, byte.MaxValue, d => (byte)d),
                [VarType.I2] = ("INT16", short.MinValue, short.MaxValue, d => (short)d),
                [VarType.UI2] = ("UINT16", decimal.Zero, ushort.MaxValue, d => (ushort)d),
                [VarType.I4] = ("INT32", int.MinValue, int.MaxValue, d => (int)d),
                [VarType.INT] = ("INT32", int.MinValue, int.MaxValue, d => (int)d),
                [VarType.UI4] = ("UINT32", decimal.Zero, uint.MaxValue, d => (uint)d),
                [VarType.UINT] = ("UINT32", decimal.Zero, uint.MaxValue, d => (uint)d),
                [VarType.I8] = ("INT64", long.MinValue, long.MaxValue, d => (long)d),
                [VarType.UI8] = ("UINT64", decimal.Zero, ulong.MaxValue, d => (ulong)d),
            };

        /// <summary>
        /// Converts a JSON node to the CLR object a <code>Value</code> parameter carries:
        /// convert-or-error, never a silent clamp, never a guessed VT — a node that does not
        /// convert cleanly to the item's VT is <c>OPC_BAD_VALUE</c>.
        /// </summary>
        public static object Coerce(JsonNode node, int vt)
        {
            // A JSON object, array or null is rejected before any VT is considered.
            if (!(node is JsonValue jv)) throw Bad("value must be a JSON boolean, number or string");
            switch (vt)
            {
                // With no declared VT the value is written in its natural form: bool, double or
                // string.
                case VarType.EMPTY: return Natural(jv);
                case VarType.BOOL:
                    // Accepts true/false, 0/1 (1.0 counts as 1) and strings such as "true" or "0";
                    // 2 or "yes" is OPC_BAD_VALUE.
                    decimal raw = Dec(jv);
                    if (raw == 1) return true;
                    if (raw == 0) return false;
                    throw Bad(raw + " is not a BOOL (true/false or 0/1)");
                case VarType.R4:
                    double f = Dbl(jv);
                    // The float cast would turn 1e39 into Infinity instead of failing, so range is
                    // checked first. Rounding within range is accepted.
                    if (Math.Abs(f) > float.MaxValue) throw Bad(f + " is out of range for REAL32");
                    return (float)f;
                case VarType.R8:
                    return Dbl(jv);
                case VarType.BSTR:
                    // Non-strings are formatted invariantly: true becomes "True", 1.5 becomes
                    // "1.5".
                    return jv.TryGetValue<string>(out string s) ? s : Convert.ToString(Natural(jv), CultureInfo.InvariantCulture);
                case VarType.DATE:
                    // Text without an offset is read as UTC, then converted to local time for the
                    // written DATE.
                    if (jv.TryGetValue<string>(out string text)
                        && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
                        return t.ToLocalTime();
                    throw Bad("DATE takes an ISO-8601 string");
                default:
                    // Fixed-width integer VTs: whole numbers within the VT's own range only.
                    if (Ints.TryGetValue(vt, out var i))
                    {
                        decimal d = Dec(jv);
                        // Fractions are rejected, not truncated: 3.5 fails for any integer VT, and
                        // 40000 fails for INT16.
                        if (d != decimal.Truncate(d) || d < i.Min || d > i.Max)
                            throw Bad(d.ToString(CultureInfo.InvariantCulture) + " is out of range for " + i.Name);
                        return i.Conv(d);
                    }
                    // A VT outside this table, for example CY or any array, gets a distinct code
                    // from a bad value.
                    throw new OpcException("OPC_UNSUPPORTED_TYPE",
                        "VT " + vt + " items cannot be written");
            }
        }

        private static OpcException Bad(string message) => new OpcException("OPC_BAD_VALUE", message);

        private static object Natural(JsonValue v)
        {
            // bool is tried first, so true stays a bool and never becomes 1.
            if (v.TryGetValue<bool>(out bool b)) return b;
            if (v.TryGetValue<double>(out double d)) return d;
            if (v.TryGetValue<string>(out string s)) return s;
            throw Bad("not a scalar");
        }

        private static decimal Dec(JsonValue v)
        {
            if (v.TryGetValue<bool>(out bool b)) return b ? 1 : 0;
            // A number beyond decimal's range (about ±7.9e28) fails here and ends in
            // OPC_BAD_VALUE.
            if (v.TryGetValue<decimal>(out decimal d)) return d;
            if (v.TryGetValue<string>(out string s))
            {
                string trimmed = s.Trim();
                if (bool.TryParse(trimmed, out bool sb)) return sb ? 1 : 0;
                if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal sd)) return sd;
            }
            throw Bad(v.ToJsonString() + " is not a number in range");
        }

        private static double Dbl(JsonValue v)
        {
            // Starts as NaN so an unmatched node fails the check below. Strings such as "NaN" or
            // "Infinity" parse but are rejected there too.
            double r = double.NaN;
            if (v.TryGetValue<bool>(out bool b)) r = b ? 1 : 0;
            else if (v.TryGetValue<double>(out double d)) r = d;
            else if (v.TryGetValue<string>(out string s)
                     && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double sd)) r = sd;
            if (!IsFinite(r)) throw Bad(v.ToJsonString() + " is not a finite number");
            return r;
        }

        /// <summary>
        /// The wire object for one read sample, error variant included: good/uncertain items carry
        /// the mapped value, quality, its kind and a timestamp; items that failed get the null value,
        /// quality 0, now(), and an "error" object (<c>code</c>, <c>message</c>, <c>hresult</c> only
        /// when present).
        /// </summary>
        public static JsonObject Sample(RawSample s)
        {
            var o = new JsonObject { ["itemId"] = s.ItemId };
            if (s.Error != null)
            {
                o["value"] = null;
                o["quality"] = 0;
                o["qualityKind"] = "bad";
                // Failed items always get the current time; the sample's own Timestamp is not
                // used.
                o["timestamp"] = Iso(DateTime.UtcNow);
                var err = new JsonObject { ["code"] = s.Error.Code, ["message"] = s.Error.Message };
                if (s.Error.Hresult != null) err["hresult"] = s.Error.Hresult;
                o["error"] = err;
                return o;
            }
            o["value"] = Map(s.Value);
            o["quality"] = s.Quality;
            o["qualityKind"] = QualityKind(s.Quality);
            o["timestamp"] = Iso(s.Timestamp);
            // A sample with no value still keeps the server's quality, but carries an error. X4
            // pads to four digits: 0xC0 shows as 0x00C0.
            if (s.Value == null)
                o["error"] = new JsonObject
                {
                    ["code"] = "OPC_BAD_QUALITY",
                    ["message"] = "no value (VT_EMPTY), quality 0x" + s.Quality.ToString("X4"),
                };
            return o;
        }
    }
}
