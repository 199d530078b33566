/*
 * COM interop declarations that let directory attribute values of the DN-with-binary and
 * large-integer kinds be cast and read from managed code. Each Guid ties a declaration to its COM
 * interface. SuppressUnmanagedCodeSecurity skips the security stack walk on every property call.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace BrivaLin.Data
{
    [ComImport, Guid("7e99c0a2-f935-11d2-ba96-00c04fb6d0d1"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IADsDNWithBinary
    {
        object BinaryValue { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }
        string DNString { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }
    }

    [ComImport, Guid("9068270b-0939-11d1-8be1-00c04fd8d503"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IAdsLargeInteger
    {
        /// <summary>
        /// The 64-bit value arrives as two separate 32-bit halves.
        /// </summary>
        int HighPart { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }
        int LowPart { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }
    }
}
