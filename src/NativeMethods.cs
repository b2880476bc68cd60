/*
 * Declares delegate shapes for signing callbacks that native code calls into, all using the cdecl
 * convention and returning an int. The signature comes back as an out pointer and length rather
 * than a managed array.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// SizeParamIndex 5 is zero-based and points at hashLen, so the marshaller builds a managed
    /// hash array of hashLen bytes; with hashLen 32, hash holds 32 bytes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignTbsCallbackDelegate(
            IntPtr context,
            IntPtr certHandle,
            int algo,
            IntPtr param,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] hash,
            int hashLen,
            out IntPtr signature,
            out int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignHashCallbackDelegate(
            IntPtr context,
            IntPtr certHandle,
            int algo,
            IntPtr param,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] hash,
            int hashLen,
            out IntPtr signature,
            out int signatureLen);


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignDataCallbackDelegate(nint certHandle, byte[] tbs, int tbslen, out nint signature, out int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignGMDataWithSM3HashCallbackDelegate(nint context, byte[] hash, int hashLen, out nint signature, out int signatureLen);
}
