using System;
using System.Runtime.InteropServices;

namespace WordCard
{
    /// <summary>
    /// COM IObjectSafety declaration. The GUID and method order must match the system interface
    /// exactly for COM callers to bind.
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInterfaceSafetyOptions
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return value instead of turning failures into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid,
          [MarshalAs(UnmanagedType.U4)] ref int pdwSupportedOptions,
          [MarshalAs(UnmanagedType.U4)] ref int pdwEnabledOptions);
        //
        // 摘要:
        //     Sets the caller's interface safety level.
        //
        // 参数:
        //   riid:
        //     Reference to the identifier of the interface.
        //
        //   dwOptionSetMask:
        //     Enables callers to discover the level of safety the object is willing to support
        //     for initialization and for scripting. dwSupportedOptions returns those flags.
        //
        //   dwEnabledOptions:
        //     Enables callers to confirm the level of safety the calling client is requesting
        //     the object to support.
        //
        // 返回结果:
        //     The return value represents the success or failure of the method. This method
        //     can return the standard return values E_FAIL and S_OK, as well as the following:
        //     INET_E_DEFAULT_ACTION. The activation could not complete safely.INET_E_QUERYOPTION_UNKNOWN.
        //     The implementation returned an error while parsing the policy information.
        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid,
          [MarshalAs(UnmanagedType.U4)] int dwOptionSetMask,
          [MarshalAs(UnmanagedType.U4)] int dwEnabledOptions);
    }
}
