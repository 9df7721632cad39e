using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OpcDaBridge.Interop
{
    // The OPC DA 2.05a and OPC Common 1.10 custom interfaces this bridge calls. COM calls by
    // vtable slot, so each interface keeps the specification's method order; methods after the
    // last one called are left out, those before it stay to hold their slots.

    /// <summary>The server browser's enumerator of class IDs.</summary>
    [ComImport, Guid("55C382C8-21C7-4E88-96C1-BECFB1E3F483"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCEnumGUID
    {
        /// <summary>S_OK when celt were fetched, S_FALSE when fewer.</summary>
        [PreserveSig]
        int Next(int celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Guid[] rgelt, out int pceltFetched);
    }

    /// <summary>OPCEnum's server list: the registered servers of a category, and their names.</summary>
    [ComImport, Guid("9DD0B56C-AD9E-43EE-8305-487F3188BF7A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServerList2
    {
        void EnumClassesOfCategories(int cImplemented, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Guid[] rgcatidImpl,
            int cRequired, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Guid[] rgcatidReq, out IOPCEnumGUID ppenumClsid);

        void GetClassDetails(ref Guid clsid, [MarshalAs(UnmanagedType.LPWStr)] out string ppszProgID,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszUserType, [MarshalAs(UnmanagedType.LPWStr)] out string ppszVerIndProgID);

        void CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string szProgId, out Guid clsid);
    }

    [ComImport, Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServer
    {
        void AddGroup([MarshalAs(UnmanagedType.LPWStr)] string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup,
            IntPtr pTimeBias, IntPtr pPercentDeadband, int dwLCID, out int phServerGroup, out int pRevisedUpdateRate,
            ref Guid riid, [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 9)] out object ppUnk);

        void GetErrorString(int dwError, int dwLocale, [MarshalAs(UnmanagedType.LPWStr)] out string ppString);

        void GetGroupByName([MarshalAs(UnmanagedType.LPWStr)] string szName, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppUnk);

        /// <summary>ppServerStatus is an OPCSERVERSTATUS the caller frees.</summary>
        void GetStatus(out IntPtr ppServerStatus);

        void RemoveGroup(int hServerGroup, int bForce);
    }

    [ComImport, Guid("F31DFDE2-07B6-11D2-B2D8-0060083BA1FB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCCommon
    {
        void SetLocaleID(int dwLcid);
        void GetLocaleID(out int pdwLcid);
        void QueryAvailableLocaleIDs(out int pdwCount, out IntPtr pdwLcid);
        void GetErrorString(int dwError, [MarshalAs(UnmanagedType.LPWStr)] out string ppString);
        void SetClientName([MarshalAs(UnmanagedType.LPWStr)] string szName);
    }

    /// <summary>The server's connection point for its shutdown notice.</summary>
    [ComImport, Guid("F31DFDE1-07B6-11D2-B2D8-0060083BA1FB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCShutdown
    {
        [PreserveSig]
        int ShutdownRequest([MarshalAs(UnmanagedType.LPWStr)] string szReason);
    }

    /// <summary>A group's connection point for data changes and async completions.</summary>
    [ComImport, Guid("39C13A70-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCDataCallback
    {
        [PreserveSig]
        int OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount,
            IntPtr phClientItems, IntPtr pvValues, IntPtr pwQualities, IntPtr pftTimeStamps, IntPtr pErrors);

        [PreserveSig]
        int OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount,
            IntPtr phClientItems, IntPtr pvValues, IntPtr pwQualities, IntPtr pftTimeStamps, IntPtr pErrors);

        [PreserveSig]
        int OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, IntPtr pClienthandles, IntPtr pErrors);

        [PreserveSig]
        int OnCancelComplete(int dwTransid, int hGroup);
    }

    [ComImport, Guid("39C13A4F-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCBrowseServerAddressSpace
    {
        /// <summary>1 hierarchical, 2 flat.</summary>
        void QueryOrganization(out int pNameSpaceType);

        /// <summary>1 up, 2 down, 3 to.</summary>
        void ChangeBrowsePosition(int dwBrowseDirection, [MarshalAs(UnmanagedType.LPWStr)] string szString);

        /// <summary>1 branch, 2 leaf, 3 flat; S_FALSE when nothing matches.</summary>
        [PreserveSig]
        int BrowseOPCItemIDs(int dwBrowseFilterType, [MarshalAs(UnmanagedType.LPWStr)] string szFilterCriteria,
            short vtDataTypeFilter, int dwAccessRightsFilter, out IEnumString ppIEnumString);

        void GetItemID([MarshalAs(UnmanagedType.LPWStr)] string szItemDataID, [MarshalAs(UnmanagedType.LPWStr)] out string szItemID);
    }

    [ComImport, Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemMgt
    {
        /// <summary>ppAddResults is an OPCITEMRESULT array, ppErrors an HRESULT array; the caller frees both.</summary>
        void AddItems(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OPCITEMDEF[] pItemArray,
            out IntPtr ppAddResults, out IntPtr ppErrors);

        void ValidateItems(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OPCITEMDEF[] pItemArray,
            int bBlobUpdate, out IntPtr ppValidationResults, out IntPtr ppErrors);

        void RemoveItems(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer, out IntPtr ppErrors);
    }

    [ComImport, Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCSyncIO
    {
        /// <summary>ppItemValues is an OPCITEMSTATE array, ppErrors an HRESULT array; the caller frees both.</summary>
        void Read(int dwSource, int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] phServer,
            out IntPtr ppItemValues, out IntPtr ppErrors);

        /// <summary>pItemValues is a VARIANT array of dwCount.</summary>
        void Write(int dwCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer, IntPtr pItemValues,
            out IntPtr ppErrors);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPCITEMDEF
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string szAccessPath;
        [MarshalAs(UnmanagedType.LPWStr)] public string szItemID;
        public int bActive;
        public int hClient;
        public int dwBlobSize;
        public IntPtr pBlob;
        public short vtRequestedDataType;
        public short wReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMRESULT
    {
        public int hServer;
        public short vtCanonicalDataType;
        public short wReserved;
        public int dwAccessRights;
        public int dwBlobSize;
        public IntPtr pBlob;
    }
}
