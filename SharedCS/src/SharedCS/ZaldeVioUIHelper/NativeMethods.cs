/*
 * Declares the managed entry points into one native shim library, covering errors, login, status,
 * logging, the menu bar, message boxes, network state and an embedded web view, and every
 * declaration uses the Cdecl convention. Native objects travel as opaque IntPtr handles: Create,
 * New and Make calls return them, Get calls hand out handles owned by another object, and each
 * created kind has a matching Delete call that takes it back. Text goes in either as byte arrays
 * the caller has already encoded or as UTF-16 strings. Text comes back through caller-allocated
 * byte buffers whose length is passed alongside. Callbacks and completion handlers cross as raw
 * function pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace SharedCS.ZaldeVioUIHelper {
    // Wrapper to call into native code.
    internal static class NativeMethods {
        /// <summary>
        /// This must be a const because attribute arguments accept only constant expressions. The
        /// runtime locates and loads the library on the first call to any method here, so a missing
        /// file or entry point surfaces as an exception at that call, not at startup.
        /// </summary>
        internal const string SHIM_DLL = "ZaldeVioUISupportShim.dll";
        /// <summary>
        /// Cdecl has to match how the shim exports these functions, because on 32-bit x86 a
        /// mismatch leaves the stack unbalanced after each call. The output buffer is allocated by
        /// the caller, and SizeParamIndex = 2 tells the marshaller that bufferSize holds its length
        /// (counting from zero: error 0, buffer 1, bufferSize 2). UIntPtr follows pointer width, so
        /// it lines up with size_t in both 32-bit and 64-bit builds.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCErrorCopyDescription(IntPtr error, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCErrorCopyFailureReason(IntPtr error, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        /// <summary>
        /// Unlike its neighbours, this returns the code directly as a 32-bit int, so no buffer is
        /// involved.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static int GCErrorGetCode(IntPtr error);
        /// <summary>
        /// This uses the same buffer pattern as the two copy calls above, but reads from a
        /// cInstance handle, the same parameter form that GCErrorDeleteException takes.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCErrorCopyWhat(IntPtr cInstance, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCErrorDeleteException(IntPtr cInstance);
        /// <summary>
        /// This takes no inputs and returns a fresh handle in the cInstance form accepted by
        /// GCErrorCopyWhat and GCErrorDeleteException.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCErrorMakeException();
		/// <summary>
		/// storagePath reaches native code as a pointer to the array's first element with no
		/// length, so the bytes themselves must let the native side find their end. statusView
		/// takes a handle like the one GCStatusViewCreate returns.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCLoginControllerCreate(byte[] storagePath, IntPtr statusView);
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLoginControllerDelete(IntPtr controller);
		/// <summary>
		/// Both the result and useSSO are marshalled as one byte (U1) to match a C++ bool, since
		/// the default bool marshalling would use a four-byte Win32 BOOL. Passing error by ref lets
		/// the shim read the caller's variable and write a pointer back into it.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCLoginControllerSendLoginRequest(IntPtr controller, [MarshalAs(UnmanagedType.U1)] bool useSSO, ref IntPtr error);
		/// <summary>
		/// last_reset has size_t width. There is no error out-parameter here, so the returned flag
		/// is the only thing reported at the time of the call.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCLoginControllerAsyncSendAutoLoginRequest(IntPtr controller, UIntPtr last_reset);
		/// <summary>
		/// The signature is identical to GCLoginControllerSendLoginRequest, so a call site can
		/// switch between the two without changing its arguments.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCLoginControllerTry_SendLoginRequest(IntPtr controller, [MarshalAs(UnmanagedType.U1)] bool useSSO, ref IntPtr error);
		/// <summary>
		/// The handle returned here is the kind passed as login to GCLoginControllerUpdateFields
		/// and GCLoginViewCreateWithLogin.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCLoginControllerGetLogin(IntPtr controller);
		/// <summary>
		/// All four byte arrays cross as bare pointers with no lengths. Nothing checks parameter
		/// names across the boundary, so the host, username, password, client order must match the
		/// native parameter order exactly.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLoginControllerUpdateFields(IntPtr login, byte[] host, byte[] username, byte[] password, byte[] client);
		/// <summary>
		/// SizeParamIndex stays at 2 because error comes after bufferSize (controller 0, buffer 1,
		/// bufferSize 2, error 3).
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCLoginControllerGetSSOPath(IntPtr controller, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize, ref IntPtr error); // size: size_t
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLoginControllerSetUseSSO(IntPtr controller, [MarshalAs(UnmanagedType.U1)] bool useSSO);
		/// <summary>
		/// This takes no controller handle, so whatever it changes is not tied to any single
		/// controller instance.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLoginControllerSetProxyType(byte[] type);
		/// <summary>
		/// port crosses as a signed 32-bit value, and address is a bare byte pointer with no
		/// length.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCLoginControllerSetProxy(byte[] address, Int32 port);
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCLoginViewCreateWithLogin(IntPtr login);
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLoginViewDelete(IntPtr view);
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCLoginViewFieldsComplete(IntPtr login);
		/// <summary>
		/// This is the same buffer-plus-error pattern as GCLoginControllerGetSSOPath, with the
		/// length again at index 2.
		/// </summary>
		[DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCLoginViewCopyAuthType(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize, ref IntPtr error); // size: size_t

        /// <summary>
        /// certStorePathOpt is the only string argument. LPWStr sends it as a null-terminated
        /// UTF-16 pointer, and a null string arrives as a null pointer. The other three text
        /// arguments are pre-encoded byte arrays. webViewController takes a handle like the one
        /// GCWebViewControllerNew returns.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCStatusControllerCreate(byte[] resourcesPath, byte[] build, byte[] osVersion, [MarshalAs(UnmanagedType.LPWStr)] string certStorePathOpt, IntPtr webViewController, ref IntPtr error);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerDelete(IntPtr controller);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCStatusControllerGetStatus(IntPtr controller);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerValidateUpdate(IntPtr controller);
        /// <summary>
        /// clearCache is marshalled as a single byte so it matches a native one-byte bool.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerLogout(IntPtr controller, [MarshalAs(UnmanagedType.U1)] bool clearCache);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerEndSAMLSession(IntPtr controller);
        /// <summary>
        /// This takes no handle, unlike Logout, which clears through a specific controller.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerClearCache();
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerSendStatus(IntPtr controller, byte[] status, byte[] message);
        /// <summary>
        /// build is passed as a plain 32-bit int rather than as text.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerSaveUpdateInfo(int build);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerWaitForSendStatus(IntPtr controller);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerIncreaseLogging();
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerDebugCrashApplication();
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerDeleteClientStatusPrefs(IntPtr prefs);
        /// <summary>
        /// The length parameter is named b64size here, but SizeParamIndex = 2 still points at it as
        /// the size of b64prefs.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusControllerEncodePrefs(IntPtr prefs, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] b64prefs, UIntPtr b64size); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerImportPrefs(IntPtr prefs);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusControllerAbruptExitIfRequested();
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCStatusViewCreate(IntPtr status);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCStatusViewDelete(IntPtr view);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyHost(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyUsername(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyClient(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyOrganisation(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize); // size_t
        /// <summary>
        /// This buffer has no [Out] or SizeParamIndex. A byte[] is blittable, so the marshaller
        /// pins it and gives native code a pointer into the managed array, and bytes written there
        /// are visible after the call returns.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyProxyAddress(byte[] scheme, byte[] buffer, UIntPtr bufferSize); // size_t
        /// <summary>
        /// The scheme is sent as bytes and the port comes back as a signed 32-bit value.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static Int32 GCStatusViewGetProxyPort(byte[] scheme);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopySystemProxyAddress(byte[] scheme, byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static Int32 GCStatusViewGetSystemProxyPort(byte[] scheme);
        /// <summary>
        /// This takes neither a scheme nor a view handle, only the output buffer and its size.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyProxyType(byte[] buffer, UIntPtr bufferSize); // size_t
        /// <summary>
        /// It is declared public, but the enclosing class is internal, so it is still reachable
        /// only inside this assembly.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] public extern static UIntPtr GCStatusViewCopyLaunchpadID(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] public extern static UIntPtr GCStatusViewCopySecretKey(IntPtr view, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCStatusViewUseConsole();
        /// <summary>
        /// The only parameters are the buffer and its size, so SizeParamIndex is 1 (buffer 0,
        /// bufferSize 1).
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCStatusViewCopyBugsplatVendor([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] buffer, UIntPtr bufferSize); // size_t
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCStatusViewShouldSubmitBugSplatReport();
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCStatusViewIsLoggedIn(IntPtr view);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCStatusViewGetUseSSO(IntPtr view);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCStatusViewGetServerLoginStatus(IntPtr view);
        /// <summary>
        /// This takes a JSON byte array as input and writes the resulting text into the output
        /// buffer, whose length is at index 2.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] public extern static UIntPtr GCStatusViewCopyNetworkConnectionErrorString(byte[] json, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize);

        /// <summary>
        /// logFunction is a raw function pointer. If it comes from
        /// Marshal.GetFunctionPointerForDelegate, that delegate must stay referenced for as long as
        /// native code may call it, otherwise the garbage collector can reclaim it and the call
        /// lands on freed memory.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCLogLazy(Int32 logLevel, IntPtr logFunction);
        /// <summary>
        /// This takes no arguments and reports success as a one-byte bool.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCSetUILogDirAndLogLevels();
        /// <summary>
        /// The buffer and its size are the only parameters, so the length sits at index 1.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCGetLogDirectory([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] buffer, UIntPtr bufferSize);

        /// <summary>
        /// Eight ControlCallbacks values are passed by value in a fixed order: close button, reset,
        /// quit, open cache, clear cache, about, open logs and copy serial. The one-byte kiosk flag
        /// follows them. Binding is by position, so reordering the arguments would silently attach
        /// callbacks to the wrong menu items.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCUICreateMenuBar(
        ControlCallbacks closeButton, ControlCallbacks resetMenu, ControlCallbacks quitMenu, ControlCallbacks openCacheMenu, ControlCallbacks clearCacheMenu, ControlCallbacks aboutMenu, ControlCallbacks openLogsMenu, ControlCallbacks copySerialMenu, [MarshalAs(UnmanagedType.U1)] bool isKioskMode);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarDelete(IntPtr cInstance);
        /// <summary>
        /// Each menu bar call from here to DisableCopySerial takes only the cInstance handle and
        /// returns nothing, so none of these state changes is confirmed back to managed code.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarLogout(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarLogin(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarClearCache(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarFinishClearingCache(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarEnableKioskMode(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarDisableKioskMode(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarEnableCopySerial(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMenuBarDisableCopySerial(IntPtr cInstance);

        /// <summary>
        /// SizeParamIndex = 4 names buttonsSize as the length of buttons (parent 0, title 1, text
        /// 2, buttons 3, buttonsSize 4), so three buttons means passing the array and 3. The icon
        /// enum crosses as a 32-bit integer (I4), and title and text cross as UTF-16 strings.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal extern static IntPtr GCUICreateMessageBox(IntPtr parent,
                                                            [MarshalAs(UnmanagedType.LPWStr)] string title,
                                                            [MarshalAs(UnmanagedType.LPWStr)] string text,
                                                            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] MessageBox.PInvokeButton[] buttons,
                                                            int buttonsSize,
                                                            [MarshalAs(UnmanagedType.I4)] MessageBox.Params.IconT icon);

        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMessageBoxDelete(IntPtr cInstance);
        /// <summary>
        /// The call returns nothing, so any result of showing the box has to reach managed code
        /// through the handler function pointer, which is subject to the same delegate-lifetime
        /// rule as the logging callback.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMessageBoxAsyncShow(IntPtr cInstance, IntPtr handler);
        /// <summary>
        /// The replacement text crosses as a UTF-16 string, unlike the byte-array text used
        /// elsewhere.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCUIMessageBoxSetText(IntPtr cInstance, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// This and the next query take the same state handle and answer with one-byte bools.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCNetworkHasFailure(IntPtr state);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal extern static bool GCNetworkHasServiceFailure(IntPtr state);
        /// <summary>
        /// This builds text from the state handle into a caller buffer whose length is at index 2.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static UIntPtr GCNetworkMakeAlertStr(IntPtr state, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, UIntPtr bufferSize);

        // WebView (Embedded Browser)
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static IntPtr GCWebViewControllerNew(IntPtr invoke,
                                                                IntPtr getUrl,
                                                                IntPtr setUrl,
                                                                IntPtr reload,
                                                                IntPtr isEnabled,
                                                                IntPtr setEnabled,
                                                                IntPtr isVisible,
                                                                IntPtr setVisible,
                                                                IntPtr getXPosition,
                                                                IntPtr getYPosition,
                                                                IntPtr setOrigin,
                                                                IntPtr getWidth,
                                                                IntPtr getHeight,
                                                                IntPtr setSize,
                                                                IntPtr isConnected);
        /// <summary>
        /// This takes the handle returned by GCWebViewControllerNew, which receives fifteen raw
        /// function pointers in fixed positional order. Any delegates behind those pointers need to
        /// stay referenced while native code may still call them.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerDelete(IntPtr cInstance);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerLoad(IntPtr cInstance);
        /// <summary>
        /// The URL is a pre-encoded byte array passed without a length.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerLoadURL(IntPtr cInstance, byte[] url);
        /// <summary>
        /// resizeCb is a raw function pointer, and Hide takes the same kind of argument.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerShow(IntPtr cInstance, IntPtr resizeCb);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerHide(IntPtr cInstance, IntPtr resizeCb);

        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerHandleConnectivityState(IntPtr cInstance, bool noErrors);
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerSetURL(IntPtr cInstance, byte[] url);
        /// <summary>
        /// No result is returned directly, so the connectivity answer has to arrive through the
        /// handler function pointer.
        /// </summary>
        [DllImport(SHIM_DLL, CallingConvention = CallingConvention.Cdecl)] internal extern static void GCWebViewControllerAsyncIsConnected(IntPtr cInstance, IntPtr handler);
    }
}
