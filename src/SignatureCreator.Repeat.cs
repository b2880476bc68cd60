/*
 * Holds the settings and document state for a COM-visible PDF signing object, and calls native
 * certificate and crypto libraries through P/Invoke. A caller sets a signing certificate (by
 * selecting one, from encoded data, or as a native handle), then loads a PDF or hands one over. It
 * then sets appearance, timestamp and revocation options and, after signing, reads the result
 * back. The PDFBox document lives in m_doc, and m_fileStatus tracks it from NotLoaded through
 * Loaded or LoadedFailed to Signed; all three result getters here return data only when the status
 * is Signed. The native certificate handle in m_signCertPtr is freed before SelectCert,
 * SelectCertEx or SetSignCert replace it, and in the finalizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using org.apache.pdfbox.pdmodel;

namespace TalmeVio
{

    [ProgId("Weltano.SignatureCreator")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("C5820CC8-1452-4A2C-923D-501D8FA399B3")]  //定义GUID 
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        const float m_border_size_ratio = (float)0.25; //边框占总签章高度的百分比
        const double m_font_height_padding_size = 10.0f;
        private const double DOUBLE_DELTA = 1e-06;

        public const int CryptoSuccess = 1;

        /// <summary>
        /// 错误码信息
        /// </summary>
        private string m_errorMsg;
        /// <summary>
        /// Byte length of the PDF before signing. GetSignatureDataBase64 uses it as the offset
        /// where the bytes appended by signing begin, so every loader that sets the document must
        /// also set this.
        /// </summary>
        private Int64 m_sourcePDFLength;//记录签章前的文件大小

        /// <summary>
        /// 指定签章后的输出的文件路径
        /// </summary>
        private string m_signaturedPDFpath;

        //是否跨页签章
        private bool m_bCrossAllPageSeal = false;
        private int m_rotation = 0;

        private int m_horizontalAlignment = 0;

        private bool m_bUseBatchSealAllPageSeal = false;
        private int m_bUseMergeSealModel = 0;

        // 合并印章byte[]用来保存合并印章的数据；合并印章信息数据内存缓冲区
        private byte[] m_MergeSealFileByte = null;

        //合并印章信息
        private SignatureMergeSealConst.MergeSealSignAttr m_MergeSealSignAttrObject;

        public int m_custTextOffset = 0;

        //数字签名开始

        private string m_filePath;//要加签章的pdf文档

        /// <summary>
        /// 或者直接是二进制byte[]
        /// </summary>
        private byte[] m_fileBytes;//要加签章的pdf原文件

        private string m_signedBase64; //生成签名数据 base64编码字符串
        private byte[] m_signedBytes; //生成签名数据 
        private string m_fileAccessPwd; //文件访问口令

        private string m_signCertEncode;//待签名证书 base64编码的字符串
        /// <summary>
        /// Native certificate handle. It is passed to WeltanoPKICertFreeCert before being replaced
        /// by SelectCert, SelectCertEx or SetSignCert, and in the finalizer, so a non-zero value
        /// here is treated as owned by this object.
        /// </summary>
        private IntPtr m_signCertPtr;       // 签名证书cert指针

        private string m_signHashAlgo;	//生成签名数据的摘要算法

        private string m_signCertPwd;	//生成签名所用私钥的用户口令

        private string m_tsaUrl;	//时间戳服务器URL
        private string m_tsaUserName;	//登陆时间戳服务器的用户名
        private string m_tsaUserPwd;	//登陆时间戳服务器的口令
        private string m_tsaHashAlgo;	//请求时间戳的摘要算法

        private Boolean m_visible;	 //true 数字签名可视化
        private String m_reason;
        private String m_location;

        private String m_signCertCrlUrl; //签名证书的crl下载地址
        private String m_caCertCrlUrl; //签名证书颁发者的crl下载地址

        private String m_signCertOcspUrl;	//签名证书的OCSP服务器URL
        private String m_caCertOcspUrl;	//签名证书颁发者证书的OCSP服务器URL

        /// <summary>
        /// 是否将吊销信息写入签名中
        /// </summary>
        private Boolean m_revInfoIsIncluded;

        private bool m_setAllowCertType = false;

        //数字签名结束
        /// <summary>
        /// 印章和背景文字所占文档高度的百分比
        /// （印章高度+背景文字高度）/ 页面高度 * 100%
        /// </summary>
        private float m_broundTextHeightPercentage;

        /// <summary>
        /// 印章和背景文字所占文档宽度的百分比
        /// </summary>
        private float m_broundTextWidthPercentage;

        private int m_acrossPageMinWidth;//minWidth;

        private bool m_signerNameVisible;
        private bool m_certSubjectCVisisble;
        private bool m_certSubjectSTVisisble;
        private bool m_certSubjectLVisisble;
        private bool m_certSubjectOVisisble;
        private bool m_certSubjectOUVisisble;
        private bool m_certSubjectCNVisisble;

        private bool m_timeTextVisisble;
        private string m_timeText;

        #region
        //动态库所需函数


        /**
        * 获取印章设备中的证书路径
        *
        */
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertGetCertPath(IntPtr cert, ref IntPtr certpath, ref int count);

        /// <summary>
        /// Several handle-returning native calls below have a matching release function declared
        /// alongside them (devices and device sets, certificates, keypairs, CRLs, crypto memory),
        /// so each handle obtained from them needs the paired free call.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetSignedAttribute(IntPtr hSignedData, int index, int attrIndex, out IntPtr attrType, out IntPtr attrValue, out int attrValueLen);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKIMsgSignedDataAddSignedAttribute(IntPtr hSignedData, int index, [MarshalAs(UnmanagedType.LPArray)] byte[] attrType, byte[] attrValue, int attrValueLen);

        /**
        * 编码一个SetOf
        */
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKIEncodeSetOf(IntPtr[] items, int[] itemLens, int count, out IntPtr setOf, out int setOfLen);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr WeltanoPKICryptoAllocMemory(int size);

        //创建netca_data_blob结构(WELTANO_TYPE_BLOB = 4)
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_mem_encode(int type, IntPtr value);

        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_string_new(byte[] buf, int bufLen);

        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern void weltano_asn1_value_free(int type, IntPtr value);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        internal static extern void weltano_data_blob_free(IntPtr blob);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICryptoGetAllDevices(int type, int flag);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICryptoGetDevice(IntPtr hDeviceSet, int index);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoFreeDevice(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoGetType(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice, out IntPtr sn);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoFindDevice(int type, [MarshalAs(UnmanagedType.LPArray)] byte[] sn, int flag, out IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoFindKeypairEx(
                int devType,
                [MarshalAs(UnmanagedType.LPArray)]byte[] sn,
                int flag,
                [MarshalAs(UnmanagedType.LPArray)]byte[] pwd,
                int keyPairType,
                [MarshalAs(UnmanagedType.LPArray)]byte[] keyLabel,
                out IntPtr keyPair);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertGetCertKeyPair(IntPtr cert, int flag, int purpose, [MarshalAs(UnmanagedType.LPArray)] byte[] pwd);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertSetCertKeyPair(IntPtr cert, IntPtr keyPair);

        /**
        * 获取MS CERT CONTEXT
        */
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertToMsCertContext(IntPtr cert);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId, out IntPtr value);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert, int attrId, out int value);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertEncode(IntPtr cert, int flag, out IntPtr buf, out int pbuflen);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKISelectCert(
            [MarshalAs(UnmanagedType.LPArray)]byte[] type,
            [MarshalAs(UnmanagedType.LPArray)]byte[] expr,
            out IntPtr pCert);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertNewCert(IntPtr data, int len);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertFreeCert(IntPtr cert);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_crl_new(IntPtr data, long datalen, IntPtr errctx);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_crl_free(IntPtr crl);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_crl_getthisupdate(IntPtr crl);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_crl_getnextupdate(IntPtr crl);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern Int64 weltano_time_getns(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_getsecond(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_getminute(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_gethour(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_getday(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_getmonth(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern int weltano_time_getyear(IntPtr time);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICryptoFreeKeypair(IntPtr hkeypair);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKIGetLastError();

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern int WeltanoPKICertSetAllowCertType([MarshalAs(UnmanagedType.LPArray)] byte[] allowCertType);


        #endregion

        /// <summary>
        /// One static logger is shared by every instance of the class.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SignatureCreator));

        /// <summary>
        /// Default digest names, one for RSA keys and one for SM2 keys.
        /// </summary>
        private string m_defaultRSAHash = "SHA-256";
        private string m_defaultSM2Hash = "SM3";

        //是否重新加载签章前文件.
        private bool m_bReloadAfterSign = true;

        //跨页签章印章列表
        private List<CrossPageSealItem> m_CrossPageSeallists = new List<CrossPageSealItem>();

        //批量签章印章列表
        private List<CrossPageSealItem> m_BathPageSeallists = new List<CrossPageSealItem>();

        /// <summary>
        /// 合并印章基本信息
        /// </summary>
        private string m_MergeSealJsonInfo = "";

        /// <summary>
        /// 合并印章信息
        /// </summary>
        private SignatureMergeSealConst.MergerSealInfo m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();

        /// <summary>
        /// 背景文字印章对齐
        /// </summary>
        public string m_custTextLocation = "Down";

        /// <summary>
        /// 背景文字字体
        /// </summary>
        public string m_custTextFontName = "宋体";

        /// <summary>
        /// 背景文字大小
        /// </summary>
        public int m_custTextSize = 14;

        /// <summary>
        /// 输出合并印章日志目录
        /// </summary>
        public string m_logOutDir = "";

        /// <summary>
        /// The constructor sets this field back to null, so a new instance has no document until
        /// SetSignPDF, SetSignPDFBase64, SetSignPDFBytes or SetDocument supplies one; until then
        /// the page methods throw.
        /// </summary>
        private org.apache.pdfbox.pdmodel.PDDocument m_doc = new PDDocument();
        // True while m_doc is the caller's document from SetDocument, which the caller closes.
        private bool m_bDocOwnedByCaller = false;
        /// <summary>
        /// Loading moves this to Loaded or LoadedFailed, and only the Signed state lets the result
        /// getters return data; Close puts it back to NotLoaded.
        /// </summary>
        private PdfFileStatus m_fileStatus = PdfFileStatus.NotLoaded;

        private string m_backGroundText = "";
        private int m_backGroundTextFontSize = 14;
        private string m_backGroundTextFontPath = "";

        private bool m_acorssPageSealSignatureEnable = true;
        private bool m_batchSealSignatureEnable = true;

        private bool m_backGroundAutoFixTextFontSize = true;
        private int m_backGroundLeftSideTextFontSize = 14;
        private int m_backGroundRightSideTextFontSize = 14;

        /// <summary>
        /// Starts with a visible signature, no reason or location, no revocation info, and every
        /// subject field and the time text shown.
        /// </summary>
        public SignatureCreator()
        {
            log.Info("SignatureCreator 初始化");
            m_visible = true;
            m_reason = null;
            m_location = null;
            m_revInfoIsIncluded = false;

            m_errorMsg = "";
            m_signaturedPDFpath = "";
            // Drops the document created by the field initializer, so a fresh instance counts as
            // having nothing loaded.
            m_doc = null;
            m_fileStatus = PdfFileStatus.NotLoaded;
            if (m_signCertPtr != IntPtr.Zero)
            {
                log.Info("SignatureCreator 初始化，释放证书句柄");
                WeltanoPKICertFreeCert(m_signCertPtr);
                m_signCertPtr = IntPtr.Zero;
            }

            m_timeText = DateTimeOffset.UtcNow.ToLocalTime().ToString();
            
            m_signerNameVisible = true;
            m_certSubjectCVisisble = true;
            m_certSubjectSTVisisble = true;
            m_certSubjectLVisisble = true;
            m_certSubjectOVisisble = true;
            m_certSubjectOUVisisble = true;
            m_certSubjectCNVisisble = true;

            m_timeTextVisisble = true;
            // Time text is captured once, at construction, as local time in the current culture's
            // default format; it does not move forward on later signing calls.
            m_timeText = DateTimeOffset.UtcNow.ToLocalTime().ToString();
        }

        /// <summary>
        /// The finalizer releases the native certificate handle and the PDF document it loaded, in
        /// case Close was never called.
        /// </summary>
        ~SignatureCreator()
        {
            if (m_signCertPtr != IntPtr.Zero)
            {
                log.Info("SignatureCreator 析构，释放证书句柄");
                WeltanoPKICertFreeCert(m_signCertPtr);
                m_signCertPtr = IntPtr.Zero;
            }

            m_MergeSealFileByte = null;
            Close();
        }

        /// <summary>
        /// 设置内容过长时，自动适配的宽度
        /// </summary>
        public void SetAcrossPageMinWidth(int width)
        {
            // Stored only; no range check is made on the width.
            m_acrossPageMinWidth = width;
        }

        public void setLogOutDir(string logOutDir)
        {
            m_logOutDir = logOutDir;
        }


        /// <summary>
        /// Any previously held certificate handle is freed first, so after this call m_signCertPtr
        /// holds only what GetCerts leaves there.
        /// </summary>
        public string SelectCert(string issuersName, int flags)
        {
            if (m_signCertPtr != IntPtr.Zero)
            {
                WeltanoPKICertFreeCert(m_signCertPtr);
                m_signCertPtr = IntPtr.Zero;
            }

            return GetCerts(issuersName, flags, false);       
        }

        /// <summary>
        /// Same release step as SelectCert; the only difference is the true passed as the last
        /// GetCerts argument.
        /// </summary>
        public string SelectCertEx(string issuersName, int flags)
        {
            if (m_signCertPtr != IntPtr.Zero)
            {
                WeltanoPKICertFreeCert(m_signCertPtr);
                m_signCertPtr = IntPtr.Zero;
            }

            return GetCerts(issuersName, flags, true);
        }

        /// <summary>
        /// The three fields are assigned before GetCertHandleFromEncode runs, because that method
        /// takes no arguments. The old handle is freed first, and the method returns true only when
        /// a non-zero handle comes back.
        /// </summary>
        public bool SetSignCert(string certEncode, string hashAlgo, string pwd)
        {
            m_signCertEncode = certEncode;
            m_signHashAlgo = hashAlgo;
            m_signCertPwd = pwd;

            if (m_signCertPtr != IntPtr.Zero)
            {
                WeltanoPKICertFreeCert(m_signCertPtr);
                m_signCertPtr = IntPtr.Zero;
            }

            m_signCertPtr = GetCertHandleFromEncode();
            if (m_signCertPtr != IntPtr.Zero)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool SetSignCertHandle(IntPtr certHandle, string hashAlgo, string pwd)
        {
            // The handle is stored as given, not copied. Later SetSignCert, SelectCert and the
            // finalizer call WeltanoPKICertFreeCert on it, so it becomes owned by this object.
            m_signCertPtr = certHandle;
            // The hash algorithm and password are saved with the handle so the later signing step
            // uses the same settings whether the certificate came from encoded data or from a
            // handle.
            m_signHashAlgo = hashAlgo;
            m_signCertPwd = pwd;

            // The result is just the outcome of GetCertEncodeFromHandle; the handle stays stored
            // even when that call fails.
            bool bResult = GetCertEncodeFromHandle();
            if (bResult)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException for a missing path, and that exception is
        /// not caught here. A zero-length file skips loading and leaves the status NotLoaded. A
        /// load failure sets LoadedFailed inside LoadDocumnetFromFilePath, and success sets Loaded.
        /// </summary>
        public void SetSignPDF(string path, string pwd)
        {
            log.Info("SetSignPDF,文件路径:" + path);

            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            FileInfo fi = new FileInfo(path);
            m_sourcePDFLength = fi.Length;
            if (m_sourcePDFLength > 0)
            {
                bool bResult = LoadDocumnetFromFilePath(path, pwd);
                if (bResult)
                {
                    m_fileStatus = PdfFileStatus.Loaded;
                }
            }
        }

        /// 将PDFDocument直接传进来：该对象创建/销毁由上层对象负责
        /// param path: 如果是送CA签名要用该参数
        /// param pdfDoc：要签章的pdf文档
        /// param pwd: 用户密码
        public void SetDocument(string path, PDDocument pdfDoc, string pwd)
        {
            log.Info("SetDocument,文件路径:" + path);

            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = "";
            // The path must name the same file on disk as pdfDoc, because its length becomes the
            // offset GetSignatureDataBase64 uses to cut out the appended signature bytes.
            FileInfo fi = new FileInfo(path);
            m_sourcePDFLength = fi.Length;

            // Closes and releases any document this object loaded earlier before taking the
            // caller's, and clears the ownership flag, which is set again on the next line.
            CloseDocument();

            m_doc = pdfDoc;
            m_bDocOwnedByCaller = true;
        }

        //设置数字签名所需信息 参数均为base64编码字符串
        public void SetSignPDFBase64(string pdfBase64, string pwd)
        {
            log.Info("SetSignPDFBase64,pdfBase64:" + pdfBase64);
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            if (!String.IsNullOrEmpty(pdfBase64))
            {
                byte[] pdfIn = Convert.FromBase64String(pdfBase64);
                // The decoded length, not the base64 text length, is the source size; for example
                // 4000 base64 characters decode to 3000 bytes or slightly fewer when the text ends
                // in padding.
                m_sourcePDFLength = pdfIn.LongLength;
                if (pdfIn != null)
                {
                    bool bResult = LoadDocumnetFromBytes(pdfIn, pwd);
                    if (bResult)
                    {
                        m_fileStatus = PdfFileStatus.Loaded;
                    }
                    pdfIn = null;   // 用完直接释放数组
                    // Drops the decoded array and forces a full collection right away, so the
                    // decoded copy does not stay in memory alongside the loaded document.
                    GC.Collect();
                }
            }
        }
        //设置数字签名所需信息 参数为pdf字节流
        public void SetSignPDFBytes(byte[] pdfIn, string pwd)
        {
            log.Info("SetSignPDFBytes:" + System.Convert.ToBase64String(pdfIn));
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            m_sourcePDFLength = pdfIn.LongLength;
            if (pdfIn != null)
            {
                bool bResult = LoadDocumnetFromBytes(pdfIn, pwd);
                if (bResult)
                {
                    m_fileStatus = PdfFileStatus.Loaded;
                }
            }
            log.Info("SetSignPDFBytes,End:");
        }

        /// <summary>
        /// Stored only; the URL, credentials and digest name are read later by the timestamp step.
        /// </summary>
        public void SetTSAUrl(string url, string user, string pwd, string hashAlgo)
        {
            m_tsaUrl = url;
            m_tsaUserName = user;
            m_tsaUserPwd = pwd;
            m_tsaHashAlgo = hashAlgo;
        }

        public void SetVisible(bool isVisible)
        {
            m_visible = isVisible;
        }

        public void SetCustText(string text)
        {
            m_backGroundText = text;
        }

        public void SetReason(string reason)
        {
            m_reason = reason;
        }

        public void SetLocation(string location)
        {
            m_location = location;
        }

        public void SetCRLUrl(string signCertCrlUrl, string caCertCrlUrl)
        {
            m_signCertCrlUrl = signCertCrlUrl;
            m_caCertCrlUrl = caCertCrlUrl;
        }

        public void SetOCSPUrl(string signCertOcspUrl, string caCertOcspUrl)
        {
            m_signCertOcspUrl = signCertOcspUrl;
            m_caCertOcspUrl = caCertOcspUrl;
        }

        public void SetRevInfoIncludeFlag(bool isIncluded)
        {
            m_revInfoIsIncluded = isIncluded;
        }

        /// <summary>
        /// Returns the stored base64 string only in the Signed state; in any other state it logs
        /// the status and returns null.
        /// </summary>
        public string GetLastSignPDFBase64()
        {
            if (m_fileStatus == PdfFileStatus.Signed)
            {
                return m_signedBase64;
            }

            log.Error("GetLastSignPDFBase64,返回null" + m_fileStatus);
            return null;
        }

        /// <summary>
        /// Each call decodes m_signedBase64 again, so every call returns a new array.
        /// </summary>
        public byte[] GetLastSignBytes()
        {
            if (m_fileStatus == PdfFileStatus.Signed)
            {
                return Convert.FromBase64String(m_signedBase64);
            }

            log.Error("GetLastSignBytes,返回null" + m_fileStatus);
            return null;
        }


        /// <summary>
        /// Returns base64 of only the bytes added by signing, i.e. everything after the first
        /// m_sourcePDFLength bytes. For example, a 1000-byte source signed into a 1500-byte output
        /// yields the last 500 bytes. It prefers the output file at m_signaturedPDFpath when that
        /// exists and otherwise slices the decoded m_signedBase64; any exception becomes a null
        /// return with m_errorMsg set.
        /// </summary>
        public String GetSignatureDataBase64()
        {
            try
            {
                byte[] pdfSigData = null;
                if (m_fileStatus == PdfFileStatus.Signed)
                {
                    if (!String.IsNullOrEmpty(m_signaturedPDFpath) && File.Exists(m_signaturedPDFpath))
                    {
                        System.IO.FileInfo file = new FileInfo(m_signaturedPDFpath);
                        long fileLength = file.Length;
                        using (System.IO.FileStream fs = new System.IO.FileStream(m_signaturedPDFpath, System.IO.FileMode.Open,
                            System.IO.FileAccess.Read))
                        {
                            // A length of zero or less means the file did not grow past the source
                            // length, so there are no appended bytes to return.
                            long len = fileLength - m_sourcePDFLength;
                            if (len <= 0)
                            {
                                m_errorMsg = "GetSignatureDataBase64,读取签章的签名数据失败(5)!";
                                log.Error(m_errorMsg);
                                return null;
                            }

                            byte[] readData = new byte[len];
                            fs.Seek(m_sourcePDFLength, System.IO.SeekOrigin.Begin);
                            // A single Read call must fill the whole buffer; a short read is
                            // reported as failure rather than retried.
                            int readLen = fs.Read(readData, 0, (int)len);
                            if (readLen != len)
                            {
                                m_errorMsg = "GetSignatureDataBase64,读取签章的签名数据失败(5)!";
                                log.Error(m_errorMsg);
                                return null;
                            }

                            return Convert.ToBase64String(readData);
                        }

                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(m_signedBase64))
                        {
                            pdfSigData = Convert.FromBase64String(m_signedBase64);
                        }

                        if (pdfSigData == null)
                        {
                            m_errorMsg = "GetSignatureDataBase64,读取签章后文件失败!";
                            log.Error(m_errorMsg);
                            return null;
                        }

                        // In this branch the appended part is taken from the in-memory signed PDF,
                        // starting at the same source-length offset as in the file branch.
                        long len = pdfSigData.LongLength - m_sourcePDFLength;
                        byte[] readData = new byte[len];

                        Array.Copy(pdfSigData, m_sourcePDFLength, readData, 0, len);
                        return Convert.ToBase64String(readData);
                    }

                }

                // Reached whenever the status is not Signed.
                m_errorMsg = "GetSignatureDataBase64,还未数字签名或签章，不能获取签章部分数据!";
                log.Error(m_errorMsg);
                return null;

            }
            catch (System.Exception ex)
            {
                m_errorMsg = "GetSignatureDataBase64,获取签章的签名数据失败!" + ex.Message;
                log.Error(m_errorMsg);
                return null;
            }
        }
        /// <summary>
        /// Resets the status, releases the document and calls ResetMergeSealInfo. The certificate
        /// handle is not freed here; that happens only in the finalizer or when a new certificate
        /// replaces it.
        /// </summary>
        public void Close()
        {
            //输出需要关闭
            m_fileStatus = PdfFileStatus.NotLoaded;
            // A document from SetDocument is only let go; its caller closes it.
            if (m_bDocOwnedByCaller)
                m_doc = null;
            // A caller-owned document was already set to null above, so CloseDocument cannot close
            // it and only clears the ownership flag.
            CloseDocument();

            ResetMergeSealInfo();
        }
        /// <summary>
        /// Closes and nulls m_doc if one is held, then forces a collection. The ownership flag is
        /// cleared even when there was no document, so any later document counts as owned by this
        /// object.
        /// </summary>
        public void CloseDocument()
        {
            if (m_doc != null)
            {
                m_doc.close();
                m_doc = null;
                GC.Collect();
            }
            m_bDocOwnedByCaller = false;
        }

        /// <summary>
        /// With no document loaded, m_doc is null and the resulting exception is rethrown as a
        /// plain Exception carrying the formatted message.
        /// </summary>
        public int GetPagesCount()
        {
            try
            {
                return m_doc.getPages().getCount();
            }
            catch (System.Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error(m_errorMsg);
                throw new System.Exception(m_errorMsg);
            }
        }

        public void SetProxyConfig(string host, int port)
        {
            // Writes a static field on UtilTool as "host:port", so it affects every instance; for
            // example ("proxy", 8080) gives "proxy:8080".
            UtilTool.m_proxyConfig = host + ":" + Convert.ToString(port);
        }
        /// <summary>
        /// Loads through a java.io.File from the PDFBox library. Any previously held document is
        /// closed first, so on failure m_doc is left null, the status becomes LoadedFailed, and
        /// false is returned instead of throwing.
        /// </summary>
        internal bool LoadDocumnetFromFilePath(string filePath, string fileAccessPwd)
        {
            try
            {
                CloseDocument();

                m_doc = PDDocument.load(new java.io.File(filePath), fileAccessPwd);
                return true;
            }
            catch (System.Exception ex)
            {
                m_fileStatus = PdfFileStatus.LoadedFailed;
                m_errorMsg = FormatErrorMsg.ErrorMsg("文件加载失败,原因:" + ex.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Same close-then-load pattern as the file-path loader, but from an in-memory array; a
        /// failure sets LoadedFailed and the error message and returns false.
        /// </summary>
        internal bool LoadDocumnetFromBytes(byte[] fileBytes, string fileAccessPwd)
        {
            try
            {
                CloseDocument();

                m_doc = PDDocument.load(fileBytes, fileAccessPwd);
                return true;
            }
            catch (System.Exception ex)
            {
                m_fileStatus = PdfFileStatus.LoadedFailed;
                m_errorMsg = FormatErrorMsg.ErrorMsg("文件加载失败,原因:" + ex.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Builds a separate PDDocument from m_filePath, or from m_fileBytes when the path is null
        /// or empty; it is returned to the caller and not stored in m_doc. Any failure, including
        /// the checks inside the try, ends in the catch, which overwrites m_errorMsg with the
        /// generic load message and returns null.
        /// </summary>
        internal PDDocument LoadDocumnet()
        {
            PDDocument doc = null;

            try
            {
                // File.Exists returns false for a null or empty path, so this throws only when
                // there is neither a readable path nor a byte array.
                if (!System.IO.File.Exists(m_filePath) && m_fileBytes == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("File Not found");
                    throw new System.Exception(m_errorMsg);
                }

                if (!String.IsNullOrEmpty(m_filePath))
                {
                    // Reads the whole file into memory first, so the document is built from bytes
                    // and does not keep a path-based source open.
                    byte[] fileBytes = System.IO.File.ReadAllBytes(m_filePath);
                    doc = PDDocument.load(fileBytes, m_fileAccessPwd);
                }
                else
                {
                    doc = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                }


                if (doc == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                    throw new System.Exception(m_errorMsg);
                }

                return doc;
            }
            catch (System.Exception)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                return null;
            }
        }



        //取得文档的页高
        public float GetPageHeight(int pageNumber)
        {
            if (pageNumber <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("获取文档页面的属性页面必须大于0！");
                throw new System.Exception(m_errorMsg);
            }

            // PDFBox page indexes start at 0, so page 1 becomes index 0.
            pageNumber--;
            try
            {
                return m_doc.getPage(pageNumber).getMediaBox().getHeight();
            }
            catch (System.Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error(m_errorMsg);
                throw new System.Exception(m_errorMsg);
            }
        }

        //取得文档的页宽
        public float GetPageWidth(int pageNumber)
        {
            if (pageNumber <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("获取文档页面的属性宽度页面必须大于0！");
                throw new System.Exception(m_errorMsg);
            }

            pageNumber--;
            try
            {
                return m_doc.getPage(pageNumber).getMediaBox().getWidth();
            }
            catch (System.Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error(m_errorMsg);
                throw new System.Exception(m_errorMsg);
            }
        }

        /// <summary>
        /// The argument goes to getPage unchanged, so it is a zero-based index, unlike the page
        /// numbers starting at 1 taken by GetPageHeight and GetPageWidth. The result is the page's
        /// /Rotate value in degrees, such as 0, 90, 180 or 270.
        /// </summary>
        public int GetPageRotate(int pageNumber)
        {
            try
            {
                return m_doc.getPage(pageNumber).getRotation();
            }
            catch (System.Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error(m_errorMsg);
                throw new System.Exception(m_errorMsg);
            }
        }
    }

}
