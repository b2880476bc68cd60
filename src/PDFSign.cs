/*
 * Wraps a signature creator and a signature verifier behind a COM-visible object, so a caller
 * signs or verifies a PDF by setting properties and then calling one method. The caller first sets
 * the source document (a path or a byte array), the destination path and a Base64 signing
 * certificate, usually chosen through SelectCert or SelectCertEx. SignField or SignPosition then
 * copies these settings into the creator just before it signs. Every public operation clears the
 * stored error text and returns a code from ErrorCodes. On failure it leaves a message that
 * GetErrorMsg can read. Setting a seal image with SetImage moves both signing methods from the
 * text path to the seal path.
 */
using System;
using System.Runtime.InteropServices;

// PDF签名控件
namespace TalmeVio
{
    /**
     * <summary>
     * PDF签名控件
     * </summary>
     */
    [Guid("9054159A-ABFC-4D8A-86AC-07C796FB0FE1")]
    [ProgId("Weltano.PDFSign")]
    [ClassInterface(ClassInterfaceType.None)]
    public class PDFSign : IPDFSign, IObjectSafety
    {
        const int FLAG_SHOWDLGONLYONECERT = 0x00000001;     // 仅显示用于当前用途的合法的证书

        #region 成员变量

        /// <summary>
        /// Set to an empty string at the start of each public operation. On failure it is filled
        /// from the creator, the verifier or a local message, and GetErrorMsg reads it back.
        /// </summary>
        private string m_errmsg;                          // 错误信息
        private bool m_isCenterOrigin;                    // 章印图像的中心点是否为矩形区域的中心点
        /// <summary>
        /// Passed unchanged to the creator's SetSignCert. The constructor sets it to an empty
        /// string rather than leaving it null.
        /// </summary>
        private string m_hashAlgo;                        // Hash算法
        /// <summary>
        /// When null or empty, SignPosition builds a time-based field name instead. SignField never
        /// reads it and uses its own argument.
        /// </summary>
        private string m_newFieldName;                    // 新域名
        /// <summary>
        /// Set by SelectCert or SelectCertEx, or directly through SignCertBase64Encode. Both
        /// signing methods refuse to run while it is null or empty.
        /// </summary>
        private string m_signCertBased64Encode;           // Base64编码的签名证书
        /// <summary>
        /// Either this array or the source path must be set before signing or verifying. When both
        /// are set, the creator or verifier gets the path first and the bytes second.
        /// </summary>
        private Byte[] m_srcByteArray;                    // 未签名的PDF电子文档
        /// <summary>
        /// Checked before the byte array when deciding whether any source document exists.
        /// </summary>
        private string m_srcFileName;                     // 未签名的PDF电子文档路径
        /// <summary>
        /// Required by both signing methods and handed to the creator as the output path.
        /// Verification never reads it.
        /// </summary>
        private string m_destFileName;                    // 已签名的文档存储路径
        /// <summary>
        /// Passed both as the certificate key password and as the PDF password in every signing and
        /// verification call.
        /// </summary>
        private string m_defaultPassword;                 // 证书私钥的密码
        private string m_reason;                          // 签名操作说明
        private string m_location;                        // 签名者所在位置
        /// <summary>
        /// Used only on the text signing path. Once a seal image is set, this text is not passed to
        /// the creator.
        /// </summary>
        private string m_customText;                      // 签署文档时，章印图像下方附加文字说明
        private bool m_isBGImage;                         // 印章图像是否包含的背景
        private Single m_bgImageScale;                    // 页面背景图片占签署区域的比例
        private int m_renderMode;                         // 呈现模式
        /// <summary>
        /// Sent to the creator through SetVisible on every signing call, whatever its value.
        /// </summary>
        private bool m_visible;                           // 签名域是否可见
        /// <summary>
        /// Forwarded only when non-empty, so the empty default means no timestamp address is given
        /// to the creator.
        /// </summary>
        private string m_tsaURL;                          // PDF时间戳服务器的IP地址
        /// <summary>
        /// Makes Verify and VerifyAllFields pass mode 3 to the verifier instead of mode 2.
        /// </summary>
        private bool m_isVerifyCRL;                       // 检查证书是否被列入证书接销列表
        private bool m_isServer;                          // 是否从服务器端加载证书
        private string m_serverCertPath;                  // 证书存储路径
        private string m_serverPassword;                  // 保护证书的密码
        private string m_pdfString;
        /// <summary>
        /// Holds the Base64 text of the bytes given to SetImage. While it is non-empty, signing
        /// uses the creator's seal methods instead of its text methods, and nothing in this class
        /// clears it again.
        /// </summary>
        private string m_imageCode;                       // 印章图像

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr WeltanoPKICryptoGetAllDevices(int type, int flag); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr WeltanoPKICryptoGetDevice(IntPtr hDeviceSet, int index); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int	WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int	WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoFreeDevice(IntPtr hDevice); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoGetType(IntPtr hDevice); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice, out IntPtr sn);
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoFindDevice(int type, [MarshalAs(UnmanagedType.LPArray)] byte[] sn, int flag, out IntPtr hDevice); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoFindKeypairEx(int devType, [MarshalAs(UnmanagedType.LPArray)] byte[] sn,
            int flag, [MarshalAs(UnmanagedType.LPArray)] byte[] pwd, int keyPairType,
            [MarshalAs(UnmanagedType.LPArray)] byte[] keyLabel, out IntPtr keyPair); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr WeltanoPKICertGetCertKeyPair(IntPtr cert, int flag, int purpose, [MarshalAs(UnmanagedType.LPArray)] byte[] pwd); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICertSetCertKeyPair(IntPtr cert, IntPtr keyPair);
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr WeltanoPKICertToMsCertContext(IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert,int attrId,out IntPtr value);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert,int attrId,out int value);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertEncode(IntPtr cert,int flag,out IntPtr buf,out int pbuflen); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKISelectCert([MarshalAs(UnmanagedType.LPArray)]byte[] type, [MarshalAs(UnmanagedType.LPArray)]byte[] expr, out IntPtr pCert);
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr WeltanoPKICertNewCert(IntPtr data, int len); 
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICertFreeCert(IntPtr cert); 

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem); 

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_crl_new(IntPtr data, long datalen, IntPtr errctx); 

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern void weltano_crl_free(IntPtr crl); 

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_crl_getthisupdate(IntPtr crl); 

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern IntPtr weltano_crl_getnextupdate(IntPtr crl); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern long weltano_time_getns(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_getsecond(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_getminute(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_gethour(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_getday(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_getmonth(IntPtr time); 

        [DllImport("WELTANO_UTIL.dll")]
        private static extern int weltano_time_getyear(IntPtr time); 

        #endregion

        #region 属性

        /// <summary>
        /// 章印图像的中心点是否为矩形区域的中心点
        /// </summary>
        public bool IsCenterOrigin
        {
            get { return m_isCenterOrigin; }
            set { m_isCenterOrigin = value; }
        }

        /// <summary>
        /// 消息摘要算法
        /// </summary>
        public string HashAlgo
        {
            get { return m_hashAlgo; }
            set { m_hashAlgo = value; }
        }

        /// <summary>
        /// 新域名
        /// </summary>
        public string NewFieldName
        {
            get { return m_newFieldName; }
            set { m_newFieldName = value; }
        }

        /// <summary>
        /// 签名证书的Base64
        /// </summary>
        public string SignCertBase64Encode
        {
            get { return m_signCertBased64Encode; }
            set { m_signCertBased64Encode = value; }
        }

        /// <summary>
        /// 待签名的文件的字节数据
        /// </summary>
        public byte[] SrcByteArray
        {
            get { return m_srcByteArray; }
            set { m_srcByteArray = value; }
        }

        /// <summary>
        /// 待签名的文件的文件名
        /// </summary>
        public string SrcFileName
        {
            get { return m_srcFileName; }
            set { m_srcFileName = value; }
        }

        /// <summary>
        /// 签名后保存的文件名
        /// </summary>
        public string DestFileName
        {
            get { return m_destFileName; }
            set { m_destFileName = value; }
        }

        /// <summary>
        /// 证书私钥密码
        /// </summary>
        public string DefaultPassword
        {
            get { return m_defaultPassword; }
            set { m_defaultPassword = value; }
        }
        /// <summary>
        /// 签名原因
        /// </summary>
        public string Reason
        {
            get { return m_reason; }
            set { m_reason = value; }
        }

        /// <summary>
        /// 签名位置
        /// </summary>
        public string Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        /// <summary>
        /// 自定义文字(显示实际签名时间用 "#date")
        /// </summary>
        public string CustomText
        {
            get { return m_customText; }
            set { m_customText = value; }
        }
        /// <summary>
        /// 是否背景章
        /// </summary>
        public bool IsBGImage
        {
            get { return m_isBGImage; }
            set { m_isBGImage = value; }
        }

        /// <summary>
        /// 缩放比例
        /// </summary>
        public float BGImageScale
        {
            get { return m_bgImageScale; }
            set { m_bgImageScale = value; }
        }

        /// <summary>
        /// 模式 1.图像+文本 2.图像 3.文本
        /// </summary>
        public int RenderMode
        {
            get { return m_renderMode; }
            set { m_renderMode = value; }
        }

        /// <summary>
        /// 签名域是否可见
        /// </summary>
        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        /// <summary>
        /// 是否检查CRL
        /// </summary>
        public bool IsVerifyCRL
        {
            get { return m_isVerifyCRL; }
            set { m_isVerifyCRL = value; }
        }

        /// <summary>
        /// 是否服务器端签名
        /// </summary>
        public bool IsServer
        {
            get { return m_isServer; }
            set { m_isServer = value; }
        }

        /// <summary>
        /// 服务器证书路径
        /// </summary>
        public string SeverCertPath
        {
            get { return m_serverCertPath; }
            set { m_serverCertPath = value; }
        }

        /// <summary>
        /// 服务器证书密码
        /// </summary>
        public string ServerPassword
        {
            get { return m_serverPassword; }
            set { m_serverPassword = value; }
        }

        /// <summary>
        /// 已签名的PDF（以字符串的形式）
        /// </summary>
        public string PdfString
        {
            get { return m_pdfString; }
            set { m_pdfString = value; }
        }

        /// <summary>
        /// TSA地址
        /// </summary>
        public string TsaURL
        {
            get { return m_tsaURL; }
            set { m_tsaURL = value; }
        }

        #endregion

        // PDF签名控件
        private SignatureCreator m_creater = new SignatureCreator();

        // PDF验证控件
        private SignatureVerifier verify = new SignatureVerifier();

        /// <summary>
        /// 构造函数
        /// </summary>
        public PDFSign()
        {
            m_isCenterOrigin = false;        // 印章图像的中心点不是矩形区域的中心

            m_newFieldName = null;           // 如果不设，系统自动产生签名方的文件名

            DefaultPassword = "";            // 证书私钥密码
            m_hashAlgo = "";                 // 不指定消息摘要算法

            m_isBGImage = false;
            m_bgImageScale = 1.0f;
            m_renderMode = 1;
            // Visibility defaults to true, so signatures are visible unless the caller turns them
            // off.
            m_visible = true;
            m_tsaURL = "";
            m_customText = "";            // 未设置时签名无附加文字
            m_isVerifyCRL = false;

            m_isServer = false;
            m_serverCertPath = null;
            m_serverPassword = null;
            m_pdfString = null;
            // No certificate is set at construction, so signing fails until one is selected or
            // assigned.
            m_signCertBased64Encode = null;
        }


        /// <summary>
        /// ObjectSafe
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="pdwSupportedOptions"></param>
        /// <param name="pdwEnabledOptions"></param>
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;
            pdwEnabledOptions = 2;
        }

        /// <summary>
        /// ObjecSafe
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="dwOptionsSetMask"></param>
        /// <param name="dwEnabledOptions"></param>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }
        /// <summary>
        /// 1.调用选择用户证书对话框 2.如果flags为SHOW_VALID_DLG表示只显示有效的证书 3.返回选择后的签名证书的base64编码
        /// </summary>
        /// <param name="issuerName">颁发者名称</param>
        /// <param name="flags">SHOW_VALID_DLG 显示有效证书</param>
        /// <returns>
        /// HRESULT值，S_OK表示执行成功，失败则检查错误
        /// </returns>
        public long SelectCertEx(string issuerName, int flags)
        {
            // Clearing first means a successful selection never leaves an earlier message behind.
            ClearErrorMsg();
            // The result replaces any previously selected certificate, even when it is null. A
            // failed selection therefore leaves no certificate set.
            m_signCertBased64Encode = m_creater.SelectCertEx(issuerName, flags);
            if (m_signCertBased64Encode != null)
            {
                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            // Failure is detected only by a null result, and the creator's own message is copied
            // here.
            m_errmsg = m_creater.GetErrorMsg();
            return ErrorCodes.ERRCODE_FAILED;
        }

        /// <summary>
        /// 1.调用选择用户证书对话框 2.如果flags为SHOW_VALID_DLG表示只显示有效的证书 3.返回选择后的签名证书的base64编码
        /// </summary>
        /// <param name="issuerName">颁发者名称</param>
        /// <param name="flags">SHOW_VALID_DLG 显示有效证书</param>
        /// <returns>
        /// HRESULT值，S_OK表示执行成功，失败则检查错误
        /// </returns>
        public long SelectCert(string issuerName, int flags)
        {
            ClearErrorMsg();
            // Same flow as SelectCertEx, but through the creator's SelectCert. A null result wipes
            // the stored certificate and marks the call as failed.
            m_signCertBased64Encode = m_creater.SelectCert(issuerName, flags);
            if (m_signCertBased64Encode != null)
            {
                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            m_errmsg = m_creater.GetErrorMsg();
            return ErrorCodes.ERRCODE_FAILED;
        }

        /// <summary>
        /// 1.对Acrobat 域进行签名
        /// </summary>
        /// <param name="fieldName">域名</param>
        /// <returns>
        /// HRESULT值，S_OK表示执行成功，失败则检查错误
        /// </returns>
        public long SignField(string fieldName)
        {
            ClearErrorMsg();

            // Checks run in this order: field name, certificate, destination path, then source.
            // The first missing item decides the message, and the creator is not touched before
            // all checks pass.
            if (string.IsNullOrEmpty(fieldName))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("无效的参数-fieldName");
                return ErrorCodes.ERRCODE_FAILED;
            }

            if (string.IsNullOrEmpty(m_signCertBased64Encode))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有设置签名证书");
                return ErrorCodes.ERRCODE_FAILED;
            }

            if (string.IsNullOrEmpty(m_destFileName))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有设置保存签名后的文件路径");
                return ErrorCodes.ERRCODE_FAILED;
            }

            // A source exists when the path is non-empty or the byte array holds at least one
            // byte. With no path, an empty array fails here just as null does.
            if (string.IsNullOrEmpty(m_srcFileName))
            {
                if (m_srcByteArray == null || m_srcByteArray.Length == 0)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("没有设置签名文件或文件流");
                    return ErrorCodes.ERRCODE_FAILED;
                }
            }

            // Certificate, hash algorithm and password are pushed to the creator on every call.
            // Property changes made between calls therefore apply to the next signing.
            m_creater.SetSignCert(m_signCertBased64Encode, m_hashAlgo, m_defaultPassword);

            // Reason and location are forwarded only when non-empty. An empty value leads to no
            // call at all.
            if (!string.IsNullOrEmpty(m_reason))
            {
                m_creater.SetReason(m_reason);
            }

            // Visibility is always forwarded, unlike reason and location, so a false value reaches
            // the creator too.
            m_creater.SetVisible(m_visible);

            if (!string.IsNullOrEmpty(m_location))
            {
                m_creater.SetLocation(m_location);
            }

            // When both a path and bytes are set, both setters run, the path first and then the
            // bytes.
            if (!string.IsNullOrEmpty(m_srcFileName))
            {
                m_creater.SetSignPDF(m_srcFileName, m_defaultPassword);
            }

            if (m_srcByteArray != null && m_srcByteArray.Length != 0)
            {
                m_creater.SetSignPDFBytes(m_srcByteArray, m_defaultPassword);
            }

            if (!string.IsNullOrEmpty(m_tsaURL))
            {
                // Only the URL comes from this object; the other three arguments are always empty
                // strings.
                m_creater.SetTSAUrl(m_tsaURL, "", "", "");
            }

            // A non-empty seal image selects the creator's SealField with that image. Otherwise
            // SignField is called with the custom text. Both creator calls signal success with 0,
            // and any other value copies the creator's message and fails.
            if (!string.IsNullOrEmpty(m_imageCode))
            {
                if(m_creater.SealField(m_destFileName, fieldName, m_imageCode)!=0)
                {
                    m_errmsg = m_creater.GetErrorMsg();
                    return ErrorCodes.ERRCODE_FAILED;
                }

                // This branch returns straight away, so the ClearErrorMsg below runs only on the
                // text path.
                return ErrorCodes.ERRCODE_SUCCEEDED;

            }
            else if (m_creater.SignField(m_destFileName, fieldName, m_customText) != 0)
            {
                m_errmsg = m_creater.GetErrorMsg();
                return ErrorCodes.ERRCODE_FAILED;
            }

            ClearErrorMsg();
            return ErrorCodes.ERRCODE_SUCCEEDED;
        }

        /// <summary>
        /// 1.在指定页面位置进行签名
        /// </summary>
        /// <param name="pageNum">签署区域所在的页码，页码从0开始</param>
        /// <param name="xPos">章印图像左边缘(不含边框)与页面左边缘间的距离,单位1/72 inch</param>
        /// <param name="yPos">章印图像下边缘(不含边框)与页面底边缘间的距离,单位1/72 inch</param>
        /// <param name="width">章印图像的的宽度， 1/72 inch</param>
        /// <param name="height">章印图像的高度，单位 1/72 inch</param>
        /// <returns>
        /// HRESULT值，S_OK表示执行成功，失败则检查错误
        /// </returns>
        public long SignPosition(int pageNum, int xPos, int yPos, int width, int height)
        {
            ClearErrorMsg();

            // Page numbers start at 0, so page 0 passes while a negative page fails. A zero or
            // negative width or height also fails, with the same message. xPos and yPos are not
            // checked.
            if (pageNum < 0 || width <= 0 || height <= 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("无效的参数--pageNum");
                return ErrorCodes.ERRCODE_FAILED;
            }

            if (string.IsNullOrEmpty(m_signCertBased64Encode))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有设置签名证书");
                return ErrorCodes.ERRCODE_FAILED;
            }

            if (string.IsNullOrEmpty(m_destFileName))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有设置签名后的文件路径");
                return ErrorCodes.ERRCODE_FAILED;
            }

            if (string.IsNullOrEmpty(m_srcFileName))
            {
                if (m_srcByteArray == null || m_srcByteArray.Length == 0)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("没有设置签名文件路径或文件流");
                    return ErrorCodes.ERRCODE_FAILED;
                }
            }

            // Creator setup matches SignField, step for step and in the same order.
            m_creater.SetSignCert(m_signCertBased64Encode, m_hashAlgo, m_defaultPassword);

            if (!string.IsNullOrEmpty(m_reason))
            {
                m_creater.SetReason(m_reason);
            }

            m_creater.SetVisible(m_visible);

            if (!string.IsNullOrEmpty(m_location))
            {
                m_creater.SetLocation(m_location);
            }

            if (!string.IsNullOrEmpty(m_srcFileName))
            {
                m_creater.SetSignPDF(m_srcFileName, m_defaultPassword);
            }

            if (m_srcByteArray != null && m_srcByteArray.Length != 0)
            {
                m_creater.SetSignPDFBytes(m_srcByteArray, m_defaultPassword);
            }

            if (!string.IsNullOrEmpty(m_tsaURL))
            {
                m_creater.SetTSAUrl(m_tsaURL, "", "", "");
            }

            // Without a configured name, the field is "zentra_" followed by the local time to the
            // millisecond. The last nine digits are HHmmssfff, so signing at 14:03:09.005 ends the
            // name with 140309005.
            string signatureFieldName = string.IsNullOrEmpty(m_newFieldName) ? "zentra_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") : m_newFieldName;

            // The seal-or-text choice and the rule that 0 means success are the same as in
            // SignField. Position and size are passed to the creator unchanged.
            if (!string.IsNullOrEmpty(m_imageCode))
            {
                if (m_creater.SealPosition(m_destFileName, pageNum, xPos, yPos, width, height,
                    signatureFieldName, m_imageCode) != 0)
                {
                    m_errmsg = m_creater.GetErrorMsg();
                    return ErrorCodes.ERRCODE_FAILED;
                }

                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            else if (m_creater.SignPosition(m_destFileName, pageNum, xPos, yPos, width, height,
                signatureFieldName, m_customText) != 0)
            {
                m_errmsg = m_creater.GetErrorMsg();
                return ErrorCodes.ERRCODE_FAILED;
            }

            ClearErrorMsg();
            return ErrorCodes.ERRCODE_SUCCEEDED;
        }

        /// <summary>
        /// 验证指定域名的章印图像
        /// </summary>
        /// <param name="fieldName">域名</param>
        /// <returns></returns>
        public long Verify(string fieldName)
        {
            ClearErrorMsg();

            // Only a source document is required here. The certificate and destination path play
            // no part in verification.
            if (string.IsNullOrEmpty(m_srcFileName))
            {
                if (m_srcByteArray == null || m_srcByteArray.Length == 0)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("没有设置验证的文件路径或文件流");
                    return ErrorCodes.ERRCODE_FAILED;
                }
            }

            // As in signing, a path and bytes are both forwarded when both are set, path first.
            if (!string.IsNullOrEmpty(m_srcFileName))
            {
                verify.SetVerifyPDF(m_srcFileName, m_defaultPassword);
            }

            if (m_srcByteArray != null && m_srcByteArray.Length != 0)
            {
                verify.SetVerifyPDFBytes(m_srcByteArray, m_defaultPassword);
            }

            try
            {
                // Signatures are numbered from 1 up to the count, so the loop is 1-based. A count
                // of 0 skips the loop and ends with the no-match message.
                int nSign = verify.GetSignaturesCount();
                for (int i = 1; i <= nSign; i++)
                {
                    string signatureFieldName = verify.GetSignFieldName(i);
                    // Names are compared ignoring case. Only the first matching signature is
                    // checked, and the method returns from inside the loop either way.
                    if (string.Compare(signatureFieldName, fieldName, true) == 0)
                    {
                        // With CRL checking the verifier gets mode 3, otherwise mode 2. Any result
                        // other than 1 counts as failure.
                        if (m_isVerifyCRL)
                        {
                            if (1 != verify.VerifySignatureByNum(i, 3))
                            {
                                m_errmsg = verify.GetErrorMsg();
                                return ErrorCodes.ERRCODE_FAILED;
                            }
                        }
                        else
                        {
                            if (1 != verify.VerifySignatureByNum(i, 2))
                            {
                                m_errmsg = verify.GetErrorMsg();
                                return ErrorCodes.ERRCODE_FAILED;
                            }
                        }

                        return ErrorCodes.ERRCODE_SUCCEEDED;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the verifier becomes a failure code carrying the verifier's
                // last message instead of reaching the caller.
                m_errmsg = verify.GetErrorMsg();
                return ErrorCodes.ERRCODE_FAILED;
            }

            // Reached when no signature name matches, including a document with no signatures at
            // all.
            m_errmsg = "没有匹配的域名";
            return ErrorCodes.ERRCODE_FAILED;
        }

        /// <summary>
        /// 验证PDF文档中所有的章印图像
        /// </summary>
        /// <returns></returns>
        public long VerifyAllFields()
        {
            ClearErrorMsg();

            // Same source rule as Verify, but this method's message is in English.
            if (string.IsNullOrEmpty(m_srcFileName))
            {
                if (m_srcByteArray == null || m_srcByteArray.Length == 0)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("Not Set Signature Contents");
                    return ErrorCodes.ERRCODE_FAILED;
                }
            }

            if (!string.IsNullOrEmpty(m_srcFileName))
            {
                verify.SetVerifyPDF(m_srcFileName, m_defaultPassword);
            }

            if (m_srcByteArray != null && m_srcByteArray.Length != 0)
            {
                verify.SetVerifyPDFBytes(m_srcByteArray, m_defaultPassword);
            }

            int retval = 0;

            try
            {
                // Signatures 1 through the count are checked in order, and the first result other
                // than 1 stops the loop with failure. A document with zero signatures returns
                // success.
                int nSign = verify.GetSignaturesCount();
                for (int i = 1; i <= nSign; i++)
                {
                    string signatureFieldName = verify.GetSignFieldName(i);

                    if (m_isVerifyCRL)
                    {
                        // The CRL flag picks the verifier mode exactly as in Verify.
                        retval = verify.VerifySignatureByNum(i, 3);
                    }
                    else
                    {
                        retval = verify.VerifySignatureByNum(i, 2);
                    }

                    if (1 != retval)
                    {
                        m_errmsg = verify.GetErrorMsg();
                        return ErrorCodes.ERRCODE_FAILED;
                    }
                }

                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            catch (Exception)
            {
                // Exceptions are handled as in Verify: the verifier's last message is kept and a
                // failure code is returned.
                m_errmsg = verify.GetErrorMsg();
                return ErrorCodes.ERRCODE_FAILED;
            }
        }

        /// <summary>
        /// 调用后无效，直接返回
        /// </summary>
        /// <param name="fontType"></param>
        /// <param name="fontSize"></param>
        /// <param name="fontStyle"></param>
        /// <param name="fontColor"></param>
        public void SetCustomTextFont(int fontType, int fontSize, int fontStyle, string fontColor)
        {
        }

        /// <summary>
        /// 设置签名章印图像
        /// </summary>
        /// <param name="sealImage">图像数据</param>
        public void SetImage(byte[] sealImage)
        {
            // A null or empty image throws an exception instead of returning an error code, unlike
            // the other public methods.
            if (sealImage == null || sealImage.Length == 0)
            {
                throw new SystemException("Invalid parameter");
            }

            // Stored as Base64 for the creator's seal methods, replacing any earlier image.
            m_imageCode = Convert.ToBase64String(sealImage);
        }

        // 保护私有成员函数
        private IntPtr GetCertHandleFromEncode()
        {
            byte[] certDerInBuf;
            IntPtr memPtr, certContext, certKeyPair;
            int ret;

            // 1.转换证书到内部结构
            certDerInBuf=Convert.FromBase64String(m_signCertBased64Encode);

            // 2.内存指针
            memPtr = Marshal.AllocHGlobal(certDerInBuf.Length);
            if (memPtr == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            Marshal.Copy(certDerInBuf, 0, memPtr, certDerInBuf.Length);

            // 3.证书编码转证书上下文
            certContext = WeltanoPKICertNewCert(memPtr, certDerInBuf.Length);
            Marshal.FreeHGlobal(memPtr);
            if (certContext == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            certKeyPair = WeltanoPKICertGetCertKeyPair(certContext, 268435456, 2, (string.IsNullOrEmpty(m_defaultPassword)) ? null : System.Text.Encoding.Default.GetBytes(m_defaultPassword + "\0"));
            if (IntPtr.Zero == certKeyPair)
            {
                WeltanoPKICertFreeCert(certContext);
                return IntPtr.Zero;
            }
            ret = WeltanoPKICertSetCertKeyPair(certContext, certKeyPair);
            if (1 != ret)
            {
                WeltanoPKICertFreeCert(certContext);
                return IntPtr.Zero;
            }

            return certContext;
        }
        /// <summary>
        /// 获取错误消息
        /// </summary>
        /// <returns></returns>
        public string  GetErrorMsg()
        {
            // Returns the message from the most recent operation. It is null before any operation
            // has run, because the constructor never sets it.
            return m_errmsg;
        }

        /// <summary>
        /// 设置允许的证书类型
        /// </summary>
        /// <param name="allowCertType"></param>
        public void SetAllowCertType(string allowCertType)
        {
            // Passed straight to the creator rather than kept in this object.
            m_creater.SetAllowCertType(allowCertType);
        }

        // 清除错误消息
        private void ClearErrorMsg()
        {
            // Uses an empty string rather than null as the "no error" value.
            m_errmsg = "";
        }
    }
}
