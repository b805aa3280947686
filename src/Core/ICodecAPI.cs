/*
 * Declares the Windows ICodecAPI COM interface so codec properties, each named by a GUID, can be
 * queried and set through a runtime-callable wrapper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Selrivio.Core
{
    /// <summary>
    /// Methods bind by vtable slot under InterfaceIsIUnknown, so their order must stay as declared.
    /// </summary>
    [ComImport]
    [Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICodecAPI
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT as an int rather than throwing, so callers must check
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsSupported(ref Guid api);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsModifiable(ref Guid api);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetParameterRange(ref Guid api,
            [MarshalAs(UnmanagedType.Struct)] out object min,
            [MarshalAs(UnmanagedType.Struct)] out object max,
            [MarshalAs(UnmanagedType.Struct)] out object delta);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetParameterValues(ref Guid api, out IntPtr values, out uint count);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDefaultValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

        /// <summary>
        /// Lacking PreserveSig, a failing HRESULT here surfaces as an exception.
        /// </summary>
        void SetValue(ref Guid api,
            [MarshalAs(UnmanagedType.Struct)] object value);
    }
}
