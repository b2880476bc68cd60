/*
 * Collects revocation data for a native certificate path. GetRevInfo walks each certificate that
 * has an issuer in the path and picks a CRL URL and an OCSP URL, either from the static URL fields
 * or, when those are empty, from the certificate's own extensions through CertUrl. It downloads
 * the CRL with a GET and the OCSP answer with a POST of a request built by OcspRequest, both
 * through HttpFetch. ToNative then copies the results into unmanaged buffers. The static URL and
 * proxy fields are shared by every caller of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TalmeVio
{
    public partial class UtilTool
    {
        // Where GetRevInfo fetches from: set by the signer and the verifier before each call.
        public static string m_signCertCrlUrl;
        /// <summary>
        /// The m_caCert* URLs apply to every certificate above the leaf, and the m_signCert* ones
        /// only to the leaf at index 0; an empty string counts as unset, like null.
        /// </summary>
        public static string m_caCertCrlUrl;
        public static string m_signCertOcspUrl;
        public static string m_caCertOcspUrl;
        // "host:port" of an HTTP proxy, or null for direct requests.
        public static string m_proxyConfig;

        /// <summary>
        /// A CertID and a request are separate native handles, each with its own free call. The
        /// encoded request comes back as a blob laid out like OcspRequestBlob, which
        /// weltano_data_blob_free releases.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_ocsp_certid_create(Int32 hashAlgo, IntPtr issuer, IntPtr cert);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern void weltano_ocsp_certid_destory(IntPtr certid);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_ocspreq_new();

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern void weltano_ocspreq_free(IntPtr req);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern Int32 weltano_ocspreq_addcert(IntPtr req, IntPtr certid);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_ocspreq_encode(IntPtr req);

        [DllImport("WELTANO_UTIL.dll")]
        private static extern void weltano_data_blob_free(IntPtr blob);

        /// <summary>
        /// The buffer is native memory of len bytes; it is copied into a managed string and then
        /// released with FreeCertEncode.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertEncode")]
        private static extern int GetCertEncode(IntPtr cert, int flag, out IntPtr buf, out int len);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeMemory")]
        private static extern void FreeCertEncode(IntPtr mem);

        /// <summary>
        /// Mirrors the native blob: a data pointer followed by a 32-bit length. Sequential layout
        /// keeps that field order for PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OcspRequestBlob
        {
            public IntPtr data;
            public Int32 length;
        }

        // Fetches the CRL and the OCSP answer of each certificate of the path (handles from
        // WeltanoPKICertGetCertPath, leaf first) that has its issuer in the path: from the signer's URLs for
        // the leaf, from the CA's URLs above it; where a URL is not set, from the certificate's CRL
        // distribution point and OCSP responder (authority information access), else it is skipped. The buffers come from
        // Marshal.AllocHGlobal and the caller frees them with Marshal.FreeHGlobal. False when a fetch fails.
        public static bool GetRevInfo(IntPtr hCert, IntPtr certPath, int certPathLen, out IntPtr[] crls, out int[] crlLens, out int crlCount, out IntPtr[] ocsps, out int[] ocspLens, out int ocspCount)
        {
            List<byte[]> crlList = new List<byte[]>();
            List<byte[]> ocspList = new List<byte[]>();
            crls = ocsps = null;
            crlLens = ocspLens = null;
            crlCount = ocspCount = 0;
            // certPath points to certPathLen native handles. A negative length is treated as zero,
            // so the loop does nothing and empty arrays come back.
            IntPtr[] path = new IntPtr[Math.Max(certPathLen, 0)];
            if (path.Length > 0)
            {
                Marshal.Copy(certPath, path, 0, path.Length);
            }
            try
            {
                // i + 1 < Length skips the last certificate, which has no issuer in the path.
                // Example with leaf, intermediate and root: i = 0 checks the leaf under the
                // intermediate with the signer URLs, and i = 1 checks the intermediate under the
                // root with the CA URLs.
                for (int i = 0; i + 1 < path.Length; i++)
                {
                    string crlUrl = i == 0 ? m_signCertCrlUrl : m_caCertCrlUrl;
                    string ocspUrl = i == 0 ? m_signCertOcspUrl : m_caCertOcspUrl;
                    if (string.IsNullOrEmpty(crlUrl))
                    {
                        crlUrl = CertUrl(path[i], "2.5.29.31", null);
                    }
                    if (string.IsNullOrEmpty(ocspUrl))
                    {
                        // access method id-ad-ocsp (1.3.6.1.5.5.7.48.1)
                        ocspUrl = CertUrl(path[i], "1.3.6.1.5.5.7.1.1", new byte[] { 0x06, 0x08, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x07, 0x30, 0x01 });
                    }
                    if (!string.IsNullOrEmpty(crlUrl))
                    {
                        // A null contentType and body make HttpFetch issue a GET. The CRL and OCSP
                        // lists grow independently, so their counts can differ and their entries
                        // need not line up with path positions.
                        crlList.Add(HttpFetch(crlUrl, null, null));
                    }
                    if (!string.IsNullOrEmpty(ocspUrl))
                    {
                        // path[i + 1] is the issuer of path[i], so the request names the
                        // certificate being checked under its issuer.
                        ocspList.Add(HttpFetch(ocspUrl, "application/ocsp-request", OcspRequest(path[i + 1], path[i])));
                    }
                }
            }
            catch (Exception)
            {
                // Any failed download or request build returns here before ToNative runs, so no
                // unmanaged memory is allocated and the out values stay null and zero.
                return false;
            }
            // On success the arrays are never null; when nothing was fetched they are empty and
            // the counts are zero.
            crls = ToNative(crlList, out crlLens);
            crlCount = crlList.Count;
            ocsps = ToNative(ocspList, out ocspLens);
            ocspCount = ocspList.Count;
            return true;
        }

        // DER OCSP request for cert under issuer (SHA-1 CertID, hash id 0x2000).
        private static byte[] OcspRequest(IntPtr issuer, IntPtr cert)
        {
            // Both handles are created before the try, so the finally can free whichever one
            // exists even when the other is zero.
            IntPtr certId = weltano_ocsp_certid_create(0x2000, issuer, cert);
            IntPtr req = weltano_ocspreq_new();
            try
            {
                // weltano_ocspreq_addcert reports success as 1. Any other value, or a zero handle,
                // throws an exception that GetRevInfo turns into false.
                if (certId == IntPtr.Zero || req == IntPtr.Zero || weltano_ocspreq_addcert(req, certId) != 1)
                {
                    throw new Exception("OCSP request");
                }
                IntPtr blob = weltano_ocspreq_encode(req);
                if (blob == IntPtr.Zero)
                {
                    throw new Exception("OCSP request");
                }
                // The bytes are copied into managed memory before the blob is freed, so the
                // returned array does not depend on native memory.
                OcspRequestBlob b = (OcspRequestBlob)Marshal.PtrToStructure(blob, typeof(OcspRequestBlob));
                byte[] der = new byte[b.length];
                Marshal.Copy(b.data, der, 0, b.length);
                weltano_data_blob_free(blob);
                return der;
            }
            finally
            {
                if (req != IntPtr.Zero)
                {
                    weltano_ocspreq_free(req);
                }
                if (certId != IntPtr.Zero)
                {
                    weltano_ocsp_certid_destory(certId);
                }
            }
        }

        // The first URI (GeneralName [6]) in the certificate's extension oid, after the bytes of after when
        // given; null when there is none.
        private static string CertUrl(IntPtr cert, string oid, byte[] after)
        {
            IntPtr buf;
            int len;
            if (GetCertEncode(cert, 3, out buf, out len) != 1)
            {
                return null;
            }
            // The base64 text is decoded and loaded as an X509Certificate2 only so the extension
            // can be looked up by oid.
            string encode = Marshal.PtrToStringAnsi(buf, len);
            FreeCertEncode(buf);
            X509Extension ext = new X509Certificate2(Convert.FromBase64String(encode)).Extensions[oid];
            if (ext == null)
            {
                return null;
            }
            byte[] d = ext.RawData;
            int start = 0;
            if (after != null)
            {
                // With after given, start becomes the index just past its first occurrence: if the
                // ten bytes of after begin at index 5, start is 15. If there is no occurrence, the
                // method returns null.
                start = -1;
                for (int i = 0; i + after.Length <= d.Length && start < 0; i++)
                {
                    int k = 0;
                    while (k < after.Length && d[i + k] == after[k])
                    {
                        k++;
                    }
                    start = k == after.Length ? i + k : -1;
                }
                if (start < 0)
                {
                    return null;
                }
            }
            // The scan accepts tag 0x86 only with a short-form length byte (below 0x80) whose
            // value fits in the data, so only URIs of up to 127 bytes are found. For 86 0F, the
            // next 15 bytes are read as ASCII.
            for (int i = start; i + 1 < d.Length; i++)
            {
                if (d[i] == 0x86 && d[i + 1] < 0x80 && i + 2 + d[i + 1] <= d.Length)
                {
                    return System.Text.Encoding.ASCII.GetString(d, i + 2, d[i + 1]);
                }
            }
            return null;
        }

        // GET, or POST of body with contentType; through m_proxyConfig when set.
        private static byte[] HttpFetch(string url, string contentType, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A null Proxy sends the request directly instead of through the system default proxy.
            // The configured host:port is given an http scheme.
            request.Proxy = string.IsNullOrEmpty(m_proxyConfig) ? null : new WebProxy("http://" + m_proxyConfig);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                // ContentLength has to be set before GetRequestStream is opened, because it goes
                // out with the headers.
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
            }
            // GetResponse throws on an error status or a network failure, and GetRevInfo catches
            // that. The whole body is buffered in memory.
            using (WebResponse response = request.GetResponse())
            using (Stream s = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Each byte array gets its own AllocHGlobal block, with its length at the same index in
        /// lens. The caller owns every block.
        /// </summary>
        private static IntPtr[] ToNative(List<byte[]> items, out int[] lens)
        {
            IntPtr[] ptrs = new IntPtr[items.Count];
            lens = new int[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                ptrs[i] = Marshal.AllocHGlobal(items[i].Length);
                Marshal.Copy(items[i], 0, ptrs[i], items[i].Length);
                lens[i] = items[i].Length;
            }
            return ptrs;
        }
    }
}
