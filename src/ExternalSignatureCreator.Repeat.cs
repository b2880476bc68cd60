/*
 * Produces CMS signed data for PDF signatures through the native WELTANO crypto library. Both
 * entry points run the same sequence on a fresh native signed-data handle: sign takes a PDFBox
 * content stream, and mergeSealSignFile takes an in-memory file plus seal attributes. The sequence
 * sets the signing certificate and password, fixed integer attributes and the hash algorithm, and
 * can archive revocation data through SetRevInfoIncluded. It then runs SignInit, one or more
 * SignUpdate calls, and a final call with or without a timestamp server. The handle is freed
 * before each explicit throw and right after the final call. The result buffer is copied into a
 * managed array before it is released.
 */
using TalmeVio.Model;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using System;
using System.IO;
using java.io;
using System.Runtime.InteropServices;
using log4net;


namespace TalmeVio
{
    /// <summary>
    /// Each signing call creates and frees its own native handle, so an instance holds only
    /// configuration fixed by the constructor plus the message of the latest failure.
    /// </summary>
    public class ExternalSignatureCreator : SignatureInterface
    {
        public static readonly ILog log = LogManager.GetLogger("TalmeVio.Logging");
        struct RevInfo
        {
            public IntPtr data;
            public int dataLen;
        };
	
        /// <summary>
        /// Native certificate handle supplied by the caller. It is passed to the library and to
        /// SetRevInfoIncluded but never freed by this class, so the caller keeps ownership and must
        /// keep it alive while signing.
        /// </summary>
        private IntPtr m_signCert = IntPtr.Zero;
        /// <summary>
        /// Matched case-insensitively against a fixed list of hash names. It must not be null,
        /// because both signing methods call ToLower on it.
        /// </summary>
        private String m_signHashAlgo = null;
        /// <summary>
        /// When null or empty, no password bytes are sent and the certificate is set with a null
        /// password array.
        /// </summary>
        private String m_signCertPwd = null;
        /// <summary>
        /// A non-empty value switches the final step to the timestamping call. Null or empty
        /// produces a signature without a timestamp.
        /// </summary>
        private String m_tsaUrl = null;
        private String m_signCertCrlUrl = null;
        private String m_caCertCrlUrl = null;
        private String m_signCertOcspUrl = null;
        private String m_caCertOcspUrl = null;
        /// <summary>
        /// When true, signing aborts unless SetRevInfoIncluded manages to archive at least one CRL
        /// or OCSP response.
        /// </summary>
        private bool m_revInfoIsIncluded = false;
        /// <summary>
        /// Overwritten by some failure branches with the message that is then thrown; it is not
        /// cleared on success.
        /// </summary>
        private String m_errmsg;

