/*
 * Builds user-facing error messages by putting either a prefix configured in the registry or a
 * fixed default prefix in front of the message text. The prefix choice is read from
 * HKEY_LOCAL_MACHINE once and kept in static fields. Each public method calls IsUseConfigMsgPrefix
 * and uses g_default_prefix when it returns false. For numeric codes, the text comes from the
 * native WELTANO_CRYPTO library as a NUL-terminated UTF-8 buffer, which GetUtf8String decodes and
 * the library's own free function then releases.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    class FormatErrorMsg
    {
        /// <summary>
        /// Set before the registry is read, so the lookup happens at most once per process even if
        /// a read throws; later calls then return false and an empty prefix.
        /// </summary>
        static bool g_has_init = false;
        static string g_msg_prefix = "";
        /// <summary>
        /// Stays false when UseConfigMsgPrefix is missing or is an empty string; any non-empty
        /// value turns it on.
        /// </summary>
        static bool g_use_config_prefix = false;
        static string g_default_prefix = "(WELTANO)";

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIGetErrorMsg", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKIGetErrorMsg(
        int errorCode
        );

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeMemory", CharSet = CharSet.Unicode)]
        private static extern void WeltanoPKICryptoFreeMemory(
        IntPtr mem
        );


        /// <summary>
        /// Returns whether the configured prefix should be used and hands back the cached
        /// ConfigMsgPrefix, with a missing value normalised to an empty string.
        /// </summary>
        private static bool IsUseConfigMsgPrefix(out string prefix)
        {
            if(g_has_init)
            {
                prefix = g_msg_prefix;
                return g_use_config_prefix;
            }

            g_has_init = true;
            System.String value = null;
            value = (System.String)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WELTANO\\SealSign", "UseConfigMsgPrefix", null);
            if (value == null)
                g_use_config_prefix = false;
            else if (value.Length > 0)
                g_use_config_prefix = true;

            g_msg_prefix = (System.String)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WELTANO\\SealSign", "ConfigMsgPrefix", null);
            if (g_msg_prefix == null)
                g_msg_prefix = "";
            prefix = g_msg_prefix;
            return g_use_config_prefix;
        }

        /// <summary>
        /// Combines the prefix with the native message for errorcode. For example, code 5 with an
        /// empty native text gives the prefix followed by the fixed fallback text and "(5)". A zero
        /// pointer from the library yields an empty string with no prefix.
        /// </summary>
        public static string ErrorMsg(int errorcode)
        {
            string value = "";
            bool bPrefix = IsUseConfigMsgPrefix(out value);
            if(!bPrefix)
            {
                value = g_default_prefix;
            }

            IntPtr msg = WeltanoPKIGetErrorMsg(errorcode);
            try
            {
                // GetUtf8String reads memory until a zero byte, so it must not run on a zero
                // pointer.
                if (msg != IntPtr.Zero)
                {
                    string final_msg = GetUtf8String(msg);

                    if (string.IsNullOrEmpty(final_msg))
                        final_msg = value+"调用接口异常(" + errorcode + ")";
                    else
                        final_msg = value + final_msg;

                    return final_msg;
                }
            }
            finally
            {
                // Runs in finally so the native buffer is released even when decoding throws; it
                // is also called when msg is zero.
                WeltanoPKICryptoFreeMemory(msg);
            }

            return "";
        }
        public static string GetErrorPrefix()
        {
            string value = "";
            bool bPrefix = IsUseConfigMsgPrefix(out value);
            if (!bPrefix)
            {
                value = g_default_prefix;
            }
            return value;
        }
        /// <summary>
        /// String version of ErrorMsg: a null or empty msg becomes the prefix plus the fixed
        /// fallback text, without an error code.
        /// </summary>
        public static string ErrorMsg(string msg)
        {
            string value = "";
            bool bPrefix = IsUseConfigMsgPrefix(out value);
            if (!bPrefix)
            {
                value = g_default_prefix;
            }
            if (string.IsNullOrEmpty(msg))
                msg =value+ "调用接口异常";
            else
                msg = value + msg;
            return msg;
        }


        /// <summary>
        /// Copies the bytes up to the terminating NUL into a managed array and decodes them as
        /// UTF-8. For example, bytes 41 42 00 give size 2 and the result "AB".
        /// </summary>
        internal static String GetUtf8String(IntPtr str)
        {
            int size = GetStringLength(str);
            if (size == 0)
                return "";
            byte[] buffer = new byte[size];
            for (int i = 0; i < size; i++)
            {
                buffer[i] = Marshal.ReadByte(str, i);
            }

            System.Text.UTF8Encoding decode = new System.Text.UTF8Encoding();
            return decode.GetString(buffer);
        }
        /// <summary>
        /// Counts bytes until the first zero byte with no upper bound, so str must point to
        /// NUL-terminated memory.
        /// </summary>
        private static int GetStringLength(IntPtr str)
        {
            int value = 0;
            while (true)
            {
                byte b = Marshal.ReadByte(str, value);
                if (b == 0)
                    break;
                value++;
            }
            return value;
        }
    }
}
