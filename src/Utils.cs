using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalmeVio
{
    /// <summary>
    /// Helpers shared by the creator and the verifier: UTF-8 text and native buffers, the SM3 hash
    /// text of data, the picture of a signature field and its hash, the document's last signature
    /// field.
    /// </summary>
    static class Utils
    {
        const int HASH_ALGO_SM3 = 0x7000;

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoHash")]
        static extern int WeltanoPKICryptoHash(int hashAlgo, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int dataLen, out IntPtr hashValue, out int hashValueLen);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeMemory")]
        static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);

        /// <summary>A copy of len bytes at p; empty for a null pointer or no length.</summary>
        public static byte[] GetByteArray(IntPtr p, int len)
        {
            if (p == IntPtr.Zero || len <= 0)
                return new byte[0];
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return bytes;
        }

        /// <summary>The NUL-terminated UTF-8 text at p ("" for a null pointer).</summary>
        public static string GetUtf8String(IntPtr p)
        {
            if (p == IntPtr.Zero)
                return "";
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0)
                len++;
            return Encoding.UTF8.GetString(GetByteArray(p, len));
        }

        /// <summary>UTF-8 of s with a trailing NUL, as the native calls read text (passwords, OIDs).</summary>
        public static byte[] Utf8Encode(string s)
        {
            if (s == null)
                return null;
            int count = Encoding.UTF8.GetByteCount(s);
            byte[] bytes = new byte[count + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Each item copied into memory from WeltanoPKICryptoAllocMemory; the caller frees each
        /// with WeltanoPKICryptoFreeMemory.
        /// </summary>
        public static IntPtr[] ToIntPtrArray(byte[][] items)
        {
            IntPtr[] ptrs = new IntPtr[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                ptrs[i] = SignatureCreator.WeltanoPKICryptoAllocMemory(Math.Max(items[i].Length, 1));
                if (ptrs[i] == IntPtr.Zero)
                {
                    for (int j = 0; j < i; j++)
                        WeltanoPKICryptoFreeMemory(ptrs[j]);
                    throw new OutOfMemoryException("WeltanoPKICryptoAllocMemory");
                }
                Marshal.Copy(items[i], 0, ptrs[i], items[i].Length);
            }
            return ptrs;
        }

        public static int[] ToLengthArray(byte[][] items)
        {
            int[] lens = new int[items.Length];
            for (int i = 0; i < items.Length; i++)
                lens[i] = items[i].Length;
            return lens;
        }

        /// <summary>Hex of data, upper or lower case.</summary>
        public static string HexEncode(bool upperCase, byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            string format = upperCase ? "X2" : "x2";
            foreach (byte b in data)
                sb.Append(b.ToString(format));
            return sb.ToString();
        }

        /// <summary>The SM3 hash of data as upper-case hex (native WELTANO_CRYPTO hash).</summary>
        public static string SM3HashData(byte[] data)
        {
            IntPtr hash;
            int hashLen;
            int ret = WeltanoPKICryptoHash(HASH_ALGO_SM3, data, data.Length, out hash, out hashLen);
            if (ret != 1)
                throw new Exception(FormatErrorMsg.ErrorMsg("SM3 Hash失败(" + ret + ")"));
            try
            {
                return HexEncode(true, GetByteArray(hash, hashLen));
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(hash);
            }
        }
    }
}
