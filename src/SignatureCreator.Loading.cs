/*
 * Implements the document-level side of the signing entry point: setters store signing options in
 * instance fields, getters return the last signed output, page queries read the loaded PDFBox
 * document, and private helpers support signing. The loaders close any current document before
 * parsing a new one from a path or byte array. They report failures through m_errorMsg and
 * m_fileStatus instead of throwing. SignPosition clears the previous result, prepares an image and
 * background text, and hands off to SealPosition. When m_fileStatus is Signed, the getters read
 * m_signedBase64 or the saved file, and the bytes past m_sourcePDFLength are taken as the appended
 * signature. GeteEstimatedSize resolves revocation URLs, publishes them to UtilTool and grows a
 * size estimate by the fetched CRL and OCSP lengths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.form;
/************************************************************
所有方法返回负数为错误,正数为正常
************************************************************/
namespace TalmeVio
{
    /// <summary>
    /// 客户端的调用入口实现
    /// 用以支持其他客户端调用库
    /// </summary>
    /// <remarks>
    /// 类不支持多线程,如果有需要同时对多个文档签名,请多次创建该类接口实例
    /// </remarks>
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region; interface一一实现

        //设置是否显示签名章
        public void SetVisible(bool isVisible)
        {
            m_visible = isVisible;
        }

        /// <summary>
        /// SignPosition sets this text before sealing and resets it to an empty string afterwards,
        /// so a value set directly can be replaced by that call.
        /// </summary>
        public void SetCustText(string text)
        {
            m_backGroundText = text;
        }

        //设置签名的原因
        public void SetReason(string reason)
        {
            m_reason = reason;
        }

        //设置签名地点
        public void SetLocation(string location)
        {
            m_location = location;
        }

        /// <summary>
        /// 设置签名证书和根证书的CRL下载URL
        /// NETCA总局的证书默认情况下该CRL URL已经自动包含进签名数据,因此不需要调用该方法控制，不用调用
        /// NETCA其它单位的证书默认情况没有CRLURL，为了保证长期有效性，需要设置来自对应证书的URL
        /// </summary>
        /// <param name="signCertCrlUrl">签名证书的CRL的网站</param>	
        /// <param name="caCertCrlUrl">根的CRL的网站</param>
        public void SetCRLUrl(string signCertCrlUrl, string caCertCrlUrl)
        {
            // Both values are copied into static UtilTool fields in GeteEstimatedSize, and empty
            // ones may be filled with defaults for one issuer there.
            m_signCertCrlUrl = signCertCrlUrl;
            m_caCertCrlUrl = caCertCrlUrl;
        }

        /// <summary>
        /// 设置签名证书和根证书的OCSP的URL
        /// NETCA总局和NETCA其它单位的证书默认情况已经有OCSP,默认调用内容已经自动包含进签名数据,因此不需要调用该方法控制
        /// EXCEL等证书设置来自对应证书的URL
        /// </summary>
        /// <param name="signCertOcspUrl">签名证书OCSP的网站</param>
        /// <param name="caCertOcspUrl">根的OCSP的网站</param>
        public void SetOCSPUrl(string signCertOcspUrl, string caCertOcspUrl)
        {
            // Handled like the CRL URLs: copied to UtilTool during GeteEstimatedSize, where an
            // empty signing-certificate OCSP URL may receive a default.
            m_signCertOcspUrl = signCertOcspUrl;
            m_caCertOcspUrl = caCertOcspUrl;
        }

        /// <summary>
        /// 证书/吊销信息是否附加到签名信息中,默认为FALSE
        /// </summary>
        /// <param name="isIncluded">是否是描</param>
        public void SetRevInfoIncludeFlag(bool isIncluded)
        {
            m_revInfoIsIncluded = isIncluded;
        }

        /// <summary>
        /// 返回当前已签署的文档(Base64编码),只有当前状态文件是签过章的才有值,最近一次签署/盖章后的文档Base64
        /// </summary>
        public string GetLastSignPDFBase64()
        {

            // m_signedBase64 is returned only in the Signed state; any other state gives null and
            // writes the current state to the log.
            if (m_fileStatus == PdfFileStatus.Signed)
                return m_signedBase64;

            log.Error("GetLastSignPDFBase64,返回null" + m_fileStatus);
            return null;
        }

