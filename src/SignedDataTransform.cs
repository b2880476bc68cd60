using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// Turns a signed-data blob that the native verification rejects (e.g. BER encoded) into standard
    /// DER PKCS#7 through the transform library named in the registry, loaded on first use like
    /// ImageCVProcess loads its utility. Get returns one shared instance; the verifier uses it only
    /// after SetUseSignedDataStandardTransform(true).
    /// </summary>
    class SignedDataTransform
    {
        static SignedDataTransform _Singleton = null;

        public delegate int _dllWeltanoSignedDataTransformToStandardSignedData(IntPtr data, int dataLen, out IntPtr standard, out int standardLen);

        public delegate void _dllWeltanoSignedDataTransformFreeMemory(IntPtr memory);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        public static extern IntPtr LoadLibraryEx(string dllToLoad, int file, int dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        public int WITH_ALTERED_SEARCH_PATH = 0x00000008;
        IntPtr m_hModule = IntPtr.Zero;
        string m_dllPath = "";
        bool m_useStandardTransform = false;

        private SignedDataTransform()
        {
            // Null when the registry value is missing: loading then fails and no blob is transformed.
            m_dllPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELTANO\SealSign", "SignedDataTransformPath", null);
        }

        public static SignedDataTransform Get()
        {
            if (_Singleton == null)
            {
                _Singleton = new SignedDataTransform();
            }
            return _Singleton;
        }

        public void SetUseSignedDataStandardTransform(bool bUse)
        {
            m_useStandardTransform = bUse;
        }

        public bool IsUseSignedDataStandardTransform()
        {
            return m_useStandardTransform;
        }

        /// <summary>
        /// False when the library, the export or the transform fails. On success the standard blob
        /// belongs to the library and goes back through DoWeltanoSignedDataTransformFreeMemory.
        /// </summary>
        public bool DoWeltanoSignedDataTransformToStandardSignedData(IntPtr data, int dataLen, out IntPtr standard, out int standardLen)
        {
            standard = IntPtr.Zero;
            standardLen = 0;
            IntPtr funcaddr = GetExport("WeltanoSignedDataTransformToStandardSignedData");
            if (funcaddr == IntPtr.Zero)
            {
                return false;
            }

            _dllWeltanoSignedDataTransformToStandardSignedData func = (_dllWeltanoSignedDataTransformToStandardSignedData)Marshal.GetDelegateForFunctionPointer(funcaddr, typeof(_dllWeltanoSignedDataTransformToStandardSignedData));
            if (func(data, dataLen, out standard, out standardLen) == 0 || standard == IntPtr.Zero)
            {
                standard = IntPtr.Zero;
                standardLen = 0;
                return false;
            }
            return true;
        }

        public void DoWeltanoSignedDataTransformFreeMemory(IntPtr mem)
        {
            IntPtr funcaddr = GetExport("WeltanoSignedDataTransformFreeMemory");
            if (funcaddr == IntPtr.Zero)
            {
                return;
            }

            _dllWeltanoSignedDataTransformFreeMemory func = (_dllWeltanoSignedDataTransformFreeMemory)Marshal.GetDelegateForFunctionPointer(funcaddr, typeof(_dllWeltanoSignedDataTransformFreeMemory));
            func(mem);
        }

        IntPtr GetExport(string name)
        {
            if (m_hModule == IntPtr.Zero && !string.IsNullOrEmpty(m_dllPath))
            {
                m_hModule = LoadLibraryEx(m_dllPath, 0, WITH_ALTERED_SEARCH_PATH);
            }

            if (m_hModule == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            return GetProcAddress(m_hModule, name);
        }
    }
}
