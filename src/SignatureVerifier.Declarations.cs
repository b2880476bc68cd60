/*
 * Declares the per-instance state of SignatureVerifier and the native entry points it calls
 * through P/Invoke. All of them bind to WELTANO_CRYPTO.dll except the time-field readers, which
 * come from WELTANO_UTIL.dll. The fields hold the current input (a path or a byte array, plus its
 * password), the selected signature, and the result of each verification step as integer codes or
 * flags that start at an unknown or negative value. Native calls return opaque IntPtr handles or
 * pointer-and-length buffers; each handle kind has a Free function declared beside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace TalmeVio
{
    public partial class SignatureVerifier
    {
        /// <summary>
        /// Static and read-only, so every instance in the process writes to the same named log4net
        /// logger.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger("TalmeVio.Logging");//com日志变量
    
        private string m_filePath;
        private byte[] m_fileBytes;//2015-11-10添加
        private string m_fileAccessPwd;
        private List<PDSignatureField> m_signatureFieldsLst;//签名字段数组：GetSignaturesCount函数中赋值，GetSignFieldName函数获取
        /// <summary>
        /// A member with no access modifier is private, like its neighbours; as a bool it starts
        /// false.
        /// </summary>
        bool m_signatureFieldsLst_hasInit;//是否使用过 GetSignaturesCount函数
        private PDSignature m_signature;//此pdf中， com传来的index的签名
        private string m_signCertEncode;
        private string m_hashAlgo;
        /// <summary>
        /// The timestamp group starts with both flags false and the token and TSA encoding null.
        /// m_timeStampTime also starts null rather than DateTime.MinValue, so a missing time stays
        /// distinct from a real one.
        /// </summary>
        private bool m_hasTimeStamp = false;
        private bool m_timeStampValid = false;
        private string m_timeStampToken;
        private string m_tsaCertEncode;//时间戳签名者证书的BASE-64编码
        private Nullable<DateTime> m_timeStampTime = null;
        private bool m_hasRevokeInfo = false;
        /// <summary>
        /// Starts at -1, whereas the revoke-status fields below start at
        /// SignatureVerifyRevokeStatusCode.UNKNOW, so code reading it must not assume the same
        /// initial value.
        /// </summary>
        private int m_revokeStatus = -1;
        private int m_onlineGetRevInfo = 0;

        private int m_verifyLevel = 0;
        //PDF证书链校验
        private int m_fileIntegrityVerfiy = 0;    //文档完整性校验。-1：校验失败，0：未知，1：校验通过
        private int m_revokeVerifyOnline = 0;   //吊销信息在线获取并验证结果,-1：无效，0：未知，1：校验通过
        private int m_signCertPathBuild = 0;    //签名证书证书链构建结果，-1：构建失败错误，0：未知，1：构建成功
        private int m_signCertCARevokeStatus = SignatureVerifyRevokeStatusCode.UNKNOW; //签名证书CA吊销状态,1：正常，2：已被吊销;3：未知，-1：未知错误
        private int m_tsaCertPathBuild = 0;     //时间戳证书证书链构建结果，-1：构建失败错误，0：未知，1：构建成功
        private int m_tsaCertRevokeStatus = SignatureVerifyRevokeStatusCode.UNKNOW;//时间戳证书吊销状态,1：正常，2：已被吊销;3：未知，-1：未知错误
        private int m_tsaCertCARevokeStatus = SignatureVerifyRevokeStatusCode.UNKNOW;//时间戳CA证书吊销状态,1：正常，2：已被吊销;3：未知，-1：未知错误
        private int m_ocspCertPathBuild = 0;//OCSP证书链构建结果,-1：构建失败错误，0：未知，1：构建成功
        private int m_ocspCertReoveStatus = SignatureVerifyRevokeStatusCode.UNKNOW;//返回OCSP服务器证书吊销状态,1：正常，2：已被吊销;3：未知，-1：未知错误
        private int m_ocspCertCAReoveStatus = SignatureVerifyRevokeStatusCode.UNKNOW;//返回OCSP服务器证书CA吊销状态，1：正常，2：已被吊销;3：未知，-1：未知错误
        /// <summary>
        /// The four CRL and OCSP URL strings are null until assigned, so any reader must handle a
        /// missing URL.
        /// </summary>
        private string m_signCertCrlUrl;
        private string m_caCertCrlUrl;
        private string m_signCertOcspUrl;
        private string m_caCertOcspUrl;


        private string m_seseal_encode;


        private int WELTANO_PKI_SES_FORMAT_SIGNEDDATA = -1;
        private int m_subFilter_format = -1;
        /// <summary>
        /// DateTime.MinValue marks a seal signing time that has not been read, whereas the
        /// timestamp time above uses null for the same purpose.
        /// </summary>
        private DateTime m_seseal_signtime = DateTime.MinValue;


        private bool haveLoadPDF;
        private bool isFile;


        bool m_acrossPageSealSupport;
        bool m_batchSealSupport;

        #region NETCAPKI
        /// <summary>
        /// Internal, so other types in the assembly can call it. CharSet.Unicode only affects
        /// string parameters and there are none here; attrType and attrValue come back as raw
        /// pointers, with attrValueLen giving the value's size.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIMsgSignedDataGetSignedAttribute")]
        internal static extern int WeltanoPKIMsgSignedDataGetSignedAttribute(IntPtr hSignedData, Int32 index, Int32 attrIndex, out IntPtr attrType, out IntPtr attrValue, out Int32 attrValueLen);

        //取得当前机器上的可用设备列表
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoGetAllDevices")]
        private static extern IntPtr WeltanoPKICryptoGetAllDevices(Int32 type, Int32 flag);
        //通过索引号取得设备句柄
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoGetDevice")]
        private static extern IntPtr WeltanoPKICryptoGetDevice(IntPtr hDeviceSet, Int32 index);
        /// <summary>
        /// No CallingConvention is given here, so the default Winapi applies, which is stdcall on
        /// x86 Windows, the same as the declarations that state StdCall. This takes the device-set
        /// handle that WeltanoPKICryptoGetDevice also indexes into.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoGetDeviceCount")]
        private static extern int WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeDevices")]
        private static extern int WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeDevice")]
        private static extern int WeltanoPKICryptoFreeDevice(IntPtr hDevice);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoGetType")]
        private static extern int WeltanoPKICryptoGetType(IntPtr hDevice);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoGetSerialNumber")]
        private static extern int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice, out IntPtr sn);
        /// <summary>
        /// A byte[] with LPArray marshals as a pointer to the first element with no string
        /// conversion, so the caller picks the encoding of sn and must add any terminating zero
        /// byte itself. The device handle arrives through hDevice.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFindDevice")]
        private static extern int WeltanoPKICryptoFindDevice(Int32 type, [MarshalAs(UnmanagedType.LPArray)]byte[] sn, Int32 flag, out IntPtr hDevice);

        /// <summary>
        /// sn, pwd and keyLabel follow the same raw-byte rule as in WeltanoPKICryptoFindDevice; the
        /// key-pair handle arrives through the out parameter.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFindKeypairEx")]
        private static extern Int32 WeltanoPKICryptoFindKeypairEx(Int32 devType, [MarshalAs(UnmanagedType.LPArray)]byte[] sn, Int32 flag, [MarshalAs(UnmanagedType.LPArray)]byte[] pwd, Int32 keyPairType, [MarshalAs(UnmanagedType.LPArray)]byte[] keyLabel, out IntPtr keyPair);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertKeyPair")]
        private static extern IntPtr WeltanoPKICertGetCertKeyPair(IntPtr cert, Int32 flag, Int32 purpose, [MarshalAs(UnmanagedType.LPArray)]byte[] pwd);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertSetCertKeyPair")]
        private static extern Int32 WeltanoPKICertSetCertKeyPair(IntPtr cert, IntPtr keyPair);//2014-6-28。将private key 与 cert 关联
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertToMsCertContext")]
        private static extern IntPtr WeltanoPKICertToMsCertContext(IntPtr cert);
        /// <summary>
        /// value is an IntPtr, so CharSet.Unicode does not convert it; the caller reads the string
        /// from that pointer with Marshal.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertStringAttribute", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, Int32 attrId, out IntPtr value);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertIntegerAttribute", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert, Int32 attrId, out Int32 value);
        /// <summary>
        /// Writes a pointer and a length instead of filling a managed array, so the bytes have to
        /// be copied out, for example with Marshal.Copy into a byte[] of pbuflen bytes.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertEncode", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int WeltanoPKICertGetCertEncode(IntPtr cert, Int32 flag, out IntPtr buf, out Int32 pbuflen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKISelectCert")]
        private static extern int WeltanoPKISelectCert([MarshalAs(UnmanagedType.LPArray)]byte[] type, [MarshalAs(UnmanagedType.LPArray)]byte[] expr, out IntPtr pCert);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgTimeStampGetTSACert")]
        internal static extern IntPtr WeltanoPKIMsgTimeStampGetTSACert(IntPtr hTimeStamp);
        /// <summary>
        /// atrrId is spelled as declared; parameter names do not affect marshaling, and only the
        /// order and types must match the native export.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataGetStringAttribute")]
        internal static extern Int32 WeltanoPKIMsgSignedDataGetStringAttribute(IntPtr hSignedData, Int32 atrrId, Int32 index, out IntPtr value);
        //CERT操作函数       
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertNewCert")]
        private static extern IntPtr WeltanoPKICertNewCert(IntPtr data, Int32 len);
        /// <summary>
        /// Second overload of the same WeltanoPKICertNewCert entry point. The IntPtr form takes
        /// data already in unmanaged memory, while this form takes a managed byte[] that is pinned
        /// or copied only for the call. Both need the real data length.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertNewCert")]
        internal static extern IntPtr WeltanoPKICertNewCert(byte[] data, Int32 dataLen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertFreeCert")]
        private static extern Int32 WeltanoPKICertFreeCert(IntPtr cert);


        //CRL操作
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoFreeMemory")]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);
        /// <summary>
        /// datalen is a C# long, always 64-bit, unlike the Int32 lengths used elsewhere in these
        /// declarations.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "weltano_crl_new")]
        private static extern IntPtr weltano_crl_new(IntPtr data, long datalen, IntPtr errctx);
        /// <summary>
        /// Returns void, so a release failure cannot be reported.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "weltano_crl_free")]
        private static extern void weltano_crl_free(IntPtr crl);
        /// <summary>
        /// thisupdate and nextupdate come back as IntPtr time handles, the argument type of the
        /// weltano_time_get* readers.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "weltano_crl_getthisupdate")]
        private static extern IntPtr weltano_crl_getthisupdate(IntPtr crl);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "weltano_crl_getnextupdate")]
        private static extern IntPtr weltano_crl_getnextupdate(IntPtr crl);
        /// <summary>
        /// These readers live in WELTANO_UTIL.dll. P/Invoke resolves a DLL on the first call to one
        /// of its imports, so that library must be loadable only once these functions are used.
        /// Year, month, day, hour, minute and second come back as separate Int32 values, and
        /// weltano_time_getns as a long.
        /// </summary>
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getns")]
        private static extern long weltano_time_getns(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getsecond")]
        private static extern Int32 weltano_time_getsecond(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getminute")]
        private static extern Int32 weltano_time_getminute(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_gethour")]
        private static extern Int32 weltano_time_gethour(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getday")]
        private static extern Int32 weltano_time_getday(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getmonth")]
        private static extern Int32 weltano_time_getmonth(IntPtr time);
        [DllImport("WELTANO_UTIL.dll", EntryPoint = "weltano_time_getyear")]
        private static extern Int32 weltano_time_getyear(IntPtr time);

        //证书验证相关
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertNewVerify")]
        private static extern IntPtr WeltanoPKICertNewVerify();
        /// <summary>
        /// The set-option, set-time, add-CRL, add-OCSP and add-certificate calls all take the same
        /// hCertVerify handle that WeltanoPKICertVerify later uses.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertFreeVerify")]
        private static extern Int32 WeltanoPKICertFreeVerify(IntPtr hCertVerify);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifySetOption")]
        private static extern Int32 WeltanoPKICertVerifySetOption(IntPtr hCertVerify, Int32 option);
        /// <summary>
        /// verifyTime crosses as a bare pointer with no length argument, so its size must follow
        /// from its content.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifySetVerifyTime")]
        private static extern Int32 WeltanoPKICertVerifySetVerifyTime(IntPtr hCertVerify, [MarshalAs(UnmanagedType.LPArray)]byte[] verifyTime);
        //添加CA证书吊销列表
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifyAddCRL")]
        private static extern Int32 WeltanoPKICertVerifyAddCRL(IntPtr hCertVerify, IntPtr crl, Int32 crlLen);
        //添加OCSP吊销列表
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifyAddOCSP")]
        private static extern Int32 WeltanoPKICertVerifyAddOCSP(IntPtr hCertVerify, IntPtr vaCert, IntPtr ocsp, Int32 ocspLen);
        //验证证书
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerify")]
        private static extern Int32 WeltanoPKICertVerify(IntPtr hCertVerify, IntPtr cert, out Int32 status, out IntPtr info);

        /// <summary>
        /// certpath and count are ref, so their current values are passed in as well as read back;
        /// initialise them to IntPtr.Zero and 0. WeltanoPKICertFreeCertPath takes the same
        /// pointer-and-count pair.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertPath", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertGetCertPath(IntPtr cert, ref IntPtr certpath, ref Int32 count);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifyAddRootCert", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddRootCert(IntPtr hCertVerify, IntPtr cert);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertVerifyAddCACert", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddCACert(IntPtr hCertVerify, IntPtr cert);



        /// <summary>
        /// The Int32 flag is the only input; WeltanoPKIMsgFreeSignedData takes the handle returned
        /// here.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgNewSignedData")]
        private static extern IntPtr WeltanoPKIMsgNewSignedData(Int32 sign);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgFreeSignedData")]
        private static extern Int32 WeltanoPKIMsgFreeSignedData(IntPtr hSignedData);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataSetIntegerAttribute")]
        private static extern Int32 WeltanoPKIMsgSignedDataSetIntegerAttribute(IntPtr hSignedData, Int32 atrrId, Int32 index, Int32 value);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataGetIntegerAttribute")]
        private static extern Int32 WeltanoPKIMsgSignedDataGetIntegerAttribute(IntPtr hSignedData, Int32 atrrId, Int32 index, out Int32 value);
        /// <summary>
        /// Init, Update and Final form a detached-verify sequence on one signed-data handle. Init
        /// takes the signature bytes and Update takes signed content as pointer and length. For a
        /// PDF signature that content is the byte-range segments around /Contents. The Int32 length
        /// limits one Update call to under 2 GiB.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataDetachedVerifyInit")]
        private static extern Int32 WeltanoPKIMsgSignedDataDetachedVerifyInit(IntPtr hSignedData, IntPtr sign, Int32 signlen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataDetachedVerifyUpdate")]
        private static extern Int32 WeltanoPKIMsgSignedDataDetachedVerifyUpdate(IntPtr hSignedData, IntPtr tbs, Int32 tbslen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataDetachedVerifyFinal")]
        private static extern Int32 WeltanoPKIMsgSignedDataDetachedVerifyFinal(IntPtr hSignedData);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataGetSignCert")]
        private static extern IntPtr WeltanoPKIMsgSignedDataGetSignCert(IntPtr hSignedData, Int32 index);
        /// <summary>
        /// A DER value states its own length in its header. Trailing bytes after that length, such
        /// as zero padding after a signature in /Contents, are not part of the encoding; this call
        /// reports that length through pLength.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIGetDerEncodeLength")]
        private static extern Int32 WeltanoPKIGetDerEncodeLength(IntPtr buf, Int32 bufLen, out Int32 pLength);
        /// <summary>
        /// The handle is for the signer at index; WeltanoPKIMsgFreeTimeStamp takes the same handle
        /// type, as do the token, time and TSA-certificate readers.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataGetTimeStampHandle")]
        private static extern IntPtr WeltanoPKIMsgSignedDataGetTimeStampHandle(IntPtr hSignedData, Int32 index);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgFreeTimeStamp")]
        private static extern Int32 WeltanoPKIMsgFreeTimeStamp(IntPtr hTimeStamp);
        /// <summary>
        /// The token arrives as a pointer and a length, like the certificate encoding, and has to
        /// be copied into managed memory.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgTimeStampGetTimeStampToken")]
        private static extern Int32 WeltanoPKIMsgTimeStampGetTimeStampToken(IntPtr hTimeStamp, out IntPtr token, out Int32 ptokenlen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgTimeStampGetTime")]
        private static extern IntPtr WeltanoPKIMsgTimeStampGetTime(IntPtr hTimeStamp);
        /// <summary>
        /// tsaCert is passed in, so a TSA certificate handle such as the one
        /// WeltanoPKIMsgTimeStampGetTSACert returns can be supplied.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataVerifyTimeStamp")]
        private static extern Int32 WeltanoPKIMsgSignedDataVerifyTimeStamp(IntPtr hSignedData, Int32 index, IntPtr tsaCert);
        /// <summary>
        /// One-shot hash over a managed array, unlike the NewHash, HashUpdate and HashFinal
        /// sequence below, which can take data in parts.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICryptoHash")]
        private static extern Int32 WeltanoPKICryptoHash(Int32 hashAlgo, [MarshalAs(UnmanagedType.LPArray)]byte[] data, Int32 dataLen, out IntPtr hashValue, out Int32 hashValueLen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataAddCRL", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WeltanoPKIMsgSignedDataAddCRL(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] crl, Int32 crlLen);
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKIMsgSignedDataAddOCSP")]
        internal static extern Int32 WeltanoPKIMsgSignedDataAddOCSP(IntPtr hSignedData, Int32 flag, IntPtr ocspCert, [MarshalAs(UnmanagedType.LPArray)] byte[] ocsp, Int32 ocspLen);
        //增加释放证书路径内存
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertFreeCertPath", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertFreeCertPath(IntPtr certpath, Int32 count);

        //新增属性，添加在线获取的吊销信息
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival")]
        private static extern Int32 WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(IntPtr hSignedData, Int32 index, IntPtr[] crls, Int32[] crlsLen, Int32 crlCount, IntPtr[] ocsps, Int32[] ocspsLen, Int32 ocspCount);

        #endregion

        #region SE_SEAL

        /// <summary>
        /// Decodes an SES seal from raw bytes into a seal handle. All other WeltanoPKISESSeal*
        /// calls take that handle, and WeltanoPKISESFreeSeal releases it.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealDecode")]
        internal static extern IntPtr WeltanoPKISESSealDecode([MarshalAs(UnmanagedType.LPArray)] byte[] data, Int32 dataLen);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESFreeSeal")]
        internal static extern Int32 WeltanoPKISESFreeSeal(IntPtr seal);
        /// <summary>
        /// time is an IntPtr handle of the kind WeltanoPKISESSealGetTime writes out, not a
        /// DateTime.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealVerify")]
        internal static extern Int32 WeltanoPKISESSealVerify(IntPtr seal, IntPtr time);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetTime")]
        internal static extern Int32 WeltanoPKISESSealGetTime(IntPtr seal, out IntPtr time);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetSignCert")]
        internal static extern IntPtr WeltanoPKISESSealGetSignCert(IntPtr seal);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealHasTimeStamp")]
        internal static extern Int32 WeltanoPKISESSealHasTimeStamp(IntPtr seal);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealVerifyTimeStamp")]
        internal static extern Int32 WeltanoPKISESSealVerifyTimeStamp(IntPtr seal, IntPtr tsaCert);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESGetTimeStampHandle")]
        internal static extern IntPtr WeltanoPKISESGetTimeStampHandle(IntPtr seal);
        /// <summary>
        /// Maps a signature-algorithm id to a hash-algorithm id without needing a seal handle; its
        /// input is the algo that WeltanoPKISESSealGetSignAlgorithm writes out.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetHashAlgorithmFromSignAlgorithm")]
        internal static extern int WeltanoPKISESSealGetHashAlgorithmFromSignAlgorithm(int signAlgo);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetSignAlgorithm")]
        internal static extern int WeltanoPKISESSealGetSignAlgorithm(IntPtr seal, out int algo);
        /// <summary>
        /// The stamp handle is separate from the seal. WeltanoPKISESFreeStamp releases it, and
        /// WeltanoPKISESStampGetEncode and WeltanoPKISESStampGetFormat read it.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetStamp")]
        internal static extern int WeltanoPKISESSealGetStamp(IntPtr seal, out IntPtr stamp);
        /// <summary>
        /// The hash arrives as a pointer and a length; once copied to a managed array it can be
        /// compared byte for byte with a digest from WeltanoPKICryptoHashFinal.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetDataHash")]
        internal static extern int WeltanoPKISESSealGetDataHash(IntPtr seal, out IntPtr hashValue, out int hashValueLen);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESSealGetEncode")]
        internal static extern int WeltanoPKISESSealGetEncode(IntPtr seal, out IntPtr encode, out int encodeLen);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESFreeStamp")]
        internal static extern Int32 WeltanoPKISESFreeStamp(IntPtr stamp);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESStampGetEncode")]
        internal static extern int WeltanoPKISESStampGetEncode(IntPtr stamp, out IntPtr encode, out int encodeLen);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKISESStampGetFormat")]
        internal static extern int WeltanoPKISESStampGetFormat(IntPtr stamp);

        /// <summary>
        /// Parts of the incremental hash: a device handle, here the pseudo device, goes to
        /// WeltanoPKICryptoNewHash with an algorithm id. The resulting handle then goes through
        /// HashUpdate and HashFinal and is released by WeltanoPKICryptoFreeHash.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoGetPseudoDevice")]
        internal static extern IntPtr WeltanoPKICryptoGetPseudoDevice();
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoNewHash")]
        internal static extern IntPtr WeltanoPKICryptoNewHash(IntPtr hDevice, int algo);
        /// <summary>
        /// A plain byte[] without MarshalAs marshals the same way as the LPArray arrays above. Only
        /// the pointer crosses the boundary, so length must not exceed data.Length.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoHashUpdate")]
        internal static extern int WeltanoPKICryptoHashUpdate(IntPtr hHash, byte[] data, int length);
        /// <summary>
        /// The digest arrives as a pointer and a length and must be copied into a managed array,
        /// for example with Marshal.Copy.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoHashFinal")]
        internal static extern int WeltanoPKICryptoHashFinal(IntPtr hHash, out IntPtr hashValue, out int length);
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "WeltanoPKICryptoFreeHash")]
        internal static extern int WeltanoPKICryptoFreeHash(IntPtr hHash);

        #endregion
    }
}