        /// <summary>
        /// 返回当前已签署的文档(二进制),只有当前状态文件是签过章的才有值,最近一次签署/盖章后的文档二进制
        /// </summary>
        public byte[] GetLastSignBytes()
        {
            // Decodes the same Base64 text that GetLastSignPDFBase64 returns, under the same
            // Signed-state condition.
            if (m_fileStatus == PdfFileStatus.Signed)
                return System.Convert.FromBase64String(m_signedBase64);

            log.Error("GetLastSignBytes,返回null" + m_fileStatus);
            return null;
        }

        /// <summary>
        /// Returns, as Base64, only the bytes that follow the original document, that is,
        /// everything past m_sourcePDFLength. The saved file at m_signaturedPDFpath is used when it
        /// exists; otherwise the bytes come from m_signedBase64. Any exception gives null with the
        /// message in m_errorMsg.
        /// </summary>
        public string GetSignatureDataBase64()
        {
            try
            {
                byte[] pdfByte = null;
                if (m_fileStatus == PdfFileStatus.Signed)
                {
                    // Reading from the saved file lets the tail be read with a seek, without
                    // decoding the whole signed document.
                    if (!string.IsNullOrEmpty(m_signaturedPDFpath) && File.Exists(m_signaturedPDFpath))
                    {
                        FileInfo f = new FileInfo(m_signaturedPDFpath);
                        Int64 signedLength = f.Length;
                        using (System.IO.FileStream FStream = new System.IO.FileStream(m_signaturedPDFpath, System.IO.FileMode.Open,
                            System.IO.FileAccess.Read))
                        {
                            // Example: a 100000-byte source saved as 108192 bytes gives newBlen
                            // 8192, which is read starting at offset 100000. Zero or less means
                            // nothing was appended.
                            Int64 newBlen = signedLength - m_sourcePDFLength;
                            if (newBlen <= 0)
                            {
                                m_errorMsg = "GetSignatureDataBase64,读取签章的签名数据失败(5)!";
                                log.Error(m_errorMsg);
                                return null;
                            }
                            byte[] tmpBytes = new byte[newBlen];
                            FStream.Seek(m_sourcePDFLength, System.IO.SeekOrigin.Begin);
                            // A single Read may return fewer bytes than requested; a short read is
                            // treated as a failure and is not retried.
                            int bytesRead = FStream.Read(tmpBytes, 0, (int)(newBlen));
                            if (bytesRead != newBlen)
                            {
                                m_errorMsg = "GetSignatureDataBase64,读取签章的签名数据失败(5)!";
                                log.Error(m_errorMsg);
                                return null;
                            }
                            return Convert.ToBase64String(tmpBytes);
                        }
                    }
                    else
                    {
                        // This fallback applies when no save path was recorded or the file no
                        // longer exists.
                        if (!String.IsNullOrEmpty(m_signedBase64))
                        {
                            pdfByte = Convert.FromBase64String(m_signedBase64);
                        }
                        if (pdfByte == null)
                        {
                            m_errorMsg = "GetSignatureDataBase64,读取签章后文件失败!";
                            log.Error(m_errorMsg);
                            return null;
                        }
                        else
                        {
                            // The same split as the file branch, applied to the in-memory bytes.
                            Int64 newBlen = pdfByte.LongLength - m_sourcePDFLength;
                            byte[] signatureData = new byte[newBlen];
                            Array.Copy(pdfByte, m_sourcePDFLength, signatureData, 0, newBlen);
                            return Convert.ToBase64String(signatureData);
                        }
                    }
                }
                else
                {
                    m_errorMsg = "GetSignatureDataBase64,还未数字签名或签章，不能获取签章部分数据!";
                    log.Error(m_errorMsg);
                    return null;
                }

            }
            catch (Exception ex)
            {
                m_errorMsg = "GetSignatureDataBase64,获取签章的签名数据失败!" + ex.Message;
                log.Error(m_errorMsg);
                return null;
            }
        }

