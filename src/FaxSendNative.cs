/*
 * P/Invoke declarations for the native faxsend library, all using the cdecl calling convention.
 * faxsend_create returns a handle that every other function takes and that faxsend_free releases.
 * The setters register callbacks through the delegate types declared at the end, and the caller
 * must keep those delegate instances referenced for as long as they are registered.
 */
using System;
using System.Runtime.InteropServices;

namespace HikariDenwaFaxTester;

/// <summary>
/// faxsend.dll（T.30送信状態機械）のP/Invoke宣言。
/// </summary>
internal static class FaxSendNative
{
    private const string DllName = "faxsend.dll";

    /// <summary>
    /// Both strings are marshalled as ANSI in the process code page; a zero handle signals failure,
    /// which the caller turns into an exception.
    /// </summary>
    [DllImport(DllName, EntryPoint = "faxsend_create", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr faxsend_create(string tiffPath, string localIdent);

    [DllImport(DllName, EntryPoint = "faxsend_set_completion_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_completion_callback(IntPtr handle, CompletionCallback callback, IntPtr userData);

    [DllImport(DllName, EntryPoint = "faxsend_set_frame_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_frame_callback(IntPtr handle, FrameCallback callback, IntPtr userData);

    [DllImport(DllName, EntryPoint = "faxsend_set_phase_b_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_b_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, EntryPoint = "faxsend_set_phase_d_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_d_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, EntryPoint = "faxsend_set_supported_modems", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_modems(IntPtr handle, int supportedModems);

    [DllImport(DllName, EntryPoint = "faxsend_set_supported_compressions", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_compressions(IntPtr handle, int supportedCompressions);

    /// <summary>
    /// count is the number of samples in the array; the bridge passes the whole decoded frame and
    /// does not use the returned value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "faxsend_rx", CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_rx(IntPtr handle, short[] samples, int count);

    /// <summary>
    /// The bridge treats the return value as the number of samples written into outBuffer and
    /// zero-fills the rest of the frame.
    /// </summary>
    [DllImport(DllName, EntryPoint = "faxsend_tx", CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_tx(IntPtr handle, short[] outBuffer, int maxCount);

    [DllImport(DllName, EntryPoint = "faxsend_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_free(IntPtr handle);

    /// <summary>
    /// The bridge treats completionCode 0 as success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CompletionCallback(IntPtr userData, int completionCode, int pagesTx, int bitRate);

    /// <summary>
    /// incoming is nonzero for a frame received from the far end; msg points to len bytes, which
    /// the handler copies before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameCallback(IntPtr userData, int incoming, IntPtr msg, int len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PhaseCallback(IntPtr userData, int resultCode);
}
