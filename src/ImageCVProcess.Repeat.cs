/*
 * Wraps a native image library whose path is read from a machine-wide registry value. It loads the
 * library on first use and calls its exports through delegates, and Get hands out one shared
 * instance. The conversion call passes image bytes and receives a native buffer with its length.
 * It copies that buffer into a managed array and then hands it back to the library's own free
 * function. Once loaded, the module handle is kept; a failed load or a missing export makes a call
 * return null or do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    class ImageCVProcess
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        public static extern IntPtr LoadLibraryEx(string dllToLoad, int file, int dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Passed as dwFlags, the value 8 makes LoadLibraryEx resolve the library's dependencies
        /// starting from the library's own folder.
        /// </summary>
        public int WITH_ALTERED_SEARCH_PATH = 0x00000008;

        /// <summary>
        /// Created by the first call to Get and returned by every later call.
        /// </summary>
        static ImageCVProcess _Singleton;
        private IntPtr m_hModule = IntPtr.Zero;
        private string m_dllPath = "";

        private ImageCVProcess()
        {
            // Registry.GetValue returns null when the key or the value is absent, so m_dllPath can
            // be null.
            m_dllPath = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WELTANO\\SealSign", "ImageCVProcessPath", null);
        }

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
            // A failed load leaves m_hModule at zero, so each later call tries the load again.
            if (m_hModule == IntPtr.Zero)
            {
                m_hModule = ImageCVProcess.LoadLibraryEx(m_dllPath, 0, WITH_ALTERED_SEARCH_PATH);
            }
            if (m_hModule == System.IntPtr.Zero)
            {
                return null;
            }
            // The export is looked up by name on every call.
            IntPtr registerWeltanoCVPDFUtilGetImageBitmapARGBStreamFun = GetProcAddress(m_hModule, "WeltanoCVPDFUtilGetImageBitmapARGBStream");
            if (registerWeltanoCVPDFUtilGetImageBitmapARGBStreamFun == System.IntPtr.Zero)
            {
                return null; ;
            }

           
            _dllWeltanoCVPDFUtilGetImageBitmapARGBStream MyImageBitmapARGBStream = (_dllWeltanoCVPDFUtilGetImageBitmapARGBStream)Marshal.GetDelegateForFunctionPointer(registerWeltanoCVPDFUtilGetImageBitmapARGBStreamFun, typeof(_dllWeltanoCVPDFUtilGetImageBitmapARGBStream));
            IntPtr outMem = IntPtr.Zero;
            int outDataLen;


            // A return of 0 means failure; otherwise outMem points to outDataLen bytes owned by
            // the native library.
            int ret = MyImageBitmapARGBStream(image, image.Length, out outMem, out outDataLen);
            if (ret == 0)
            {
                return null;
            }
            // The data is copied into managed memory before the native buffer is freed, since it
            // cannot be read after that.
            Byte[] data = Utils.GetByteArray(outMem, outDataLen);
            DoWeltanoCVPDFUtilFreeMem(outMem);
            return data;
        }

        /// <summary>
        /// Loads the module itself when needed, so this works even when it is the first call made.
        /// </summary>
        public void DoWeltanoCVPDFUtilFreeMem(IntPtr mem)
        {
            if (m_hModule == IntPtr.Zero)
            {
                m_hModule = ImageCVProcess.LoadLibraryEx(m_dllPath, 0, WITH_ALTERED_SEARCH_PATH);
            }
            if (m_hModule == System.IntPtr.Zero)
            {
                return;
            }
            IntPtr registerWeltanoCVPDFUtilFreeMemFun = ImageCVProcess.GetProcAddress(m_hModule, "WeltanoCVPDFUtilFreeMem");
            if (registerWeltanoCVPDFUtilFreeMemFun == System.IntPtr.Zero)
            {
                return;
            }
            _dllWeltanoCVPDFUtilFreeMem dllWeltanoCVPDFUtilFreeMem = (_dllWeltanoCVPDFUtilFreeMem)Marshal.GetDelegateForFunctionPointer(registerWeltanoCVPDFUtilFreeMemFun, typeof(_dllWeltanoCVPDFUtilFreeMem));
            dllWeltanoCVPDFUtilFreeMem(mem);
        }

        /// <summary>
        /// Without an UnmanagedFunctionPointer attribute, these delegates use the platform default
        /// calling convention, which the native exports must match.
        /// </summary>
        public delegate int _dllWeltanoCVPDFUtilGetImageBitmapARGBStream(Byte[] buf, int buflen, out IntPtr data, out int datalen);

        public delegate void _dllWeltanoCVPDFUtilFreeMem(IntPtr memory);
    }
}
