/*
 * Wraps a native status window from the libZaldeVioUISupportShim library and bridges its C
 * callbacks to managed delegates. The constructor stores the caller's managed handlers, wraps the
 * updater and crash-report handlers in Cdecl delegates, and passes their function pointers to
 * GCMakeStatusWindow. Native code then calls back into _AsyncStartUpdater and _SendCrashReport,
 * which turn byte buffers into strings with StringCopy.fromCString before calling the managed
 * handlers. Dispose deletes the native instance and only then drops the delegate references.
 */
using System;
using System.Runtime.InteropServices;
using SharedCS;

namespace WindowsService.ZaldeVioUI {
public class StatusWindow : IDisposable {
    // DLL Methods
    [DllImport("libZaldeVioUISupportShim", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GCMakeStatusWindow([MarshalAs(UnmanagedType.LPWStr)] string servicePath, [MarshalAs(UnmanagedType.LPWStr)] string certStorePath, [MarshalAs(UnmanagedType.U1)] bool isNormalRestart, [MarshalAs(UnmanagedType.LPArray)] byte[] instanceId, IntPtr asyncStartUpdater, IntPtr sendCrashReport, IntPtr exit);

    /// <summary>
    /// Frees the handle returned by GCMakeStatusWindow; Dispose calls it.
    /// </summary>
    [DllImport("libZaldeVioUISupportShim", CallingConvention = CallingConvention.Cdecl)]
    private static extern void GCStatusWindowDelete(IntPtr cInstance);

    // Types
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CAsyncStartUpdater(IntPtr context, int buildNumber, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]byte[] updateFile, UIntPtr size, IntPtr handler);

    /// <summary>
    /// Managed form of the updater callback: the update file arrives as a string, and the native
    /// completion callback arrives as a parameterless handler.
    /// </summary>
    public delegate void AsyncStartUpdater(int buildNumber, string updateFile, StartUpdateHandler handler);
    public delegate void StartUpdateHandler();

    /// <summary>
    /// Native completion callback; it must be given back the same context pointer that came with
    /// CAsyncStartUpdater.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CStartUpdateHandler(IntPtr context);


    /// <summary>
    /// Each buffer is followed by its length, and SizeParamIndex points at that length's zero-based
    /// slot, so clientName at 0 takes its size from 1. startTime is a count of seconds since the
    /// Unix epoch.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]

    private delegate void CSendCrashReport([In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]byte[] clientName, UIntPtr clientNameSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]byte[] username, UIntPtr usernameSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]byte[] organisation, UIntPtr organisationSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]byte[] deploymentsStr, UIntPtr deploymentsSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)]byte[] devicesStr, UIntPtr devicesSize,
                                           long startTime, int errorCode,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 13)]byte[] extendedReportStr, UIntPtr extendedReportSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 15)]byte[] minidumpData, UIntPtr minidumpSize,
                                           [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 17)]byte[] minidumpMessage, UIntPtr minidumpMessageSize);

    public delegate void SendCrashReport(string clientName,
                                         string username,
                                         string organisation,
                                         string deploymentsStr,
                                         string devicesStr,
                                         DateTime startTime, int errorCode,
                                         string extendedReportStr,
                                         byte[] minidumpData,
                                         string minidumpMessage);

    /// <summary>
    /// Because this delegate is itself Cdecl and takes only an int, the constructor passes the
    /// caller's delegate straight to native code with no wrapper.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Exit(int exitCode);



    // Methods

    private IntPtr _cInstance = IntPtr.Zero;

    /// <summary>
    /// Native code holds only raw function pointers, so these fields keep the delegates reachable
    /// until Dispose.
    /// </summary>
    private AsyncStartUpdater _asyncStartUpdater;
    private CAsyncStartUpdater _cAsyncStartUpdater;
    private SendCrashReport _sendCrashReport;
    private CSendCrashReport _cSendCrashReport;
    private StatusWindow.Exit _exit;

    /// <summary>
    /// The wrapper delegates are stored in fields before their pointers are taken, so each pointer
    /// refers to an object that stays referenced.
    /// </summary>
    public StatusWindow(string servicePath, string certStorePath, bool isNormalRestart, string instanceId, AsyncStartUpdater asyncStartUpdater, SendCrashReport sendCrashReport, StatusWindow.Exit exit) {

        _asyncStartUpdater = asyncStartUpdater;
        _cAsyncStartUpdater = _AsyncStartUpdater;

        _sendCrashReport = sendCrashReport;
        _cSendCrashReport = _SendCrashReport;

        _exit = exit;

        // instanceId is passed as a byte array made by StringCopy.toCString.
        _cInstance = GCMakeStatusWindow(servicePath,
            certStorePath,
            isNormalRestart,
            StringCopy.toCString(instanceId),
            Marshal.GetFunctionPointerForDelegate(_cAsyncStartUpdater),
            Marshal.GetFunctionPointerForDelegate(_cSendCrashReport),
            Marshal.GetFunctionPointerForDelegate(_exit));
    }

    /// <summary>
    /// The native handler pointer is turned into a delegate only when the managed handler runs. In
    /// Service that happens on the updater thread after UpdateHelper starts, and the saved context
    /// is passed back with it.
    /// </summary>
    void _AsyncStartUpdater(IntPtr context, int buildNumber, byte[] cUpdateFile, UIntPtr size, IntPtr cHandler) {
        string updateFile = StringCopy.fromCString(cUpdateFile);
        _asyncStartUpdater(buildNumber, updateFile, () => {
            CStartUpdateHandler handler = (CStartUpdateHandler) Marshal.GetDelegateForFunctionPointer(cHandler, typeof(CStartUpdateHandler));
            handler(context);
        });
    }

    void _SendCrashReport(byte[] cClientName, UIntPtr clientNameSize, byte[] cUsername, UIntPtr cUsernameSize, byte[] cOrganisation, UIntPtr cOrganisationSize, byte[] cDeploymentsStr, UIntPtr deploymentsSize, byte[] cDevicesStr, UIntPtr devicesSize, long cStartTime, int errorCode, byte[] cExtendedReportStr, UIntPtr extendedReportSize, byte[] minidumpData, UIntPtr minidumpSize, byte[] minidumpMessage, UIntPtr minidumpMessageSize) {

        string clientName = StringCopy.fromCString(cClientName);
        string username = StringCopy.fromCString(cUsername);
        string organisation = StringCopy.fromCString(cOrganisation);
        string deploymentsStr = StringCopy.fromCString(cDeploymentsStr);
        string devicesStr = StringCopy.fromCString(cDevicesStr);

        // The seconds are added to the Unix epoch in UTC; for example, 86400 gives 2 January 1970
        // 00:00 UTC.
        DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        startTime = startTime.AddSeconds(cStartTime);

        string extendedReportStr = StringCopy.fromCString(cExtendedReportStr);
        string minidumpMessageStr = StringCopy.fromCString(minidumpMessage);

        // minidumpData is passed on as raw bytes; only the text fields are decoded.
        _sendCrashReport(clientName, username, organisation, deploymentsStr, devicesStr, startTime, errorCode, extendedReportStr, minidumpData, minidumpMessageStr);
    }

    /// <summary>
    /// The native instance is deleted first. The GC.KeepAlive calls keep each delegate reachable
    /// until that point, and only then are the references cleared.
    /// </summary>
    public void Dispose() {
        GCStatusWindowDelete(_cInstance);
        _cInstance = IntPtr.Zero;

        GC.KeepAlive(_exit);
        _exit = null;

        GC.KeepAlive(_cSendCrashReport);
        _cSendCrashReport = null;
        _sendCrashReport = null;

        GC.KeepAlive(_cAsyncStartUpdater);
        _cAsyncStartUpdater = null;
        _asyncStartUpdater = null;
    }
}
}
