/*
 * Verifies PDF signatures through a native PKI library, handling both detached CMS/PKCS#7
 * signatures and SES electronic seals, and always hashing the two byte-range segments that
 * surround the signature contents. The PKCS#7 path works like this: VerifyPKCS7 or
 * VerifyPKCS7FromStream creates a signed-data handle and configures it with SetVerifyOption. It
 * initialises the handle with the DER-trimmed signature blob, falling back to a standard-format
 * transform when that fails, then streams the content, finalises, and lets GetPKCS7Attributes copy
 * certificate, hash, timestamp and revocation results into instance fields. VerifySESSignature
 * instead decodes the seal, collects its attributes, verifies the seal itself, and compares its
 * stored digest with a fresh digest of the byte ranges. All results live in shared m_ fields, so
 * ResetStatus runs at the start of each verification, and KeepAttributes/TakeAttributes copy those
 * fields to and from a cache item.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace TalmeVio
{
    public partial class SignatureVerifier
    {

        #region NETCAPKI
        //CMS SignedData属性解码接口
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_mem_decode")]
        internal static extern int weltano_asn1_mem_decode([MarshalAs(UnmanagedType.LPArray)]byte[] data, int dataLen, int type, out IntPtr value);
        //释放asn1结构体
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_value_free")]
        internal static extern void weltano_asn1_value_free(int type, IntPtr value);
        //获取某个LIST中的元素个数
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "weltano_asn1_list_getsize")]
        internal static extern int weltano_asn1_list_getsize(IntPtr list);
        //按下标获取List中的元素
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "weltano_asn1_list_get")]
        internal static extern int weltano_asn1_list_get(IntPtr list, int index, out IntPtr item);
        //获取String结构体的值
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "weltano_asn1_string_get")]
        internal static extern int weltano_asn1_string_get(IntPtr str, [MarshalAs(UnmanagedType.LPArray)]byte[] data);
        /// <summary>
        /// Converts a decoded ANY element into an object of the requested type and returns its
        /// handle through v. The caller compares the return code with WELTANO_PKI_SUCCESS and
        /// passes a zero error context.
        /// </summary>
        [DllImport("WELTANO_ASN1.dll", EntryPoint = "weltano_asn1_any_toobject", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_asn1_any_toobject(IntPtr any, int type, out IntPtr v, IntPtr errctx);
        //取得字符串长度
        [DllImport("WELTANO_ASN1.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "weltano_asn1_string_getlength")]
        internal static extern int weltano_asn1_string_getlength(IntPtr str);
        #endregion


        /// <summary>
        /// Reads signed attribute attrIndex of signer index from the handle. The OID is returned as
        /// a UTF-8 string in attrType and the raw value bytes in attrValue. If the native call
        /// fails it throws with the return code, so the out values are never seen by the caller in
        /// that case.
        /// </summary>
        private void GetSignedAttribute(IntPtr hSignedData, int index, int attrIndex, out string attrType, out byte[] attrValue)
        {
            IntPtr oid;
            IntPtr value;
            Int32 len;
            // oid, value and len are all outputs of the native call; len is the byte count of
            // value, and the OID is read up to its terminating zero byte.
            int ret = WeltanoPKIMsgSignedDataGetSignedAttribute(hSignedData, index, attrIndex, out oid, out value, out len);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                throw new Exception("获取签名属性内容失败(" + ret + ")");
            }
            // The finally block releases both native buffers even if string or byte conversion
            // throws, so the managed copies are the only thing that outlives this method.
            try
            {
                attrType = Utils.GetUtf8String(oid);
                attrValue = Utils.GetByteArray(value, len);
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(oid);
                WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// Queries integer attribute SignedDataAttributeSignedAttrCount with index 0 and returns
        /// the number of signed attributes. It throws on a native error instead of returning a
        /// sentinel, and callers treat a result of zero or less as having no attributes to scan.
        /// </summary>
        private int getSignedAttributeCount(IntPtr hSignedData)
        {
            Int32 ret;
            Int32 value;
            ret = WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, SignedDataAttributeSignedAttrCount, 0, out value);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                throw new Exception("获取签名属性个数失败(" + ret + ")");
            }
            return value;
        }

        /// <summary>
        /// Attribute id that getSignedAttributeCount passes to
        /// WeltanoPKIMsgSignedDataGetIntegerAttribute to read the signed-attribute count.
        /// </summary>
        public const int SignedDataAttributeSignedAttrCount = 20;
        public const int CryptoSuccess = 1;

        //解析签名属性setof类型的元素
        private string getSetOfEncodeValue(byte[] attrValue)
        {
            // Decodes attrValue as a SET and takes only its first element, ignoring any further
            // elements. That element is converted to the string type, and its bytes are returned
            // decoded as UTF-8. Every failure after a successful decode frees the SET handle with
            // the same tag before throwing.
            int typeTag = 26;//TAG_SET
            IntPtr hValue;
            // The decoder returns the number of bytes consumed. Zero or a negative value means
            // nothing was decoded, so no handle exists yet and there is nothing to free before
            // throwing.
            int len = weltano_asn1_mem_decode(attrValue, attrValue.Length, typeTag, out hValue);
            if (len <= 0)
            {
                throw new Exception("解码签名属性结构失败");
            }
            // An empty SET is rejected here, so index 0 requested below always exists within the
            // list.
            int nLstSize = weltano_asn1_list_getsize(hValue);
            if (nLstSize <= 0)
            {
                weltano_asn1_value_free(typeTag, hValue);
                throw new Exception("解码签名属性结构失败,元素个数为空");
            }
            IntPtr hItem = IntPtr.Zero;
            int ret = weltano_asn1_list_get(hValue, 0, out hItem);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                weltano_asn1_value_free(typeTag, hValue);
                throw new Exception("解码签名属性结构元素类型失败(" + ret + ")");
            }

            int typeString = 9;//string
            IntPtr pValObj = IntPtr.Zero;
            ret = weltano_asn1_any_toobject(hItem, typeString, out pValObj, IntPtr.Zero);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                weltano_asn1_value_free(typeTag, hValue);
                throw new Exception("解码签名属性结构元素内容失败(" + ret + ")");
            }
            // The buffer is sized one byte beyond the reported string length, and the whole
            // buffer, including that last byte, is decoded at the end. For example, a reported
            // length of 40 gives a 41-byte buffer.
            int str_len = weltano_asn1_string_getlength(pValObj);
            byte[] jsonBuf = new byte[str_len + 1];
            ret = weltano_asn1_string_get(pValObj, jsonBuf);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                weltano_asn1_value_free(typeTag, hValue);
                throw new Exception("解码签名属性结构元素内容失败(" + ret + ")");
            }

            String strJson = System.Text.Encoding.UTF8.GetString(jsonBuf);
            // The SET handle is released only after the text has been copied into a managed
            // string, and it is freed with the same type tag that was used to decode it.
            weltano_asn1_value_free(typeTag, hValue);
            return strJson;
        }


        /// <summary>
        /// Returns true with the JSON text of the first signed attribute whose type equals
        /// szOIDMergeSeal. It returns false with an empty string when the registry setting disables
        /// the check, when there are no signed attributes, or when no attribute matches. Only
        /// signer 0 is scanned, and exceptions from reading attributes propagate to the caller.
        /// </summary>
        private bool verifyMergeSealIfNeed(IntPtr hSignedData, out string json)
        {
            //判断注册表配置，是否需要验证
            if (SignatureVerifier.MergeSealVerifierConfig.Get().IsNeedVerify() == false)
            {
                json = "";
                return false;
            }


            int nAttrCount = getSignedAttributeCount(hSignedData);
            int idx = 0;
            if (nAttrCount <= 0)
            {
                json = "";
                return false;
            }
            string attrType = "";
            byte[] attrValue = null;
            // Compared with ordinary string equality against the OID text returned by
            // GetSignedAttribute, so any difference in the dotted form means no match.
            string szOIDMergeSeal = "1.3.6.1.4.1.18760.1004.2";
            for (idx = 0; idx < nAttrCount; idx++)
            {
                // Each attribute is fetched fully, value bytes included, even when its type does
                // not match. The loop stops at the first match, so a later attribute with the same
                // OID is never read.
                GetSignedAttribute(hSignedData, 0, idx, out attrType, out attrValue);
                if (attrType == szOIDMergeSeal)
                {
                    json = getSetOfEncodeValue(attrValue);
                    return true;
                }
            }
            json = "";
            return false;

        }

        //当前图章无合并的情况，应该验证图章与文档的哈希值是否不同。
        private bool doMergeSealImageInfoVerify(string fieldImageHash, string signDataHash)
        {
            // Succeeds when fieldImageHash occurs anywhere inside signDataHash, using
            // culture-sensitive IndexOf. For example, a field hash "ab12" inside "xx;ab12;yy"
            // passes. Callers reject an empty field hash beforehand, because an empty search
            // string would always be found at position 0.
            if (signDataHash.IndexOf(fieldImageHash) == -1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the merge-seal JSON against the signature field's first widget, comparing page
        /// number, rectangle truncated to integers, and the field's image hash. Type 2 or 3 means
        /// merged seals: the optional top-level image must match, and then at least one entry in
        /// seals must match rectangle, image and page. Any other type is treated as a single seal
        /// and compared directly. Bad JSON input yields false, while missing widget, page or image
        /// hash data throws.
        /// </summary>
        private bool verifyMergeSealInfo(string json, PDSignatureField signField, org.apache.pdfbox.pdmodel.PDDocument doc)
        {
            // Missing JSON or a missing field returns false rather than throwing, so the caller
            // simply reports a failed merge-seal check.
            if (json == null || json.Length <= 0 || signField == null)
            {
                return false;
            }

            // Json.NET returns null for input such as the literal "null", which the following
            // check turns into a plain false result.
            SignatureMergeSealConst.MergeSealSignAttr attrObj = Newtonsoft.Json.JsonConvert.DeserializeObject<SignatureMergeSealConst.MergeSealSignAttr>(json);

            if (attrObj == null)
            {
                return false;
            }

            // Only the first widget is used. A null widget or page is treated as a data error and
            // throws, instead of yielding false like a mismatch does.
            org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotationWidget widget = (org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotationWidget)signField.getWidgets().get(0);
            if (widget == null)
            {
                throw new System.Exception("获取验证签名属性信息失败");
            }

            org.apache.pdfbox.pdmodel.PDPage page = widget.getPage();
            if (page == null)
            {
                throw new System.Exception("获取验证签名属性信息失败");
            }

            //根据文档获取第几页
            int iSelPageNo = Utils.GetPageNum(doc, page);

            // The rectangle coordinates are truncated by the int casts before comparison. For
            // example, lower-left (100.7, 200.2) and upper-right (250.9, 300.0) become 100, 200,
            // 250, 300, and the JSON rect array must hold exactly these values in the order llx,
            // lly, urx, ury.
            org.apache.pdfbox.pdmodel.common.PDRectangle rect = widget.getRectangle();
            int x = (int)rect.getLowerLeftX();
            int y = (int)rect.getLowerLeftY();
            int x1 = (int)rect.getUpperRightX();
            int y1 = (int)rect.getUpperRightY();
            // This hash of the field's appearance image is the value searched for inside the seal
            // image strings from the JSON; without it no image comparison is possible, so the
            // method throws.
            string signFieldImageHash = Utils.GetSignFieldImageHash(signField);

            if (signFieldImageHash == null || signFieldImageHash.Length <= 0)
            {
                throw new System.Exception("获取验证签名属性信息失败");
            }

            // Merged types never reach the single-seal checks below; they return from inside this
            // branch either way.
            if (attrObj.type == 2 || attrObj.type == 3)
            {
                // An empty or absent top-level sealimage skips the image comparison entirely, so
                // only per-item checks decide the result.
                if (attrObj.sealimage != null && attrObj.sealimage.Length > 0)
                {
                    bool bHaveMergeSealImageInfo = doMergeSealImageInfoVerify(signFieldImageHash, attrObj.sealimage);
                    if (bHaveMergeSealImageInfo == false)
                    {
                        return false;
                    }
                }

                foreach (SignatureMergeSealConst.MergeSealSignAttrItem attrItemObj in attrObj.seals)
                {
                    // An entry must match all four coordinates in order. For example, rect [100,
                    // 200, 250, 300] matches only the widget traced above.
                    if (attrItemObj.rect[0] == x && attrItemObj.rect[1] == y && attrItemObj.rect[2] == x1 && attrItemObj.rect[3] == y1)
                    {
                        // An item without its own sealimage passes the image step. Short-circuit
                        // evaluation means doMergeSealImageInfoVerify runs only when an item image
                        // is present.
                        if (attrItemObj.sealimage == null || attrItemObj.sealimage.Length <= 0 || doMergeSealImageInfoVerify(signFieldImageHash, attrItemObj.sealimage))
                        {
                            if (attrItemObj.page == iSelPageNo)
                            {
                                return true;
                            }
                        }
                    }
                }

                // Reached when no entry matched on rectangle, image and page together.
                return false;
            }



            // The single-seal path requires page, rectangle and (when present) image to match the
            // widget, and any one mismatch returns false.
            if (attrObj.page != iSelPageNo)
            {
                return false;
            }

            if (attrObj.rect[0] != x || attrObj.rect[1] != y || attrObj.rect[2] != x1 || attrObj.rect[3] != y1)
            {
                return false;
            }

            if (attrObj.sealimage != null && attrObj.sealimage.Length > 0)
            {
                bool bHaveMergeSealImageInfo = doMergeSealImageInfoVerify(signFieldImageHash, attrObj.sealimage);
                if (bHaveMergeSealImageInfo == false)
                {
                    return false;
                }
            }

            if (attrObj.page != iSelPageNo)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets integer options 54, 14 and 41 on the handle, with verifyLevel as the value of
        /// option 41. If setting any of them fails, the handle is freed before throwing, so callers
        /// must not touch it after such an exception. When the level is 3 or more, no embedded
        /// revocation data has been recorded, and m_onlineGetRevInfo is 1, it also fetches CRL/OCSP
        /// data online and adds it to the handle.
        /// </summary>
        private void SetVerifyOption(IntPtr hSignedData, int verifyLevel)
        {
            int retVal = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 54, (-1), 1);
            if (retVal != WELTANO_PKI_SUCCESS)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new Exception("WeltanoPKIMsgSignedDataSetIntegerAttribute失败！attrid：54");
            }
            retVal = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 14, 0, 0);
            if (retVal != WELTANO_PKI_SUCCESS)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new Exception("WeltanoPKIMsgSignedDataSetIntegerAttribute失败！attrid：14");
            }

            retVal = WeltanoPKIMsgSignedDataSetIntegerAttribute(hSignedData, 41, 0, verifyLevel);
            if (retVal != WELTANO_PKI_SUCCESS)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                throw new Exception("WeltanoPKIMsgSignedDataSetIntegerAttribute失败！attrid：41");
            }

            //在线验证
            if (verifyLevel >= 3 && !m_hasRevokeInfo && m_onlineGetRevInfo == 1)
            {
                // Starting at 1 and clearing it on every early return means that, after a normal
                // return, 1 indicates revocation data was fetched and added.
                m_revokeVerifyOnline = 1;//先置为1，下面出错时置0

                IntPtr certPath = IntPtr.Zero;
                Int32 pathLen = 0;

                if (string.IsNullOrEmpty(m_signCertEncode))
                {
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "SetVerifyOption,获取不到签名证书";
                    log.Info(m_errmsg);
                    return;
                }

                // The stored certificate text is Base64, matching how GetPKCS7Attributes fills
                // m_signCertEncode; text that is not valid Base64 makes this call throw a
                // FormatException.
                byte[] signCert = Convert.FromBase64String(m_signCertEncode);
                if (signCert == null || signCert.Length == 0)
                {
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "签名不包含吊销信息，在线获取吊销信息，读取签名证书错误！";
                    log.Info(m_errmsg);
                    return;
                }
                IntPtr pCert = Marshal.AllocHGlobal(signCert.Length);
                if (pCert == IntPtr.Zero)
                {
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "SetVerifyOption,签名不包含吊销信息，在线获取吊销信息，设置签名证书错误！";
                    log.Error(m_errmsg);
                    return;
                }
                Marshal.Copy(signCert, 0, pCert, signCert.Length);
                // The certificate object is built from the unmanaged copy, and that copy is
                // released immediately afterwards; only pCertObj is used from here on.
                IntPtr pCertObj = WeltanoPKICertNewCert(pCert, signCert.Length);

                Marshal.FreeHGlobal(pCert);
                pCert = IntPtr.Zero;

                if (pCertObj == IntPtr.Zero)
                {
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "SetVerifyOption,签名不包含吊销信息，在线获取吊销信息，WeltanoPKICertNewCert错误！";
                    log.Error(m_errmsg);
                    return;
                }


                //在线获取，先构建证书链 

                int WeltanoPKICertGetCertPathRes = WeltanoPKICertGetCertPath(pCertObj, ref certPath, ref pathLen);
                if (WeltanoPKICertGetCertPathRes != WELTANO_PKI_SUCCESS)
                {
                    m_signCertPathBuild = 0;//置0证书链构建失败
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "SetVerifyOption调用NetcaPKICertGetCertPath失败！错误码" + WeltanoPKICertGetCertPathRes;
                    log.Error(m_errmsg);
                    return;
                }


               
               
                //在线获取，再获取吊销信息  

                IntPtr[] tcrlp = null;
                int[] tcrlLen = null;
                int tcrlCount = 0;
                IntPtr[] tocspp = null;
                int[] tocspLen = null;
                int tocspCount = 0;

                // These UtilTool fields are static, so they always hold the URLs of the most
                // recent caller when GetRevInfo runs.
                UtilTool.m_signCertCrlUrl = this.m_signCertCrlUrl;
                UtilTool.m_caCertCrlUrl = this.m_caCertCrlUrl;
                UtilTool.m_signCertOcspUrl = this.m_signCertOcspUrl;
                UtilTool.m_caCertOcspUrl = this.m_caCertOcspUrl;
                bool getRvCode = UtilTool.GetRevInfo(pCertObj, certPath, pathLen, out tcrlp, out tcrlLen, out tcrlCount, out tocspp, out tocspLen, out tocspCount);
                if (getRvCode == false)
                {
                    m_revokeVerifyOnline = 0;
                    m_errmsg = "SetVerifyOption调用GetRevInfo失败！错误码:" + getRvCode;
                    log.Error(m_errmsg);
                    return;
                }
                // Each CRL is copied from its native pointer into a managed array of its own
                // length and then added to the handle. The loop bound is tcrlCount, and a failed
                // add throws instead of only clearing m_revokeVerifyOnline.
                if (tcrlLen != null && tcrlLen.Length > 0)
                {
                    for (int i = 0; i < tcrlCount; i++)
                    {
                        byte[] crlBytes = new byte[tcrlLen[i]];
                        Marshal.Copy(tcrlp[i], crlBytes, 0, tcrlLen[i]);
                        int AddCRLRes = WeltanoPKIMsgSignedDataAddCRL(hSignedData, crlBytes, tcrlLen[i]);
                        if (AddCRLRes != WELTANO_PKI_SUCCESS)
                        {
                            throw new Exception("签名不包含吊销信息，在线获取吊销信息，添加CRL信息错误！");
                        }
                    }
                }
                if (tocspLen != null && tocspLen.Length > 0)
                {
                    for (int i = 0; i < tocspCount; i++)
                    {
                        byte[] ocspBytes = new byte[tocspLen[i]];
                        Marshal.Copy(tocspp[i], ocspBytes, 0, tocspLen[i]);
                        // OCSP responses are added with index 0 and a zero certificate pointer. As
                        // with CRLs, a failed add throws an exception.
                        int AddOCSPRes = WeltanoPKIMsgSignedDataAddOCSP(hSignedData, 0, IntPtr.Zero, ocspBytes, tocspLen[i]);
                        if (AddOCSPRes != WELTANO_PKI_SUCCESS)
                        {
                            throw new Exception("签名不包含吊销信息，在线获取吊销信息，添加OCSP信息错误！");
                        }
                    }
                }

            }
        }

        //签名证书：BASE-64编码
        //摘要算法:sha1 sha224 sha256 sha384 sha512 sm3
        //如果签名包含内嵌的时间戳, 则返回TRUE，否则返回FALSE
        //如果签名的时间戳签名值有效，也就是所签名的原文没有被修改，则返回TRUE，否则返回FALSE
        //获取签名时间戳时间,DateTime格式 
        //获取签名时间戳的BASE-64编码
        //检查吊销信息中是否包含吊销数据
        //获取吊销信息中的状态信息，
        // 1 吊销检查成功
        //2证书已被吊销
        //3证书状态未知
        // -1 其他错误
        private void GetPKCS7Attributes(IntPtr hSignedData)
        {
            // Reads results from signer 0 of a finalised handle into the instance fields. These
            // cover: certificate path status when m_verifyLevel is at least 1, and the Base64
            // certificate; the hash algorithm name; timestamp presence, validity, token, TSA
            // certificate and time; and the embedded revocation status. Each query is independent,
            // so a failed one leaves its field at the value ResetStatus gave it.
            log.Info("SignatureVerifier,GetPKCS7Attributes开始");
            IntPtr hCert = WeltanoPKIMsgSignedDataGetSignCert(hSignedData, 0);
            if (hCert != IntPtr.Zero)
            {
                if (m_verifyLevel >= 1)
                {
                    //添加证书链校验
                    IntPtr certPath = IntPtr.Zero;
                    Int32 pathLen = 0;
                    int WeltanoPKICertGetCertPathRes = WeltanoPKICertGetCertPath(hCert, ref certPath, ref pathLen);
                    if (WeltanoPKICertGetCertPathRes == WELTANO_PKI_SUCCESS)
                    {
                        m_signCertPathBuild = 1;//1构建成功
                    }
                    else
                    {
                        m_signCertPathBuild = -1;//-1构建失败
                    }
                    // The path buffer is freed whether or not building succeeded, and only the
                    // outcome is kept, as 1 or -1.
                    WeltanoPKICertFreeCertPath(certPath, pathLen);
                }

                //获取签名者证书            
                IntPtr encString = IntPtr.Zero;
                int encStringLen = 0;
                // Encoding type 3 yields the Base64 text described in the header comment, and it
                // is stored with the exact length the native call returned.
                if (WELTANO_PKI_SUCCESS == WeltanoPKICertGetCertEncode(hCert, 3, out encString, out encStringLen))
                {
                    m_signCertEncode = Marshal.PtrToStringAnsi(encString, encStringLen);
                }

                // Freed only after both the path build and the encoding, since both use hCert.
                WeltanoPKICertFreeCert(hCert);
            }


            int hashAlgo = -1;
            // Maps the native hash id to a name. For example, 4 gives "SHA256", 25 gives "SM3",
            // and any other id such as 7 gives "UNKNOW". If the query itself fails, m_hashAlgo
            // keeps its reset value of null.
            if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, 3, 0, out hashAlgo))
            {
                switch (hashAlgo)
                {
                    case 2:
                        m_hashAlgo = "SHA1";
                        break;
                    case 3:
                        m_hashAlgo = "SHA224";
                        break;
                    case 4:
                        m_hashAlgo = "SHA256";
                        break;
                    case 5:
                        m_hashAlgo = "SHA384";
                        break;
                    case 6:
                        m_hashAlgo = "SHA512";
                        break;
                    case 25:
                        m_hashAlgo = "SM3";
                        break;
                    default:
                        m_hashAlgo = "UNKNOW";
                        break;
                }
            }

            //时间戳属性
            int retCount = -1;
            // The count query must succeed and be positive; a count of 0 leaves m_hasTimeStamp
            // false and skips the whole timestamp block.
            if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, 15, 0, out retCount) && retCount > 0)
            {
                m_hasTimeStamp = true;
                log.Info("SignatureVerifier,GetPKCS7Attributes,时间戳验证开始");
                // Options are re-applied with timeStampVerifyLevel before the timestamp is
                // checked. Because m_signCertEncode was set just above, this call can also trigger
                // the online revocation fetch for the signer certificate.
                SetVerifyOption(hSignedData, timeStampVerifyLevel);
                if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataVerifyTimeStamp(hSignedData, 0, IntPtr.Zero))//验证时间戳是否有效
                {
                    m_timeStampValid = true;
                    log.Info("SignatureVerifier,GetPKCS7Attributes,时间戳验证有效");
                    IntPtr hTimeStamp = WeltanoPKIMsgSignedDataGetTimeStampHandle(hSignedData, 0);
                    if (hTimeStamp != IntPtr.Zero)
                    {
                        //获取TimeToken
                        IntPtr timeTokenBuf = IntPtr.Zero;
                        int timeTokenLen = 0;
                        if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgTimeStampGetTimeStampToken(hTimeStamp, out timeTokenBuf, out timeTokenLen))
                        {
                            byte[] timeTokenBytes = new byte[timeTokenLen];
                            // The token is copied into managed memory before the native buffer is
                            // freed, and it is kept as Base64 text.
                            Marshal.Copy(timeTokenBuf, timeTokenBytes, 0, timeTokenLen);
                            m_timeStampToken = Convert.ToBase64String(timeTokenBytes);
                            WeltanoPKICryptoFreeMemory(timeTokenBuf);
                            log.Info("SignatureVerifier,GetPKCS7Attributes,时间戳timeStampToken:" + m_timeStampToken);
                        }

                        //2015-6-29添加 判断时间戳证书
                        IntPtr pTsaCert = WeltanoPKIMsgTimeStampGetTSACert(hTimeStamp);
                        if (pTsaCert != IntPtr.Zero)
                        {
                            GetTsaCertEncode(pTsaCert);
                            IntPtr tsaCertPath = IntPtr.Zero;
                            Int32 tsaPathLen = 0;
                            // Only the success or failure of building the TSA path is recorded;
                            // both the TSA certificate and its path are released right after.
                            int tsaRes = WeltanoPKICertGetCertPath(pTsaCert, ref tsaCertPath, ref tsaPathLen);
                            if (tsaRes == WELTANO_PKI_SUCCESS)
                            {
                                m_tsaCertPathBuild = 1;//1构建成功
                            }
                            else
                            {
                                m_tsaCertPathBuild = -1;//-1构建失败
                            }
                            WeltanoPKICertFreeCert(pTsaCert);
                            WeltanoPKICertFreeCertPath(tsaCertPath, tsaPathLen);
                        }

                        //获取时间时间
                        IntPtr pTime = WeltanoPKIMsgTimeStampGetTime(hTimeStamp);
                        if (pTime != IntPtr.Zero)
                        {
                            // The native time string is read at fixed offsets: year from
                            // characters 0–3, then month, day, hour, minute and second from
                            // two-character fields at 4, 6, 8, 10 and 12. Anything after position
                            // 13 is ignored. Non-digit text makes Convert.ToInt32 throw, and the
                            // resulting DateTime has unspecified kind.
                            string szYear = Marshal.PtrToStringAnsi(pTime, 4);
                            string szMonth = Marshal.PtrToStringAnsi(pTime + 4, 2);
                            string szDay = Marshal.PtrToStringAnsi(pTime + 6, 2);
                            string szHour = Marshal.PtrToStringAnsi(pTime + 8, 2);
                            string szMin = Marshal.PtrToStringAnsi(pTime + 10, 2);
                            string szSec = Marshal.PtrToStringAnsi(pTime + 12, 2);
                            int tYear = Convert.ToInt32(szYear);
                            int tMon = Convert.ToInt32(szMonth);
                            int tDay = Convert.ToInt32(szDay);
                            int tHour = Convert.ToInt32(szHour);
                            int tMin = Convert.ToInt32(szMin);
                            int tSec = Convert.ToInt32(szSec);
                            m_timeStampTime = new DateTime(tYear, tMon, tDay, tHour, tMin, tSec);
                            WeltanoPKICryptoFreeMemory(pTime);
                            log.Info("SignatureVerifier,GetPKCS7Attributes,时间戳时间:" + m_timeStampTime);
                        }
                        WeltanoPKIMsgFreeTimeStamp(hTimeStamp);
                    }
                }
                else
                {
                    log.Info("SignatureVerifier,GetPKCS7Attributes,时间戳验证无效");
                }
            }

            //吊销检查属性
            int MSG_BASIC_REVOKE_INFO_COUNT = -1;
            // Attribute 68 holds the count of embedded revocation entries. Only when option 43
            // reads back as 1 is status 44 stored. The status values are listed in the header
            // comment, and m_revokeStatus stays -1 otherwise.
            if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, 68, 0, out MSG_BASIC_REVOKE_INFO_COUNT) && MSG_BASIC_REVOKE_INFO_COUNT > 0)
            {
                m_hasRevokeInfo = true;
                log.Info("SignatureVerifier,GetPKCS7Attributes，包含吊销");
                int chkflags = 0;
                if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, 43, 0, out chkflags) && chkflags == 1)
                {
                    int flags = -1;
                    if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgSignedDataGetIntegerAttribute(hSignedData, 44, 0, out flags))//吊销检查在线状态结果
                    {
                        m_revokeStatus = flags;
                        log.Info("SignatureVerifier,GetPKCS7Attributes吊销状态:" + m_revokeStatus);
                    }
                }
            }
        }

        //计算字符串长度
        private static int GetStringLength(IntPtr str)
        {
            // Counts bytes up to the first zero byte, the way a C strlen would. The pointer must
            // refer to zero-terminated native memory.
            Int32 len = 0;
            //如果当前字该字符不为\0，则计数继续增加
            while (Marshal.ReadByte(str, len) != 0)
            {
                len++;
            }
            return len;
        }

        //把字符串指针转换成String类
        internal static string GetUtf8String(IntPtr str)
        {
            // The length is taken from the terminating zero byte, so multi-byte UTF-8 characters
            // count by their bytes, not by characters.
            Int32 lenAnsi = GetStringLength(str);
            return GetUtf8String(str, lenAnsi);
        }

        //把字符串指针转换成String类
        internal static string GetUtf8String(IntPtr str, int length)
        {
            // A zero length returns an empty string without reading the pointer at all.
            if (length == 0)
            {
                return "";
            }
            // Bytes are copied one at a time and then decoded as UTF-8; the default UTF8Encoding
            // replaces invalid sequences with U+FFFD instead of throwing.
            byte[] bytes = new byte[length];//UTF-8字串转换成ANSI编码的字串
            for (int i = 0; i < length; i++)
            {
                bytes[i] = Marshal.ReadByte(str, i);
            }
            System.Text.UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding();
            return utf8Encoding.GetString(bytes);
        }

        #region error
        /// <summary>
        /// 重置状态
        /// </summary>
        private void ResetStatus()
        {
            // Puts the per-signature result fields back to their defaults before a verification
            // fills them. Null means "not read", false means "not present or not valid", and -1
            // means no revocation status.
            m_signCertEncode = null;
            m_hashAlgo = null;
            m_hasTimeStamp = false;
            m_timeStampValid = false;
            m_timeStampToken = null;
            m_tsaCertEncode = null;
            m_timeStampTime = null;
            m_hasRevokeInfo = false;
            m_revokeStatus = -1;
            m_seseal_encode = "";
            m_seseal_signtime = DateTime.MinValue;
        }
        #endregion

        //把当前签名的属性存入缓存项
        private void KeepAttributes(SignatureFieldVerifyItemCache item)
        {
            // Copies the nine result fields into a cache item so a later hit can restore them; a
            // null item is silently ignored.
            if (item == null)
            {
                return;
            }
            item.m_signCertEncode = m_signCertEncode;
            item.m_hashAlgo = m_hashAlgo;
            item.m_hasTimeStamp = m_hasTimeStamp;
            item.m_timeStampValid = m_timeStampValid;
            item.m_timeStampToken = m_timeStampToken;
            item.m_tsaCertEncode = m_tsaCertEncode;
            item.m_timeStampTime = m_timeStampTime;
            item.m_hasRevokeInfo = m_hasRevokeInfo;
            item.m_revokeStatus = m_revokeStatus;
        }

        //命中缓存时恢复该签名自己的属性
        private void TakeAttributes(SignatureFieldVerifyItemCache item)
        {
            // Inverse of KeepAttributes for the same nine fields; the item must be non-null, since
            // it is dereferenced without a check.
            m_signCertEncode = item.m_signCertEncode;
            m_hashAlgo = item.m_hashAlgo;
            m_hasTimeStamp = item.m_hasTimeStamp;
            m_timeStampValid = item.m_timeStampValid;
            m_timeStampToken = item.m_timeStampToken;
            m_tsaCertEncode = item.m_tsaCertEncode;
            m_timeStampTime = item.m_timeStampTime;
            m_hasRevokeInfo = item.m_hasRevokeInfo;
            m_revokeStatus = item.m_revokeStatus;
        }

        //获取签名者证书
        private void GetSignCertFromSignData(byte[] signedBytes, COSString contents)
        {
            //没有用到
            throw new Exception("GetSignCertFromSignData 未实现");

        }

        //签名内容+KEYID标识签名证书：ANS.1编码
        private int VerifyPKCS7(byte[] signedBytes, COSString contents, int verifyLevel)
        {
            // Verifies a detached PKCS#7 signature in contents against signedBytes. It returns the
            // code from DetachedVerifyFinal, or the earlier failing code from init or update, and
            // leaves extracted details in the m_ fields. It throws when the handle cannot be
            // created, when the DER length query fails, or when the DER length exceeds the buffer.
            log.Info("VerifyPKCS7开始");
            m_verifyLevel = verifyLevel;
            IntPtr hSignedData = WeltanoPKIMsgNewSignedData(0);
            if (hSignedData == IntPtr.Zero)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败");
                throw new Exception("WeltanoPKIMsgNewSignedData失败！");
            }

            // Options are applied before ResetStatus, so any online revocation lookup here sees
            // the previous run's certificate and revocation fields.
            SetVerifyOption(hSignedData, verifyLevel);
            ResetStatus();

            byte[] contentsBytes = contents.getBytes();
            log.Info("VerifyPKCS7,contentsBytes\t" + Convert.ToBase64String(contentsBytes));

            IntPtr byteContents = Marshal.AllocHGlobal(contentsBytes.Length);//分配一片非托管内存
            Marshal.Copy(contentsBytes, 0, byteContents, contentsBytes.Length);

            int derlen = 0;
            // The contents buffer can be longer than the DER structure it holds. For example, 8192
            // bytes with a 3000-byte DER give derlen 3000, and only those 3000 bytes are passed to
            // init, so trailing bytes are excluded.
            int ret = WeltanoPKIGetDerEncodeLength(byteContents, contentsBytes.Length, out derlen);

            if (ret != WELTANO_PKI_SUCCESS)
            {
                Marshal.FreeHGlobal(byteContents);
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                log.Error("VerifyPKCS7 " + m_errmsg);
                throw new Exception("WeltanoPKIGetDerEncodeLength失败！Error Code is " + ret);
            }
            //2015-4-17，出现一种情况，返回真实长度，和返回的获取编码Der长度，是差别所提交的CONTENT内容
            if (derlen > contentsBytes.Length)
            {
                Marshal.FreeHGlobal(byteContents);
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("获取Der编码长度异常");
                log.Error("VerifyPKCS7 " + m_errmsg);
                throw new Exception(m_errmsg);
            }

            // When the blob cannot be parsed and the transform is enabled, it is converted to
            // standard signed data and retried on a fresh handle. Otherwise the init error code is
            // returned rather than thrown.
            ret = WeltanoPKIMsgSignedDataDetachedVerifyInit(hSignedData, byteContents, derlen);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                //用于判断是否是老的签名格式
                if (!SignedDataTransform.Get().IsUseSignedDataStandardTransform())
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7 " + m_errmsg);
                    return ret;
                }

                IntPtr pStandardSignedData = IntPtr.Zero;
                int dwStandardSignedDataLen = 0;
                bool bTransform = SignedDataTransform.Get().DoWeltanoSignedDataTransformToStandardSignedData(byteContents, derlen, out pStandardSignedData, out dwStandardSignedDataLen);
                if (bTransform == false)
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7 " + m_errmsg);
                    return ret;
                }

                // Options belong to a handle, so after replacing the failed handle SetVerifyOption
                // must be applied again before init.
                WeltanoPKIMsgFreeSignedData(hSignedData);
                hSignedData = WeltanoPKIMsgNewSignedData(0);
                SetVerifyOption(hSignedData, verifyLevel);
                ret = WeltanoPKIMsgSignedDataDetachedVerifyInit(hSignedData, pStandardSignedData, dwStandardSignedDataLen);
                if (ret != WELTANO_PKI_SUCCESS)
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7 " + m_errmsg);
                    return ret;
                }
                // The transformed buffer is released through the transform's own free routine, not
                // Marshal, once init has used it.
                SignedDataTransform.Get().DoWeltanoSignedDataTransformFreeMemory(pStandardSignedData);
            }
            Marshal.FreeHGlobal(byteContents);

            // signedBytes is fed in 8192-byte chunks, each copied into a freshly allocated
            // unmanaged block that is freed right after the update. Empty input skips the loop,
            // and ret keeps init's code.
            using (MemoryStream msIn = new MemoryStream(signedBytes))
            {
                byte[] bytesIn = new byte[8192];
                while (true)
                {
                    int read = msIn.Read(bytesIn, 0, bytesIn.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    IntPtr pBytesIn = Marshal.AllocHGlobal(read);
                    Marshal.Copy(bytesIn, 0, pBytesIn, read);
                    ret = WeltanoPKIMsgSignedDataDetachedVerifyUpdate(hSignedData, pBytesIn, read);
                    Marshal.FreeHGlobal(pBytesIn);
                }
            }
            if (ret != WELTANO_PKI_SUCCESS)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                log.Error("VerifyPKCS7 " + m_errmsg);
                return ret;
            }
            // Attributes are collected whether or not Final succeeded, and they are read before
            // the handle is freed because GetPKCS7Attributes reads from it.
            ret = WeltanoPKIMsgSignedDataDetachedVerifyFinal(hSignedData);
            //获取签名等属性
            GetPKCS7Attributes(hSignedData);
            if (hSignedData != IntPtr.Zero)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
            }
            log.Info("VerifyPKCS7,返回 rv:" + ret);
            return ret;
        }

        //签名内容+KEYID标识签名证书：ANS.1编码
        private int VerifyPKCS7FromStream(Stream contentsStream, int[] byteRange, COSString signatureValue, int verifyLevel, PDSignatureField signField, org.apache.pdfbox.pdmodel.PDDocument doc, out string signAttrJson, out bool bMergerSeal, out bool outCanCache)
        {
            // Stream version for PDFs. The signed content is the two ByteRange segments of
            // contentsStream, given as offset and length pairs in byteRange. After Final it also
            // runs the optional merge-seal check and returns -44 if that fails. outCanCache is
            // always set to true here, and bMergerSeal and signAttrJson report whether a
            // merge-seal attribute was found and what it held.
            log.Info("VerifyPKCS7FromStream开始");
            outCanCache = true;
            bMergerSeal = false;
            signAttrJson = "";

            m_verifyLevel = verifyLevel;
            IntPtr hSignedData = WeltanoPKIMsgNewSignedData(0);
            if (hSignedData == IntPtr.Zero)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败");
                throw new Exception("WeltanoPKIMsgNewSignedData失败！");
            }

            SetVerifyOption(hSignedData, verifyLevel);
            ResetStatus();

            byte[] contentsBytes = signatureValue.getBytes();
            log.Info("VerifyPKCS7FromStream,contentsBytes\t" + Convert.ToBase64String(contentsBytes));

            IntPtr byteContents = Marshal.AllocHGlobal(contentsBytes.Length);//分配一片非托管内存
            Marshal.Copy(contentsBytes, 0, byteContents, contentsBytes.Length);

            int derlen = 0;
            int ret = WeltanoPKIGetDerEncodeLength(byteContents, contentsBytes.Length, out derlen);

            if (ret != WELTANO_PKI_SUCCESS)
            {
                Marshal.FreeHGlobal(byteContents);
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("获取Der编码数据失败(" + ret + ")");
                log.Error("VerifyPKCS7FromStream " + m_errmsg);
                throw new Exception(m_errmsg);
            }
            if (derlen > contentsBytes.Length)//2015-4-17，出现一种情况，返回真实长度，和返回的获取编码Der长度，是差别所提交的CONTENT内容
            {
                Marshal.FreeHGlobal(byteContents);
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("获取Der编码数据失败");
                log.Error("VerifyPKCS7FromStream " + m_errmsg);
                throw new Exception(m_errmsg);
            }

            ret = WeltanoPKIMsgSignedDataDetachedVerifyInit(hSignedData, byteContents, derlen);

            //用于判断是否是老的签名格式
            if (ret != WELTANO_PKI_SUCCESS)
            {
                if (!SignedDataTransform.Get().IsUseSignedDataStandardTransform())
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7FromStream " + m_errmsg);
                    return ret;
                }

                IntPtr pStandardSignedData = IntPtr.Zero;
                int dwStandardSignedDataLen = 0;
                bool bTransform = SignedDataTransform.Get().DoWeltanoSignedDataTransformToStandardSignedData(byteContents, derlen, out pStandardSignedData, out dwStandardSignedDataLen);
                if (bTransform == false)
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7FromStream " + m_errmsg);
                    return ret;
                }

                WeltanoPKIMsgFreeSignedData(hSignedData);
                hSignedData = WeltanoPKIMsgNewSignedData(0);
                SetVerifyOption(hSignedData, verifyLevel);
                ret = WeltanoPKIMsgSignedDataDetachedVerifyInit(hSignedData, pStandardSignedData, dwStandardSignedDataLen);

                if (ret != WELTANO_PKI_SUCCESS)
                {
                    Marshal.FreeHGlobal(byteContents);
                    WeltanoPKIMsgFreeSignedData(hSignedData);
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + ret + ")");
                    log.Error("VerifyPKCS7FromStream " + m_errmsg);
                    return ret;
                }

                SignedDataTransform.Get().DoWeltanoSignedDataTransformFreeMemory(pStandardSignedData);
            }

            Marshal.FreeHGlobal(byteContents);
            byteContents = IntPtr.Zero;

            // One 8,192,000-byte buffer is reused for both segments.
            byte[] bytesIn = new byte[8192000];//每次处理8000kb的数据
            int read = 0;
            int pos = 0;
            // The first segment is read from stream position 0 with length byteRange[1];
            // byteRange[0] is not consulted. For example, byteRange [0, 1000, 9000, 500] feeds
            // bytes 0–999 and then 9000–9499.
            long length = byteRange[1];
            IntPtr pBytesIn;
            while (length > 0)//按签名域数据范围分两次
            {
                contentsStream.Position = pos;
                read = 0;//初始化为0
                // The tail of a segment shorter than the buffer is read in one call, exactly
                // length bytes are passed to the update, and the segment ends. For example, a
                // length of 20,000,000 gives two full 8,192,000-byte chunks followed by a
                // 3,616,000-byte tail.
                if (length < bytesIn.Length)
                {
                    read = contentsStream.Read(bytesIn, 0, Convert.ToInt32(length));
                    pBytesIn = Marshal.AllocHGlobal(Convert.ToInt32(length));
                    Marshal.Copy(bytesIn, 0, pBytesIn, Convert.ToInt32(length));
                    ret = WeltanoPKIMsgSignedDataDetachedVerifyUpdate(hSignedData, pBytesIn, Convert.ToInt32(length));
                    Marshal.FreeHGlobal(pBytesIn);
                    break;
                }

                read = contentsStream.Read(bytesIn, 0, bytesIn.Length);
                pBytesIn = Marshal.AllocHGlobal(read);
                Marshal.Copy(bytesIn, 0, pBytesIn, read);
                ret = WeltanoPKIMsgSignedDataDetachedVerifyUpdate(hSignedData, pBytesIn, read);
                Marshal.FreeHGlobal(pBytesIn);

                // A zero-byte read means the stream ended before the segment did, which stops the
                // loop instead of spinning forever.
                if (read == 0)
                {
                    break;
                }
                pos += read;
                length -= read;
            }

            // The second segment starts at byteRange[2] and spans byteRange[3] bytes; the loop
            // sets Position again from pos on every pass.
            contentsStream.Seek(byteRange[2], SeekOrigin.Begin);
            length = byteRange[3];
            pos = byteRange[2];
            IntPtr pBytesIn2;
            while (length > 0)//按签名域数据范围分两次
            {
                contentsStream.Position = pos;
                read = 0;//初始化为0
                if (length < bytesIn.Length)
                {
                    read = contentsStream.Read(bytesIn, 0, Convert.ToInt32(length));
                    pBytesIn2 = Marshal.AllocHGlobal(Convert.ToInt32(length));
                    Marshal.Copy(bytesIn, 0, pBytesIn2, Convert.ToInt32(length));
                    ret = WeltanoPKIMsgSignedDataDetachedVerifyUpdate(hSignedData, pBytesIn2, Convert.ToInt32(length));
                    Marshal.FreeHGlobal(pBytesIn2);
                    break;
                }

                read = contentsStream.Read(bytesIn, 0, bytesIn.Length);
                pBytesIn2 = Marshal.AllocHGlobal(read);
                Marshal.Copy(bytesIn, 0, pBytesIn2, read);
                ret = WeltanoPKIMsgSignedDataDetachedVerifyUpdate(hSignedData, pBytesIn2, read);
                Marshal.FreeHGlobal(pBytesIn2);

                if (read == 0)
                {
                    break;
                }
                pos += read;
                length -= read;
            }

            if (ret != WELTANO_PKI_SUCCESS)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
                m_errmsg = FormatErrorMsg.ErrorMsg("WeltanoPKIMsgSignedDataDetachedVerifyUpdate失败！Error Code is " + ret);
                log.Error("VerifyPKCS7FromStream " + m_errmsg);
                return ret;
            }
            ret = WeltanoPKIMsgSignedDataDetachedVerifyFinal(hSignedData);


            //图章合并验证
            string szJson = "";
            // The merge-seal check uses the same handle after Final, and it runs before
            // GetPKCS7Attributes, so when it returns -44 the result fields still hold their reset
            // values.
            bool bVerfiyMergeSeal = verifyMergeSealIfNeed(hSignedData, out szJson);
            if (bVerfiyMergeSeal)
            {
                bMergerSeal = true;
                signAttrJson = szJson;
                bool bMergerSealVerify = verifyMergeSealInfo(szJson, signField, doc);
                if (bMergerSealVerify == false)
                {
                    return -44;
                }
            }

            //获取签名等属性
            GetPKCS7Attributes(hSignedData);
            if (hSignedData != IntPtr.Zero)
            {
                WeltanoPKIMsgFreeSignedData(hSignedData);
            }
            // Zeroing the local after freeing marks the handle as released before the method
            // returns.
            hSignedData = IntPtr.Zero;
            log.Info("VerifyPKCS7FromStream,返回 rv:" + ret);
            return ret;
        }
        #region SE_SEAL
        /// <summary>
        /// Parses "YYYYMMDDhhmmssZ" or "YYYYMMDDhhmmss.fZ" as a UTC DateTime. It returns
        /// DateTime.MinValue for malformed text: fewer than 15 characters, a non-digit in the first
        /// 14, a missing final 'Z', a 15th character other than '.', a dot followed directly by
        /// 'Z', or non-digit fraction characters. Out-of-range fields such as month 13 make the
        /// DateTime constructor throw.
        /// </summary>
        static DateTime GetDateTime(IntPtr str)
        {
            int len = GetStringLength(str);
            if (len < 15)
                return DateTime.MinValue;

            char[] pBytes = new char[len];
            int i;
            for (i = 0; i < len; i++)
            {
                pBytes[i] = (char)Marshal.ReadByte(str, i);
            }
            for (i = 0; i < 14; i++)
            {
                if (pBytes[i] > '9' || pBytes[i] < '0')
                    return DateTime.MinValue;
            }
            if (pBytes[len - 1] != 'Z')
                return DateTime.MinValue;

            int year = Convert.ToInt32(new string(pBytes, 0, 4), 10);
            int month = Convert.ToInt32(new string(pBytes, 4, 2), 10);
            int day = Convert.ToInt32(new string(pBytes, 6, 2), 10);
            int hour = Convert.ToInt32(new string(pBytes, 8, 2), 10);
            int min = Convert.ToInt32(new string(pBytes, 10, 2), 10);
            int sec = Convert.ToInt32(new string(pBytes, 12, 2), 10);

            // With exactly 15 characters, position 14 is the 'Z' already checked above, so no
            // fraction is present.
            if (len == 15)
            {
                return new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
            }

            if (pBytes[14] != '.')
            {
                return DateTime.MinValue;
            }
            if (len == 16)
            {
                return DateTime.MinValue;
            }

            for (i = 15; i < len - 1; i++)
            {
                if (pBytes[i] < '0' || pBytes[i] > '9')
                {
                    return DateTime.MinValue;
                }
            }

            // Only the first three fraction digits count, as hundreds, tens and units of
            // milliseconds. For example, ".5Z" gives 500, ".123Z" gives 100+20+3 = 123, and
            // ".12345Z" stops after three digits at 123.
            int ms = 0;
            int dec = 100;
            for (i = 15; i < len - 1; i++)
            {
                ms += (pBytes[i] - 0x30) * dec;
                dec /= 10;
                if (dec == 0)
                {
                    break;
                }
            }

            return new DateTime(year, month, day, hour, min, sec, ms, DateTimeKind.Utc);
        }

        /// <summary>
        /// Sets m_seseal_signtime from the seal's time string, or leaves it at DateTime.MinValue
        /// when the query fails or the text is malformed. The native string is freed even if
        /// parsing throws.
        /// </summary>
        private void GetSESealSignTime(IntPtr hSESeal)
        {
            m_seseal_signtime = DateTime.MinValue;
            IntPtr value;
            int ret = WeltanoPKISESSealGetTime(hSESeal, out value);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                log.Info("GetSESealSignTime  WeltanoPKISESSealGetTime  fail .rv=%d" + ret);
                return;
            }
            try
            {
                m_seseal_signtime = GetDateTime(value);
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(value);
            }
        }

        private void GetSESealSignCert(IntPtr hSESeal)
        {
            // A seal without a certificate sets m_signCertEncode to an empty string, not null,
            // which KeepAttributes then caches as is.
            IntPtr hCert = WeltanoPKISESSealGetSignCert(hSESeal);
            if (hCert == IntPtr.Zero)
            {
                m_signCertEncode = "";
                log.Info("GetSESealSignCert  WeltanoPKISESSealGetSignCert  fail ");
                return;
            }
            try
            {
                IntPtr certPath = IntPtr.Zero;
                Int32 pathLen = 0;

                // Records 1 or -1 in m_signCertPathBuild; in this method the path buffer is
                // released only after a successful build.
                Int32 nCertPath = WeltanoPKICertGetCertPath(hCert, ref certPath, ref pathLen);
                if (nCertPath == WELTANO_PKI_SUCCESS)
                {
                    m_signCertPathBuild = 1;//1构建成功
                    WeltanoPKICertFreeCertPath(certPath, pathLen);
                }
                else
                {
                    m_signCertPathBuild = -1;//-1构建失败
                }

                IntPtr encString = IntPtr.Zero;
                int encStringLen = 0;
                // Uses the same encoding type 3 as the PKCS#7 path, so both kinds of signature
                // store the certificate as the same text form.
                if (WELTANO_PKI_SUCCESS == WeltanoPKICertGetCertEncode(hCert, 3, out encString, out encStringLen))
                {
                    m_signCertEncode = Marshal.PtrToStringAnsi(encString, encStringLen);
                    WeltanoPKICryptoFreeMemory(encString);
                }
            }
            finally
            {
                WeltanoPKICertFreeCert(hCert);
            }
        }

        /// <summary>
        /// Stores the TSA certificate text with encoding type 3; on failure m_tsaCertEncode keeps
        /// its previous value.
        /// </summary>
        private void GetTsaCertEncode(IntPtr hTsaCert)
        {
            IntPtr encString = IntPtr.Zero;
            int encStringLen = 0;
            if (WELTANO_PKI_SUCCESS == WeltanoPKICertGetCertEncode(hTsaCert, 3, out encString, out encStringLen))
            {
                m_tsaCertEncode = Marshal.PtrToStringAnsi(encString, encStringLen);
                WeltanoPKICryptoFreeMemory(encString);
            }
        }

        private void GetSESealTimeStampAndVerify(IntPtr hSESeal)
        {
            // A zero flag means no timestamp. Otherwise m_hasTimeStamp is set before verification,
            // so a present but invalid timestamp reads as true and false for presence and
            // validity.
            int nTimeStampFlag = WeltanoPKISESSealHasTimeStamp(hSESeal);
            if (nTimeStampFlag == 0)
            {
                m_hasTimeStamp = false;
                return;
            }
            m_hasTimeStamp = true;

            int nret = WeltanoPKISESSealVerifyTimeStamp(hSESeal, IntPtr.Zero);
            if (nret != WELTANO_PKI_SUCCESS)
            {
                log.Info("GetSESealTimeAndVerify  验证时间戳失败  ,rv= " + nret);
                m_timeStampValid = false;
                return;
            }

            m_timeStampValid = true;
            log.Info("GetSESealTimeAndVerify,时间戳验证有效");
            // From here the steps follow the PKCS#7 timestamp handling: Base64 token, TSA
            // certificate text and path status, then time at fixed offsets. The timestamp handle
            // is freed at the end.
            IntPtr hTimeStamp = WeltanoPKISESGetTimeStampHandle(hSESeal);
            if (hTimeStamp != IntPtr.Zero)
            {
                //获取TimeToken
                IntPtr timeTokenBuf = IntPtr.Zero;
                int timeTokenLen = 0;
                if (WELTANO_PKI_SUCCESS == WeltanoPKIMsgTimeStampGetTimeStampToken(hTimeStamp, out timeTokenBuf, out timeTokenLen))
                {
                    byte[] timeTokenBytes = new byte[timeTokenLen];
                    Marshal.Copy(timeTokenBuf, timeTokenBytes, 0, timeTokenLen);
                    m_timeStampToken = Convert.ToBase64String(timeTokenBytes);
                    WeltanoPKICryptoFreeMemory(timeTokenBuf);
                    log.Info("GetSESealTimeAndVerify,时间戳timeStampToken:" + m_timeStampToken);
                }

                //2015-6-29添加 判断时间戳证书
                IntPtr pTsaCert = WeltanoPKIMsgTimeStampGetTSACert(hTimeStamp);
                if (pTsaCert != IntPtr.Zero)
                {
                    GetTsaCertEncode(pTsaCert);
                    IntPtr tsaCertPath = IntPtr.Zero;
                    Int32 tsaPathLen = 0;
                    int tsaRes = WeltanoPKICertGetCertPath(pTsaCert, ref tsaCertPath, ref tsaPathLen);
                    if (tsaRes == WELTANO_PKI_SUCCESS)
                    {
                        WeltanoPKICertFreeCertPath(tsaCertPath, tsaPathLen);
                        m_tsaCertPathBuild = 1;//1构建成功
                    }
                    else
                    {
                        m_tsaCertPathBuild = -1;//-1构建失败
                    }
                    WeltanoPKICertFreeCert(pTsaCert);
                }

                //获取时间时间
                IntPtr pTime = WeltanoPKIMsgTimeStampGetTime(hTimeStamp);
                if (pTime != IntPtr.Zero)
                {
                    // Same fixed-offset parsing as the PKCS#7 timestamp; non-digit characters make
                    // Convert.ToInt32 throw out of this method.
                    string szYear = Marshal.PtrToStringAnsi(pTime, 4);
                    string szMonth = Marshal.PtrToStringAnsi(pTime + 4, 2);
                    string szDay = Marshal.PtrToStringAnsi(pTime + 6, 2);
                    string szHour = Marshal.PtrToStringAnsi(pTime + 8, 2);
                    string szMin = Marshal.PtrToStringAnsi(pTime + 10, 2);
                    string szSec = Marshal.PtrToStringAnsi(pTime + 12, 2);
                    int tYear = Convert.ToInt32(szYear);
                    int tMon = Convert.ToInt32(szMonth);
                    int tDay = Convert.ToInt32(szDay);
                    int tHour = Convert.ToInt32(szHour);
                    int tMin = Convert.ToInt32(szMin);
                    int tSec = Convert.ToInt32(szSec);
                    m_timeStampTime = new DateTime(tYear, tMon, tDay, tHour, tMin, tSec);
                    WeltanoPKICryptoFreeMemory(pTime);
                    log.Info("GetSESealTimeAndVerify,时间戳时间:" + m_timeStampTime);
                }

                WeltanoPKIMsgFreeTimeStamp(hTimeStamp);
            }
        }

        /// <summary>
        /// Copies length bytes from native memory one at a time. A length of zero gives an empty
        /// array, and a negative length makes the array allocation throw an OverflowException.
        /// </summary>
        internal static byte[] GetByteArray(IntPtr data, int length)
        {
            byte[] byteValue = new byte[length];
            for (int i = 0; i < length; i++)
            {
                byteValue[i] = Marshal.ReadByte(data, i);
            }
            return byteValue;
        }
        /// <summary>
        /// Stores the whole seal encoding as Base64 in m_seseal_encode, or an empty string when the
        /// native call fails. The native buffer is freed right after copying.
        /// </summary>
        private void GetSESealEncode(IntPtr hSESeal)
        {
            m_seseal_encode = "";
            IntPtr value;
            Int32 len;
            int ret = WeltanoPKISESSealGetEncode(hSESeal, out value, out len);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                log.Info("GetSESealStamp  获取电子签章编码失败  ,rv= " + ret);
                return;
            }
            byte[] attrValue = GetByteArray(value, len);
            WeltanoPKICryptoFreeMemory(value);
            if (attrValue == null)
            {
                log.Info("GetSESealStamp  获取电子签章编码失败  GetByteArray ");
                return;
            }
            m_seseal_encode = Convert.ToBase64String(attrValue);
        }

        /// <summary>
        /// Maps the hash id derived from the seal's signature algorithm to a name and returns the
        /// raw id, which GetPDFByteRangeHashData passes to the hash constructor. For example, 16384
        /// gives "SHA256" and returns 16384. If the algorithm query fails, m_hashAlgo is empty and
        /// the method returns -1.
        /// </summary>
        private int GetSESealHashAlgo(IntPtr hSESeal)
        {
            m_hashAlgo = "";
            //获取签名算法
            int ret;
            int signalgo;
            ret = WeltanoPKISESSealGetSignAlgorithm(hSESeal, out signalgo);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                log.Info("GetSESealHashAlgo,获取签名算法失败:" + ret);
                return -1;
            }
            //获取hash算法
            int hashAlgo = WeltanoPKISESSealGetHashAlgorithmFromSignAlgorithm(signalgo);
            switch (hashAlgo)
            {
                case 8192:
                    m_hashAlgo = "SHA1";
                    break;
                case 16384:
                    m_hashAlgo = "SHA256";
                    break;
                case 24576:
                    m_hashAlgo = "SHA512";
                    break;
                case 28672:
                    m_hashAlgo = "SM3";
                    break;
                default:
                    m_hashAlgo = "UNKNOW";
                    break;
            }
            return hashAlgo;
        }
        /// <summary>
        /// Fills format, signing time, signer certificate, timestamp data and encoding before the
        /// seal is verified, so these fields are set even when verification later fails.
        /// </summary>
        private void GetSESealAttributes(IntPtr hSESeal)
        {
            m_subFilter_format = WeltanoPKISESStampGetFormat(hSESeal);
            GetSESealSignTime(hSESeal);//SES签名时间 自定义是时间 GMT26530.1 是签名时间属性
            GetSESealSignCert(hSESeal);//获取签名证书
            GetSESealTimeStampAndVerify(hSESeal);//时间戳验证及时间戳时间
            GetSESealEncode(hSESeal);
        }

        /// <summary>
        /// Hashes both ByteRange segments with the given algorithm on the pseudo device and returns
        /// the digest bytes, or null on any failure. Unlike the PKCS#7 stream path, a short read in
        /// a segment tail returns null. The device and hash handles are released in finally on
        /// every exit.
        /// </summary>
        private byte[] GetPDFByteRangeHashData(Stream contentsStream, int[] byteRange, int hashAlgo)
        {
            int ret = 0;
            IntPtr hDevice = WeltanoPKICryptoGetPseudoDevice();
            if (hDevice == IntPtr.Zero)
            {
                log.Info("GetPDFByteRangeHashData ,WeltanoPKICryptoGetPseudoDevice fail");
                return null;
            }
            IntPtr hHash = WeltanoPKICryptoNewHash(hDevice, hashAlgo);
            if (hHash == IntPtr.Zero)
            {
                WeltanoPKICryptoFreeDevice(hDevice);
                log.Info("GetPDFByteRangeHashData ,WeltanoPKICryptoNewHash fail");
                return null;
            }
            try
            {
                byte[] bytes = new byte[8192000];
                int read = 0;
                int pos = 0;
                long length = byteRange[1];
                // The first segment runs from position 0 for byteRange[1] bytes, and it uses the
                // same chunking scheme as VerifyPKCS7FromStream.
                while (length > 0)//按签名域数据范围分两次
                {
                    contentsStream.Position = pos;
                    read = 0;//初始化为0
                    if (length < bytes.Length)
                    {
                        read = contentsStream.Read(bytes, 0, Convert.ToInt32(length));
                        if (length != read)
                        {
                            log.Info("GetPDFByteRangeHashData ,contentsStream.Read fail");
                            return null;
                        }
                        ret = WeltanoPKICryptoHashUpdate(hHash, bytes, read);
                        break;
                    }
                    read = contentsStream.Read(bytes, 0, bytes.Length);
                    ret = WeltanoPKICryptoHashUpdate(hHash, bytes, read);
                    if (read == 0)
                    {
                        break;
                    }
                    pos += read;
                    length -= read;
                }

                // The second segment checks every update result and returns null on the first
                // failure.
                contentsStream.Seek(byteRange[2], SeekOrigin.Begin);
                length = byteRange[3];
                pos = byteRange[2];
                while (length > 0)//按签名域数据范围分两次
                {
                    contentsStream.Position = pos;
                    read = 0;//初始化为0
                    if (length < bytes.Length)
                    {
                        read = contentsStream.Read(bytes, 0, Convert.ToInt32(length));
                        if (length != read)
                        {
                            log.Info("GetPDFByteRangeHashData ,contentsStream.Read2  fail");
                            return null;
                        }
                        ret = WeltanoPKICryptoHashUpdate(hHash, bytes, read);
                        if (ret == WELTANO_PKI_SUCCESS)
                        {
                            break;
                        }
                        else
                        {
                            log.Error("GetPDFByteRangeHashData WeltanoPKICryptoHashUpdate fail, " + ret);
                            return null;
                        }
                    }

                    read = contentsStream.Read(bytes, 0, bytes.Length);
                    ret = WeltanoPKICryptoHashUpdate(hHash, bytes, read);
                    if (ret != WELTANO_PKI_SUCCESS)
                    {
                        log.Error("GetPDFByteRangeHashData WeltanoPKICryptoHashUpdate fail, " + ret);
                        return null;
                    }
                    if (read == 0)
                    {
                        break;
                    }
                    pos += read;
                    length -= read;
                }


                IntPtr value;
                Int32 len;
                // The final digest is copied into managed memory before the native buffer is
                // freed; its length depends on the algorithm, for example 32 bytes for SHA256.
                ret = WeltanoPKICryptoHashFinal(hHash, out value, out len);
                if (ret != WELTANO_PKI_SUCCESS)
                {
                    log.Error("GetPDFByteRangeHashData WeltanoPKICryptoHashFinal fail, " + ret);
                    return null;
                }

                byte[] byteValue = GetByteArray(value, len);
                WeltanoPKICryptoFreeMemory(value);
                return byteValue;
            }
            finally
            {
                if (hDevice != IntPtr.Zero)
                {
                    WeltanoPKICryptoFreeDevice(hDevice);
                }
                if (hHash != IntPtr.Zero)
                {
                    WeltanoPKICryptoFreeHash(hHash);
                }
            }
        }
        /// <summary>
        /// Returns the digest of the signed data as stored inside the seal, or null when the query
        /// fails; the native buffer is freed in finally after copying.
        /// </summary>
        private byte[] GetSESSealHashData(IntPtr hSESeal)
        {
            int ret;
            //获取签章原文摘要值
            IntPtr value;
            Int32 len;
            ret = WeltanoPKISESSealGetDataHash(hSESeal, out value, out len);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                log.Error("GetSESSealHashData WeltanoPKISESSealGetDataHash fail,rv= " + ret);
                return null;
            }
            try
            {
                byte[] byteValue = GetByteArray(value, len);
                return byteValue;
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// Same reference, including both null, is equal. Exactly one null is unequal. Otherwise
        /// arrays are equal only when lengths match and every byte matches, with the comparison
        /// stopping at the first difference.
        /// </summary>
        public static bool ByteArraysEqual(byte[] b1, byte[] b2)
        {
            if (b1 == b2)
            {
                return true;
            }
            if (b1 == null || b2 == null)
            {
                return false;
            }

            if (b1.Length != b2.Length)
            {
                return false;
            }

            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Verifies an SES seal in signatureValue. It decodes the seal from its DER-trimmed bytes,
        /// reads attributes, verifies the seal with its own time, and compares the seal's stored
        /// digest to a fresh digest of the PDF byte ranges. It returns the native error when seal
        /// verification fails, 0 on a digest mismatch, and ret otherwise. It throws on decode,
        /// time, digest or length failures, and the seal handle is always freed.
        /// </summary>
        private int VerifySESSignature(Stream contentsStream, int[] byteRange, COSString signatureValue, int verifyLevel)
        {
            log.Info("VerifySESSignature开始");
            m_verifyLevel = verifyLevel;
            ResetStatus();

            byte[] contentsBytes = signatureValue.getBytes();
            log.Info("VerifySESSignature,contentsBytes\t" + Convert.ToBase64String(contentsBytes));

            IntPtr byteContents = Marshal.AllocHGlobal(contentsBytes.Length);//分配一片非托管内存
            if (byteContents == IntPtr.Zero)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("申请内存失败");
                log.Error("VerifySESSignature: " + m_errmsg);
                throw new Exception(m_errmsg);
            }
            Marshal.Copy(contentsBytes, 0, byteContents, contentsBytes.Length);
            //获取der编码数据
            int derlen = 0;
            int ret = WeltanoPKIGetDerEncodeLength(byteContents, contentsBytes.Length, out derlen);
            // The unmanaged copy is used only for the length query; decoding below takes the
            // managed array directly, limited to derlen bytes.
            Marshal.FreeHGlobal(byteContents);

            if (ret != WELTANO_PKI_SUCCESS)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("获取电子签章编码数据失败(" + ret + ")");
                log.Error("VerifySESSignature: " + m_errmsg);
                throw new Exception(m_errmsg);
            }
            if (derlen > contentsBytes.Length)//2015-4-17，出现一种情况，返回真实长度，和返回的获取编码Der长度，是差别所提交的CONTENT内容
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("获取电子签章编码数据失败");
                log.Error("VerifySESSignature: " + m_errmsg);
                throw new Exception(m_errmsg);
            }

            IntPtr hSESeal = IntPtr.Zero;
            try
            {
                hSESeal = WeltanoPKISESSealDecode(contentsBytes, derlen);
                if (hSESeal == IntPtr.Zero)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败,无效的电子签章数据格式");
                    log.Error("VerifySESSignature WeltanoPKISESSealDecode: " + m_errmsg);
                    throw new Exception(m_errmsg);
                }

                //获取图章,时间，时间戳、时间戳验证
                GetSESealAttributes(hSESeal);

                //获取图章的摘要算法
                int hashAlgo = GetSESealHashAlgo(hSESeal);


                //图章本身
                //获取签名时间
                IntPtr pTime;
                // The time is fetched again, separately from GetSESealSignTime, because
                // verification takes the raw native string; it is freed right after the verify
                // call.
                ret = WeltanoPKISESSealGetTime(hSESeal, out pTime);
                if (ret != WELTANO_PKI_SUCCESS)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败,获取签章时间失败" + ret);
                    log.Error("VerifySESSignature WeltanoPKISESSealGetTime: " + m_errmsg);
                    throw new Exception(m_errmsg);
                }
                //验证电子签章自身完整性
                ret = WeltanoPKISESSealVerify(hSESeal, pTime);
                WeltanoPKICryptoFreeMemory(pTime); //释放签名时间 
                if (ret != WELTANO_PKI_SUCCESS)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败(" + ret + ")");
                    log.Error("VerifySESSignature WeltanoPKISESSealVerify: " + m_errmsg);
                    return ret;
                }

                //获取签章原文摘要值
                byte[] byteValue = GetSESSealHashData(hSESeal);
                if (byteValue == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败,获取签章的原文摘要值失败");
                    log.Error("VerifySESSignature GetSESSealHashData: " + m_errmsg);
                    throw new Exception(m_errmsg);
                }

                //根据hash算法获取文档摘要值
                byte[] byteValuePDF = GetPDFByteRangeHashData(contentsStream, byteRange, hashAlgo);
                if (byteValuePDF == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败,获取文档的摘要值失败");
                    log.Error("VerifySESSignature GetPDFByteRangeHashData: " + m_errmsg);
                    throw new Exception(m_errmsg);
                }

                //文档完整性比较
                bool bEqual = ByteArraysEqual(byteValuePDF, byteValue);
                if (bEqual == false)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("验证电子签章失败,文档完整性检测失败");
                    log.Error("VerifySESSignature GetPDFByteRangeHashData: " + m_errmsg);
                    // A mismatch returns 0 rather than a native error code, with m_errmsg set to
                    // explain it.
                    return 0;//文件的内容被修改，验证不通过
                }

                log.Error("WeltanoPKISESSealVerify Success : code is " + ret);
                return ret;
            }
            finally
            {
                if (hSESeal != IntPtr.Zero)
                {
                    WeltanoPKISESFreeSeal(hSESeal);
                }
            }
        }


        #endregion

        #region MergeSealConfig
        /// <summary>
        /// Lazily created holder for the merge-seal configuration, shared by all SignatureVerifier
        /// instances in the process.
        /// </summary>
        private static SignatureVerifier.MergeSealVerifierConfig _Singleton = null;

        //合并图章验证配置，从注册表读取是否需要验证
        private class MergeSealVerifierConfig
        {
            /// <summary>
            /// Verification is on by default; only the exact, case-sensitive string "false" turns
            /// it off, so a missing value or "False" keeps it on.
            /// </summary>
            private bool m_bNeedVerfify = true;

            private MergeSealVerifierConfig()
            {
                // Registry.GetValue returns null when the key or value is absent, which keeps the
                // default. A non-string value would make the cast throw.
                string useVerify = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WELTANO\\SealSign", "useVerifyMergeSeal", null);
                if (useVerify == "false")
                {
                    m_bNeedVerfify = false;
                }
            }

            /// <summary>
            /// Built on first use and reused afterwards, so the registry is read once and later
            /// changes are not seen until the process restarts.
            /// </summary>
            public static SignatureVerifier.MergeSealVerifierConfig Get()
            {
                if (_Singleton == null)
                {
                    _Singleton = new SignatureVerifier.MergeSealVerifierConfig();
                }
                return _Singleton;
            }

            public bool IsNeedVerify()
            {
                return m_bNeedVerfify;
            }
        }
        #endregion
    }
}
