/*
 * Produces signature bytes for PDF signing by driving a native signed-data message through an
 * opaque handle: sign(InputStream) serves PDFBox's SignatureInterface, and mergeSealSignFile signs
 * a byte array with extra parallel-seal attributes. Both create the handle, register the optional
 * hash or raw-data callbacks, attach the signing certificate and password, set the signed-data
 * type, attachment flag and digest algorithm, and can add revocation data through
 * SetRevInfoIncluded. They then either stream the data through Init, Update and Final or pass it
 * whole to a one-shot sign call, using the timestamp variant when a TSA URL is set. The handle is
 * freed before the native output is copied into a managed array and released. When
 * SetUseGMsignature turns the flag on, sign instead hashes the stream with SM3 and returns what a
 * caller-supplied callback makes of that digest.
 */
using java.io;
using log4net;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalmeVio
{

    public class ExternalSignatureCreator: SignatureInterface
    {
        /// <summary>
        /// Native certificate handle given to WeltanoPKIMsgSignedDataSetSignCert and to
        /// SetRevInfoIncluded. No method in this class frees it, so the caller keeps ownership and
        /// must keep it alive until every signing call on this object has returned.
        /// </summary>
        private IntPtr m_signCert;
        /// <summary>
        /// Digest name is matched after ToLower against sha1/sha-1, sha224/sha-224, sha256/sha-256,
        /// sha384/sha-384, sha512/sha-512 and sm3. Any other value makes both signing paths free
        /// their handle and throw. A null value fails at the first ToLower call, which comes after
        /// the handle is created.
        /// </summary>
        private string m_signHashAlgo;
        /// <summary>
        /// Private-key password. When it is null or empty, no password bytes are built and null is
        /// passed to WeltanoPKIMsgSignedDataSetSignCert. Otherwise it is passed as UTF-8 bytes from
        /// Utils.Utf8Encode.
        /// </summary>
        private string m_signCertPwd;
        /// <summary>
        /// A non-empty value selects the timestamp variants of the final or one-shot sign calls.
        /// The URL is sent as bytes in Encoding.Default with one zero byte appended, so the native
        /// side receives a terminated string.
        /// </summary>
        private string m_tsaUrl;
        private string m_signCertCrlUrl;
        private string m_caCertCrlUrl;
        private string m_signCertOcspUrl;
        private string m_caCertOcspUrl;
        /// <summary>
        /// When true, both signing paths call SetRevInfoIncluded after the algorithm is set. A
        /// false result frees the handle and throws, so signing fails if no revocation data can be
        /// gathered.
        /// </summary>
        private bool m_revInfoIsIncluded;
        /// <summary>
        /// Text of the most recent failure, written just before several of the throws. It is
        /// overwritten on each such failure and never cleared on success, so it only describes the
        /// last error raised.
        /// </summary>
        private string m_errmsg;

        //国密签名标志,默认false
        private bool m_GMSignatureFlag = false;

        /// <summary>
        /// Registered with WeltanoPKIMsgSignedDataSetSignCallback together with
        /// m_signHashCallBackContext. In sign it wins over m_signTbsCallBack through an else-if,
        /// while mergeSealSignFile registers both when both are set. Holding the delegate in a
        /// field keeps it reachable for as long as this object is, and native code calls it during
        /// the sign calls.
        /// </summary>
        private SignHashCallbackDelegate m_signHashCallBack;

        /// <summary>
        /// Context handed to native code with the hash callback. Only SetSignHashCallBack assigns
        /// it, so after the constructor alone it stays IntPtr.Zero.
        /// </summary>
        private IntPtr m_signHashCallBackContext;

        //签名对外数据回调函数指针
        private SignDataCallbackDelegate m_signDataCallBack;

        //P1原文签名回调函数指针
        private SignTbsCallbackDelegate m_signTbsCallBack;

        //SM2 DataWithSM3 签名回调函数
        private SignGMDataWithSM3HashCallbackDelegate m_signGMDataWithSM3HashCallBack;
        /// <summary>
        /// Passed as the first argument of m_signGMDataWithSM3HashCallBack in GMSignature. It is
        /// stored by SetUseGMsignature and otherwise stays IntPtr.Zero.
        /// </summary>
        private IntPtr m_signGMDataWithSM3HashCallBackContext;

        //签名数据类型属性及其取值
        private const Int32 SIGNEDDATA_ATTR_SIGNDATA_TYPE = 7;
        /// <summary>
        /// This value and SIGNEDDATA_ATTR_SIGNDATA_TYPE are always passed together, at index 0, to
        /// WeltanoPKIMsgSignedDataSetIntegerAttribute in both signing paths.
        /// </summary>
        private const Int32 SIGNEDDATA_SIGNDATA_TYPE_P1 = 4;

        //SM3 HASH算法标识
        private const Int32 HASH_ALGO_SM3 = 28672;

        /// <summary>
        /// Static logger shared by every instance. The signing paths log at Info level, including
        /// the full Base64 of each returned signature.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger("TalmeVio.Logging");

        //======================================================================================================
        /*
            函数名称:          WeltanoPKICertNewCert
            函数功能：          从证书DER编码值创建到证书对象
            返回值说明：        根据data和len构造证书对象。成功的话返回证书句柄，否则返回空指针
            参数：              data              -输入参数，证书（DER编码）值
                               len               -输入参数，证书（DER编码）值长度
        */
        //======================================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertNewCert(IntPtr data, Int32 len);

        //======================================================================================
        /*
            函数名称:          WeltanoPKICertFreeCert
            函数功能：          释放证书对象
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              cert              -输入参数，证书对象句柄指针
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertFreeCert(IntPtr cert);

        //======================================================================================
        /*
            函数名称:          WeltanoPKICertGetCertStringAttribute
            函数功能：          获取证书的指定属性中为字符串的信息
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              cert              -输入参数,要获取字符串属性的证书
                                                  必须经由函数 WeltanoPKIXXXNewCert 生成
                               attrId            -输入参数,欲获取的证书属性
                               pvalue            -输出参数,返回的证书属性值,有关字符串缓冲区的
                                                  内存由返回后调用者进行释放
            说                 明：              attrID取值可为：
            WELTANO_CERT_ATTR_SN                    证书序列号
            WELTANO_CERT_ATTR_FORMAT                证书格式
            WELTANO_CERT_ATTR_SESSION_KEY_ALGO      证书公钥算法
            WELTANO_CERT_ATTR_SESSION_KEY           证书公钥
            WELTANO_CERT_ATTR_SUBJECT               主体甄别名
            WELTANO_CERT_ATTR_ISSUER                发布者甄别名
            WELTANO_CERT_ATTR_NOT_BEFORE            证书有效期开始时间
            WELTANO_CERT_ATTR_NOT_AFTER             证书有效期结束时间
            WELTANO_CERT_ATTR_BIT_USAGE             证书用法
            WELTANO_CERT_ATTR_KEYUSAGE              证书秘钥用途
            WELTANO_CERT_ATTR_SHA1_HASH             证书HASH
            WELTANO_CERT_ATTR_SUBJECT_KEY_INDENTFIER 证书密钥标识
            WELTANO_CERT_ATTR_ISSUER_KEY_IDENTIFIER 证书颁发者密钥标识
            WELTANO_CERT_ATTR_CRL_DISTRIBUTION_POINT 证书CRL分布点
            WELTANO_CERT_ATTR_AIA_OCSP_URL          证书OCSP地址
            WELTANO_CERT_ATTR_AIA_CAISSUERS_URL     证书上级证书URL
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertGetCertStringAttribute(IntPtr cert, Int32 attrId, out IntPtr pvalue);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgNewSignedData
            函数功能：          创建签名消息对象
            返回值说明：        成功的话返回签名封装句柄，否则返回空指针
            参数：              sign              -输入参数，操作编码（1表示签名）
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKIMsgNewSignedData(Int32 sign);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSetSignCallback
            函数功能：          设置签名回调
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数,签名数据
                                callBack          -输入参数,签名回调函数
                                context           -输入参数,回调的参数
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSetSignCallback(IntPtr hSignedData, SignHashCallbackDelegate callBack, IntPtr context);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgFreeSignedData
            函数功能：          释放消息对象
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgFreeSignedData(IntPtr hSignedData);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSetIntegerAttribute
            函数功能：          设置证书属性
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               atrrId            -输入参数，属性id号
                               index             -输入参数，索引
                               value             -输入参数，值
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSetIntegerAttribute(IntPtr hSignedData, Int32 atrrId, Int32 index, Int32 value);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSetSignCert
            函数功能：          指定签名证书属性
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               cert              -输入参数，签名证书对象
                               pwd               -输入参数，私钥口令
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSetSignCert(IntPtr hSignedData, IntPtr cert, [MarshalAs(UnmanagedType.LPArray)] byte[] pwd);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSignInit
            函数功能：          开始签名流式处理
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               data              -输出参数，由于流式处理所缺弥补数据
                               dataLen           -输出参数，缺弥补数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSignInit(IntPtr hSignedData, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSignUpdate
            函数功能：          签名流式处理
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               plain             -输入参数，输入数据
                               plainLen          -输入参数，输入数据长度
                               data              -输出参数，由于流式处理所缺弥补数据
                               dataLen           -输出参数，缺弥补数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSignUpdate(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] plain, Int32 plainLen, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSignFinal
            函数功能：          结束签名流式处理
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               data              -输出参数，由于流式处理所缺弥补数据
                               dataLen           -输出参数，缺弥补数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSignFinal(IntPtr hSignedData, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSign
            函数功能：          签名
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               tbs               -输入参数，签名数据
                               tbslen            -输入参数，签名数据长度
                               data              -输出参数，签名数据
                               dataLen           -输出参数，签名数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSign(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] tbs, Int32 tbslen, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSignWithTimeStampFinal
            函数功能：          流式签名+时间戳（结束签名）
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                              tsaName           -输入参数,时间戳名称
                              data              -输出参数，签名数据
                              dataLen           -输出参数，签名数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSignWithTimeStampFinal(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] tsaName, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSignWithTimeStamp
            函数功能：          签名+时间戳
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                              tsaName           -输入参数,时间戳名称
                              tbs               -输入参数，签名数据
                              tbslen            -输入参数，签名数据长度
                              data              -输出参数，签名数据
                              dataLen           -输出参数，签名数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSignWithTimeStamp(IntPtr hSignedData, [MarshalAs(UnmanagedType.LPArray)] byte[] tsaName, byte[] tbs, Int32 tbslen, out IntPtr data, out Int32 dataLen);

        //======================================================================================
        /*
        函数名称:          WeltanoPKIMsgSignedDataSetSignTbsCallback
        函数功能：          P1原文签名回调
        返回值说明：        函数正确执行，返回1，否则返回其他正数值
        参数：              hSignedData       -输入参数，消息对象
        context           -输入参数,回调的参数
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSetSignTbsCallback(IntPtr hSignedData, SignTbsCallbackDelegate callBack, IntPtr context);

        //======================================================================================
        /*
            函数名称:          WeltanoPKICryptoFreeMemory
            函数功能：          释放内存
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              mem               -输入参数，内存指针
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void WeltanoPKICryptoFreeMemory(IntPtr mem);

        //======================================================================================
        /*
            函数名称:          WeltanoPKICertFreeCertPath
            函数功能：          释放证书链（数组）
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              certpath          -输入参数，待释放证书链（数组）
                               count             -输入参数，证书链（数组）元素个数
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertFreeCertPath(IntPtr certpath, Int32 count);

        //======================================================================================
        /*
            函数名称:          WeltanoPKICertGetCertEncode
            函数功能：          获取证书编码
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              cert              -输入参数，证书对象指针
                               flag              -输入参数，DER和PEM格式标识
                               buf               -输出参数，二进制证书数据
                               pbuflen           -输出参数，记录二进制数据长度
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertGetCertEncode(IntPtr cert, Int32 flag, out IntPtr buf, out Int32 pbuflen);

        //======================================================================================
        /*
        函数名称:          WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival
        函数功能：          设置证书吊销信息
        返回值说明：        函数正确执行，返回1，否则返回其他正数值
        参数：              hSignedData       -输入参数,待添加证书吊销信息的签名结果
                           index             -输入参数,待添加吊销信息的签名结果中的签名者序号
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(IntPtr hSignedData, Int32 index, IntPtr[] crls, Int32[] crlsLen, Int32 crlCount, IntPtr[] ocsps, Int32[] ocspsLen, Int32 ocspCount);

        //======================================================================================
        /*
            函数名称:          WeltanoPKIMsgSignedDataSetStringAttribute
            函数功能：          设置签名数据字符属性
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hSignedData       -输入参数，消息对象
                               atrrId            -输入参数，属性id号
                               index             -输入参数，索引
                               value             -输入参数，值
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern Int32 WeltanoPKIMsgSignedDataSetStringAttribute(IntPtr hSignedData, Int32 atrrId, Int32 index, [MarshalAs(UnmanagedType.LPArray)] byte[] value);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertNewVerify
            函数功能：          创建证书验证对象
            返回值说明：        成功的话返回证书验证句柄，否则返回空指针
            参数：              无
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr WeltanoPKICertNewVerify();

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertFreeVerify
            函数功能：          释放证书验证对象
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：              hCertVerify       -输入参数，证书验证对象指针
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertFreeVerify(IntPtr hCertVerify);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertVerifySetOption
            函数功能：          证书验证选项
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：          hCertVerify       -输入参数，证书验证对象指针
                            option            -输入参数，验证标志位
            宏	            定义	         注解
            VERIFY_NO_CRL	0	             不使用 CRL 做验证
            VERIFY_WITH_CRL	1	             使用CRL 做验证
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifySetOption(IntPtr hCertVerify, Int32 option);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertVerifySetVerifyTime
            函数功能：          设置验证时间
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：             hCertVerify       -输入参数，证书验证对象指针
                            verifyTime        -输入参数，验证时间（GeneraliedTime格式）
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifySetVerifyTime(IntPtr hCertVerify, [MarshalAs(UnmanagedType.LPArray)] byte[] verifyTime);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertVerifyAddCRL
            函数功能：          添加CRL
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：          hCertVerify       -输入参数，证书验证对象指针
                            crl               -输入参数，CRL
                            crlLen            -输入参数，CRL长度
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddCRL(IntPtr hCertVerify, IntPtr crl, Int32 crlLen);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertVerifyAddOCSP
            函数功能：          添加OCSP
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：          hCertVerify       -输入参数，证书验证对象指针
                            vaCert            -输入参数，OCSP响应者证书
                            ocsp              -输入参数，OCSP
                            ocspLen           -输入参数，OCSP长度
        */
        //=====================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddOCSP(IntPtr hCertVerify, IntPtr vaCert, IntPtr ocsp, Int32 ocspLen);

        //=====================================================================================
        /*
            函数名称:          WeltanoPKICertVerify
            函数功能：          证书验证
            返回值说明：        函数正确执行，返回1，否则返回其他正数值
            参数：          hCertVerify       -输入参数，证书验证对象指针
                            cert              -输入参数，证书
                            status            -输出参数，证书状态
                            info              -输出参数，补充信息
        */
        //=====================================================================================
        //证书验证
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerify(IntPtr hCertVerify, IntPtr cert, out Int32 status, out IntPtr info);

        //======================================================================================
        /*
            函数名称:		   WeltanoPKICertGetCertPath
            函数功能：		   获取证书链
            返回值说明：	   函数正确执行，返回1，否则返回其他正数值
            参数：			   cert              -输入参数，输入单个证书对象
                            certpath          -输出参数，单个证书有可能确定多个证书链，输出为证书链数组指针
                            count	          -输出参数,证书链数组元素个数
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertGetCertPath(IntPtr cert, ref IntPtr certpath, ref Int32 count);

        //======================================================================================
        /*
            函数名称:		   WeltanoPKICertVerifyAddRootCert
            函数功能：		   设置Root证书
            返回值说明：	   函数正确执行，返回1，否则返回其他正数值
            参数：			   hCertVerify       -输入参数，证书验证对象指针
                            cert              -输入参数，Root证书
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddRootCert(IntPtr hCertVerify, IntPtr cert);

        //======================================================================================
        /*
            函数名称:		   WeltanoPKICertVerifyAddCACert
            函数功能：		   设置CA证书
            返回值说明：	   函数正确执行，返回1，否则返回其他正数值
            参数：			   hCertVerify       -输入参数，证书验证对象指针
                            cert              -输入参数，CA证书
        */
        //======================================================================================
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WeltanoPKICertVerifyAddCACert(IntPtr hCertVerify, IntPtr cert);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, a pointer followed by a 32-bit
        /// length, so the struct can be marshaled as a native pointer/length pair.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RevInfo
        {
            /// <summary>
            /// Start of a native buffer; the struct does not own or free it.
            /// </summary>
            public IntPtr data;
            /// <summary>
            /// Byte count of the buffer that data points to.
            /// </summary>
            public Int32 dataLen;
        }

        /// <summary>
        /// Declared from the util library, unlike the free call below, which is declared from the
        /// crypto library.
        /// </summary>
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_err_ctx_new();

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_err_ctx_free(IntPtr ctx);

        /// <summary>
        /// Builds a certificate from a pointer and length to encoded data, with an error context
        /// from weltano_err_ctx_new for failure details.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_cert_new(IntPtr data, Int32 datalen, IntPtr errctx);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_cert_free(IntPtr cert);

        /// <summary>
        /// Builds an OCSP certificate id from a hash algorithm id, the issuer certificate and the
        /// subject certificate. The result is released with weltano_ocsp_certid_destory.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocsp_certid_create(Int32 hashAlgo, IntPtr issuer, IntPtr cert);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_ocsp_certid_destory(IntPtr certid);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocspreq_new();

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern void weltano_ocspreq_free(IntPtr req);

        /// <summary>
        /// Adds a certificate id made by weltano_ocsp_certid_create to a request from
        /// weltano_ocspreq_new, returning a status code.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 weltano_ocspreq_addcert(IntPtr req, IntPtr certid);

        /// <summary>
        /// Returns a pointer to the encoded form of the request; no length comes back through this
        /// signature.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr weltano_ocspreq_encode(IntPtr req);

        /// <summary>
        /// Internal, so other classes can add a signed attribute at a signer index. It takes an
        /// attribute type and a value with an explicit length; the type array is marshaled as a
        /// plain byte pointer.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern Int32 WeltanoPKIMsgSignedDataAddSignedAttribute(IntPtr hSignedData, Int32 index, [MarshalAs(UnmanagedType.LPArray)] byte[] attrType, byte[] attrValue, Int32 attrValueLen);

        /// <summary>
        /// Encodes count items, each given as a pointer plus a length from the parallel arrays,
        /// into one set whose buffer and length come back through the out parameters.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern Int32 WeltanoPKIEncodeSetOf(IntPtr[] items, Int32[] itemLens, Int32 count, out IntPtr setOf, out Int32 setOfLen);

        /// <summary>
        /// Allocates size bytes in native memory. The comment in GMSignature says a callback's
        /// output buffer must come from memory WeltanoPKICryptoFreeMemory accepts, such as this.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr WeltanoPKICryptoAllocMemory(Int32 size);

        /// <summary>
        /// Encodes an ASN.1 value of the given type id and returns a pointer to the result.
        /// </summary>
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_mem_encode(Int32 type, IntPtr value);

        /// <summary>
        /// Wraps bufLen bytes of buf in a native ASN.1 string object.
        /// </summary>
        [DllImport("WELTANO_ASN1.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr weltano_asn1_string_new(byte[] buf, Int32 bufLen);

        /// <summary>
        /// Releases a data blob object by its pointer.
        /// </summary>
        [DllImport("WELTANO_UTIL.dll", CharSet = CharSet.Unicode)]
        internal static extern void weltano_data_blob_free(IntPtr blob);

        /// <summary>
        /// Returns a pointer to the library's current error message text. Nothing here reads or
        /// frees it.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr WeltanoPKIGetErrorMessage();

        //初始化HASH
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetHashHandle(Int32 algo);

        //计算HASH，可调用进度
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WeltanoPKICryptoHashUpdate(IntPtr hHash, byte[] data, Int32 length);

        //释放HASH
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WeltanoPKICryptoHashFinal(IntPtr hHash, out IntPtr hashValue, out Int32 length);

        /// <summary>
        /// Releases a hash handle from WeltanoPKICryptoGetHashHandle. GMSignature calls it on its
        /// hashing error paths.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WeltanoPKICryptoFreeHash(IntPtr hHash);

        /// <summary>
        /// Converts a JSON byte buffer of jsonLen bytes to DER. The output buffer and length come
        /// back through the out parameters.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WeltanoPKIJson2Der([MarshalAs(UnmanagedType.LPArray)] byte[] json, Int32 jsonLen, out IntPtr der, out Int32 derLen);


        //======================================================================================
        /*
            函数名称:          构造方法
            函数功能：          构造用于签名的对象
            返回值说明：        无
            参数：              signCert          -输入参数，签名证书句柄
                               signHashAlgo      -输入参数，签名算法
                               signCertPwd       -输入参数，签名证书密码
                               tsaUrl            -输入参数，时间戳地址
                               signCertCrlUrl    -输入参数，CRL服务器
                               caCertCrlUrl      -输入参数,CA证书CRL地址
                               signCertOcspUrl   -输入参数，OCSP服务器
                               caCertOcspUrl     -输入参数,CA证书OCSP地址
                               revInfoIsIncluded -输入参数,是否包含证书吊销信息
                               signCallBack      -输入参数,签名回调函数
                               context           -输入参数,运算签名时所需要的指针参数
        */
        //======================================================================================
        public ExternalSignatureCreator(IntPtr signCert, string signHashAlgo, string signCertPwd, string tsaUrl, string signCertCrlUrl, string caCertCrlUrl, string signCertOcspUrl, string caCertOcspUrl, bool revInfoIsIncluded, SignHashCallbackDelegate signCallBack, SignDataCallbackDelegate signDataCallBack, SignTbsCallbackDelegate signTbsCallBack)
        {
            // Every argument is stored as given, with no validation or copying. A null algorithm
            // name or certificate handle only surfaces later inside a signing call.
            m_signCert = signCert;
            m_signHashAlgo = signHashAlgo;
            m_signCertPwd = signCertPwd;
            m_tsaUrl = tsaUrl;
            m_signCertCrlUrl = signCertCrlUrl;
            m_caCertCrlUrl = caCertCrlUrl;
            m_signCertOcspUrl = signCertOcspUrl;
            // The four revocation endpoint strings are kept only in fields; SetRevInfoIncluded
            // gets its CRL and OCSP data from UtilTool.GetRevInfo.
            m_caCertOcspUrl = caCertOcspUrl;
            m_revInfoIsIncluded = revInfoIsIncluded;
            // The hash callback is stored without a context, so m_signHashCallBackContext stays
            // IntPtr.Zero until SetSignHashCallBack supplies one.
            m_signHashCallBack = signCallBack;
            m_signDataCallBack = signDataCallBack;
            // The raw-data callback is later registered with a zero context in both signing paths,
            // so it gets no per-call state from this class.
            m_signTbsCallBack = signTbsCallBack;
        }
        // 增加SM2 DataWithSM3
        /*
        参数：flag     -输入参数，是否使用SM2 DataWithSM3 签名标志
        signHashSM3CallBack   -输入参数,自定义签名回调函数
        */
        public void SetUseGMsignature(bool flag, SignGMDataWithSM3HashCallbackDelegate signHashSM3CallBack, IntPtr context)
        {
            // With flag true, sign skips the signed-data handle entirely and returns GMSignature's
            // result. The callback and context are stored whether or not the flag is set.
            this.m_GMSignatureFlag = flag;
            this.m_signGMDataWithSM3HashCallBack = signHashSM3CallBack;
            // The context is passed back unchanged as the first argument when the SM3 callback
            // runs.
            this.m_signGMDataWithSM3HashCallBackContext = context;
        }

        //======================================================================================
        /*
            函数名称:          SetSignHashCallBack()
            函数功能：          设置签名回调
            返回值说明：        无
            参数：              signHashCallBack  -输入参数，签名回调函数
                               context          -输入参数,运算签名时所需要的指针参数
        */
        //======================================================================================
        public void SetSignHashCallBack(SignHashCallbackDelegate signHashCallBack, IntPtr context)
        {
            // Replaces the callback given to the constructor. Registration happens inside sign and
            // mergeSealSignFile, so this must be called before them to take effect.
            m_signHashCallBack = signHashCallBack;
            m_signHashCallBackContext = context;
        }

        /// <summary>
        /// 并行签章，获取前一个印章签名后采用签名类型的byte数组，现在状态为采用P1签名类型
        /// 
        /// </summary>
        /// <param name="fileStream"></param>
        /// <returns></returns>
        public byte[] mergeSealSignFile(byte[] fileStream, PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {
            // Signs fileStream followed by six fixed bytes as one message of the P1 type constant
            // and adds parallel-seal attributes through SignatureCreator.addMergeSealSignAttr.
            // Unlike sign, it registers the raw-data callback and then the hash callback, so both
            // can be active on one handle.
            log.Info("ExternalSignatureCreator,sign开始");
            // Operation code 1 means signing, per the native header above. A zero handle throws
            // before anything else is allocated.
            IntPtr hSignature = WeltanoPKIMsgNewSignedData(1);
            if (hSignature == IntPtr.Zero)
            {
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("签名失败,构造签名句柄异常!"));
            }
            Int32 error = 0;
            byte[] bPwd = null;
            // Password bytes are built only for a non-empty password. A null from Utils.Utf8Encode
            // counts as failure, so the handle is freed before throwing.
            if (!string.IsNullOrEmpty(this.m_signCertPwd))
            {
                bPwd = Utils.Utf8Encode(this.m_signCertPwd);
                if (bPwd == null)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("签名失败,编码口令数据失败!"));
                }
            }

            //P1原文签名回调
            if (m_signTbsCallBack != null)
            {
                // Registered with IntPtr.Zero as the context, in contrast to the hash callback
                // below, which gets m_signHashCallBackContext.
                error = WeltanoPKIMsgSignedDataSetSignTbsCallback(hSignature, m_signTbsCallBack, IntPtr.Zero);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置P1原文签名回调失败(" + error + ")"));
                }
            }

            if (m_signHashCallBack != null)  //设置签名回调，调用外部的签名设备
            {
                // Runs after the raw-data callback registration; each failure frees the handle and
                // reports the native code in the message.
                error = WeltanoPKIMsgSignedDataSetSignCallback(hSignature, m_signHashCallBack, m_signHashCallBackContext);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置SignHash签名回调失败(" + error + ")"));
                }
            }

            // Both null and empty passwords end up passing null. For "" the guard above skips
            // encoding, so bPwd stays null even though the ternary picks bPwd.
            error = WeltanoPKIMsgSignedDataSetSignCert(
                hSignature, m_signCert, this.m_signCertPwd == null ? null : bPwd);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名证书失败(" + error + ")"));
            }
            // Sets the signed-data type attribute to the P1 constant at index 0 before the
            // algorithm is chosen; sign sets the same value at the same point.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                hSignature,
                SIGNEDDATA_ATTR_SIGNDATA_TYPE,
                0,
                SIGNEDDATA_SIGNDATA_TYPE_P1);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // Sets the attachment attribute to NBOOL.TRUE for the same index 0.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                hSignature,
                (int)PKIConstants.WELTANO_SIGNEDDATA_ATTR.WELTANO_SIGNEDDATA_ATTR_ATTACHMENT,
                0,
                (int)PKIConstants.NBOOL.TRUE);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(
                       FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // The name is lowered before each comparison, so case does not matter but spelling
            // does. For example "SHA-256" becomes "sha-256" and maps to NID_OID_sha256, while
            // "sha_256" matches nothing, frees the handle and throws with the lowered name.
            Int32 iSignHashAlgo = -1;
            if (String.Equals(m_signHashAlgo.ToLower(), "sha1") || String.Equals(m_signHashAlgo.ToLower(), "sha-1"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha1);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sha224") || String.Equals(m_signHashAlgo.ToLower(), "sha-224"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha224);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sha256") || String.Equals(m_signHashAlgo.ToLower(), "sha-256"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha256);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sha384") || String.Equals(m_signHashAlgo.ToLower(), "sha-384"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha384);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sha512") || String.Equals(m_signHashAlgo.ToLower(), "sha-512"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha512);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sm3"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sm3);
            }
            else
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("签名算法" + m_signHashAlgo.ToLower() + "不支持"));
            }
            log.Info("ExternalSignatureCreator,sign, WeltanoPKIMsgSignedDataSetIntegerAttribute" + iSignHashAlgo.ToString());
            // The chosen algorithm id is applied only after the name check has passed, so an
            // unsupported name never reaches native code.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                    hSignature,
                    (int)PKIConstants.WELTANO_SIGNEDDATA_ATTR.WELTANO_SIGNEDDATA_ATTR_DATASIGN_ALGO,
                    0,
                    iSignHashAlgo);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(
                      FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // SetRevInfoIncluded also returns false when the certificate yields neither CRLs nor
            // OCSP responses, so turning this option on makes signing fail in that case.
            if (m_revInfoIsIncluded)
            {
                log.Info("ExternalSignatureCreator,sign,设置完包含吊销信息");
                bool revInfo = this.SetRevInfoIncluded(hSignature, this.m_signCert);
                if (!revInfo)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    this.m_errmsg = "获取证书吊销信息失败";
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
            }
            // Runs after every other attribute is set; a false result frees the handle and throws
            // before any data is signed.
            bool bAddMergeSealAttr = SignatureCreator.addMergeSealSignAttr(hSignature, doc, signSealAtt);

            if (!bAddMergeSealAttr)
            {
                WeltanoPKIMsgFreeSignedData(hSignature);
                throw new java.security.GeneralSecurityException(FormatErrorMsg.ErrorMsg("设置并行签章的签名属性失败"));
            }

            // These six fixed bytes are always appended after fileStream in both branches below.
            // The signed content is therefore fileStream followed by these bytes, and changing
            // them changes what the signature covers.
            byte[] tbs = new byte[] { 0x25, 0x25, 0x45, 0x4F, 0x46, 0x0A };
            IntPtr ptrSignData = IntPtr.Zero;
            int ptrSignDataCount = 0;
            byte[] tempStream;
            // Without a raw-data callback the data is streamed: Init, one Update with fileStream,
            // one Update with the tail bytes, then Final. With a raw-data callback the two pieces
            // are joined into one buffer for a one-shot call.
            if (m_signTbsCallBack == null)
            {
                // Each call overwrites ptrSignData and ptrSignDataCount, so only the output of the
                // last call in this branch reaches the copy at the end.
                error = WeltanoPKIMsgSignedDataSignInit(hSignature, out ptrSignData, out ptrSignDataCount);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    this.m_errmsg = "签名失败(" + error + ")";
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
                // The whole array goes in as one update. A null fileStream fails at .Length after
                // the handle and attributes have been set up.
                error = WeltanoPKIMsgSignedDataSignUpdate(hSignature, fileStream, fileStream.Length, out ptrSignData, out ptrSignDataCount);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    this.m_errmsg = "签名失败(" + error + ")";
                    log.Error("ExternalSignatureCreator,sign " + this.m_errmsg);
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
                // The tail bytes go in a second update, so the native side sees the same sequence
                // as the concatenated buffer in the other branch.
                error = WeltanoPKIMsgSignedDataSignUpdate(hSignature, tbs, tbs.Length, out ptrSignData, out ptrSignDataCount);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignature);
                    this.m_errmsg = "签名失败(" + error + ")";
                    log.Error("ExternalSignatureCreator,sign " + this.m_errmsg);
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
                if (!string.IsNullOrEmpty(m_tsaUrl))
                {
                    log.Info("ExternalSignatureCreator,sign,带时间戳,地址" + this.m_tsaUrl);
                    // The URL is made into a terminated byte string. For example, a 20-character
                    // ASCII URL gives 21 bytes in Encoding.Default, the last one zero.
                    error = WeltanoPKIMsgSignedDataSignWithTimeStampFinal(hSignature, System.Text.Encoding.Default.GetBytes(this.m_tsaUrl + "\0"),
                        out ptrSignData, out ptrSignDataCount);
                }
                else
                {
                    // With no TSA URL, the plain final call closes the stream and writes the
                    // signature output.
                    error = WeltanoPKIMsgSignedDataSignFinal(hSignature, out ptrSignData, out ptrSignDataCount);
                }
            }
            else
            {
                // Buffer sized to hold both parts. For a 1000-byte file, tempStream is 1006 bytes,
                // with the file at 0..999 and the tail bytes at 1000..1005.
                tempStream = new byte[fileStream.Length + tbs.Length];
                Array.Copy(fileStream, 0, tempStream, 0, fileStream.Length);
                Array.Copy(tbs, 0, tempStream, fileStream.Length, tbs.Length);
                if (!string.IsNullOrEmpty(m_tsaUrl))
                {
                    log.Info("ExternalSignatureCreator,sign,带时间戳,地址" + m_tsaUrl);
                    // One-shot sign with timestamp; the URL is encoded the same way as in the
                    // streaming branch.
                    error = WeltanoPKIMsgSignedDataSignWithTimeStamp(hSignature, System.Text.Encoding.Default.GetBytes(m_tsaUrl + "\0"), tempStream, tempStream.Length,
                        out ptrSignData, out ptrSignDataCount);
                }
                else
                {
                    error = WeltanoPKIMsgSignedDataSign(hSignature, tempStream, tempStream.Length, out ptrSignData, out ptrSignDataCount);
                }
            }
            // The handle is released before the result check, so both success and failure of the
            // last call free it here exactly once. The output buffer is separate native memory and
            // is still read below.
            WeltanoPKIMsgFreeSignedData(hSignature);
            // A zero or negative output length counts as failure even when the status code is OK.
            if (error != (Int32)PKIConstants.NRET.NRET_OK || ptrSignDataCount <= 0)
            {
                this.m_errmsg = "签名失败(" + error + ")";
                log.Error("ExternalSignatureCreator,sign " + this.m_errmsg);
                throw new java.security.GeneralSecurityException(this.m_errmsg);
            }
            log.Info("ExternalSignatureCreator,sign,WeltanoPKIMsgFreeSignedData");
            // The managed array is sized from the native length. The native buffer is copied and
            // then released with WeltanoPKICryptoFreeMemory, so ptrSignData must not be used after
            // that.
            byte[] result = new byte[ptrSignDataCount];
            // pdf hash没有什么操作，签名结果直接复制给result
            Marshal.Copy(ptrSignData, result, 0, ptrSignDataCount);
            WeltanoPKICryptoFreeMemory(ptrSignData);
            // The whole signature is logged in Base64 at Info level on each successful call.
            log.Info("ExternalSignatureCreator,sign,返回签名结果" + Convert.ToBase64String(result));
            return result;
        }


        //国密签名
        public byte[] GMSignature(InputStream @is)
        {
            // Hashes the entire stream with SM3 in 8192-byte chunks, then hands the raw digest to
            // the SM2 callback and returns the callback's bytes. When no callback is set, the
            // digest is discarded and null is returned, which sign then returns as its result.
            byte[] buffer = new byte[8192];
            int read;
            Int32 error;
            //创建SM3的hash
            IntPtr hHash = WeltanoPKICryptoGetHashHandle(HASH_ALGO_SM3);
            //计算文章HASH
            while ((read = @is.read(buffer, 0, buffer.Length)) > 0)
            {
                // Only read bytes are hashed, so a short last chunk is handled. For a 20000-byte
                // stream the updates get 8192, 8192 and 3616 bytes. The loop stops when read
                // returns zero or less; a Java-style stream returns -1 at its end.
                error = WeltanoPKICryptoHashUpdate(hHash, buffer, read);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKICryptoFreeHash(hHash);
                    this.m_errmsg = "SM3 Hash失败(" + error + ")";
                    log.Error("ExternalSignatureCreator,CallBackSignature " + this.m_errmsg);
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
            }
            IntPtr hashValue;
            Int32 valueLen;
            //释放HASH，并获取HASH结果
            error = WeltanoPKICryptoHashFinal(hHash, out hashValue, out valueLen);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKICryptoFreeHash(hHash);
                this.m_errmsg = "SM3 Hash失败(" + error + ")";
                log.Error("ExternalSignatureCreator,CallBackSignature " + this.m_errmsg);
                throw new java.security.GeneralSecurityException(this.m_errmsg);
            }
            //copy该HASH结果，并释放相应内存
            byte[] hash = new byte[valueLen];
            // The digest is copied out before the native buffer is released, so hash stays valid
            // after WeltanoPKICryptoFreeMemory.
            Marshal.Copy(hashValue, hash, 0, valueLen);
            WeltanoPKICryptoFreeMemory(hashValue);
            //对之前HASH结果在进行签名
            if (this.m_signGMDataWithSM3HashCallBack != null)
            {
                IntPtr ptrSignature;
                Int32 signatureLen;
                // The callback is given the context set with it and the raw SM3 digest of the
                // stream. Its output buffer is later released with `WeltanoPKICryptoFreeMemory`, so
                // it has to come from memory that routine accepts, such as
                // `WeltanoPKICryptoAllocMemory`.
                error = this.m_signGMDataWithSM3HashCallBack(this.m_signGMDataWithSM3HashCallBackContext, hash, valueLen, out ptrSignature, out signatureLen);
                // A non-OK status from the callback frees the hash handle, records the message and
                // throws; no signature buffer is read in that case.
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKICryptoFreeHash(hHash);
                    this.m_errmsg = "SM3 Hash失败(" + error + ")";
                    log.Error("ExternalSignatureCreator,CallBackSignature " + this.m_errmsg);
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }

                // The array is sized from the length the callback reported, which must match the
                // bytes it wrote at ptrSignature.
                byte[] signature = new byte[signatureLen];
                //拷贝结果并返回
                Marshal.Copy(ptrSignature, signature, 0, signatureLen);
                // The callback's buffer is released right after the copy, so it must be memory
                // WeltanoPKICryptoFreeMemory accepts.
                WeltanoPKICryptoFreeMemory(ptrSignature);
                log.Info("ExternalSignatureCreator,CallBackSignature,返回签名结果" + Convert.ToBase64String(signature));
                return signature;
            }

            // Reached only when the SM3 callback is null.
            return null;

        }
        //======================================================================================
        /*
            函数名称:          sign()
            函数功能:          签名
            返回值说明：        签名数据
            参数：              content           -输入参数,待签名数据
        */
        //====================================================================================== 
        public byte[] sign(InputStream @is)
        {
            // Builds one P1-type message from the stream. It registers at most one callback, the
            // hash callback if set and otherwise the raw-data one. It then sets the password and
            // certificate, the type, attachment and algorithm attributes, and optional revocation
            // data, and signs through either a one-shot call or Init/Update/Final.
            log.Info("ExternalSignatureCreator,sign开始");
            //国密签名
            if (m_GMSignatureFlag)
            {
                
                // In GM mode none of the handle-based settings below apply: certificate, password,
                // algorithm name, TSA URL and revocation option are all ignored.
                return GMSignature(@is);
            }
            // The operation code 1 is what `WeltanoPKIMsgNewSignedData` takes for signing. A null
            // handle aborts before any callback or certificate is attached.
            IntPtr hSignedData = WeltanoPKIMsgNewSignedData((int)PKIConstants.NBOOL.TRUE);
            IntPtr ptrSignData = IntPtr.Zero;
            int ptrSignDataCount = 0;
            // Only the two output locals are set before this check, so a zero handle throws with
            // nothing to release.
            if (hSignedData == IntPtr.Zero)
            {
                throw new java.security.GeneralSecurityException(
                       FormatErrorMsg.ErrorMsg("签名失败,构造签名句柄异常!"));
            }
            Int32 error = 0;

            // When both delegates are set, only the hash callback is registered here. The data
            // branch further down still chooses by m_signTbsCallBack, so it then takes the
            // one-shot path.
            if (m_signHashCallBack != null)                    //设置签名回调，调用外部的签名设备
            { 
                error = WeltanoPKIMsgSignedDataSetSignCallback(hSignedData, m_signHashCallBack, m_signHashCallBackContext);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名证书失败(" + error + ")"));
                }
            }
            else if (m_signTbsCallBack != null)                   //设置P1原文签名回调
            {
                // The raw-data callback is registered with a zero context, the same as in
                // mergeSealSignFile.
                error = WeltanoPKIMsgSignedDataSetSignTbsCallback(hSignedData, m_signTbsCallBack, IntPtr.Zero);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置P1原文签名回调失败(" + error + ")"));
                }
            }
            // Password encoding comes after callback registration here, the reverse of
            // mergeSealSignFile; a null encoding result frees the handle and throws.
            byte[] bPwd = null;
            if (!string.IsNullOrEmpty(this.m_signCertPwd))
            {
                bPwd = Utils.Utf8Encode(this.m_signCertPwd);
                if (bPwd == null)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("签名失败,编码口令数据失败!"));
                }
            }
            // As in mergeSealSignFile, a null or empty password both pass null, because bPwd stays
            // null unless the password has at least one character.
            error = WeltanoPKIMsgSignedDataSetSignCert(
                hSignedData, m_signCert, this.m_signCertPwd == null ? null : bPwd);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名证书失败(" + error + ")"));
            }
            // Same type attribute and value at index 0 as mergeSealSignFile, set before the
            // attachment flag and algorithm.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                hSignedData,
                SIGNEDDATA_ATTR_SIGNDATA_TYPE,
                0,
                SIGNEDDATA_SIGNDATA_TYPE_P1);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // The attachment attribute is set to NBOOL.TRUE; a non-OK status frees the handle and
            // throws.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                    hSignedData,
                    (int)PKIConstants.WELTANO_SIGNEDDATA_ATTR.WELTANO_SIGNEDDATA_ATTR_ATTACHMENT,
                    0,
                    (int)PKIConstants.NBOOL.TRUE);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // Mapping is identical to mergeSealSignFile. For example "SM3" lowers to "sm3" and
            // maps to NID_OID_sm3, while "md5" frees the handle and throws "签名算法md5不支持".
            Int32 iSignHashAlgo = -1;
            if (string.Equals(m_signHashAlgo.ToLower(), "sha1") || String.Equals(m_signHashAlgo.ToLower(), "sha-1"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha1);
            }
            else if (string.Equals(m_signHashAlgo.ToLower(), "sha224") || String.Equals(m_signHashAlgo.ToLower(), "sha-224"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha224);
            }
            else if (string.Equals(m_signHashAlgo.ToLower(), "sha256") || String.Equals(m_signHashAlgo.ToLower(), "sha-256"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha256);
            }
            else if (string.Equals(m_signHashAlgo.ToLower(), "sha384") || String.Equals(m_signHashAlgo.ToLower(), "sha-384"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha384);
            }
            else if (string.Equals(m_signHashAlgo.ToLower(), "sha512") || String.Equals(m_signHashAlgo.ToLower(), "sha-512"))
            {
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sha512);
            }
            else if (String.Equals(m_signHashAlgo.ToLower(), "sm3"))
            {
                //国密
                iSignHashAlgo = (Int32)(PKIConstants.NID_DEFINE.NID_OID_sm3);   //25
            }
            else
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(
                        FormatErrorMsg.ErrorMsg("签名算法" + m_signHashAlgo.ToLower() + "不支持"));
            }
            log.Info("ExternalSignatureCreator,sign, WeltanoPKIMsgSignedDataSetIntegerAttribute" + iSignHashAlgo.ToString());
            // Applied only after a supported name was found; the id is also logged just before
            // this call.
            error = WeltanoPKIMsgSignedDataSetIntegerAttribute(
                    hSignedData,
                    (int)PKIConstants.WELTANO_SIGNEDDATA_ATTR.WELTANO_SIGNEDDATA_ATTR_DATASIGN_ALGO,
                    0,
                    iSignHashAlgo);
            if (error != (Int32)PKIConstants.NRET.NRET_OK)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new java.security.GeneralSecurityException(
                       FormatErrorMsg.ErrorMsg("设置签名属性失败(" + error + ")"));
            }
            // A false result here also covers the case where neither CRLs nor OCSP responses were
            // found, and signing then throws.
            if (m_revInfoIsIncluded)
            {
                log.Info("ExternalSignatureCreator,sign,设置完包含吊销信息");
                bool revInfo = this.SetRevInfoIncluded(hSignedData, this.m_signCert);
                if (!revInfo)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    this.m_errmsg = "获取证书吊销信息失败";
                    throw new java.security.GeneralSecurityException(this.m_errmsg);
                }
            }

            if (this.m_signTbsCallBack != null)  //设置P1原文签名回调
            {
                // The raw-data path reads the whole stream into memory first, because the one-shot
                // sign calls take a single buffer and length.
                int ReadLength = 0;
                byte[] buffer = new byte[8192];
                java.io.ByteArrayOutputStream outStm = new java.io.ByteArrayOutputStream();
                while ((ReadLength = @is.read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the bytes actually read are written, so the final short chunk adds no
                    // stale data from the previous read.
                    outStm.write(buffer, 0, ReadLength);
                }
                // Each toByteArray call returns a new array of the bytes written so far. The
                // length taken here therefore matches the separate copy passed to the sign call
                // below.
                int iFileLen = outStm.toByteArray().Length;
                if (!string.IsNullOrEmpty(m_tsaUrl))
                {
                    log.Info("ExternalSignatureCreator,sign,带时间戳,地址" + this.m_tsaUrl);
                    // One-shot sign with timestamp over the whole buffered content; the URL
                    // becomes a terminated byte string in Encoding.Default.
                    error = WeltanoPKIMsgSignedDataSignWithTimeStamp(hSignedData,System.Text.Encoding.Default.GetBytes(this.m_tsaUrl + "\0"),
                        outStm.toByteArray(), iFileLen, out ptrSignData, out ptrSignDataCount);
                }
                else
                {
                    // One-shot sign without timestamp. Its output pointer and length are checked
                    // after the handle is freed below.
                    error = WeltanoPKIMsgSignedDataSign(hSignedData, outStm.toByteArray(), iFileLen, out ptrSignData, out ptrSignDataCount);
                }
            }
            else  //设置签名回调，调用外部的签名设备
            {
 
                // The streaming path runs Init before any data; only the last call's outputs are
                // kept, because each call overwrites ptrSignData.
                error = WeltanoPKIMsgSignedDataSignInit(hSignedData, out ptrSignData, out ptrSignDataCount);
                if (error != (Int32)PKIConstants.NRET.NRET_OK)
                {
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = "签名失败(" + error + ")";
                    throw new java.security.GeneralSecurityException(m_errmsg);
                }

                byte[] buffer = new byte[8192];
                Int32 readLen = 0;
                while ((readLen = @is.read(buffer, 0, buffer.Length)) > 0)               //不能放到while外不然流为空，产生不完整签名
                {

                    // Passing readLen instead of buffer.Length keeps leftover bytes out of the
                    // digest. For a 20000-byte stream the third update passes 3616 bytes, and
                    // buffer positions 3616..8191, which still hold earlier data, are not sent.
                    error = WeltanoPKIMsgSignedDataSignUpdate(hSignedData,buffer,readLen, out ptrSignData, out ptrSignDataCount);
                    if (error != (Int32)PKIConstants.NRET.NRET_OK)
                    {
                        WeltanoPKIMsgFreeSignedData(hSignedData);
                        m_errmsg = "签名失败(" + error + ")";
                        log.Error("ExternalSignatureCreator,sign " + this.m_errmsg);
                        throw new java.security.GeneralSecurityException(m_errmsg);
                    }
                }

                // The timestamp variant of Final is chosen only for a non-empty URL; null and ""
                // both take the plain Final.
                if (!string.IsNullOrEmpty(m_tsaUrl))
                {
                    log.Info("ExternalSignatureCreator,sign,带时间戳,地址" + this.m_tsaUrl);
                    error = WeltanoPKIMsgSignedDataSignWithTimeStampFinal(hSignedData, System.Text.Encoding.Default.GetBytes(this.m_tsaUrl + "\0"), 
                                                                        out ptrSignData, out ptrSignDataCount);
                }
                else
                {
                    error = WeltanoPKIMsgSignedDataSignFinal(hSignedData, out ptrSignData, out ptrSignDataCount);
                }
            }

            // Same order as in `mergeSealSignFile`: the handle is released first, and the output
            // buffer is copied and freed with `WeltanoPKICryptoFreeMemory` afterwards.
            WeltanoPKIMsgFreeSignedData(hSignedData);
            // A non-OK status or a length of zero or less throws, with the handle already released
            // above.
            if (error != (Int32)PKIConstants.NRET.NRET_OK || ptrSignDataCount <= 0)
            {
                m_errmsg = "签名失败(" + error + ")";
                log.Error("ExternalSignatureCreator,sign " + this.m_errmsg);
                throw new java.security.GeneralSecurityException(m_errmsg);
            }
            log.Info("ExternalSignatureCreator,sign,WeltanoPKIMsgFreeSignedData");
            // The result array takes its size from the native length, so a successful call returns
            // exactly the bytes the native side produced.
            byte[] result = new byte[ptrSignDataCount]; 
            // pdf hash没有什么操作，签名结果直接复制给result
             Marshal.Copy(ptrSignData, result, 0, ptrSignDataCount);
            // Releases the native output after the copy; the returned array is fully managed.
            WeltanoPKICryptoFreeMemory(ptrSignData);
            log.Info("ExternalSignatureCreator,sign,返回签名结果" + Convert.ToBase64String(result));
            return result;
        }

        //======================================================================================
        /*
            函数名称:          SetRevInfoIncluded
            函数功能：          根据证书获取吊销信息并设置到签名结果中
            返回值说明：        成功的话返回true 否则返回false
            参数：          hSignedData       -输入参数,签名结果,更新前的
                                  cert              -输入参数,证书
        */
        //======================================================================================

        private bool SetRevInfoIncluded(IntPtr hSignedData, IntPtr hCert)
        {


            // Gets the certificate path for hCert, asks UtilTool.GetRevInfo for CRL and OCSP blobs
            // along that path, and stores them at signer index 0 of the message. It returns true
            // only when at least one blob was stored. The finally block releases the path and
            // every non-zero blob pointer.
            Int32 err;
            IntPtr certPath = IntPtr.Zero;
            int pathlen = 0;
            // certPath and pathlen start as zero and are filled by reference. On an error the
            // method returns before the try, so the finally block and its path release do not run
            // for this case.
            err = WeltanoPKICertGetCertPath(hCert, ref certPath, ref pathlen);
            if (err != (Int32)PKIConstants.NRET.NRET_OK)
            {
                log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,证书吊销检查失败！WeltanoPKICertGetCertPath返回错误码：" + err));
                return false;
            }

            IntPtr[] crlList = null;
            int[] crlLenList = null;
            int crlCount = 0;
            IntPtr[] ocspList = null;
            int[] ocspLen = null;
            int ocspCount = 0;

            try
            {
                // Receives the certificate, its path and path length. It fills parallel pointer
                // and length arrays plus counts for CRLs and for OCSP responses.
                bool gotRevInfo = UtilTool.GetRevInfo(hCert, certPath, pathlen,
                    out crlList, out crlLenList, out crlCount,
                    out ocspList, out ocspLen, out ocspCount);
                if (!gotRevInfo)
                {
                    log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,GetRevInfo失败"));
                    return false;
                }

                // Both counts at zero returns false even though GetRevInfo succeeded. For example,
                // crlCount 0 and ocspCount 0 returns false here, and the caller throws
                // "获取证书吊销信息失败".
                if (crlCount > 0 || ocspCount > 0)
                {
                    // Index 0 is the signer number, per the native header, so the data goes to the
                    // first signer. Counts are passed alongside the arrays, and the length arrays
                    // must line up entry by entry with the pointer arrays.
                    err = WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(hSignedData, 0,
                        crlList, crlLenList, crlCount,
                        ocspList, ocspLen, ocspCount);
                    if (err != (Int32)PKIConstants.NRET.NRET_OK)
                    {
                        log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded,WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival失败，错误码：" + err));
                        return false;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // Any managed exception inside the try is logged and turned into false, and the
                // finally block still releases what was gathered.
                log.Error(FormatErrorMsg.ErrorMsg("SetRevInfoIncluded" + e.Message));
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including the catch. The path is released with
                // the same count that WeltanoPKICertGetCertPath reported.
                WeltanoPKICertFreeCertPath(certPath, pathlen);
                // A list is walked only when its count is above zero, so a list GetRevInfo left
                // null is not enumerated as long as its count was not raised.
                if (crlCount > 0)
                {
                    // The loop covers the whole array length, not just crlCount, and skips zero
                    // entries. Each entry is released with Marshal.FreeHGlobal, so GetRevInfo must
                    // fill the list with memory that call accepts, such as from
                    // Marshal.AllocHGlobal.
                    foreach (var item in crlList)
                    {
                        if (item != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(item);
                        }
                    }
                }
                if (ocspCount > 0)
                {
                    // OCSP entries follow the same rule as CRL entries: the full array is walked,
                    // zero pointers are skipped, and the rest are released with
                    // Marshal.FreeHGlobal.
                    foreach (var item in ocspList)
                    {
                        if (item != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(item);
                        }
                    }
                }
            }
        }

        //=====================================================================================
        /*
            函数名称:          GetStringLength
            函数功能：          
            返回值说明：        String字符串长度
            参数：          str
        */
        //=====================================================================================
        private int GetStringLength(IntPtr str)
        {
            // Counts bytes from str up to the first zero byte, for example 0x41, 0x42, 0x00 gives
            // 2. There is no null check or upper bound, so str must point to a zero-terminated
            // buffer.
            System.Int32 len = 0;
            while (true)
            {
                byte temp = System.Runtime.InteropServices.Marshal.ReadByte(str, len);
                // The char literal is promoted to the integer 0, so this compares the byte with
                // zero.
                if (temp == '\0')
                {
                    break;
                }
                ++len;
            }
            return len;
        }

        //=====================================================================================
        /*
            函数名称:          GetUtf8String
            函数功能：          
            返回值说明：        
            参数：          str
        */
        //=====================================================================================
        private string GetUtf8String(IntPtr str)
        {
            // Reuses GetStringLength, so the same termination rule applies; a zero-length string
            // returns "" without allocating a buffer.
            int len = this.GetStringLength(str);
            if (len == 0)
            {
                return "";
            }
            byte[] utf8Bytes = new byte[len];
            #region  内存copy
            // Copies the bytes one at a time by offset from str, up to but not including the
            // terminating zero.
            for (int i = 0; i < len; ++i)
            {
                utf8Bytes[i] = Marshal.ReadByte(str, i);
            }
            #endregion
            // The parameterless UTF8Encoding does not throw on invalid bytes; it substitutes
            // replacement characters instead. For example 0x41, 0x42 decodes to "AB".
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(utf8Bytes);
        }

    }
}
