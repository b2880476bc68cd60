using System;
using System.Runtime.InteropServices;
using System.Text;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.form;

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
            {
                return new byte[0];
            }
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return bytes;
        }

        /// <summary>The NUL-terminated UTF-8 text at p ("" for a null pointer).</summary>
        public static string GetUtf8String(IntPtr p)
        {
            if (p == IntPtr.Zero)
            {
                return "";
            }
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0)
                len++;
            return Encoding.UTF8.GetString(GetByteArray(p, len));
        }

        /// <summary>UTF-8 of s with a trailing NUL, as the native calls read text (passwords, OIDs).</summary>
        public static byte[] Utf8Encode(string s)
        {
            if (s == null)
            {
                return null;
            }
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

        /// <summary>The SM3 hash of data as lower-case hex (native WELTANO_CRYPTO hash), as the image utility gives it.</summary>
        public static string SM3HashData(byte[] data)
        {
            IntPtr hash;
            int hashLen;
            int ret = WeltanoPKICryptoHash(HASH_ALGO_SM3, data, data.Length, out hash, out hashLen);
            if (ret != (int)PKIConstants.NRET.NRET_OK)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg("SM3 Hash失败(" + ret + ")"));
            }
            try
            {
                return HexEncode(false, GetByteArray(hash, hashLen));
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(hash);
            }
        }

        /// <summary>The signature field added last, or null when the document has none.</summary>
        public static PDSignatureField getDocumentLastSignField(PDDocument doc)
        {
            java.util.List fields = doc.getSignatureFields();
            if (fields == null || fields.size() == 0)
            {
                return null;
            }
            return (PDSignatureField)fields.get(fields.size() - 1);
        }

        /// <summary>The number of page in doc, counted from 1 (0 when it is not one of its pages).</summary>
        public static int GetPageNum(PDDocument doc, PDPage page)
        {
            return doc.getPages().indexOf(page) + 1;
        }

        /// <summary>
        /// The pixels of image, 4 bytes each in the order A, R, G, B, row by row from the top: the same
        /// bytes for the same picture however it is encoded or stored.
        /// </summary>
        public static byte[] getBitmapStream(java.awt.image.RenderedImage image)
        {
            if (image == null)
            {
                return null;
            }
            java.io.ByteArrayOutputStream encoded = new java.io.ByteArrayOutputStream();
            if (!javax.imageio.ImageIO.write(image, "png", encoded))
            {
                return null;
            }
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(new System.IO.MemoryStream(encoded.toByteArray())))
            {
                int width = bitmap.Width, height = bitmap.Height;
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                byte[] bgra = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
                bitmap.UnlockBits(data);
                byte[] argb = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int s = y * data.Stride + x * 4, d = (y * width + x) * 4;
                        argb[d] = bgra[s + 3];
                        argb[d + 1] = bgra[s + 2];
                        argb[d + 2] = bgra[s + 1];
                        argb[d + 3] = bgra[s];
                    }
                }
                return argb;
            }
        }

        /// <summary>
        /// The picture that the field's appearance shows (the first image XObject in its normal
        /// appearance and the forms it draws), or null.
        /// </summary>
        public static java.awt.image.RenderedImage GetSignFieldImage(PDSignatureField signField)
        {
            var widget = (org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotationWidget)signField.getWidgets().get(0);
            var normal = widget.getAppearance()?.getNormalAppearance()?.getAppearanceStream();
            return normal == null ? null : FirstImage(normal.getResources(), 0);
        }

        // The first image XObject of the resources, or of the forms they hold (depth first, in name order).
        private static java.awt.image.RenderedImage FirstImage(org.apache.pdfbox.pdmodel.PDResources resources, int depth)
        {
            if (resources == null || depth > 8)
            {
                return null;
            }
            foreach (org.apache.pdfbox.cos.COSName name in resources.getXObjectNames())
            {
                var xobject = resources.getXObject(name);
                if (xobject is org.apache.pdfbox.pdmodel.graphics.image.PDImageXObject image)
                {
                    return image.getImage();
                }
                if (xobject is org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject form)
                {
                    java.awt.image.RenderedImage found = FirstImage(form.getResources(), depth + 1);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The hash text of the picture that the field shows, as the creator records it in the
        /// merge-seal attribute (SM3HashData of getBitmapStream); "" when the field shows none.
        /// </summary>
        public static string GetSignFieldImageHash(PDSignatureField signField)
        {
            byte[] bitmap = getBitmapStream(GetSignFieldImage(signField));
            return bitmap == null ? "" : SM3HashData(bitmap);
        }
    }
}