        /// <summary>
        /// 释放当前文档及缓存数据
        /// </summary>
        public void Close()
        {
            // The state is cleared first, so the getters return null from here on.
            m_fileStatus = PdfFileStatus.NotLoaded;
            // A document from SetDocument is only let go; its caller closes it.
            if (m_bDocOwnedByCaller)
                m_doc = null;
            // CloseDocument closes m_doc only if it is still set, and then resets the ownership
            // flag.
            CloseDocument();
            // Merge-seal settings are discarded as well, so the next document does not inherit
            // them.
            ResetMergeSealInfo();

        }

        /// <summary>
        /// 释放文档
        /// </summary>
        public void CloseDocument()
        {
            if (m_doc != null)
            {
                // Releases the resources PDFBox holds for the document, then forces a garbage
                // collection right after it is dropped.
                m_doc.close();
                m_doc = null;
                GC.Collect();
            }
            // Reset even when no document was open, so a document loaded later counts as one that
            // CloseDocument closes.
            m_bDocOwnedByCaller = false;

        }

        /// <summary>
        /// 返回当前文档总页数
        /// </summary>
        public int GetPagesCount()
        {
            try
            {
                // With no document loaded, this throws. The message is logged and rethrown as a
                // new Exception.
                return m_doc.getPages().getCount();
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                throw new Exception(m_errorMsg);
            }
        }

        /// <summary>
        /// 设置代理服务器配置信息
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        public void SetProxyConfig(string host, int port)
        {
            // Kept as a single "host:port" string in a static field, shared by every instance. For
            // example, ("proxy", 8080) gives "proxy:8080".
            UtilTool.m_proxyConfig = host + ":" + Convert.ToString(port);
        }

        #endregion;

