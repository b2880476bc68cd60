/*
 * Verifies the digital signatures inside one PDF, loaded from a file path or a byte array through
 * PDFBox, and exposes the details of the last checked signature. A caller first picks the source
 * with SetVerifyPDF or SetVerifyPDFBytes, then counts and names signatures (GetSignaturesCount,
 * GetSignFieldName) and verifies one or all of them at a level from 1 to 4. Verification
 * dispatches on the signature's SubFilter to a PKCS#7 path, a hash-then-PKCS#7 path or an SES seal
 * path, and stores its outcome in shared fields and in a result cache keyed by level, byte range
 * and contents. The getters (GetReason, GetSignName, GetSignDate, GetRevokeStatus and others) only
 * read those fields, so they are meaningful only after a verification call has fetched a
 * signature. The loaded document can also be handed to a SignatureCreator, which then owns it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.form;

using java.util;

namespace TalmeVio
{
    [Guid("B1AB298D-219F-46D3-AEBF-C4F7500FF944"), ProgId("Weltano.SignatureVerifier"), ClassInterface(ClassInterfaceType.None)]
    public partial class SignatureVerifier : ISignatureVerifier, IObjectSafety
    {
        /// <summary>
        /// Holds earlier verification outcomes, looked up by level, ByteRange and the Contents
        /// string, so verifying the same signature again at the same level copies stored fields
        /// instead of redoing the crypto work.
        /// </summary>
        SignatureVerifierCacheManager m_CacheVerifyResults = new SignatureVerifierCacheManager();

        /// <summary>
        /// Values written to m_subFilter_format; GetSignDate uses them to pick the SES time source
        /// instead of the PDF signing date.
        /// </summary>
        int WELTANO_PKI_SES_FORMAT_GMT_0031 = 1;
        int WELTANO_PKI_SES_FORMAT_GBT_38540 = 2;

        /// <summary>
        /// Kept only when SetTimestampVerifyLevel accepts a level from 1 to 4; starts at 2.
        /// </summary>
        public int timeStampVerifyLevel = 2;

        /// <summary>
        /// Starts as an empty document and is replaced by the first load; it is the same object
        /// that Close, the finalizer and the share handover release or give away.
        /// </summary>
        private PDDocument verifyPdf = new PDDocument();//包含签名数据的pdf文档

        public SignatureVerifier()
        {
            log.Info("SignatureVerifier初始化");
            Reset();
        }

        /// <summary>
        /// Releases the loaded document if Close was never called; after a handover verifyPdf is
        /// null and nothing is closed here.
        /// </summary>
        ~SignatureVerifier()
        {
            if (verifyPdf != null)
            {
                verifyPdf.close();
                verifyPdf = null;
                log.Info("SignatureVerifier析构，关闭文件");
                // GetTotalMemory reports bytes, so dividing by 1024 gives KiB and a collection is
                // forced only above 256000 KiB of managed heap.
                if (System.GC.GetTotalMemory(false) / 1024 > 256000)
                {
                    System.GC.Collect();
                }
            }
        }

        /// <summary>
        /// 重置验证状态
        /// </summary>
        private void Reset()
        {
            // Clearing the list and its flag makes the next GetSignaturesCount rescan the document
            // instead of returning the old count.
            m_signatureFieldsLst = null;//签名字段数组
            m_signatureFieldsLst_hasInit = false;

            m_signature = null;//此pdf中， com传来的index的签名
            m_signCertEncode = null;
            m_hashAlgo = null;
            m_hasTimeStamp = false;
            m_timeStampValid = false;
            m_timeStampToken = null;
            m_tsaCertEncode = null;
            m_timeStampTime = null;
            m_hasRevokeInfo = false;
            m_revokeStatus = -1;

            // Cached results are keyed only by ByteRange and Contents, so they are dropped
            // whenever the source changes to keep one document's results from answering for
            // another.
            m_CacheVerifyResults.ClearDatas();
        }

        /// <summary>
        /// Selects a file as the source; the document is not opened here but on the first call that
        /// needs it.
        /// </summary>
        public void SetVerifyPDF(string path, string pwd)
        {
            log.Info("SignatureVerifier,SetVerifyPDF,文件路径" + path);
            this.m_filePath = path;
            this.m_fileAccessPwd = pwd;
            Reset();
            // Forces the next reader to load the new file into verifyPdf; isFile makes
            // VerifySignatureByNum read signed bytes from disk.
            haveLoadPDF = false;
            isFile = true;
            m_revokeVerifyOnline = 0;
        }

        /// <summary>
        /// Selects an in-memory PDF as the source; the array is kept by reference, not copied, and
        /// the whole input is written to the log as Base64.
        /// </summary>
        public void SetVerifyPDFBytes(byte[] pdfIn, string pwd)
        {
            log.Info("SignatureVerifier,SetVerifyPDFBytes,文件base64:" + System.Convert.ToBase64String(pdfIn));
            // Other readers choose the path whenever m_filePath is non-empty, so it is cleared
            // here for the byte array to be used.
            if (!string.IsNullOrEmpty(m_filePath))
            {
                m_filePath = null;
            }
     
            m_fileBytes = pdfIn;
            m_fileAccessPwd = pwd;
            Reset();
            haveLoadPDF = false;
            isFile = false;
            m_revokeVerifyOnline = 0;
        }

        /// <summary>
        /// Closes the document and clears both sources; Reset and the forced collection run only
        /// when a document is still held.
        /// </summary>
        public void Close()
        {
            log.Info("SignatureVerifier Close，关闭文件");
            if (verifyPdf != null)
            {
                verifyPdf.close();
                verifyPdf = null;
                Reset();
                System.GC.Collect();
            }

            // With no path and no bytes, every later load attempt fails its existence check until
            // a new source is set.
            m_fileBytes = null;
            m_filePath = null;

            haveLoadPDF = false;
        }

        //在线验证
        public void setOnlineGetRevInfo(int value)
        {
            // When set to 1 and a successful verification reported online revocation checking,
            // VerifySignatureByNum sets m_revokeStatus to 1; GetRevokeStatus also stops requiring
            // embedded revocation data when this is non-zero.
            this.m_onlineGetRevInfo = value;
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

        /// <summary>
        /// Set by VerifySignatureByNum: 1 when the signature verified, -1 when the result code was
        /// -43 or -44, and 0 otherwise or before any verification.
        /// </summary>
        public int fileIntegrityVerfiy
        {
            get
            {
                return m_fileIntegrityVerfiy;
            }
        }

        /// <summary>
        /// Reset to 0 at the start of every VerifySignatureByNum and by both source setters, then
        /// filled from the verification or the cache.
        /// </summary>
        public int revokeVerifyOnline
        {
            get
            {
                return m_revokeVerifyOnline;
            }
        }

        public int signCertPathBuild
        {
            get
            {
                return m_signCertPathBuild;
            }
        }

        public int tsaCertPathBuild
        {
            get
            {
                return m_tsaCertPathBuild;
            }
        }

        /// <summary>
        /// Is -1 from the start of VerifySignatureByNum until a SubFilter branch is chosen, so -1
        /// also means the last call failed before that point.
        /// </summary>
        public int GetSubFilterFormat()
        {
            return m_subFilter_format;
        }

        public string GetSESealEncode()
        {
            return m_seseal_encode;
        }

        /// <summary>
        /// 当前支持跨页盖章
        /// </summary>
        public bool acrossPageSealSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 当前支持批量盖章
        /// </summary>
        public bool batchSealSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Loads the document if needed, then returns false with m_errmsg set when it has fewer
        /// than 2 pages, is encrypted, or already holds a counted signature; it throws only when no
        /// source exists or loading fails.
        /// </summary>
        private bool SealSupported()
        {
            if (!haveLoadPDF)
            {
                //判断文件是否存在
                if (!File.Exists(m_filePath) && m_fileBytes == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在！");
                    throw new Exception(FormatErrorMsg.ErrorMsg("文档不存在！"));
                }
                if (!string.IsNullOrEmpty(m_filePath))
                {
                    java.io.File verifyPdfFile = new java.io.File(m_filePath);
                    verifyPdf = PDDocument.load(verifyPdfFile, m_fileAccessPwd);
                }
                else
                {
                    verifyPdf = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                }
             
                if (verifyPdf == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载失败！");
                    throw new Exception(FormatErrorMsg.ErrorMsg("PDDocument.load加载失败！"));
                }
                haveLoadPDF = true;
            }
            //判断文档页数
            if (verifyPdf.getPages().getCount() < 2)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("该操作要求文档至少2页。");
                log.Error(m_errmsg);
                return false;
            }
            //判断是否加密
            if (verifyPdf.isEncrypted())
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("当前文档已加密，请移除密码后重新打开再操作！");
                log.Error(m_errmsg);
                return false;
            }
            //判断是否已经包含了电子签章
            if (GetSignaturesCount() > 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("当前文档已存在签章，操作不支持，请重新打开未包含签章文件再操作！");
                log.Error(m_errmsg);
                return false;
            }
          
            // Reached only when all three checks passed; GetSignaturesCount has by then cached its
            // list, so a later count uses the same scan.
            return true;
        }


        /// <summary>
        /// Writes a process-wide static as "host:port", for example "proxy" and 8080 become
        /// "proxy:8080", so it affects every verifier instance.
        /// </summary>
        public void SetProxyConfig(string host, int port)
        {
            UtilTool.m_proxyConfig = host + ":" + Convert.ToString(port);
        }



        /// <summary>
        /// Accepts only 1 to 4; for 0 or 5 it sets m_errmsg, returns false and keeps the previous
        /// level.
        /// </summary>
        public bool SetTimestampVerifyLevel(int level)
        {
            log.Info("SignatureVerifier,SetTimestampVerifyLevel 等级" + level.ToString());

            if (level < 1)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("时间戳验证级别应该在1-4之间.");
                return false;
            }
            else if (level > 4)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("时间戳验证级别应该在1-4之间.");
                return false;
            }
            timeStampVerifyLevel = level;
            return true;
        }

        /// <summary>
        /// 得到签名数量
        /// </summary>
        /// <returns></returns>
        public int GetSignaturesCount()
        {       
            // Once a scan succeeds the cached list answers every later call until Reset; an empty
            // document path returns before the flag is set, so that case rescans each time.
            if(m_signatureFieldsLst_hasInit)
            {
                if (m_signatureFieldsLst == null)
                {
                    return 0;
                }
                return m_signatureFieldsLst.Count;
            }
            else
            {
                m_signatureFieldsLst = null;
                try
                {
                    // Opens the source lazily, preferring the path over the byte array when both
                    // are present, and with the password given to the setter.
                    if (!haveLoadPDF)
                    {
                        //判断文件是否存在
                        if (!File.Exists(m_filePath) && m_fileBytes == null)
                        {
                            m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在！");
                            throw new Exception(FormatErrorMsg.ErrorMsg("文档不存在！"));
                        }
                        if (!string.IsNullOrEmpty(m_filePath))
                        {
                            java.io.File verifyPdfFile = new java.io.File(m_filePath);
                            verifyPdf = PDDocument.load(verifyPdfFile, m_fileAccessPwd);
                        }
                        else
                        {
                            verifyPdf = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                        }
                        if (verifyPdf == null)
                        {
                            m_errmsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载失败！");
                            throw new Exception(FormatErrorMsg.ErrorMsg("PDDocument.load加载失败！"));
                        }
                        haveLoadPDF = true;
                    }

                    PDAcroForm docACroForm = verifyPdf.getDocumentCatalog().getAcroForm();
                    // Without an AcroForm or its field list there is nothing to index; 0 is
                    // returned with m_errmsg set and m_signatureFieldsLst left null.
                    if (docACroForm == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在表单，无法索引到签名！");
                        return 0;
                    }
                    java.util.List fields = docACroForm.getFields();
                    if (fields == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在表单域，无法索引到签名！");
                        return 0;
                    }
                    // The list exists but stays empty when the document has signature fields none
                    // of which qualifies, so callers see a count of 0 rather than null.
                    m_signatureFieldsLst = new List<PDSignatureField>();
                    java.util.List signatureFields = verifyPdf.getSignatureFields();
                    if (signatureFields.size() == 0)
                    {
                        return 0;
                    }

                    // A small table pairs each accepted field's position in PDFBox's list with
                    // ByteRange[1] so the fields can be reordered by that value.
                    DataTable signatureIndexCache = new DataTable();
                    signatureIndexCache.Columns.Add("SignedFieldIndex", typeof(int));
                    signatureIndexCache.Columns.Add("ByteRange1", typeof(ulong));
                    for (int i = 0; i < signatureFields.size(); i++)
                    {
                        PDSignatureField signField = (PDSignatureField)signatureFields.get(i);
                        PDSignature signature = signField.getSignature();
                        if (signature != null)
                        {
                            string filter = signature.getSubFilter();
                            // Only the three PKCS#7 SubFilters, the SM2 CMS one and SES seal
                            // SubFilters are counted; fields with any other SubFilter get no index
                            // and cannot be verified through this class.
                            if (signature != null && (filter == "adbe.pkcs7.detached" || filter == "adbe.pkcs7.sha1" || filter == "adbe.pkcs7.sm3" || filter == "GM.sm2cms.detached") || SESealManager.IsSESealSubFilter(filter))
                            {
                                int[] byteRange = signature.getByteRange();
                                signatureIndexCache.Rows.Add(i, byteRange[1]);
                            }
                        }

                    }
                    // ByteRange[1] is the length of the first signed span, which grows with each
                    // later signature in the file; fields with spans of 5000 and 1200 become
                    // indexes 2 and 1.
                    signatureIndexCache.DefaultView.Sort = "ByteRange1 ASC";
                    signatureIndexCache = signatureIndexCache.DefaultView.ToTable();
                    foreach (DataRow dr in signatureIndexCache.Rows)
                    {
                        PDSignatureField signField = (PDSignatureField)signatureFields.get(Convert.ToInt32(dr["SignedFieldIndex"]));
                        m_signatureFieldsLst.Add(signField);
                    }
                    log.Info("SignatureVerifier,GetSignaturesCount\t" + m_signatureFieldsLst.Count.ToString());
                    // Marked as built only after the sorted list is filled, so an exception during
                    // the scan leaves the next call to try again.
                    m_signatureFieldsLst_hasInit = true;
                    return m_signatureFieldsLst.Count;
                }
                catch (Exception e)
                {
                    // Any failure is recorded in m_errmsg, logged and rethrown with the same
                    // formatted message, so callers must catch it.
                    m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                    log.Error("SignatureVerifier,GetSignaturesCount" + m_errmsg);
                    throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
                }
            }
   
        }

        /// <summary>
        /// 得到第num个签名的签名域名称
        /// </summary>
        /// <param name="fieldNum"></param>
        /// <returns></returns>
        public string GetSignFieldName(int fieldNum)
        {
            log.Info("SignatureVerifier,GetSignFieldName");

            try
            {
                // A null list means no scan has run yet, so the count is built first to give the
                // index a list to work on.
                if (m_signatureFieldsLst == null)
                {
                    GetSignaturesCount();
                }
                // Indexes are 1-based: fieldNum 1 reads list element 0, and 0 or anything above
                // the count throws after setting m_errmsg.
                if (fieldNum > m_signatureFieldsLst.Count || fieldNum < 1)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("错误的参数fieldNum，索引溢出！");
                    log.Error("SignatureVerifier,GetSignFieldName" + m_errmsg);
                    throw new Exception(m_errmsg);
                }
                log.Info("SignatureVerifier,GetSignFieldName结束返回" + m_signatureFieldsLst[fieldNum - 1].getPartialName());
                return m_signatureFieldsLst[fieldNum - 1].getPartialName();
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,GetSignFieldName" + m_errmsg);
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        /// <summary>
        /// Reads the whole stream in one call and rewinds it, so the caller can read the same
        /// stream again from the start.
        /// </summary>
        internal byte[] StreamToBytes(Stream sourceStream)
        {
            byte[] outBytes = new byte[sourceStream.Length];
            sourceStream.Read(outBytes, 0, outBytes.Length);
            sourceStream.Seek(0, SeekOrigin.Begin);
            return outBytes;
        }

        /// <summary>
        /// 得到签名时pdf文档原文
        /// </summary>
        /// <param name="fieldNum"></param>
        /// <returns></returns>
        public byte[] getPDFbeforeSign(int fieldNum)
        {
            // Returns the leading bytes of the file that precede the signature at fieldNum, found
            // by searching backwards from the second signed span; null means out of range, a bad
            // ByteRange, no marker found or an error, with m_errmsg explaining the first cases.
            log.Info("SignatureVerifier,getPDFbeforeSign开始" );
            int numSignatures = GetSignaturesCount();
            // The count call also loads the document and builds the sorted list used below, so it
            // must come before indexing.
            if (fieldNum > numSignatures)
            {
                m_errmsg = "索引数:" + fieldNum + "比实际签名数要大";
                return null;
            }
            if (fieldNum < 1)
            {
                m_errmsg = "索引数:" + fieldNum + "必须大于0";
                return null;
            }
            m_errmsg = "";
            // The chosen signature is stored in m_signature, so getters such as GetReason
            // afterwards describe this signature.
            m_signature = null;
           
            try
            {
                PDSignatureField signField = m_signatureFieldsLst[fieldNum - 1];
                if (signField == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("signatureFieldsLst调用失败！");
                    log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                    return null;
                }
                m_signature = signField.getSignature();
                if (m_signature == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("getSignature调用失败！");
                    log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                    return null;
                }
                int[] byteRange = m_signature.getByteRange();
                if (byteRange == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("PDSignature.getByteRange调用失败！");
                    log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                    return null;
                }
                // A usable ByteRange has exactly four numbers: start and length of the span before
                // Contents, then start and length of the span after it.
                if (byteRange.Length != 4)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("PDSignature.getByteRange, ByteRange不是有效的！");
                    log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                    return null;
                }
                long sumLength = byteRange[1] + byteRange[3];
                byte[] pBytes = new byte[sumLength];
                Stream contentsStream = null;
                try
                {
                    // Unlike VerifySignatureByNum, this picks the source by whether a path is set,
                    // not by isFile.
                    if (!string.IsNullOrEmpty(m_filePath))
                    {
                        contentsStream = new FileStream(m_filePath, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        contentsStream = new MemoryStream(m_fileBytes);
                    }
                    // The whole file is held in memory because the search below indexes bytes by
                    // absolute offset.
                    byte[] contentsBytes = StreamToBytes(contentsStream);

                    int offsetTag = 0;
                    int pdbtagEndIndex = 0;
                    int start_pos = byteRange[2];
                    // A negative start means no valid second span, so no prefix can be cut.
                    if (start_pos < 0)
                    {
                        start_pos = 0;
                        return null;
                    }
                    // The five bytes are compared from last to first while walking down from the
                    // second span's start, so the nearest match before the signature wins.
                    byte[] eofMarker = { 0x25, 0x25, 0x45, 0x4F, 0x46 };
                    offsetTag = start_pos;
                    for (; offsetTag - 2 > 0; offsetTag--)
                    {
                        if (eofMarker[4] == contentsBytes[offsetTag] && eofMarker[3] == contentsBytes[offsetTag - 1] && eofMarker[2] == contentsBytes[offsetTag - 2] && eofMarker[1] == contentsBytes[offsetTag - 3] && eofMarker[0] == contentsBytes[offsetTag - 4])
                        {
                            pdbtagEndIndex = offsetTag;//这里是%%EOF标签的末尾
                            break;
                        }
                    }
                    // After the marker, scanning forward to the first ASCII digit from 1 to 9
                    // before the second span moves the cut past the end-of-line bytes; with the
                    // marker ending at offset 1000 and a digit at 1002, the first 1002 bytes are
                    // returned.
                    while (pdbtagEndIndex > 0 && offsetTag < start_pos)
                    {
                        //寻找\n后面紧挨着的，4-20内的数字，也就是pdf文档在签章之前的读取大小的位置
                        if (contentsBytes[offsetTag] > 0x30 && contentsBytes[offsetTag] <= 0x39)
                        {
                            pdbtagEndIndex = offsetTag;
                            break;
                        }
                        offsetTag++;
                    }

                    // A zero index means the marker was never found, so the method falls through
                    // to the final null.
                    if (pdbtagEndIndex > 0)
                    {
                        byte[] pResult = new byte[pdbtagEndIndex];
                        System.Array.Copy(contentsBytes, pResult, pdbtagEndIndex);//获取前半部分文档在签章之前的数据
                        return pResult;
                    }
                }
                catch (Exception e)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                    log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                    return null;
                }
                finally
                {
                    // The stream is closed on every exit from the inner block, including the early
                    // returns and the normal return of the prefix.
                    if (contentsStream != null)
                    {
                        contentsStream.Close();
                        contentsStream = null;
                    }
                    if (pBytes != null)
                    {
                        pBytes = null;
                    }
                }
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,getPDFbeforeSign " + m_errmsg);
                return null;
            }
            // Reached when the marker search found nothing before the second span.
            log.Error("SignatureVerifier,getPDFbeforeSign 返回null");
            return null;
        }

        /// <summary>
        /// 验证pdf中第num个签名，返回验证结果
        /// </summary>
        /// <param name="fieldNum">签名索引数</param>
        /// <param name="level">验证级别:1-4</param>
        /// <returns></returns>
        public int VerifySignatureByNum(int fieldNum, int level)
        {
            // Verifies the signature at the 1-based fieldNum at the given level and returns 1 on
            // success or 0 on any failure, with m_errmsg holding the reason and the status fields
            // describing the result.
            log.Info("SignatureVerifier,VerifySignatureByNum开始fieldNum:" + fieldNum.ToString() +"level:" + level.ToString());
            m_errmsg = "";
         
            // All per-signature outputs are cleared first so a failure before verification never
            // leaves values from the previous signature.
            m_signature = null;
            m_fileIntegrityVerfiy = 0;
            m_revokeVerifyOnline = 0;
            m_signCertPathBuild = 0;
            m_tsaCertPathBuild = 0;
            m_subFilter_format = -1;

            // Same 256000 KiB heap threshold as the finalizer, checked before each verification.
            if (System.GC.GetTotalMemory(false) / 1024 > 256000)
            {
                System.GC.Collect();
            }

            //判断索引是否越界
            int numSignatures = GetSignaturesCount();
            // GetSignaturesCount loads the document and builds the sorted list, so the index check
            // and the list lookup below use the same ordering.
            if (fieldNum > numSignatures || fieldNum < 1)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("验证索引越界");
                log.Error("SignatureVerifier,VerifySignatureByNum," + m_errmsg);
                return 0;
            }

            int rv = 0;
            try
            {
                //1:加载文件->获取签名对象m_signature
                if (!haveLoadPDF)
                {
                    //判断文件是否存在
                    if (!File.Exists(m_filePath) && m_fileBytes == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("源文件不存在");
                        return 0;
                    }
                    if (!string.IsNullOrEmpty(m_filePath))
                    {
                        java.io.File verifyPdfFile = new java.io.File(m_filePath);
                        verifyPdf = PDDocument.load(verifyPdfFile, m_fileAccessPwd);
                    }
                    else
                    {
                        verifyPdf = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                    }
                  
                    if (verifyPdf == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("文档加载失败！");
                        return 0;
                    }
                    haveLoadPDF = true;
                    log.Info("SignatureVerifier,VerifySignatureByNum,文档加载成功");
                }

                // m_signatureFieldsLst is already built by the count call above, which also loaded
                // the document.
                PDSignatureField signField = m_signatureFieldsLst[fieldNum - 1];
                if (signField == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("获取签名域信息失败！");
                    log.Error("SignatureVerifier,VerifySignatureByNum " + m_errmsg);
                    return 0;
                }

                m_signature = signField.getSignature();
                COSDictionary sigDict = m_signature.getCOSObject();
                // The Contents string is both the signature blob and part of the cache key,
                // together with ByteRange and the level.
                COSString contents = (COSString)sigDict.getDictionaryObject(COSName.CONTENTS);
                int[] byteRange = m_signature.getByteRange();
                if (byteRange == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("获取待签名的数据失败！");
                    log.Error("SignatureVerifier,VerifySignatureByNum," + m_errmsg);
                    return 0;
                }
                if (byteRange.Length != 4)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("PDSignature.getByteRange, ByteRange不是有效的！");
                    log.Error("SignatureVerifier,VerifySignatureByNum," + m_errmsg);
                    return 0;
                }

                // Total length of both signed spans; for ByteRange [0, 840, 960, 240] it is 1080,
                // and only the SHA-1 branch uses it.
                long sumLength = byteRange[1] + byteRange[3];
                Stream contentsStream = null;
                try
                {
                    // The stream source follows isFile as set by the last source setter, not
                    // whether m_filePath is currently set.
                    if (isFile)
                    {
                        contentsStream = new FileStream(m_filePath, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        contentsStream = new MemoryStream(m_fileBytes);
                    }
                }
                catch (Exception e)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                    log.Error("SignatureVerifier,VerifySignatureByNum," + m_errmsg);
                    return 0;
                }
                string strSubFilter = m_signature.getSubFilter();

                if (!string.IsNullOrEmpty(strSubFilter))
                {
                    // These three SubFilters go through VerifyPKCS7FromStream, with a level-1 pass
                    // first to settle file integrity, then an optional pass at the requested
                    // level.
                    if (strSubFilter.Equals("adbe.pkcs7.sm3") || strSubFilter.Equals("adbe.pkcs7.detached") || strSubFilter.Equals("GM.sm2cms.detached"))
                    {
                        m_subFilter_format = WELTANO_PKI_SES_FORMAT_SIGNEDDATA;
                        log.Info("SignatureVerifier,VerifySignatureByNum,adbe.pkcs7.detached");
                        m_fileIntegrityVerfiy = 0;

                        bool bMergeSeal = false;
                        string strAttrJson = "";
                        // A level-1 cache hit restores every status field and the stored result
                        // code, so the crypto work is skipped.
                        SignatureFieldVerifyItemCache searchItem = m_CacheVerifyResults.CheckHitCache(1, byteRange, contents);
                        if (searchItem != null)
                        {
                            m_fileIntegrityVerfiy = searchItem.m_fileIntegrityVerfiy;
                            m_revokeVerifyOnline = searchItem.m_revokeVerifyOnline;
                            m_signCertPathBuild = searchItem.m_signCertPathBuild;
                            m_signCertCARevokeStatus = searchItem.m_signCertCARevokeStatus;
                            m_tsaCertPathBuild = searchItem.m_tsaCertPathBuild;
                            m_tsaCertRevokeStatus = searchItem.m_tsaCertRevokeStatus;
                            m_tsaCertCARevokeStatus = searchItem.m_tsaCertCARevokeStatus;
                            m_ocspCertPathBuild = searchItem.m_ocspCertPathBuild;
                            m_ocspCertReoveStatus = searchItem.m_ocspCertReoveStatus;
                            m_seseal_encode = searchItem.m_seseal_encode;
                            m_subFilter_format = searchItem.m_subFilter_format;
      
                            m_seseal_signtime = searchItem.m_seseal_signtime;

                            rv = searchItem.m_verifyRes;
                            TakeAttributes(searchItem);

                            bMergeSeal = searchItem.m_bMergeSeal;
                            strAttrJson = searchItem.m_MergeSealAttrJson;
                            // Merged-seal details are not trusted from the cache; they are checked
                            // again against this field and this document, turning a pass into -44
                            // when they fail.
                            if (bMergeSeal)
                            {
                                //验证合并的章
                                bool bMergerSealVerify = verifyMergeSealInfo(strAttrJson, signField, verifyPdf);
                                if (bMergerSealVerify == false)
                                {
                                    rv = -44;//合并图章验证不通过
                                }
                            }
                        }
                        else
                        {
                            bool bSetToCache = true;
                            // VerifyPKCS7FromStream reports through its out parameters whether the
                            // result may be cached, so outcomes caused by exceptions are
                            // recomputed on the next call.
                            rv = VerifyPKCS7FromStream(contentsStream, byteRange, contents, 1, signField, verifyPdf, out strAttrJson, out bMergeSeal, out bSetToCache);
                            if (bSetToCache)//如果是异常输出，结果不会被保存
                            {
                                KeepAttributes(m_CacheVerifyResults.AddCacheItem(rv, 1, byteRange, contents, m_fileIntegrityVerfiy, m_revokeVerifyOnline, m_signCertPathBuild, m_signCertCARevokeStatus, m_tsaCertPathBuild, m_tsaCertRevokeStatus, m_tsaCertCARevokeStatus, m_ocspCertPathBuild, m_ocspCertReoveStatus, m_ocspCertCAReoveStatus, m_seseal_encode, m_subFilter_format, m_seseal_signtime, bMergeSeal, strAttrJson));
                            }
                            
                        }

                        // The integrity flag is decided from the level-1 result, before the higher
                        // level can replace rv.
                        if (rv == -43 || rv == -44)//文档完整性或合并图章检查不通过
                        {
                            m_fileIntegrityVerfiy = -1;
                        }
                        if (rv == WELTANO_PKI_SUCCESS)
                        {
                            m_fileIntegrityVerfiy = 1;
                        }

                        //只取查最高级的结果集，保证查到一级就必定有下级的结果集，不会漏数据
                        if (level > 1)
                        {
                            // For level 2 to 4 only the entry for that exact level is looked up;
                            // on a hit its fields overwrite everything the level-1 pass set,
                            // including rv and the integrity flag.
                            searchItem = m_CacheVerifyResults.CheckHitCache(level, byteRange, contents);
                            if (searchItem != null)
                            {
                                m_fileIntegrityVerfiy = searchItem.m_fileIntegrityVerfiy;
                                m_revokeVerifyOnline = searchItem.m_revokeVerifyOnline;
                                m_signCertPathBuild = searchItem.m_signCertPathBuild;
                                m_signCertCARevokeStatus = searchItem.m_signCertCARevokeStatus;
                                m_tsaCertPathBuild = searchItem.m_tsaCertPathBuild;
                                m_tsaCertRevokeStatus = searchItem.m_tsaCertRevokeStatus;
                                m_tsaCertCARevokeStatus = searchItem.m_tsaCertCARevokeStatus;
                                m_ocspCertPathBuild = searchItem.m_ocspCertPathBuild;
                                m_ocspCertReoveStatus = searchItem.m_ocspCertReoveStatus;
                                m_seseal_encode = searchItem.m_seseal_encode;
                                m_subFilter_format = searchItem.m_subFilter_format;
                                m_seseal_signtime = searchItem.m_seseal_signtime;
                                rv = searchItem.m_verifyRes;
                                TakeAttributes(searchItem);

                                bMergeSeal = searchItem.m_bMergeSeal;
                                strAttrJson = searchItem.m_MergeSealAttrJson;
                                if (bMergeSeal)
                                {
                                    //验证合并的章
                                    bool bMergerSealVerify = verifyMergeSealInfo(strAttrJson, signField, verifyPdf);
                                    if (bMergerSealVerify == false)
                                    {
                                        rv = -44;//合并图章验证不通过
                                    }
                                }
                                
                            }
                            else
                            {
                                bool bSetToCache = true;
                                // A miss reruns verification at the requested level on the same
                                // stream and caches the result unless the call asked not to.
                                rv = VerifyPKCS7FromStream(contentsStream, byteRange, contents, level, signField, verifyPdf, out strAttrJson, out bMergeSeal, out bSetToCache);
                                if (bSetToCache)//如果是异常输出，结果不会被保存
                                {
                                    KeepAttributes(m_CacheVerifyResults.AddCacheItem(rv, level, byteRange, contents, m_fileIntegrityVerfiy, m_revokeVerifyOnline, m_signCertPathBuild, m_signCertCARevokeStatus, m_tsaCertPathBuild, m_tsaCertRevokeStatus, m_tsaCertCARevokeStatus, m_ocspCertPathBuild, m_ocspCertReoveStatus, m_ocspCertCAReoveStatus, m_seseal_encode, m_subFilter_format, m_seseal_signtime, bMergeSeal, strAttrJson));
                                }
                            }
                          
                        }
                        if (contentsStream != null)
                        {
                            contentsStream.Close();
                        }
                       
                    }
                    else if (strSubFilter.Equals("adbe.pkcs7.sha1"))
                    {
                        m_subFilter_format = WELTANO_PKI_SES_FORMAT_SIGNEDDATA;

                        log.Info("SignatureVerifier,VerifySignatureByNum,adbe.pkcs7.sha1");
                        // ByteRange[0] and [1] give offset and length of the first span, [2] and
                        // [3] those of the second; both are read into one buffer, the second
                        // placed right after the first, to form exactly the signed bytes.
                        byte[] signedBytes = new byte[sumLength];
                        contentsStream.Seek(byteRange[0], SeekOrigin.Begin);
                        contentsStream.Read(signedBytes, 0, byteRange[1]);
                        contentsStream.Seek(byteRange[2], SeekOrigin.Begin);
                        contentsStream.Read(signedBytes, byteRange[1], byteRange[3]);
                        contentsStream.Close();

                        IntPtr hashValue = IntPtr.Zero;
                        int hashValueLen = 0;
                        int retVal;
                        // Hashes the signed bytes through the native library; the digest comes
                        // back as an unmanaged pointer and length.
                        retVal = WeltanoPKICryptoHash(8192, signedBytes, signedBytes.Length, out hashValue, out hashValueLen);
                        if (WELTANO_PKI_SUCCESS != retVal)
                        {
                            m_errmsg = FormatErrorMsg.ErrorMsg("CryptoHash签名失败！");
                            log.Error("SignatureVerifier,VerifySignatureByNum" + m_errmsg);
                            return 0;
                        }
                        // The digest is copied byte by byte into a managed array so it can be
                        // logged and passed to VerifyPKCS7.
                        byte[] hashByteValue = new byte[hashValueLen];
                        for (int i = 0; i < hashValueLen; i++)
                        {
                            hashByteValue[i] = Marshal.ReadByte(hashValue, i);
                        }
                        log.Info("SignatureVerifier,VerifySignatureByNum,adbe.pkcs7.sha1hash:" + Convert.ToBase64String(hashByteValue));
                        m_fileIntegrityVerfiy = 0;
                        // Level 1 is run first only to set the integrity flag; the result at the
                        // requested level then decides the return value, and this branch does not
                        // use the cache.
                        rv = VerifyPKCS7(hashByteValue, contents, 1);
                        if (rv == -43 || rv == -44)//文档完整性或合并图章检查不通过
                        {
                            m_fileIntegrityVerfiy = -1;
                        }
                        if (rv == WELTANO_PKI_SUCCESS)
                        {
                            m_fileIntegrityVerfiy = 1;
                        }
                        rv = VerifyPKCS7(hashByteValue, contents, level);
                    }
                    else if (SESealManager.IsSESealSubFilter(strSubFilter))
                    {
                        // SES seals use one cache lookup at the requested level and no separate
                        // level-1 pass, and they are always cached with no merged-seal data.
                        m_subFilter_format = WELTANO_PKI_SES_FORMAT_GBT_38540;

                        m_fileIntegrityVerfiy = 0;

                        SignatureFieldVerifyItemCache searchItem = m_CacheVerifyResults.CheckHitCache(level, byteRange, contents);
                        if (searchItem != null)
                        {
                            m_fileIntegrityVerfiy = searchItem.m_fileIntegrityVerfiy;
                            m_revokeVerifyOnline = searchItem.m_revokeVerifyOnline;
                            m_signCertPathBuild = searchItem.m_signCertPathBuild;
                            m_signCertCARevokeStatus = searchItem.m_signCertCARevokeStatus;
                            m_tsaCertPathBuild = searchItem.m_tsaCertPathBuild;
                            m_tsaCertRevokeStatus = searchItem.m_tsaCertRevokeStatus;
                            m_tsaCertCARevokeStatus = searchItem.m_tsaCertCARevokeStatus;
                            m_ocspCertPathBuild = searchItem.m_ocspCertPathBuild;
                            m_ocspCertReoveStatus = searchItem.m_ocspCertReoveStatus;
                            m_seseal_encode = searchItem.m_seseal_encode;
                            m_subFilter_format = searchItem.m_subFilter_format;
                            m_seseal_signtime = searchItem.m_seseal_signtime;
                            rv = searchItem.m_verifyRes;
                            TakeAttributes(searchItem);
                        }
                        else
                        {
                            log.Info("SignatureVerifier,VerifySignatureByNum, IsSESealSubFilter " + strSubFilter);
                            rv = VerifySESSignature(contentsStream, byteRange, contents, level);
                            KeepAttributes(m_CacheVerifyResults.AddCacheItem(rv, level, byteRange, contents, m_fileIntegrityVerfiy, m_revokeVerifyOnline, m_signCertPathBuild, m_signCertCARevokeStatus, m_tsaCertPathBuild, m_tsaCertRevokeStatus, m_tsaCertCARevokeStatus, m_ocspCertPathBuild, m_ocspCertReoveStatus, m_ocspCertCAReoveStatus, m_seseal_encode, m_subFilter_format, m_seseal_signtime, false, ""));
                        }

                        // Only success changes the integrity flag here; any other SES result
                        // leaves it at its restored or initial value.
                        if (rv == WELTANO_PKI_SUCCESS)
                        {
                            m_fileIntegrityVerfiy = 1;
                        }
                    }
                    else
                    {
                        // Unrecognised SubFilters are rejected, though GetSignaturesCount only
                        // counts fields whose SubFilter it accepted.
                        m_errmsg = FormatErrorMsg.ErrorMsg("不支持的签名格式：" + strSubFilter);
                        log.Error("SignatureVerifier,VerifySignatureByNum" + m_errmsg);
                        return 0;
                    }
                    // Any code other than WELTANO_PKI_SUCCESS becomes 0 for the caller; the raw
                    // code appears only inside m_errmsg.
                    if (rv == WELTANO_PKI_SUCCESS)
                    {
                        log.Info("SignatureVerifier,VerifySignatureByNum,验证成功");
                        if (m_onlineGetRevInfo == 1 && m_revokeVerifyOnline == 1)
                        {
                            m_revokeStatus = 1;
                        }
                        return 1;
                    }
                    else
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("验证签名失败(" + rv + ")");
                        log.Error("SignatureVerifier,VerifySignatureByNum" + m_errmsg);
                        return 0;
                    }
                }
                else//此签名格式未知，只能返回错误
                {
                    // A signature with no SubFilter cannot be dispatched to any verifier.
                    m_errmsg = FormatErrorMsg.ErrorMsg("签名格式未知，无法进行验证！");
                    log.Error("SignatureVerifier,VerifySignatureByNum" + m_errmsg);
                    return 0;
                }
            }
            catch (Exception e)
            {
                // Exceptions, including those from GetSignaturesCount, are turned into a 0 result
                // with the message kept in m_errmsg.
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,VerifySignatureByNum" + m_errmsg);
                return 0;
            }
        }

        /// <summary>
        /// 验证所有签名，所有签名都验证成功，才返回成功
        /// </summary>
        public int VerifyAllSignatures(int level)
        {
            // Verifies each signature in sorted order and stops at the first that does not return
            // 1, returning -1; a document with no counted signatures returns 1 because the loop
            // never runs.
            log.Info("SignatureVerifier,VerifyAllSignatures开始");

            try
            {
                int verifyResult = 0;
                int numSignatures = GetSignaturesCount();
                for (int i = 1; i <= numSignatures; i++)
                {
                    // The field name is fetched only for the log line; the state left afterwards
                    // is that of the last signature verified.
                    string signFieldName = GetSignFieldName(i);
                    log.Info("SignatureVerifier,VerifyAllSignatures,signFieldName:" + signFieldName + "\t验证第几个" + i + "\tlevel:" + level);
                    verifyResult = VerifySignatureByNum(i, level);
                    if (1 != verifyResult)
                    {
                        log.Error("SignatureVerifier,VerifyAllSignatures验证失败");
                        return -1;
                    }
                }
                log.Info("SignatureVerifier,VerifyAllSignatures验证成功");
                return 1;//验证成功
            }
            catch (Exception e)
            {
                log.Error("SignatureVerifier,VerifyAllSignatures失败" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Reads the signature picked by the last VerifySignatureByNum or getPDFbeforeSign call;
        /// that pick happens before verification, so it is available even when verification failed.
        /// </summary>
        public string GetReason()
        {
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                return m_signature.getReason();
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }
        /// <summary>
        /// Same precondition as GetReason, but the message is also stored in m_errmsg and logged.
        /// </summary>
        public string GetLocation()
        {
            try
            {
                if (m_signature == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！");
                    log.Error("SignatureVerifier,GetLocation" + m_errmsg);
                    throw new Exception(m_errmsg);
                }
                return m_signature.getLocation();
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,GetLocation" + m_errmsg);
                throw new Exception(m_errmsg);
            }
        }
        /// <summary>
        /// Returns whatever the verification code stored; Reset makes it null.
        /// </summary>
        public string GetHashAlgorithm()
        {
            try
            {
                return m_hashAlgo;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        /// <summary>
        /// Result code that the native calls and verification routines return on success.
        /// </summary>
        private static int WELTANO_PKI_SUCCESS = 1;
        /// <summary>
        /// Wraps the native attribute read: null on a non-success code, otherwise the UTF-8 text,
        /// with the native buffer freed in finally even when decoding throws.
        /// </summary>
        private string WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId)
        {
            IntPtr value;
            int ret = WeltanoPKICertGetCertStringAttribute(hCert, attrId, out value);
            if (ret != WELTANO_PKI_SUCCESS)
            {
                return null;
            }
            try
            {
                string strValue = GetUtf8String(value);
                return strValue;
            }
            finally
            {
                WeltanoPKICryptoFreeMemory(value);
            }
        }
        /// <summary>
        /// Prefers the name stored in the signature dictionary and falls back to the signer name
        /// read from the signer certificate kept by verification; an empty string means neither
        /// source gave a name.
        /// </summary>
        public string GetSignName()
        {
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                string name = m_signature.getName();
                if (name != null && name.Length > 0)
                {
                    return name;
                }
                //如果签名属性没有，则从签名证书里面获取
                if (m_signCertEncode == null || m_signCertEncode.Length <= 0)
                {
                    return "";
                }
                const int WELTANO_PKI_CERT_ATTR_SIGNER_NAME = 16;// 签名者名称

                // m_signCertEncode is a Base64 string, and its UTF-8 bytes are what the native
                // certificate constructor is given.
                byte[] byteBase64Cert = System.Text.Encoding.UTF8.GetBytes(m_signCertEncode);
                if (byteBase64Cert == null)
                {
                    return "";
                }
                IntPtr hCert = WeltanoPKICertNewCert(byteBase64Cert, byteBase64Cert.Length);
                if (hCert == IntPtr.Zero)
                {
                    return "";
                }
                string strSignName = WeltanoPKICertGetCertStringAttribute(hCert, WELTANO_PKI_CERT_ATTR_SIGNER_NAME);
                // The native handle is freed right after the attribute is read, whether or not a
                // name was found.
                WeltanoPKICertFreeCert(hCert);
                if (strSignName == null)
                {
                    return "";
                }
                return strSignName;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取签名者证书的BASE-64编码内容
        public string GetSignCert()
        {
            try
            {
                return m_signCertEncode;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取签名日期，该签名日期为签名时本地计算机的系统默认时间
        public string GetSignDate(string format)
        {
            // Picks the time source by the format the last verification detected; any other value,
            // including -1, gives an empty string.
            try
            {
                if (m_subFilter_format == WELTANO_PKI_SES_FORMAT_SIGNEDDATA)
                {
                    if (m_signature == null)
                    {
                        return "";
                    }
                    Calendar calendar = m_signature.getSignDate();
                    if (calendar == null)
                    {
                        return "";
                    }
                    //format: "yyyy-MM-dd HH:mm:ss"
                    java.text.SimpleDateFormat dateFormat = new java.text.SimpleDateFormat(format);
                    // In this branch the format string is a Java SimpleDateFormat pattern, while
                    // the SES branch below hands the same argument to .NET DateTime.ToString, and
                    // the two pattern languages differ for some letters.
                    String strDate = dateFormat.format(calendar.getTime());
                    return strDate;
                }
                else if (m_subFilter_format == WELTANO_PKI_SES_FORMAT_GMT_0031 || m_subFilter_format == WELTANO_PKI_SES_FORMAT_GBT_38540)
                {
                    //自定义结构，在接口中已经处理了时区
                    if (m_seseal_signtime == DateTime.MinValue)
                    {
                        // MinValue marks that the SES verification stored no signing time.
                        return "";
                    }

                    //这里应该是国密回来的时间，是UTC-8 。所以这里要获取本机的时间与UTC-8的时间差
                    TimeZoneInfo localZone = TimeZoneInfo.Local;
                    DateTime now = DateTime.Now;
                    TimeSpan localZoneOffset = localZone.GetUtcOffset(now);

                    // Adds the local offset from UTC at the current moment; with an offset of +8
                    // hours a stored 02:00 is returned as 10:00.
                    DateTime signTimeLocal = m_seseal_signtime.Add(localZoneOffset);

                    return signTimeLocal.ToString(format);

                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }
        //如果签名包含内嵌的时间戳, 则返回TRUE，否则返回FALSE
        public bool hasTimestamp()
        {
            // Reports the flag set by verification; it throws instead of returning false when no
            // signature has been picked.
            try
            {
                if (m_signature == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！");
                    log.Error("SignatureVerifier,hasTimestamp " + m_errmsg);
                    throw new Exception(m_errmsg);
                }
                return m_hasTimeStamp;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //如果签名的时间戳签名值有效，也就是所签名的原文没有被修改，则返回TRUE，否则返回FALSE
        public bool IsTimestampValid()
        {
            // Reports the timestamp check made by verification; GetTimestampDate and
            // GetTimestampToken both require this to be true.
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                return m_timeStampValid;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取签名时间戳的签名日期，该签名日期为签名时本地计算机的系统默认时间
        public string GetTimestampDate(string format)
        {
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                if (!m_timeStampValid)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！签名时间戳未被验证，因此无法获取其签名日期信息！"));
                }
                //这里应该是国密回来的时间，是UTC-8 。所以这里要获取本机的时间与UTC-8的时间差
                TimeZoneInfo localZone = TimeZoneInfo.Local;
                DateTime now = DateTime.Now;
                TimeSpan localZoneOffset = localZone.GetUtcOffset(now);

                // Shifted by the local offset the same way as in GetSignDate; a null time throws,
                // which the catch rethrows with its message.
                DateTime signTimeLocal = m_timeStampTime.Value.Add(localZoneOffset);

                return signTimeLocal.ToString(format);
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取签名时间戳的BASE-64编码
        public string GetTimestampToken()
        {
            // Returns the token string stored by verification, only after the timestamp was found
            // valid.
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                if (!m_timeStampValid)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！签名时间戳未被验证，因此无法获取其时间戳Token信息！"));
                }
                return m_timeStampToken;
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取时间戳签名者证书的BASE-64编码内容
        public string GetTimeStampSignCert()
        {
            // Unlike the other getters this has no precondition and returns null after Reset.
            return m_tsaCertEncode;
        }

        //获取OCSP的BASE-64编码
        public string GetOCSP()
        {
            try
            {
                throw new Exception(FormatErrorMsg.ErrorMsg("GetOCSP未实现！"));
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取CRL的数量
        public int GetCRLCount()
        {
            try
            {
                throw new Exception(FormatErrorMsg.ErrorMsg("GetCRL未实现！"));
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取指定序号CRL的BASE-64编码
        public string GetCRL(int num)
        {
            try
            {
                throw new Exception(FormatErrorMsg.ErrorMsg("GetCRL未实现！"));
            }
            catch (Exception e)
            {
                throw new Exception(FormatErrorMsg.ErrorMsg(e.Message));
            }
        }

        //获取吊销信息中的状态信息，
        //1 吊销检查成功 2证书已被吊销 3证书状态未知
        //-1 其他错误
        public int GetRevokeStatus()
        {
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                // Throws when verification found no embedded revocation data and online fetching
                // is off; otherwise returns the stored status, which Reset sets to -1.
                if (!m_hasRevokeInfo && m_onlineGetRevInfo == 0)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！签名不包含吊销信息！"));
                }
                log.Info("SignatureVerifier,hasRevokeInfo，revokeStatus" + m_revokeStatus);
                return m_revokeStatus;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,hasRevokeInfo " + m_errmsg);
                throw new Exception(m_errmsg);
            }
        }

        //检查吊销信息中是否包含吊销数据
        public bool hasRevokeInfo()
        {
            // Returns the flag set by verification; Reset makes it false.
            try
            {
                if (m_signature == null)
                {
                    throw new Exception(FormatErrorMsg.ErrorMsg("获取签名信息失败！需要在调用VerifySignatureBy*函数成功后再获取！"));
                }
                log.Info("SignatureVerifier,hasRevokeInfo，是否包含吊销信息:" + m_hasRevokeInfo);
                return m_hasRevokeInfo;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error("SignatureVerifier,hasRevokeInfo " + m_errmsg);
                throw new Exception(m_errmsg);
            }
        }

        /// <summary>
        /// Fills both out values with fixed constants whatever interface is asked about.
        /// </summary>
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;//告诉JAVASCRIPT脚本，此COM对象安全
            pdwEnabledOptions = 2;//告诉JAVASCRIPT脚本，此COM对象安全
        }
        /// <summary>
        /// Accepts and ignores any options the host sets.
        /// </summary>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }
        #region error
        /// <summary>
        /// Last error text; most methods write it before returning a failure value or throwing, and
        /// a few clear it at the start of a call.
        /// </summary>
        string m_errmsg = null;
        //获取错误信息
        public string GetErrorMsg()
        {
            return m_errmsg;
        }
        #endregion

        /// <summary>
        /// Forwards to the process-wide instance from SignedDataTransform.Get, so the setting
        /// applies to every verifier.
        /// </summary>
        public void SetUseSignedDataStandardTransform(bool bUse)
        {
            SignedDataTransform.Get().SetUseSignedDataStandardTransform(bUse);
        }

        /// <summary>
        /// Loads the document if needed and delegates field inspection to a new SignatureDetector
        /// over that document; load failures throw.
        /// </summary>
        public ISignatureFieldInfo GetSignatureFieldInfo()
        {
            if (!haveLoadPDF)
            {
                //判断文件是否存在
                if (!File.Exists(m_filePath) && m_fileBytes == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在！");
                    throw new Exception(FormatErrorMsg.ErrorMsg("文档不存在！"));
                }
                if (!string.IsNullOrEmpty(m_filePath))
                {
                    java.io.File verifyPdfFile = new java.io.File(m_filePath);
                    verifyPdf = PDDocument.load(verifyPdfFile, m_fileAccessPwd);
                }
                else
                {
                    verifyPdf = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                }
                if (verifyPdf == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("加载文档失败！");
                    throw new Exception(m_errmsg);
                }
                haveLoadPDF = true;
            }
            SignatureDetector detector = new SignatureDetector();
            return detector.GetSignatureFieldInfo(verifyPdf);
        }

        #region shareDocument
        /// <summary>
        /// Set whenever a loaded document is handed to a SignatureCreator.
        /// </summary>
        private bool m_bHasShareDoucument = false;

        //把已加载的文档交给签章对象共用
        public SignatureCreator GetSignatureCreatorForShareDocument()
        {
            // With a path set, the loaded document is given to the creator and this verifier drops
            // its reference, so Close and the finalizer no longer close it; the creator then owns
            // it.
            SignatureCreator creator = new SignatureCreator();
            if (m_filePath != null && m_filePath.Length > 0)
            {
                // Reuses the document already loaded rather than opening the file a second time.
                if (verifyPdf != null && haveLoadPDF)
                {
                    m_bHasShareDoucument = true;
                    creator.SetDocument(m_filePath, verifyPdf, m_fileAccessPwd);
                    // Nulling the reference is what moves ownership; both objects closing the same
                    // document would otherwise be possible.
                    verifyPdf = null;
                }
                else
                {
                    //判断文件是否存在
                    if (!File.Exists(m_filePath) && m_fileBytes == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("文档不存在！");
                        throw new Exception(FormatErrorMsg.ErrorMsg("文档不存在！"));
                    }
                    if (!string.IsNullOrEmpty(m_filePath))
                    {
                        java.io.File verifyPdfFile = new java.io.File(m_filePath);
                        verifyPdf = PDDocument.load(verifyPdfFile, m_fileAccessPwd);
                    }
                    else
                    {
                        verifyPdf = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                    }
                    if (verifyPdf == null)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("加载文档失败！");
                        throw new Exception(m_errmsg);
                    }
                    haveLoadPDF = true;
                    m_bHasShareDoucument = true;
                    creator.SetDocument(m_filePath, verifyPdf, m_fileAccessPwd);
                    verifyPdf = null;
                }
                return creator;
            }
            // For an in-memory source the creator gets the same byte array and password and loads
            // on its own; this verifier keeps its document.
            if (m_fileBytes != null)
            {
                creator.SetSignPDFBytes(m_fileBytes, m_fileAccessPwd);
                return creator;
            }
            // With neither a path nor bytes there is nothing to share and null is returned.
            return null;
        }
        #endregion  
    }
}
