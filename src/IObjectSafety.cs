/*
 * Declares the standard COM IObjectSafety interface, imported by its GUID with an IUnknown-based
 * layout, through which a host queries and sets the scripting and initialization safety options of
 * an object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    #region interface definitions
    [ComImport,
    Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions);
    }
    #endregion
}
