/*
 * Holds the state of one PDF signing job and talks to the native WELTANO crypto libraries through
 * P/Invoke. A signing certificate reaches the object in one of three ways: picked interactively by
 * SelectCert or SelectCertEx through GetCerts, rebuilt from its base64 encoding by SetSignCert
 * through GetCertHandleFromEncode, or handed over as a native handle by SetSignCertHandle through
 * GetCertEncodeFromHandle. All three paths leave the native handle in m_signCertPtr and its text
 * encoding in m_signCertEncode. The object frees that handle before replacing it and again in the
 * finalizer. The PDF to sign is loaded by SetSignPDF, SetSignPDFBase64, SetSignPDFBytes or
 * SetDocument, which reset the output path and record the source length and load status; failures
 * are reported through m_errorMsg rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using org.apache.pdfbox.pdmodel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace TalmeVio
{
    [Guid("C5820CC8-1452-4A2C-923D-501D8FA399B3"),
    ProgId("Weltano.SignatureCreator"),
    ClassInterface(ClassInterfaceType.None)]
    public partial class SignatureCreator :ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// Native calls report success as 1.
        /// </summary>
        public const int CryptoSuccess = 1;

        /// <summary>
        /// Each of these settings is only stored by its setter and passed on to the native calls
        /// unchanged, so an empty value is not checked here.
        /// </summary>
        private String m_filePath;
        private byte[] m_fileBytes;
        private string m_signedBase64;
        private byte[] m_signedBytes;
        private String m_fileAccessPwd;
        /// <summary>
        /// Text form of the signing certificate, read by PtrToStringAnsi from the native encode
        /// call. GetCertHandleFromEncode later decodes it with Convert.FromBase64String, so it must
        /// stay valid base64.
        /// </summary>
        private String m_signCertEncode;
        /// <summary>
        /// Native certificate handle, or IntPtr.Zero when none is held. This object frees it with
        /// WeltanoPKICertFreeCert before each replacement in SelectCert, SelectCertEx and
        /// SetSignCert, and again in the finalizer.
        /// </summary>
        private IntPtr m_signCertPtr;
        private String m_signHashAlgo;
    
        /// <summary>
        /// Key pair password used by GetCertHandleFromEncode. Null or empty means no password array
        /// is sent to WeltanoPKICertGetCertKeyPair.
        /// </summary>
        private String m_signCertPwd;
        private String m_tsaUrl;
        private String m_tsaUserName;
        private String m_tsaUserPwd;
        private String m_tsaHashAlgo;

        /// <summary>
        /// Public appearance defaults that callers may overwrite directly: text placement, font
        /// name, point size and offset.
        /// </summary>
        public string m_custTextLocation = "Down";
        public string m_custTextFontName = "宋体";
        public int m_custTextSize = 14;
        public int m_custTextOffset = 0;
         
        private bool m_visible;
        private string m_reason;
        private string m_location;
        private string m_signCertCrlUrl;
        private string m_caCertCrlUrl;
        private string m_signCertOcspUrl;
        private string m_caCertOcspUrl;
        private bool m_revInfoIsIncluded;
        public string m_logOutDir = "";
        /// <summary>
        /// GetCerts calls Config.SetAllowCertType before every selection while this is false.
        /// </summary>
        private bool m_setAllowCertType = false;

        //印章边框与数据以百分比划分
        private const float m_border_size_ratio = 0.25f;
        /// <summary>
        /// Fixed padding added to the font height when text is laid out.
        /// </summary>
        private const double m_font_height_padding_size = 10.0;

        private float m_broundTextHeightPercentage;  //背景文本高度百分比
        private float m_broundTextWidthPercentage;  //背景文本宽度百分比

        private int m_acrossPageMinWidth;

        private int m_backGroundTextFontSize = 14;
        private string m_backGroundTextFontPath = "";

        private bool m_signerNameVisible = true;
        private bool m_certSubjectCVisisble = true;
        private bool m_certSubjectSTVisisble = true;
        private bool m_certSubjectLVisisble = true;
        private bool m_certSubjectOVisisble = true;
        private bool m_certSubjectOUVisisble = true;
        private bool m_certSubjectCNVisisble = true;
        private bool m_timeTextVisisble = true;
        private string m_timeText;

        /// <summary>
        /// Last failure text. The constructor sets it to empty, and later success paths do not
        /// clear it, so it can hold an older error after a later call succeeds.
        /// </summary>
        private string m_errorMsg;
        /// <summary>
        /// Byte length of the PDF most recently given to a SetSignPDF* or SetDocument call. It is 0
        /// when SetSignPDFBytes receives null.
        /// </summary>
        private long m_sourcePDFLength = 0L;

        /// <summary>
        /// The constructor body sets this to null, so it stays null until a loader or SetDocument
        /// assigns a document.
        /// </summary>
        private PDDocument m_doc = new PDDocument();
        // True while m_doc is the caller's document from SetDocument, which the caller closes.
        private bool m_bDocOwnedByCaller = false;
        /// <summary>
        /// Only the loaders change this, to Loaded, and only when loading reports success.
        /// SetDocument sets it to Loaded without any check.
        /// </summary>
        private PdfFileStatus m_fileStatus = PdfFileStatus.NotLoaded;

        /// <summary>
        /// Cleared to empty by every document setter so that a result path never carries over to a
        /// new input.
        /// </summary>
        private string m_signaturedPDFpath = "";

        private List<CrossPageSealItem> m_CrossPageSeallists = new List<CrossPageSealItem>();
        private List<CrossPageSealItem> m_BathPageSeallists = new List<CrossPageSealItem>();

        private string m_backGroundText = "";
        private bool m_acorssPageSealSignatureEnable = true;
        private bool m_batchSealSignatureEnable = true;
        private bool m_bGMSignatureFlag = false;

        private bool m_backGroundAutoFixTextFontSize = true;
        private int m_backGroundLeftSideTextFontSize = 14;
        private int m_backGroundRightSideTextFontSize = 14;
        private bool m_bCrossAllPageSeal = false;

        /// <summary>
        /// Opaque pointer kept next to the hash callback. This code never reads or frees it.
        /// </summary>
        private IntPtr m_signHashCallBackContext = IntPtr.Zero;

        private const double DOUBLE_DELTA = 0.000001;
        /// <summary>
        /// Hash names that are used when no algorithm is given: one for RSA keys and one for SM2
        /// keys.
        /// </summary>
        private string m_defaultRSAHash = "SHA-256";
        private string m_defaultSM2Hash = "SM3";
        private int m_rotation = 0;
        private int m_originalPointLocation = 4;

        private int m_horizontalAlignment = 0;

        private bool m_bUseBatchSealAllPageSeal = false;
        private bool m_bReloadAfterSign = true;

        /// <summary>
        /// If any of the first three callbacks is set, GetCertHandleFromEncode returns the
        /// certificate handle without looking up or attaching a key pair.
        /// </summary>
        private SignHashCallbackDelegate m_signHashCallBack = null;
        private SignDataCallbackDelegate m_signDataCallBack = null;
        private SignTbsCallbackDelegate m_signTbsCallBack = null;
        private SignGMDataWithSM3HashCallbackDelegate m_signGMDataWithSM3HashCallBack = null;
        private IntPtr m_signGMDataWithSM3HashCallBackContext = IntPtr.Zero;

        private int m_bUseMergeSealModel;
        private byte[] m_MergeSealFileByte;
        private SignatureMergeSealConst.MergeSealSignAttr m_MergeSealSignAttrObject;

        private List<DisposableSealItem> m_DisposableSeallists = new List<DisposableSealItem>();
        /// <summary>
        /// Lookup of disposable seal items by a string key, kept next to the ordered list above.
        /// </summary>
        private Dictionary<string, DisposableSealItem> m_DisposableSealHasRefMap = new Dictionary<string, DisposableSealItem>();
        private string m_MergeSealJsonInfo = "";
        private SignatureMergeSealConst.MergerSealInfo m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();

        #region plugin methods

        /// <summary>
        /// 返回证书的base64编码
        /// </summary>
        /// <returns>证书编码</returns>
        private string GetCerts(string issuersName, int flags, bool isMultiCA)
        {
            // A flags value of 0 gives the native UI flag "no". Any other value, negative ones
            // included, gives "default".
            string UIFlags = "no";
            if (flags != 0)
                UIFlags = "default";
            string allowCertType = null;
            // A single-CA selection searches devices with any value. Multi-CA selection searches
            // the current user's "my" certificate store instead.
            if (!isMultiCA)
            {
                allowCertType = "{ \"UIFlag\":\"" + UIFlags + "\", \"Type\":\"signature\", \"Method\":\"device\", \"Value\":\"any\" }";
            }
            else
            {
                allowCertType = "{ \"UIFlag\":\"" + UIFlags + "\", \"Type\":\"signature\", \"Method\":\"store\", \"Value\":{ \"Type\":\"current user\", \"Value\":\"my\" } }";
            }
            // Base filter that every selection uses: the certificate must be within its validity
            // period and must pass the private key check.
            string exprCert = "InValidity='True' && CheckPrivKey='True'";///证书类型限制
            if (issuersName != null && issuersName.Length > 0)
            {
                // For issuersName "A|B" the result is
                // "(IssuerCN~'A'||IssuerO~'A'||IssuerCN~'B'||IssuerO~'B')&&InValidity='True' &&
                // CheckPrivKey='True'". Names are inserted without escaping, and an empty segment
                // such as the one in "A||B" yields clauses with an empty name.
                string[] issuers = issuersName.Split('|');
                string issuerClauses = "";
                int issuersLeft = issuers.Length;
                foreach (string str in issuers)
                {
                    // issuersLeft counts down so that only the last issuer leaves off the trailing
                    // "||". Each name is matched against both issuer CN and issuer O, and all are
                    // ORed together.
                    issuersLeft--;
                    if (issuersLeft != 0)
                    {
                        issuerClauses += "IssuerCN~'" + str + "'||";
                        issuerClauses += "IssuerO~'" + str + "'||";
                    }
                    else
                    {
                        issuerClauses += "IssuerCN~'" + str + "'||";
                        issuerClauses += "IssuerO~'" + str + "'";

                    }

                }
                // The issuer clauses are placed in parentheses so that the OR list is combined as
                // one term with the validity and key checks.
                exprCert = "(" + issuerClauses + ")&&" + exprCert;

            }
            // A NUL is appended before encoding because the native function receives plain byte
            // arrays and needs terminated UTF-8 strings.
            byte[] type = Encoding.UTF8.GetBytes(allowCertType + "\0");
            byte[] expr = Encoding.UTF8.GetBytes(exprCert + "\0");
            if (!m_setAllowCertType)
            {
                Config.SetAllowCertType();
            }

            // The handle is cleared before the out call. The public callers have already freed any
            // earlier handle, so only the new selection is held here.
            m_signCertPtr = IntPtr.Zero;
            int res = WeltanoPKISelectCert(type, expr, out m_signCertPtr);
            if (res == CryptoSuccess)
            {
                IntPtr certBuf = IntPtr.Zero;
                int certBufLen = 0;
                // The short-circuit check keeps a zero handle from reaching the encode call. The
                // flag 3 is passed to the library as it stands.
                if (m_signCertPtr != IntPtr.Zero && CryptoSuccess == WeltanoPKICertGetCertEncode(m_signCertPtr, 3, out certBuf, out certBufLen))
                {
                    // The encode is read as certBufLen ANSI bytes, stored, and also returned, so
                    // the field and the return value match.
                    m_signCertEncode = Marshal.PtrToStringAnsi(certBuf, certBufLen);
                    log.Info("SignatureCreator,GetCerts，获取到证书" + m_signCertEncode);
                    return m_signCertEncode;
                }
                else
                {
                    // Covers a zero handle and a failed encode alike. In both cases the method
                    // returns null even though the selection call itself succeeded.
                    log.Error("SignatureCreator,GetCerts，失败,issuersName:" + issuersName);
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to Select Cert");
                }
            }
            else
            {
                // The native result code is passed to FormatErrorMsg so the caller sees the
                // library's reason for the failure.
                m_errorMsg = FormatErrorMsg.ErrorMsg(res);
            }
            // Null is the only failure signal. The reason stays in m_errorMsg.
            return null;
        }

        /// <summary>
        /// Fills m_signCertEncode from the handle in m_signCertPtr. A non-success native result
        /// returns false and leaves m_errorMsg as it was; only an exception writes the message.
        /// </summary>
        private bool GetCertEncodeFromHandle()
        {
            try
            {
                IntPtr certBuf = IntPtr.Zero;
                int certBufLen = 0;
                if (CryptoSuccess == WeltanoPKICertGetCertEncode(m_signCertPtr, 3, out certBuf, out certBufLen))
                {
                    m_signCertEncode = Marshal.PtrToStringAnsi(certBuf, certBufLen);
                    log.Info("SignatureCreator,GetCertEncodeFromHandle,signCertEncode" + m_signCertEncode);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                m_errorMsg = e.Message;
                log.Error("SignatureCreator,GetCertEncodeFromHandle" + m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Turns m_signCertEncode back into a native certificate handle and, unless a signing
        /// callback is set, attaches its private key. It returns IntPtr.Zero on any failure, with
        /// m_errorMsg set. Invalid base64 throws a FormatException, which the catch below turns
        /// into a zero result.
        /// </summary>
        private IntPtr GetCertHandleFromEncode()
        {
            try
            {
                byte[] encode = Convert.FromBase64String(m_signCertEncode);
                if (encode == null || encode.Length == 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to get bytes from cert base64 codes");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                // The decoded bytes are copied to unmanaged memory because WeltanoPKICertNewCert
                // takes a raw pointer and a length.
                IntPtr hDataIn = Marshal.AllocHGlobal(encode.Length);
                if (hDataIn == IntPtr.Zero)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to alloc global memory");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                Marshal.Copy(encode, 0, hDataIn, encode.Length);
                IntPtr certHandle = WeltanoPKICertNewCert(hDataIn, encode.Length);
                // The temporary buffer is freed right after the native call returns, whether or
                // not that call succeeded, so it never outlives this method.
                Marshal.FreeHGlobal(hDataIn);
                hDataIn = IntPtr.Zero;
                if (certHandle == IntPtr.Zero)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertNewCert,certHandle");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                // Only when all three callbacks are null is the key pair looked up and bound to
                // the certificate. Otherwise the bare handle is returned.
                if (m_signHashCallBack == null && m_signDataCallBack == null && m_signTbsCallBack == null)
                {
                    //key pair
                    byte[] pwd = null;
                    // A null or empty password sends a null array to the native call. A non-empty
                    // password is sent as UTF-8 bytes.
                    if (!String.IsNullOrEmpty(m_signCertPwd))
                    {
                        pwd = Utils.Utf8Encode(m_signCertPwd);
                        if (pwd == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("Utf8Encode m_signCertPwd fail");
                            log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                            return IntPtr.Zero;
                        }
                    }
                    //找到证书对应的私钥
                    IntPtr keyPair = WeltanoPKICertGetCertKeyPair(certHandle, 0x10000000, 2, (String.IsNullOrEmpty(m_signCertPwd) ? null : pwd));
                    // On this failure and on the one below, the certificate handle is freed before
                    // returning zero, so a failing call never leaves a handle to the caller.
                    if (keyPair == IntPtr.Zero)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertGetCertKeyPair");
                        WeltanoPKICertFreeCert(certHandle);
                        certHandle = IntPtr.Zero;
                        log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                        return IntPtr.Zero;
                    }

                    //为证书设置私钥
                    int ret = WeltanoPKICertSetCertKeyPair(certHandle, keyPair);
                    //释放私钥
                    WeltanoPKICryptoFreeKeypair(keyPair);
                    // The key pair handle has already been freed above, whatever the result of the
                    // set call, so the failure path only has to release the certificate.
                    if (ret != CryptoSuccess)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertSetCertKeyPair");
                        WeltanoPKICertFreeCert(certHandle);
                        certHandle = IntPtr.Zero;
                        log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                        return IntPtr.Zero;
                    }
                    log.Info("SignatureCreator,GetCertHandleFromEncode 获取 certHandle成功");
                }
                // The caller owns the returned handle. SetSignCert stores it in m_signCertPtr,
                // where it is later freed.
                return certHandle;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the chain for cert as found by the platform, starting with cert itself and
        /// followed by its issuers. Revocation is not checked. If the chain cannot be built, or an
        /// exception occurs, the result is a one-element array holding only cert, and m_errorMsg is
        /// set.
        /// </summary>
        private X509Certificate2[] GetCertChain(X509Certificate2 cert)
        {
            X509Certificate2[] certs = new X509Certificate2[1];
            certs[0] = cert;
            try
            {
                // Passing false selects the current user's context rather than the machine context
                // when the chain is built.
                X509Chain chain = new X509Chain(false);
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                if (!chain.Build(cert))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to build cert chain");
                    return certs;
                }
                // Element 0 is the certificate passed in. Each later element is the issuer of the
                // one before it.
                X509ChainElementCollection elements = chain.ChainElements;
                int count = elements.Count;
                X509Certificate2[] chainCerts = new X509Certificate2[count];
                for (int i = 0; i < count; i++)
                {
                    chainCerts[i] = elements[i].Certificate;
                }
                return chainCerts;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
            }
            return certs;
        }

        /// <summary>
        /// Although CharSet is Unicode, every text argument below is declared as a byte array
        /// marshalled as LPArray. Callers must therefore pass encoded bytes with a terminating NUL
        /// themselves, as GetCerts does.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetAllDevices")]
        private extern static IntPtr WeltanoPKICryptoGetAllDevices(
            int type,			//	in	"supported types"	
			int flag			//	in	"device status"
			);


        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetDevice")]
        private extern static IntPtr WeltanoPKICryptoGetDevice(
			IntPtr hDeviceSet,	//	in	"device set handle"
			int index			//	in	"device index in device set"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetDeviceCount")]
        private extern static int WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeDevices")]
        private extern static int WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeDevice")]
        private extern static int WeltanoPKICryptoFreeDevice(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetType")]
        private extern static int WeltanoPKICryptoGetType(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetSerialNumber")]
        private extern static int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice,
			out IntPtr sn		// out	"serial number"
			);



        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFindDevice")]
        private extern static int WeltanoPKICryptoFindDevice(
			int type,
			[MarshalAs(UnmanagedType.LPArray)] byte[] sn,
			int flag,
			out IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFindKeypairEx")]
        private extern static int WeltanoPKICryptoFindKeypairEx(
			int devType,        //	in	"device type" "KC_DEV_SOFTTOKEN"……
			[MarshalAs(UnmanagedType.LPArray)] byte[] sn,  //	in	"SN" NULL when type is KC_DEV_SOFTTOKEN
			int flag,           //	in	"find flag"
			[MarshalAs(UnmanagedType.LPArray)] byte[] pwd,//	in	"user password"
			int keyPairType,    //	in	"KeyPair Type"
			[MarshalAs(UnmanagedType.LPArray)] byte[] keyLable,//	in	"key label"
			out IntPtr keyPair    //	out	"keypair"
			);

        /// <summary>
        /// Returns a key pair handle, or IntPtr.Zero when none is found. The caller must release it
        /// with WeltanoPKICryptoFreeKeypair.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertGetCertKeyPair")]
        private extern static IntPtr WeltanoPKICertGetCertKeyPair(
			IntPtr cert,	//	in	"cert handle"
			int flag,		//	in	"flag"
			int purpose,	//	in	"key pair purpose, encrypt or signature"
			[MarshalAs(UnmanagedType.LPArray)] byte[] keypairPassword//	in	"key pair password"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertSetCertKeyPair")]
        private extern static int WeltanoPKICertSetCertKeyPair(
			IntPtr cert,	//	in	"cert handle"
			IntPtr keyPair 	//	in	"key pair"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertToMsCertContext")]
        private extern static IntPtr WeltanoPKICertToMsCertContext(IntPtr cert);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertGetCertStringAttribute")]
        internal extern static int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId, out IntPtr value);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertGetCertIntegerAttribute")]
        internal extern static int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert, int attrId, out int value);

        /// <summary>
        /// On success buf and pbuflen describe the encoded certificate. GetCerts and
        /// GetCertEncodeFromHandle read exactly pbuflen bytes from buf.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertGetCertEncode")]
        internal extern static int WeltanoPKICertGetCertEncode(IntPtr cert, int flag, out IntPtr buf, out int pbuflen);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISelectCert")]
        private extern static int WeltanoPKISelectCert(
			[MarshalAs(UnmanagedType.LPArray)] byte[] type,//	in	"allowed cert types, For multiple cert types, use |"
			[MarshalAs(UnmanagedType.LPArray)] byte[] expr,	//	in	"expression string, e.g., \"InValidity='True' && CheckPrivKey='True'\""
			out IntPtr pCert		//	out	"selected cert"						
			);

        /// <summary>
        /// Returns IntPtr.Zero on failure. A non-zero handle must later be released with
        /// WeltanoPKICertFreeCert.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertNewCert")]
        private extern static IntPtr WeltanoPKICertNewCert(
			IntPtr data,		//	in	"cert data"
			int len				//	in	"cert length"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertFreeCert")]
        private extern static int WeltanoPKICertFreeCert(
			IntPtr cert			//	in	"cert"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeMemory")]
        private extern static void WeltanoPKICryptoFreeMemory(IntPtr mem);


        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_crl_new")]
        private extern static IntPtr weltano_crl_new(
			IntPtr data,		//	in	"data"
			long datalen,		//	in	"data length"
			IntPtr errctx		//	in	"err str"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_crl_free")]
        private extern static void weltano_crl_free(
			IntPtr crl			//	in	"crl"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_crl_getthisupdate")]
        private extern static IntPtr weltano_crl_getthisupdate(
			IntPtr crl			//	in	"crl"
			);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_crl_getnextupdate")]
        private extern static IntPtr weltano_crl_getnextupdate(
			IntPtr crl			//	in	"crl"
			);

        /// <summary>
        /// These accessors read the fields of a time value that the CRL functions above return as a
        /// raw pointer.
        /// </summary>
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getns")]
        private extern static long weltano_time_getns(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getsecond")]
        private extern static int weltano_time_getsecond(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getminute")]
        private extern static int weltano_time_getminute(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_gethour")]
        private extern static int weltano_time_gethour(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getday")]
        private extern static int weltano_time_getday(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getmonth")]
        private extern static int weltano_time_getmonth(IntPtr time);

        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_time_getyear")]
        private extern static int weltano_time_getyear(IntPtr time);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeKeypair")]
        private extern static int WeltanoPKICryptoFreeKeypair(IntPtr hkeypair);



        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIGetLastError")]
        private extern static int WeltanoPKIGetLastError();

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertSetAllowCertType")]
        private extern static int WeltanoPKICertSetAllowCertType(
			[MarshalAs(UnmanagedType.LPArray)] byte[] allowCertType
			);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICertGetCertPath")]
        private extern static int WeltanoPKICertGetCertPath(
			IntPtr cert,		//	in	"cert handle"
			ref IntPtr certpath,	//	out	"cert path"
			ref int count		//	out	"number of certs in the path"
			);
        /// <summary>
        /// StdCall is stated explicitly here. It is also what DllImport uses by default on Windows.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "WeltanoPKIMsgSignedDataGetSignedAttribute")]
        internal extern static int WeltanoPKIMsgSignedDataGetSignedAttribute(
			IntPtr hSignedData,	//	in	"handle of signed data"
			int index,			//	in	"index of signer info"
			int attrIndex,		//	in	"index of attribute item"
			out IntPtr attrType,		//	out	"type of signed attribute"
			out IntPtr attrValue,		//	out	"value of signed attribute"
			out int attrValueLen		//	out	"length of attribute value"
			);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIMsgSignedDataAddSignedAttribute")]
        internal extern static int WeltanoPKIMsgSignedDataAddSignedAttribute(
			IntPtr hSignedData,	//	in	"handle of signed data"
			int index,			//	in	"index of signer info"
			[MarshalAs(UnmanagedType.LPArray)] byte[] attrType,		//	in	"type of signed attribute"
			byte[] attrValue,		//	in	"value of signed attribute"
			int attrValueLen		//	in	"length of attribute value"
			);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIEncodeSetOf")]
        internal extern static int WeltanoPKIEncodeSetOf(
			IntPtr[] items,
			int[] itemLens,
			int count,
			out IntPtr setOf,
			out int setOfLen
			);
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoAllocMemory")]
        internal extern static IntPtr WeltanoPKICryptoAllocMemory(
			int size
			);
        /// <summary>
        /// ASN.1 helpers from a separate native library. Values made with weltano_asn1_string_new
        /// are released with weltano_asn1_value_free.
        /// </summary>
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_mem_encode")]
        internal extern static IntPtr weltano_asn1_mem_encode(
			int type,
			IntPtr value
			);
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_string_new")]
        internal extern static IntPtr weltano_asn1_string_new(
			Byte[] buf,
			int bufLen
			);
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_value_free")]
        internal extern static void weltano_asn1_value_free(
			int type,
			IntPtr value
			);
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode, EntryPoint = "weltano_data_blob_free")]
        internal extern static void weltano_data_blob_free(
			IntPtr blob
			);

        #endregion 

        /// <summary>
        /// Sets up a fresh object with no document loaded, the file status NotLoaded, no error
        /// text, and every subject and time field of the stamp visible. m_timeText gets the current
        /// local time formatted with the current culture.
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
            m_doc = null;
            m_fileStatus = PdfFileStatus.NotLoaded;
            // A newly built object starts with a zero handle, so this free only matters if the
            // field was set before the constructor body ran.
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
            m_timeText = DateTimeOffset.UtcNow.ToLocalTime().ToString();
        }

        public void SetAcrossPageMinWidth(int width)
        {
            m_acrossPageMinWidth = width;
        }
        public void setLogOutDir(string logOutDir)
        {
            m_logOutDir = logOutDir;
        }
        /// <summary>
        /// The finalizer runs on the GC's finalizer thread. It frees the native certificate handle,
        /// drops the merge-seal bytes, calls Close to release the document, and then forces a
        /// collection.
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
            GC.Collect();
        }

        /// <summary>
        /// Counter that starts at 1 for names built later in the class.
        /// </summary>
        private int m_partialNameIndex = 1;

        #region interface for unity 

        /// <summary>
        /// Frees any handle already held before GetCerts overwrites m_signCertPtr, so repeated
        /// selections do not leave handles behind. This variant selects from devices.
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
        /// Same release-then-select order as SelectCert, but the selection searches the current
        /// user's "my" certificate store.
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
        /// 设置签名设置使用的证书
        /// </summary>
        /// <param name="certEncode">签名者证书编码,为获取到的证书的base64编码</param>
        /// <param name="hashAlgo">签名摘要算法</param>
        /// <param name="pwd">签名证书的pin码</param>
        /// <returns>设置成功返回（True），失败返回（False）</returns>
        public bool SetSignCert(string certEncode, string hashAlgo, string pwd)
        {
            // The three values are stored before the handle is rebuilt because
            // GetCertHandleFromEncode reads them from the fields. If the rebuild fails,
            // m_signCertPtr is zero while m_signCertEncode still holds the new text.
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
                return true;
            else
                return false;
        }

        /// <summary>
        /// The handle passed in becomes owned by this object: it is freed by a later SelectCert,
        /// SelectCertEx or SetSignCert call, or by the finalizer. The result reports only whether
        /// its encoding could be read.
        /// </summary>
        public bool SetSignCertHandle(IntPtr certHandle, string hashAlgo, string pwd)
        {
            m_signCertPtr = certHandle;
            m_signHashAlgo = hashAlgo;
            m_signCertPwd = pwd;
            return GetCertEncodeFromHandle();
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the path does not exist. For an empty
        /// file the status stays NotLoaded and no load is tried.
        /// </summary>
        public void SetSignPDF(string path, string pwd)
        {
            log.Info("SetSignPDF,文件路径:" + path);
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            FileInfo fileInfo = new FileInfo(path);
            m_sourcePDFLength = fileInfo.Length;
            if (m_sourcePDFLength > 0L)
            {
                bool loaded = LoadDocumnetFromFilePath(path, pwd);
                if (loaded)
                {
                    m_fileStatus = PdfFileStatus.Loaded;
                }
            }
        }

        /// <summary>
        /// No length or content check is made on pdfDoc. The status is set to Loaded at once, and
        /// path must exist for FileInfo.Length.
        /// </summary>
        public void SetDocument(string path, PDDocument pdfDoc, string pwd)
        {
            log.Info("SetDocument,文件路径:" + path);
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = "";
            FileInfo fileInfo = new FileInfo(path);
            m_sourcePDFLength = fileInfo.Length;
            // The current document must be closed before m_doc is replaced. Otherwise the old
            // document would stay open, or the caller's new one would be the one closed.
            CloseDocument();
            m_doc = pdfDoc;
            // Marks the document as the caller's, so that the caller keeps the job of closing it.
            m_bDocOwnedByCaller = true;
        }

        /// <summary>
        /// A null or empty string leaves the status NotLoaded and keeps the previous
        /// m_sourcePDFLength. Text that is not valid base64 throws FormatException from this
        /// method.
        /// </summary>
        public void SetSignPDFBase64(string pdfBase64, string pwd)
        {
            log.Info("SetSignPDFBase64,pdfBase64:" + pdfBase64);
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            if (!String.IsNullOrEmpty(pdfBase64))
            {
                byte[] pdfBytes = Convert.FromBase64String(pdfBase64);
                m_sourcePDFLength = pdfBytes.LongLength;
                if (pdfBytes != null)
                {
                    bool loaded = LoadDocumnetFromBytes(pdfBytes, pwd);
                    if (loaded)
                    {
                        m_fileStatus = PdfFileStatus.Loaded;
                    }
                    // The decoded copy is dropped and a collection is forced once loading has run,
                    // because a large PDF can occupy a lot of memory.
                    pdfBytes = null;
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// A null array sets the source length to 0 and leaves the status NotLoaded. Any other
        /// array, empty ones included, is passed to the loader.
        /// </summary>
        public void SetSignPDFBytes(byte[] pdfIn, string pwd)
        {
            log.Info("SetSignPDFBytes:" + (pdfIn == null ? "" : Convert.ToBase64String(pdfIn)));
            m_fileAccessPwd = pwd;
            m_fileStatus = PdfFileStatus.NotLoaded;
            m_signaturedPDFpath = "";
            m_sourcePDFLength = pdfIn == null ? 0L : pdfIn.LongLength;
            if (pdfIn != null)
            {
                bool loaded = LoadDocumnetFromBytes(pdfIn, pwd);
                if (loaded)
                {
                    m_fileStatus = PdfFileStatus.Loaded;
                }
            }
            log.Info("SetSignPDFBytes,End:");
        }

        /// <summary>
        /// 设置TSA服务器
        /// </summary>
        /// <param name="url">服务器地址</param>
        /// <param name="user">访问用户名</param>
        /// <param name="pwd">访问密码</param>
        /// <param name="hashAlgo">TSA用户进行摘要值计算的算法</param>
        public void SetTSAUrl(string url, string user, string pwd, string hashAlgo)
        {
            // The values are only stored here; no connection is made and nothing is validated at
            // this point.
            m_tsaUrl = url;
            m_tsaUserName = user;
            m_tsaUserPwd = pwd;
            m_tsaHashAlgo = hashAlgo;
        }

        #endregion 

    }
}