        #region;
        /// <summary>
        /// // 来自构造函数或FromBytes等的文件 进行加载操作
        /// </summary>
        /// <param name="filePath"> 文件的路径信息或URI</param>
        /// <returns>TRUE正常，FALSE异常</returns>
        internal bool LoadDocumnetFromFilePath(string filePath, string fileAccessPwd)
        {
            try
            {
                // The current document is closed first. If parsing then fails, m_doc stays null.
                CloseDocument();
                //前面已经检查了文件是否存在,这个filePath是现在文件的全路径
                m_doc = PDDocument.load(new java.io.File(filePath), fileAccessPwd);
                return true;

            } catch (Exception e)
            {
                // Failure is reported through the false return, the LoadedFailed state and
                // m_errorMsg, not by throwing.
                m_fileStatus = PdfFileStatus.LoadedFailed;
                m_errorMsg = FormatErrorMsg.ErrorMsg("文件加载失败,原因:" + e.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }

        internal bool LoadDocumnetFromBytes(byte[] fileBytes, string fileAccessPwd)
        {
            try
            {
                // Follows the same sequence as the path loader, but parses an in-memory byte
                // array.
                CloseDocument();
                //构造时设置的字节文件信息
                m_doc = PDDocument.load(fileBytes, fileAccessPwd);
                return true;
            }
            catch (Exception e)
            {
                m_fileStatus = PdfFileStatus.LoadedFailed;
                m_errorMsg = FormatErrorMsg.ErrorMsg("文件加载失败,原因:" + e.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }
        /// <summary>
        /// 来自构造函数或FromBytes等的文件 进行加载操作
        /// </summary>
        internal PDDocument LoadDocumnet()
        {
            // Unlike the two loaders above, this returns a new document without touching m_doc, so
            // the caller owns the result and must close it.
            PDDocument doc = null;
            try
            {
                // Fails only when the path does not exist and no bytes were given; when both are
                // present, the path is used.
                if (!File.Exists(m_filePath) && m_fileBytes == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("File Not found");
                    throw new Exception(m_errorMsg);
                }

                #region;
                // The file is read fully into a byte array and parsed from memory.
                if (!String.IsNullOrEmpty(m_filePath))
                {
                    // Uri文件方式
                    byte[] pdfDataBytes = File.ReadAllBytes(m_filePath);
                    doc = PDDocument.load(pdfDataBytes, m_fileAccessPwd);

                }
                else
                {
                    // byte[] fileBytes方式
                    doc = PDDocument.load(m_fileBytes, m_fileAccessPwd);
                }

                #endregion;
                if (doc == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                    throw new Exception(m_errorMsg);

                }

                return doc;
            }
            catch (Exception)
            {
                // Every failure, including the ones thrown above, ends here. The message is
                // replaced with a generic one, nothing is logged, and null is returned.
                m_errorMsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                return null;
            }
        }

        /// <summary>
        /// 返回部分页面属性
        /// </summary>
        /// <param name="pageNumber">页码，大于0</param>
        public float GetPageHeight(int pageNumber)
        {
            // Page numbers here are one-based: page 1 maps to index 0.
            if (pageNumber <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("获取文档页面的属性页面必须大于0！");
                throw new Exception(m_errorMsg);
            }
            pageNumber = pageNumber - 1;
            try
            {
                // The height comes from the media box, so crop box and rotation are not applied. A
                // number past the last page throws, and the message is logged and rethrown.
                return m_doc.getPage(pageNumber).getMediaBox().getHeight();
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                throw new Exception(m_errorMsg);
            }
        }

        /// <summary>
        /// Same checks and one-based numbering as GetPageHeight, but returns the media box width.
        /// </summary>
        public float GetPageWidth(int pageNumber)
        {

            if (pageNumber <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("获取文档页面的属性宽度页面必须大于0！");
                throw new Exception(m_errorMsg);
            }
            pageNumber = pageNumber - 1;
            try
            {
                return m_doc.getPage(pageNumber).getMediaBox().getWidth();
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                throw new Exception(m_errorMsg);
            }
        }

        /// <summary>
        /// 返回部分页面属性
        /// </summary>
        /// <param name="pageNumber">页码，>=0</param>
        public int GetPageRotate(int pageNumber)
        {
            try
            {
                // Unlike the height and width getters, the number is passed to getPage unchanged,
                // so it is a zero-based index. The result is the page's rotation value in degrees.
                return m_doc.getPage(pageNumber).getRotation();
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                throw new Exception(m_errorMsg);
            }
        }

        /// <summary>
        /// 指定页码及指定签章坐标、大小进行签章。
        /// </summary>
        /// <param name="savePath"> 签章后文件存储位置</param>
        /// <param name="pageNum"> 签名页码</param>
        /// <param name="xPos"> 图片签章位置x，默认左下角坐标</param>
        /// <param name="yPos"> 图片签章位置y，默认左下角坐标</param>
        /// <param name="width"> 图片签章大小宽度Image width , height</param>
        /// <param name="height"> 图片签章大小高度</param>
        /// <param name="fieldName">签名域名称</param>
        /// <param name="text"> 印章背景文字</param>
        /// <returns> 结果码，负数为错误</returns>
        public int SignPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height, string fieldName, string text)
        {

            log.Info("SignPosition,开始执行");
            // Merge-seal mode is rejected with -4 before any state is changed.
            if (IsMergeSealSignModel())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
                log.Error(m_errorMsg);
                return (-4);
            }

            // GetTotalMemory returns bytes, so dividing by 1024 gives KB. A collection is forced
            // when the managed heap exceeds 512000 KB, about 500 MB.
            if (GC.GetTotalMemory(false) / (1024) > 512000)
            {
                GC.Collect();
            }

            // The previous output is dropped and a Signed document returns to Loaded, so the
            // getters give null until a later step sets Signed again.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            // The path is recorded before the existence check. GetSignatureDataBase64 later reads
            // the signed file from this path.
            m_signaturedPDFpath = savePath;
            // An empty path skips the check. An existing file is never overwritten; that case
            // returns -1.
            if (savePath.Length > 0 && File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SignPosition,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return (-1);
            }

            log.Info("SignPosition,makeBankImage开始");
            // The string returned for the requested width and height is passed to SealPosition as
            // its image argument.
            string image = makeBankImage(width, height);
            log.Info("SignPosition,makeBankImage结束");

            // An empty text is replaced with a single space, so SealPosition never receives an
            // empty background text from this method.
            if (text.Length > 0)
            {

                SetCustText(text);
            }
            else
            {
                SetCustText(" ");
            }

            try
            {
                log.Info("SignPosition,调用SealPosition开始");
                log.Info("入参:" + savePath + "\t" + pageNum + "\t" + xPos + "\t" + yPos + "\t" + width + "\t" + height + "\t" + fieldName + "\t" + image);
                int intResult = SealPosition(savePath, pageNum, xPos, yPos, width, height, fieldName, image);
                SetCustText("");//防止存入容器返回时置为空的数据
                log.Info("SignPosition,调用SealPosition结束");
                return intResult;
            }
            catch (Exception e)
            {
                // Any exception from SealPosition becomes -1, with the message kept in m_errorMsg.
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                return (-1);
            }
            finally
            {
                // The finally block clears the text on the exception path as well, so it cannot
                // carry over into a later call.
                SetCustText("");
                log.Info("SignPosition,执行结束");
            }
        }
        #endregion;

        //检查并计算服务器返回的信息
        private int GeteEstimatedSize(int estimatedSize, IntPtr signCertPtr)
        {
            //检查并调整OCSP和CRL
            byte[] byOfCert = Convert.FromBase64String(m_signCertEncode);
            // The signing certificate is rebuilt from its Base64 encoding in m_signCertEncode so
            // its issuer name can be read.
            System.Security.Cryptography.X509Certificates.X509Certificate2 p7signCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(byOfCert);
            //如果根证书为NETCA,将加入如下CRL和OCSP,以规避旧版本证书控件没有OCSP,CRLURL信息的问题
            if (p7signCert.Issuer.Contains("Organization ClassA CA"))
            {
                // For a matching issuer, only the URLs that are still empty receive fixed
                // defaults. Values set through SetCRLUrl or SetOCSPUrl are kept.
                if (string.IsNullOrEmpty(m_signCertOcspUrl))
                    m_signCertOcspUrl = "http://ocsp.ca-service.example/ocspconsole/check.do";
                if (string.IsNullOrEmpty(m_caCertCrlUrl))
                    m_caCertCrlUrl = "http://crl.ca-service.example/crl/root-ca.crl";
                if (string.IsNullOrEmpty(m_signCertCrlUrl))
                    m_signCertCrlUrl = "http://crl.ca-service.example/crl/OrganizationCA.crl";
            }

            // The resolved URLs are placed in static UtilTool fields before GetRevInfo runs, so
            // they are shared by every instance.
            UtilTool.m_signCertCrlUrl = m_signCertCrlUrl;
            UtilTool.m_caCertCrlUrl = m_caCertCrlUrl;
            UtilTool.m_signCertOcspUrl = m_signCertOcspUrl;
            UtilTool.m_caCertOcspUrl = m_caCertOcspUrl;

            IntPtr[] crlBytes = null;
            int[] crlLengthBytes = null;
            int crlCnt = 0;
            IntPtr[] ocspBytes = null;
            int[] ocspLengthBytes = null;
            int ocspCnt = 0;
            //1.加入REVINFO的长度
            IntPtr pointerBuf = IntPtr.Zero;
            int bufCnt = 0;

            // The certificate chain is built first, and its buffer and count are passed to
            // GetRevInfo. If building fails, -1 is returned with m_errorMsg set.
            int certPathResult = WeltanoPKICertGetCertPath(signCertPtr, ref pointerBuf, ref bufCnt);
            if (certPathResult != CryptoSuccess)
            {
                m_errorMsg = "证书链构建失败！";
                return (-1);
            }

            bool issucceed = UtilTool.GetRevInfo(signCertPtr, pointerBuf, bufCnt, out crlBytes, out crlLengthBytes, out crlCnt, out ocspBytes, out ocspLengthBytes, out ocspCnt);
            // If revocation data cannot be fetched, -1 is returned too, with a different message
            // in m_errorMsg.
            if (issucceed == false)
            {
                m_errorMsg = "获取吊销信息失败！";
                return (-1);
            }

            // Each fetched CRL and OCSP response length is added. For example, 8000 plus CRLs of
            // 1200 and 900 and an OCSP response of 1500 gives 11600.
            if (crlLengthBytes != null && crlLengthBytes.Length > 0)
            {
                foreach (int len in crlLengthBytes)
                {
                    estimatedSize = estimatedSize + len;
                }
            }

            if (ocspLengthBytes != null && ocspLengthBytes.Length > 0)
            {
                foreach (int len in ocspLengthBytes)
                {
                    estimatedSize = estimatedSize + len;
                }
            }

            // Only the raw lengths are added; a null or empty length list adds nothing.
            return estimatedSize;

        }
        //比较两个float值是否相等
        private bool AreEqualFloat(float value1, float value2)
        {
            // Exact equality is checked first so that equal infinities, whose difference is NaN,
            // still compare equal. Otherwise the gap must be under DOUBLE_DELTA.
            return value1 == value2 || System.Math.Abs(value1 - value2) < DOUBLE_DELTA;
        }
        /// <summary>
        /// Builds a field object for each top-level entry in the AcroForm Fields array and replaces
        /// that array with a copy. The returned COSArrayList is built from those field objects and
        /// the new array.
        /// </summary>
        public COSArrayList getCoustomFields(int initialCapacity)
        {
            //from pdfbox/pdfbox/src/main/java/org/apache/pdfbox/pdmodel/interactive/form/PDAcroForm.java
            COSArray array = m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSArray(COSName.FIELDS);
            // With no Fields array, an empty list is returned and the form is left unchanged.
            if (array == null)
            {
                return new COSArrayList();
            }
            java.util.List fields = new java.util.ArrayList(initialCapacity);
            for (int i = 0; i < array.size(); i++)
            {
                // Each entry is cast to a dictionary. Null entries, and entries that produce no
                // field, are left out of the list but are still copied into the new array.
                COSDictionary element = (COSDictionary)array.getObject(i);
                if (element != null)
                {
                    PDField field = PDFieldFactory.createField(m_doc.getDocumentCatalog().getAcroForm(), element, (PDNonTerminalField)null);
                    if (field != null)
                    {
                        fields.add(field);
                    }
                }
            }

            // The copy holds every original entry and is written back under the Fields key. The
            // returned list is built over the array now stored in the document.
            COSArray fieldsList = new COSArray(initialCapacity);
            fieldsList.addAll(array);
            m_doc.getDocumentCatalog().getAcroForm().getCOSObject().setItem(COSName.FIELDS, fieldsList);

            return new COSArrayList(fields, fieldsList);
        }

        /// <summary>
        /// Collects the partial name of every field in the form's field tree into the set and
        /// restarts the counter at 1. It must run before generatePartialName so existing names are
        /// known.
        /// </summary>
        private void init_generatePartialName(HashSet<string> nameSet)
        {
            //PDFieldTree是PDAcroForm的子类。从COSDictionary为PDFieldTree构造参数的构造方法中可以知道，若为COSDictionary执行getCOSObject()方法
            //因为COSDictionary继承了COSBase，COSBase继承了COSObjectable，COSObjectable类只有COSBase getCOSObject()方法，就是返回一个COSBase。
            //所以不传入任意参数即可
            PDFieldTree fieldTree = m_doc.getDocumentCatalog().getAcroForm().getFieldTree();
            foreach (PDField field in fieldTree)
            {
                nameSet.Add(field.getPartialName());
            }
            m_partialNameIndex = 1;
        }

        /// <summary>
        /// Finds the first name "Signature" plus a number that is not in the set, starting from the
        /// last index used so lower numbers are not checked again. Example: with Signature1 and
        /// Signature2 taken and the index at 1, the loop stops at 3.
        /// </summary>
        private string generatePartialName(HashSet<string> nameSet)
        {
            String PartialName = "Signature";
            int i;
            for (i = m_partialNameIndex; nameSet.Contains(PartialName + i.ToString()); ++i)
            {
                ;
            }
            // The index is saved and the name added to the set, so the next call starts at 3.
            // Finding Signature3 taken, it returns Signature4.
            m_partialNameIndex = i;

            nameSet.Add(PartialName + i.ToString());
            return PartialName + i.ToString();
        }

        public void trace(string str)
        {
            // Writes the message and then a timestamp as two separate trace lines.
            Trace.WriteLine(str);
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff:ffffff"));
        }

    }
}
