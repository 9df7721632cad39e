using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OpcDaBridge.Interop
{
    /// <summary>The OPC DA constants this bridge uses, plus the server list CLSID and the server category GUIDs.</summary>
    internal static class Opc
    {
        /// <summary>
        /// Passed to the server as-is; the values must match the OPC DA enumerations.
        /// </summary>
        public const int OPC_NS_HIERARCHIAL = 1;
        public const int OPC_NS_FLAT = 2;

        public const int OPC_BROWSE_UP = 1;
        public const int OPC_BROWSE_DOWN = 2;
        public const int OPC_BROWSE_TO = 3;

        public const int OPC_BRANCH = 1;
        public const int OPC_LEAF = 2;
        public const int OPC_FLAT = 3;

        public const int OPC_DS_CACHE = 1;
        public const int OPC_DS_DEVICE = 2;

        public const int LOCALE_SYSTEM_DEFAULT = 0x0800;

        /// <summary>VariantClear is in oleaut32, not ole32.</summary>
        [DllImport("oleaut32.dll", PreserveSig = true)]
        public static extern int VariantClear(IntPtr pvarg);

        /// <summary>CLSID_OpcServerList — fixed across all OPC versions.</summary>
        public static readonly Guid CLSID_OpcServerList = new Guid("13486D51-4821-11D2-A494-3CB306C10000");

        /// <summary>The OPC DA server categories: 1.0, 2.0 and 3.0.</summary>
        public static readonly Guid[] CATID_OPCDAServers = new Guid[]
        {
            new Guid("63D5F430-CFE4-11d1-B2C8-0060083BA1FB"),
            new Guid("63D5F432-CFE4-11d1-B2C8-0060083BA1FB"),
            new Guid("CC603642-66D7-48f1-B69A-B625E73652D7"),
        };
    }

    /// <summary>
    /// The connection sink: an ordinary managed object presenting the two connection points' interfaces.
    /// Every exception is caught: a throw escaping into native code would abort the caller.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class OpcCallbackSink : IOPCDataCallback, IOPCShutdown
    {
        /// <summary>The live-value handler: receives the data-change arrays exactly as the server passed them.</summary>
        internal delegate void DataHandler(int count, IntPtr clientHandles, IntPtr values, IntPtr qualities, IntPtr timestamps, IntPtr errors);

        private readonly DataHandler data;
        private readonly Action<string> shutdown;

        internal OpcCallbackSink(DataHandler data, Action<string> shutdown)
        {
            this.data = data;
            this.shutdown = shutdown;
        }

        /// <summary>
        /// The arrays belong to the server and are valid only during this call, so the handler must
        /// copy what it needs before returning.
        /// </summary>
        public int OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                                int dwCount, IntPtr phClientItems, IntPtr pvValues, IntPtr pwQualities,
                                IntPtr pftTimeStamps, IntPtr pErrors)
        {
            try { data(dwCount, phClientItems, pvValues, pwQualities, pftTimeStamps, pErrors); }
            catch (Exception e) { Console.Error.WriteLine("OnDataChange failed: " + e.Message); }
            // S_OK is returned even when the handler throws, so the server is never told of a
            // client-side failure.
            return 0;
        }

        /// <summary>
        /// Async read, write and cancel completions are not used; each is acknowledged with S_OK.
        /// </summary>
        public int OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                                  int dwCount, IntPtr phClientItems, IntPtr pvValues, IntPtr pwQualities,
                                  IntPtr pftTimeStamps, IntPtr pErrors) { return 0; }
        public int OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount,
                                   IntPtr pClienthandles, IntPtr pErrors) { return 0; }
        public int OnCancelComplete(int dwTransid, int hGroup) { return 0; }

        public int ShutdownRequest(string szReason)
        {
            // A blank or missing reason becomes a fixed text; any other reason is trimmed.
            try { shutdown(string.IsNullOrWhiteSpace(szReason) ? "the server is shutting down" : szReason.Trim()); }
            catch (Exception e) { Console.Error.WriteLine("ShutdownRequest failed: " + e.Message); }
            return 0;
        }
    }
}
