/*
 * Adapts an OPC DA server, reached through a late-bound OPC Automation COM wrapper, to
 * IOpcDaAdapter, supporting only server listing, connecting, browsing and synchronous device
 * reads. The constructor keeps the first wrapper ProgID that yields an instance, and Connect must
 * come before Browse and Read. Browse reuses one lazily created browser, and Read lazily creates a
 * single group named "bridge" and caches one wrapper item per ItemId. Dispose disconnects and
 * releases every cached COM object, while Subscribe and Write throw, Unsubscribe does nothing and
 * the events drop their handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using OpcDaBridge.Interop;

namespace OpcDaBridge
{
    /// <summary>
    /// Drives a server through an OPC Automation wrapper (OPCDAAuto.dll), whose flat COM classes
    /// are called late-bound. Writes, subscriptions and async events need the OPC DA custom
    /// interfaces (<see cref="CustomOpcDaAdapter"/>) and are reported as OPC_NOT_SUPPORTED here
    /// rather than faked.
    /// </summary>
    public sealed class AutomationOpcDaAdapter : IOpcDaAdapter, IDisposable
    {
        dynamic server;
        dynamic browser, groups, group, items;
        /// <summary>
        /// Maps each ItemId to its wrapper item, so an ID is added to the group only on its first
        /// read; the items are released in Dispose.
        /// </summary>
        readonly Dictionary<string, dynamic> opcItems = new Dictionary<string, dynamic>();
        /// <summary>
        /// Client handle counter, pre-incremented on each add, so the first item gets handle 1.
        /// </summary>
        int nextHandle;

        public static readonly string[] DefaultWrappers = { "OPC.Automation.1", "OPC.SiemensDAAuto.1" };
        public string WrapperProgId { get; }

        /// <summary>
        /// Handlers are discarded because this path never raises events.
        /// </summary>
        public event Action<string> Faulted { add { } remove { } }
        public event Action<IReadOnlyList<RawSample>> DataChanged { add { } remove { } }

        public IReadOnlyList<RawSample> Subscribe(IReadOnlyList<string> itemIds, int updateRateMs)
            => throw new OpcException("OPC_NOT_SUPPORTED", "subscriptions need the OPC DA custom interfaces; the " + WrapperProgId + " path reads only");

        public void Unsubscribe(IReadOnlyList<string> itemIds) { }

        public IReadOnlyList<OpcException> Write(IReadOnlyList<string> itemIds, IReadOnlyList<JsonNode> values)
            => throw new OpcException("OPC_NOT_SUPPORTED", "writes need the OPC DA custom interfaces; the " + WrapperProgId + " path reads only");

        /// <param name="wrappers">ProgIDs to try in order; default OPC.Automation.1 then OPC.SiemensDAAuto.1</param>
        public AutomationOpcDaAdapter(IEnumerable<string> wrappers = null)
        {
            string lastError = null;
            // A null list falls back to the defaults; a ProgID with no registered type is skipped
            // without recording an error.
            foreach (var progId in wrappers ?? DefaultWrappers)
            {
                var t = Compat.TypeFromProgID(progId);
                if (t == null) continue;
                // The first successful creation returns with WrapperProgId set; a failed creation
                // records its message and the loop tries the next ProgID.
                try { server = Activator.CreateInstance(t); WrapperProgId = progId; return; }
                catch (Exception e) { lastError = progId + ": " + e.Message; }
            }
            // Only the last creation failure is reported; if no ProgID resolved to a type,
            // lastError is null and the suffix is empty.
            throw new OpcException("OPC_COMPONENT_MISSING",
                "no OPC Automation wrapper registered (tried " + string.Join(", ", wrappers ?? DefaultWrappers) + ")" +
                (lastError == null ? "" : "; " + lastError));
        }

        public string[] ListServers(string host)
        {
            var arr = (Array)server.GetOPCServers(host);
            // Names are sorted and deduplicated ignoring case, as on the custom path.
            var list = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // COM arrays need not start at 0, so the real bounds are used; for B, a, A the
            // case-insensitive set keeps the first "a" and returns a, B.
            for (int i = arr.GetLowerBound(0); i <= arr.GetUpperBound(0); i++)
                list.Add(Convert.ToString(arr.GetValue(i)));
            return list.ToArray();
        }

        public void Connect(string progId, string host) { server.Connect(progId, host); }

        public IReadOnlyList<BrowseItem> Browse(string parentId)
        {
            if (browser == null) browser = server.CreateBrowser();
            var b = browser;
            // The browser position persists between calls, so each browse resets to the root and
            // walks the dotted segments, e.g. "Dev.Tags" moves down Dev, then Tags.
            b.MoveToRoot();
            if (!string.IsNullOrEmpty(parentId))
                foreach (var seg in parentId.Split('.')) b.MoveDown(seg);
            var result = new List<BrowseItem>();

            b.ShowBranches();
            int branches = b.Count;
            var branchNames = new List<string>();
            // The wrapper's collection is indexed from 1.
            for (int i = 1; i <= branches; i++) branchNames.Add((string)b.Item(i));
            foreach (var name in branchNames)
                result.Add(new BrowseItem(ItemId(b, name, parentId), name, true));

            // Switching to leaves replaces the browser's current listing, so the branch names must
            // already be copied out.
            b.ShowLeafs();
            int leaves = b.Count;
            var leafNames = new List<string>();
            for (int i = 1; i <= leaves; i++) leafNames.Add((string)b.Item(i));
            foreach (var name in leafNames)
                result.Add(new BrowseItem(ItemId(b, name, parentId), name, false));
            return result;
        }

        /// <summary>
        /// The wrapper's browser returns branch/leaf *names*; the full ItemId comes from the
        /// server (GetItemID) or, when the wrapper does not expose that, the parent path joined
        /// with the name - which is how browse-then-read round-trips on the portable wrapper.
        /// </summary>
        static string ItemId(dynamic b, string name, string parentId)
        {
            // When GetItemID fails, parent "Dev" and name "T1" give "Dev.T1", and at the root the
            // result is just "T1".
            try { return (string)b.GetItemID(name); }
            catch (System.Runtime.InteropServices.COMException)
            { return string.IsNullOrEmpty(parentId) ? name : parentId + "." + name; }
        }

        public IReadOnlyList<RawSample> Read(IReadOnlyList<string> itemIds)
        {
            // The group and its item collection are created on the first Read and reused
            // afterwards.
            if (group == null)
            {
                groups = server.OPCGroups;
                group = groups.Add("bridge");
                items = group.OPCItems;
            }
            var result = new List<RawSample>();
            foreach (var id in itemIds)
            {
                try
                {
                    if (!opcItems.TryGetValue(id, out var item))
                    {
                        // If AddItem throws, nothing is cached, so a later Read tries to add the
                        // ID again.
                        item = items.AddItem(id, ++nextHandle);
                        opcItems[id] = item;
                    }
                    object value = null, quality = null, timestamp = null;
                    // OPC_DS_DEVICE asks for the value from the device rather than the server
                    // cache.
                    item.Read(Opc.OPC_DS_DEVICE, ref value, ref quality, ref timestamp);
                    // A timestamp that is not a DateTime is replaced with the current UTC time.
                    result.Add(new RawSample(id, value, Convert.ToInt32(quality),
                        timestamp is DateTime dt ? dt : DateTime.UtcNow));
                }
                catch (Exception e)
                {
                    // Any failure becomes a quality-0 sample for that ID, mapped to an error that
                    // defaults to OPC_ITEM_NOT_FOUND, so one bad ID does not fail the batch.
                    result.Add(new RawSample(id, null, 0, DateTime.UtcNow, ComErrors.Map(e, "OPC_ITEM_NOT_FOUND")));
                }
            }
            return result;
        }

        public void Dispose()
        {
            // Disconnect errors are swallowed so that the COM releases below still run.
            try { if (server != null) server.Disconnect(); } catch (Exception) { }
            foreach (var v in opcItems.Values) Release(v);
            opcItems.Clear();
            Release(items); Release(group); Release(groups); Release(browser); Release(server);
            // With the fields nulled and the cache cleared, a second Dispose skips Disconnect and
            // releases nothing.
            items = group = groups = browser = server = null;
        }

        static void Release(object o)
        {
            // Nulls and non-COM objects are skipped; FinalReleaseComObject drops all of the
            // runtime's references to the COM object at once.
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o);
        }
    }
}
