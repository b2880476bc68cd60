/*
 * Builds prefixed error messages for a native crypto library. Both ErrorMsg overloads and
 * GetErrorPrefix pick their prefix through IsUseConfigMsgPrefix, which reads two registry values
 * on its first call and caches them in static fields. When the configured-prefix flag is off, they
 * use the fixed default prefix instead. The integer overload gets a message pointer from the
 * native library, decodes it as null-terminated UTF-8 through GetUtf8String and GetStringLength,
 * and then releases the pointer with the library's own free function.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalmeVio
{
    internal class FormatErrorMsg
    {
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIGetErrorMsg")]
        private static extern IntPtr WeltanoPKIGetErrorMsg(int errorCode);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeMemory")]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);

        /// <summary>
        /// Guards the one-time registry read. Once it is true, later calls return the cached flag
        /// and prefix even if the registry values change afterwards.
        /// </summary>
        private static bool g_has_init = false;
        private static string g_msg_prefix = "";
        private static bool g_use_config_prefix = false;
        private static string g_default_prefix = "(WELTANO)";

        //读取注册表判断是否使用配置的前缀
        private static bool IsUseConfigMsgPrefix(out string prefix)
        {
            //只初始化一次
            if (g_has_init)
            {
                prefix = g_msg_prefix;
                return g_use_config_prefix;
            }
            g_has_init = true;
            //判断是否选用配置的前缀(注册表[HKEY_LOCAL_MACHINE\SOFTWARE\WELTANO\SealSign])
            string value = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELTANO\SealSign", "UseConfigMsgPrefix", null);
            // A missing value gives false and a non-empty value gives true. An empty string
            // matches neither branch, so the flag keeps its initial false.
            if (value == null)
            {
                //不存在使用默认值
                g_use_config_prefix = false;
            }
            else if (value.Length > 0)
            {
                g_use_config_prefix = true;
            }

            //取出配置的前缀
            g_msg_prefix = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELTANO\SealSign", "ConfigMsgPrefix", null);
            if (g_msg_prefix == null)
            {
                g_msg_prefix = "";
            }

            prefix = g_msg_prefix;

            return g_use_config_prefix;
        }

        //返回NETCA_CRYPTO算法库的错误信息
        public static string ErrorMsg(int errorcode)
        {
            string val_prefix = "";
            bool use_result = IsUseConfigMsgPrefix(out val_prefix);
            if (use_result == false)
            {
                //使用默认前缀
                val_prefix = g_default_prefix;
            }

            // The pointer comes from the native library, so the finally block hands it back to
            // that library's free function on every path, including the early return.
            IntPtr ptr = WeltanoPKIGetErrorMsg(errorcode);
            try
            {
                // A zero pointer skips the prefix entirely and the method returns an empty string.
                // An empty native message instead gets the generic text with the code.
                if (ptr != IntPtr.Zero)
                {
                    String strVal = GetUtf8String(ptr);
                    if (String.IsNullOrEmpty(strVal))
                    {
                        // An empty native message falls back to generic text with the code, for
                        // example -5 gives "(WELTANO)调用接口异常(-5)".
                        strVal = val_prefix + "调用接口异常(" + errorcode + ")";
                    }
                    else
                    {
                        strVal = val_prefix + strVal;
                    }
                    return strVal;
                }
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(ptr);
            }

            //返回空
            return "";
        }

        //获取前缀信息
        public static string GetErrorPrefix()
        {
            string val_prefix = "";
            bool use_result = IsUseConfigMsgPrefix(out val_prefix);
            if (use_result == false)
            {
                //使用默认前缀
                val_prefix = g_default_prefix;
            }

            return val_prefix;
        }

        /// <summary>
        /// Null or empty input becomes the prefix plus the generic text without a code, for example
        /// "(WELTANO)调用接口异常" when the default prefix applies.
        /// </summary>
        public static string ErrorMsg(string msg)
        {
            string val_prefix = "";
            bool use_result = IsUseConfigMsgPrefix(out val_prefix);
            if (use_result == false)
            {
                //使用默认前缀
                val_prefix = g_default_prefix;
            }

            if (String.IsNullOrEmpty(msg))
            {
                msg = val_prefix + "调用接口异常";
            }
            else
            {
                msg = val_prefix + msg;
            }

            return msg;
        }

        /// <summary>
        /// Copies bytes one at a time up to the terminator and decodes them as UTF-8, leaving the
        /// terminator out. For example, bytes 0x41 0x42 0x00 give length 2 and the result "AB".
        /// </summary>
        internal static string GetUtf8String(IntPtr str)
        {
            int length = GetStringLength(str);
            if (length == 0)
            {
                return "";
            }
            byte[] buffer = new byte[length];
            for (int index = 0; index < length; ++index)
            {
                buffer[index] = Marshal.ReadByte(str, index);
            }
            UTF8Encoding utf8Encoding = new UTF8Encoding();
            return utf8Encoding.GetString(buffer);
        }

        /// <summary>
        /// Scans from offset 0 until the first zero byte, so the pointer must reference a
        /// zero-terminated buffer.
        /// </summary>
        private static int GetStringLength(IntPtr str)
        {
            int offset = 0;
            while (Marshal.ReadByte(str, offset) != 0)
            {
                ++offset;
            }
            return offset;
        }
    };
}