        /// <summary>
        /// The int-returning calls used by this class report success with 1, and every caller here
        /// checks that value. Buffers returned through out IntPtr parameters belong to the library
        /// and are released with WeltanoPKICryptoFreeMemory.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertNewCert(IntPtr data, int len);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertFreeCert(IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertGetCertStringAttribute(IntPtr cert, int attrId, out IntPtr pvalue);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKIMsgNewSignedData(int sign);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgFreeSignedData(IntPtr hSignedData);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSetIntegerAttribute(IntPtr hSignedData, int atrrId, int index, int value);
        /// <summary>
        /// A null pwd array is marshalled as a null pointer, which is how the signing methods
        /// request no password.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSetSignCert(IntPtr hSignedData, IntPtr cert, [MarshalAs(UnmanagedType.LPArray)] byte[] pwd);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSignInit(IntPtr hSignedData, out IntPtr data, out int dataLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSignUpdate(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] plain, int plainLen, out IntPtr data, out int dataLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSignFinal(IntPtr hSignedData, out IntPtr data, out int dataLen);
        /// <summary>
        /// tsaName is read as raw bytes, so callers append "\0" to the URL before encoding it to
        /// give the library a terminated string.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSignWithTimeStampFinal(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] tsaName, out IntPtr data, out int dataLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertFreeCertPath(IntPtr certpath, int count);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertGetCertEncode(IntPtr cert, int flag, out IntPtr buf, out int pbuflen);
        /// <summary>
        /// crls/crlsLen and ocsps/ocspsLen are parallel arrays: entry i of the pointer array is
        /// paired with entry i of the length array, and each count gives how many pairs are used.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(IntPtr hSignedData, int index, IntPtr[] crls, int[] crlsLen, int crlCount, IntPtr[] ocsps, int[] ocspsLen, int ocspCount);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertNewVerify();
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertFreeVerify(IntPtr hCertVerify);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifySetOption(IntPtr hCertVerify, int option);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifySetVerifyTime(IntPtr hCertVerify, [MarshalAs(UnmanagedType.LPArray)] byte[] verifyTime);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifyAddCRL(IntPtr hCertVerify, IntPtr crl, int crlLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifyAddOCSP(IntPtr hCertVerify, IntPtr vaCert, IntPtr ocsp, int ocspLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerify(IntPtr hCertVerify, IntPtr cert, out int status, out IntPtr info);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertGetCertPath(IntPtr cert, ref IntPtr certpath, ref int count);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifyAddRootCert(IntPtr hCertVerify, IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertVerifyAddCACert(IntPtr hCertVerify, IntPtr cert);
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_err_ctx_new();
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_err_ctx_free(IntPtr ctx);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_cert_new(IntPtr data, int datalen, IntPtr errctx);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_cert_free(IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocsp_certid_create(int hashAlgo, IntPtr issuer, IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_ocsp_certid_destory(IntPtr certid);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocspreq_new();
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_ocspreq_free(IntPtr req);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_ocspreq_addcert(IntPtr req, IntPtr certid);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocspreq_encode(IntPtr req);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKIMsgSignedDataAddSignedAttribute(IntPtr hSignedData, int index, [MarshalAs(UnmanagedType.LPArray)] byte[] attrType, byte[] attrValue, int attrValueLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKIEncodeSetOf(IntPtr[] items, int[] itemLens, int count, out IntPtr setOf, out int setOfLen);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr WeltanoPKICryptoAllocMemory(int size);
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_mem_encode(int type, IntPtr value);
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_string_new(byte[] buf, int bufLen);
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        internal static extern void weltano_data_blob_free(IntPtr blob);

        /// <summary>
        /// Only stores the arguments. Nothing is validated here, so a null hash algorithm or an
        /// invalid certificate handle shows up later, when a signing method runs.
        /// </summary>
        public ExternalSignatureCreator(
            IntPtr signCert, String signHashAlgo, String signCertPwd, String tsaUrl,
            String signCertCrlUrl, String caCertCrlUrl, String signCertOcspUrl, String caCertOcspUrl, bool revInfoIsIncluded)
        {
            m_signCert = signCert;
            m_signHashAlgo = signHashAlgo;
            m_signCertPwd = signCertPwd;
            m_tsaUrl = tsaUrl;
            m_signCertCrlUrl = signCertCrlUrl;
            m_caCertCrlUrl = caCertCrlUrl;
            m_signCertOcspUrl = signCertOcspUrl;
            m_caCertOcspUrl = caCertOcspUrl;
            m_revInfoIsIncluded = revInfoIsIncluded;
        }

        /// <summary>
        /// Signs fileStream followed by six fixed eof bytes in a single pass, after adding
        /// merge-seal attributes built from doc and signSealAtt. It returns the signed data
        /// produced by the final call.
        /// </summary>
        public byte[] mergeSealSignFile(byte[] fileStream, PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {	   log.Info("ExternalSignatureCreator,sign开始");
            // The native handle must be released with WeltanoPKIMsgFreeSignedData on every path that
            // reaches the end or a guarded throw.
            IntPtr hSignedData = WeltanoPKIMsgNewSignedData(1);
            if (hSignedData == IntPtr.Zero)
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名失败,构造签名句柄异常!"));
            int ret = 0;
            byte[] pwd = null;
            if (!String.IsNullOrEmpty(m_signCertPwd))
            {
                pwd = Utils.Utf8Encode(m_signCertPwd);
                if (pwd == null)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名失败,编码口令数据失败!"));
                }
            }
            ret = WeltanoPKIMsgSignedDataSetSignCert(hSignedData, m_signCert, String.IsNullOrEmpty(m_signCertPwd) ? null : pwd);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名证书失败(" + ret + ")"));
            }
            // These fixed attribute ids and values match the ones in sign exactly. Keep both
            // methods in step so the two entry points build the same kind of signed data.
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 7, 0, 4);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 2, 0, 1);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
                // set signAlgo
            int nHashAlgo = -1;
            // The name is lowered before matching, so for example "SHA-256" and "sha256" both map
            // to 4. Any other name, such as "md5", frees the handle and throws with the lowered
            // name in the message.
            String hashAlgo = m_signHashAlgo.ToLower();
            if (hashAlgo == "sha1" || hashAlgo == "sha-1")
                nHashAlgo = 2;
            else if (hashAlgo == "sha224" || hashAlgo == "sha-224")
                nHashAlgo = 3;
            else if (hashAlgo == "sha256" || hashAlgo == "sha-256")
                nHashAlgo = 4;
            else if (hashAlgo == "sha384" || hashAlgo == "sha-384")
                nHashAlgo = 5;
            else if (hashAlgo == "sha512" || hashAlgo == "sha-512")
                nHashAlgo = 6;
            else if (hashAlgo == "sm3")
                nHashAlgo = 25;
            else
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名算法" + hashAlgo + "不支持"));
            }
            log.Info($"ExternalSignatureCreator,sign, WeltanoPKIMsgSignedDataSetIntegerAttribute{nHashAlgo}" );
            // Attribute id 3 carries the hash code chosen above. Like all attribute settings in
            // this method, it is applied before SignInit.
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 3, 0, nHashAlgo);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
            if (m_revInfoIsIncluded)
            {   log.Info("ExternalSignatureCreator,sign,设置完包含吊销信息");
                // A false result aborts the whole signature, so when m_revInfoIsIncluded is set, a
                // certificate with no reachable CRL or OCSP data cannot be signed.
                bool isSetSuccess = SetRevInfoIncluded(hSignedData, m_signCert);
                if (!isSetSuccess)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = "获取证书吊销信息失败";
                    throw new java.security.GeneralSecurityException(m_errmsg);
                }
            }
            // Seal attributes are added to the same handle after revocation data and before
            // SignInit. A false result frees the handle and throws.
            bool isSealAttrSet = SignatureCreator.addMergeSealSignAttr(hSignedData, doc, signSealAtt);
            if (!isSealAttrSet)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置并行签章的签名属性失败"));
            }
            IntPtr sigData = IntPtr.Zero;
            int sigDataLen = 0;
            // The sigData and sigDataLen outputs of init and each update are overwritten by the
            // next call. Only the values from the final call are checked, copied and released.
            ret = WeltanoPKIMsgSignedDataSignInit(hSignedData, out sigData, out sigDataLen);
            if (ret != 1)
            { 
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = "签名失败(" + ret + ")";
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            // The whole array goes in a single update call, so its entire content is covered by
            // the hash.
            ret = WeltanoPKIMsgSignedDataSignUpdate(hSignedData, fileStream, fileStream.Length, out sigData, out sigDataLen);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = "签名失败(" + ret + ")";
                log.Error($"ExternalSignatureCreator,sign {m_errmsg}");
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            // add eof, otherwise adbe acrobat couldn't identify
            byte[] eof = { 0x25, 0x25, 0x45, 0x4f, 0x46, 0x0A };
            // Hashed after the file bytes, so the signature covers fileStream immediately followed
            // by these six bytes; changing them or their order changes every signature produced
            // here.
            ret = WeltanoPKIMsgSignedDataSignUpdate(hSignedData, eof, eof.Length, out sigData, out sigDataLen);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = "签名失败(" + ret + ")";
                log.Error($"ExternalSignatureCreator,sign {m_errmsg}");
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            if (!String.IsNullOrEmpty(m_tsaUrl))
            {	log.Info($"ExternalSignatureCreator,sign,带时间戳,地址{m_tsaUrl}");
                // The URL is encoded with Encoding.Default together with its terminating zero and
                // passed to the timestamping final call in place of SignFinal.
                ret = WeltanoPKIMsgSignedDataSignWithTimeStampFinal(hSignedData, System.Text.Encoding.Default.GetBytes(m_tsaUrl + "\0"), out sigData, out sigDataLen);
            }
            else
                ret = WeltanoPKIMsgSignedDataSignFinal(hSignedData, out sigData, out sigDataLen);
            // The handle is freed before ret is checked, so the failure branch below must not free
            // it again.
            WeltanoPKIMsgFreeSignedData(hSignedData);
            // A zero or negative length is treated as failure even when ret is 1, which keeps a
            // zero-length array from being built and copied.
            if (ret != 1 || sigDataLen <= 0)
            {
                m_errmsg = "签名失败(" + ret + ")";
                log.Error($"ExternalSignatureCreator,sign {m_errmsg}");
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            log.Info($"ExternalSignatureCreator,sign,WeltanoPKIMsgFreeSignedData");
            byte[] signature = new byte[sigDataLen];
            // The bytes must be copied into managed memory before WeltanoPKICryptoFreeMemory
            // releases the native buffer on the next line.
            Marshal.Copy(sigData, signature, 0, sigDataLen);
            WeltanoPKICryptoFreeMemory(sigData);
            log.Info($"ExternalSignatureCreator,sign,返回签名结果{System.Convert.ToBase64String(signature)}");
            return signature;
        }

        /**
         * Signs the given content. This method is called from SigDict. This signs only the byte ranges as defined by the
         * sig dict, which is all but the signature value ("/Contents &lt;&gt;") hex string itself.
         *
         * @param content Stream with the content to sign
         * 
         * @return byte[] CMS signed data
         * @throws IOException
         */
        public byte[] sign(InputStream inputStream)
        {
            // Runs the same setup as mergeSealSignFile but adds no seal attributes and appends no
            // eof bytes. The content is hashed exactly as PDFBox supplies it.
            log.Info("ExternalSignatureCreator,sign开始");
            IntPtr hSignedData = WeltanoPKIMsgNewSignedData(1);
            if (hSignedData == IntPtr.Zero)
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名失败,构造签名句柄异常!"));
            int ret = 0;
            byte[] pwd = null;
            if (!String.IsNullOrEmpty(m_signCertPwd))
            {
                pwd = Utils.Utf8Encode(m_signCertPwd);
                if (pwd == null)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名失败,编码口令数据失败!"));
                }
            }
            ret = WeltanoPKIMsgSignedDataSetSignCert(hSignedData, m_signCert, String.IsNullOrEmpty(m_signCertPwd) ? null : pwd);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名证书失败(" + ret + ")"));
            }
            // Same fixed attribute settings as in mergeSealSignFile; change both together.
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 7, 0, 4);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 2, 0, 1);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
                // set signAlgo
            int nHashAlgo = -1;
            // Same name-to-code mapping as in mergeSealSignFile, for example "SHA-1" becomes
            // "sha-1" and maps to 2. Extending the supported list needs the same edit in both
            // methods.
            String hashAlgo = m_signHashAlgo.ToLower();
            if (hashAlgo == "sha1" || hashAlgo == "sha-1")
                nHashAlgo = 2;
            else if (hashAlgo == "sha224" || hashAlgo == "sha-224")
                nHashAlgo = 3;
            else if (hashAlgo == "sha256" || hashAlgo == "sha-256")
                nHashAlgo = 4;
            else if (hashAlgo == "sha384" || hashAlgo == "sha-384")
                nHashAlgo = 5;
            else if (hashAlgo == "sha512" || hashAlgo == "sha-512")
                nHashAlgo = 6;
            else if (hashAlgo == "sm3")
                nHashAlgo = 25;
            else
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("签名算法" + hashAlgo + "不支持"));
            }
            log.Info($"ExternalSignatureCreator,sign, WeltanoPKIMsgSignedDataSetIntegerAttribute{nHashAlgo}");
            ret = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 3, 0, nHashAlgo);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置签名属性失败(" + ret + ")"));
            }
            // Revocation data is archived before SignInit, matching the order used in
            // mergeSealSignFile.
            if(m_revInfoIsIncluded)
            {
                log.Info("ExternalSignatureCreator,sign,设置完包含吊销信息");
                bool isSetSuccess = SetRevInfoIncluded(hSignedData, m_signCert);
                if (!isSetSuccess)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = "获取证书吊销信息失败";
                    throw new java.security.GeneralSecurityException(m_errmsg);
                }
            }
            IntPtr sigData = IntPtr.Zero;
            int sigDataLen = 0;
            ret = WeltanoPKIMsgSignedDataSignInit(hSignedData, out sigData, out sigDataLen);
            if (ret != 1)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = "签名失败(" + ret + ")";
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            // Reads in chunks of at most 8192 bytes and passes only the n bytes just read, so
            // leftover bytes from an earlier, longer chunk are never hashed. For example, 20000
            // bytes read in full chunks give updates of 8192, 8192 and 3616 bytes, then read
            // returns -1 and the loop ends. An empty stream makes no update calls at all.
            byte[] buffer = new byte[8192];
            int n;
            while ((n = inputStream.read(buffer, 0, buffer.Length)) > 0)
            {
                ret = WeltanoPKIMsgSignedDataSignUpdate(hSignedData, buffer, n, out sigData, out sigDataLen);
                if (ret != 1)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = "签名失败(" + ret + ")";
                    log.Error($"ExternalSignatureCreator,sign {m_errmsg}");
                    throw new java.security.GeneralSecurityException(m_errmsg);
                }
            }
            
            if (!String.IsNullOrEmpty(m_tsaUrl))
            {
                log.Info($"ExternalSignatureCreator,sign,带时间戳,地址{m_tsaUrl}");
                ret = WeltanoPKIMsgSignedDataSignWithTimeStampFinal(hSignedData, System.Text.Encoding.Default.GetBytes(m_tsaUrl + "\0"), out sigData, out sigDataLen);
            }
            else
                ret = WeltanoPKIMsgSignedDataSignFinal(hSignedData, out sigData, out sigDataLen);
            // Freed before the result check, so the failure branch below does not free the handle
            // again.
            WeltanoPKIMsgFreeSignedData(hSignedData);
            if (ret != 1 || sigDataLen <= 0)
            {
                m_errmsg = "签名失败(" + ret + ")";
                log.Error($"ExternalSignatureCreator,sign {m_errmsg}");
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            log.Info($"ExternalSignatureCreator,sign,WeltanoPKIMsgFreeSignedData");
            byte[] signature = new byte[sigDataLen];
            // Copy first, then release the native buffer; the order matters for the same reason as
            // in mergeSealSignFile.
            Marshal.Copy(sigData, signature, 0, sigDataLen);
            WeltanoPKICryptoFreeMemory(sigData);
            log.Info($"ExternalSignatureCreator,sign,返回签名结果{System.Convert.ToBase64String(signature)}");
            return signature;
        }

        /// <summary>
        /// Builds the certificate path for hCert, asks UtilTool.GetRevInfo for CRL and OCSP data
        /// along that path, and archives the data in signer index 0 of hSignedData. Returns true
        /// only when at least one item was found and the archival call returned 1.
        /// </summary>
        private bool SetRevInfoIncluded(IntPtr hSignedData,IntPtr hCert)
        {
            IntPtr certPath = IntPtr.Zero;
            int pathLen = 0;
            // If the path cannot be built, the method returns before the try block, so the finally
            // block never runs on a path that was not obtained.
            int ret = WeltanoPKICertGetCertPath(hCert, ref certPath, ref pathLen);
            if (ret != 1)
            {
                log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,证书吊销检查失败！WeltanoPKICertGetCertPath返回错误码："+ret));
                return false;
            }

            IntPtr[] crls = null;
            int[] crlsLens = null;
            int crlCount = 0;
            IntPtr[] ocsps = null;
            int[] ocspsLens = null;
            int ocspCount = 0;
            bool gotRevInfo = false;
            try
            {
                // The out arrays hold native pointers that this method releases itself in the
                // finally block with Marshal.FreeHGlobal. This means GetRevInfo must allocate each
                // item in a way that FreeHGlobal can release.
                gotRevInfo = UtilTool.GetRevInfo(hCert, certPath, pathLen, out crls, out crlsLens, out crlCount, out ocsps, out ocspsLens, out ocspCount);
                if (!gotRevInfo)
                {
                    log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,GetRevInfo失败"));
                    return false;
                }
                // Finding neither CRLs nor OCSP responses counts as failure, which makes the
                // caller abort signing when revocation data is required.
                if (crlCount > 0 || ocspCount > 0)
                {
                    ret = WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(hSignedData, 0, crls, crlsLens, crlCount, ocsps, ocspsLens, ocspCount);
                    if (ret != 1)
                    {
                        log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival失败，错误码："+ret));
                        return false;
                    }
                    return true;
                }
                else
                    return false;
            }
            catch(Exception ex)
            {
                log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded"+ex.Message));
                return false;
            }
            finally
            {
                // Runs after every return inside the try block, including the successful one. The
                // archival call has finished by then, so freeing the inputs here is done only
                // after the library has used them.
                WeltanoPKICertFreeCertPath(certPath, pathLen);
                // The counts guard the loops, so arrays that are still null because GetRevInfo
                // produced no items are never enumerated. Zero entries inside the arrays are
                // skipped.
                if (crlCount > 0)
                {
                    foreach (IntPtr crl in crls)
                    {
                        if (crl != IntPtr.Zero)
                            Marshal.FreeHGlobal(crl);
                    }
                }
                if (ocspCount > 0)
                {
                    foreach (IntPtr ocsp in ocsps)
                    {
                        if (ocsp != IntPtr.Zero)
                            Marshal.FreeHGlobal(ocsp);
                    }
                }
            }
        }

        /// <summary>
        /// Counts bytes up to the first zero byte, for example 2 for the bytes 'a','b',0. The
        /// pointer must be non-null and point to zero-terminated memory, otherwise the loop reads
        /// past the data.
        /// </summary>
        private int GetStringLength(IntPtr str)
        {
            int strLen = 0;
            while (true)
            {
                byte ch = Marshal.ReadByte(str, strLen);
                if (ch == 0)
                    break;
                strLen++;
            }
            return strLen;
        }
        /// <summary>
        /// Copies the bytes before the terminating zero into a managed array and decodes them as
        /// UTF-8. A string whose first byte is zero returns "" without allocating.
        /// </summary>
        private string GetUtf8String(IntPtr str)
        {
            int strlen = GetStringLength(str);
            if (strlen == 0)
                return "";
            byte[] btstr = new byte[strlen];
            for (int i = 0; i < strlen; i++)
            {
                btstr[i] = Marshal.ReadByte(str, i);
            }
            System.Text.UTF8Encoding u = new System.Text.UTF8Encoding();
            return u.GetString(btstr);
        }
    }
}
