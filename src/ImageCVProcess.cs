/*
 * Wraps a native image library whose path is read once from the registry. A lazily created single
 * instance loads the library on first use and keeps the module handle. Each call looks up an
 * export by name and invokes it through a delegate. The conversion call hands the image bytes to
 * the library, copies the returned buffer into a managed array, and then gives that buffer back to
 * the library's own free function.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    class ImageCVProcess
    {
        static ImageCVProcess _Singleton = null;

        public delegate void _dllWeltanoCVPDFUtilFreeMem(IntPtr memory);

        public delegate int _dllWeltanoCVPDFUtilGetImageBitmapARGBStream(byte[] buf, int buflen, out IntPtr data, out int datalen);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        public static extern IntPtr LoadLibraryEx(string dllToLoad, int file, int dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        public int WITH_ALTERED_SEARCH_PATH = 0x00000008;
        IntPtr m_hModule = IntPtr.Zero;
        string m_dllPath = "";

        /// <summary>
        /// The path comes from HKLM and is null when the key or value is absent; nothing is loaded
        /// at this point.
        /// </summary>
        private ImageCVProcess()
        {
            m_dllPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELTANO\SealSign", "ImageCVProcessPath", null);
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static ImageCVProcess Get()
        {
            if (_Singleton == null)
            {
                _Singleton = new ImageCVProcess();
            }
            return _Singleton;
        }

        public Byte[] DoWeltanoCVPDFUtilGetImageBitmapARGBStream(Byte[] image)
        {
            // Flag 8 makes Windows resolve the library's dependencies starting from the library's
            // own folder; a failed load leaves the handle zero, so the next call tries again.
            if (m_hModule == IntPtr.Zero)
                m_hModule = LoadLibraryEx(m_dllPath, 0, WITH_ALTERED_SEARCH_PATH);

            if (m_hModule == IntPtr.Zero)
                return null;

            IntPtr funcaddr = GetProcAddress(m_hModule, "WeltanoCVPDFUtilGetImageBitmapARGBStream");
            if (funcaddr == IntPtr.Zero)
                return null;

            _dllWeltanoCVPDFUtilGetImageBitmapARGBStream func = (_dllWeltanoCVPDFUtilGetImageBitmapARGBStream)Marshal.GetDelegateForFunctionPointer(funcaddr, typeof(_dllWeltanoCVPDFUtilGetImageBitmapARGBStream));

            IntPtr outMem = IntPtr.Zero;
            int outDataLen;

            // A zero return is treated as failure and yields null; a null image throws here
            // because its Length is read first.
            int ret = func(image, image.Length, out outMem, out outDataLen);

            if (ret == 0)
                return null;

            // The output is copied into managed memory before the native buffer is handed back,
            // since that memory belongs to the library.
            Byte[] ResultImage = Utils.GetByteArray(outMem, outDataLen);
            DoWeltanoCVPDFUtilFreeMem(outMem);

            return ResultImage;
        }

        public void DoWeltanoCVPDFUtilFreeMem(IntPtr mem)
        {
            if (m_hModule == IntPtr.Zero)
                m_hModule = LoadLibraryEx(m_dllPath, 0, WITH_ALTERED_SEARCH_PATH);

            if (m_hModule == IntPtr.Zero)
                return;

            IntPtr funcaddr = GetProcAddress(m_hModule, "WeltanoCVPDFUtilFreeMem");
            if (funcaddr == IntPtr.Zero)
                return;

            _dllWeltanoCVPDFUtilFreeMem func = (_dllWeltanoCVPDFUtilFreeMem)Marshal.GetDelegateForFunctionPointer(funcaddr, typeof(_dllWeltanoCVPDFUtilFreeMem));

            func(mem);

        }
    }
}
