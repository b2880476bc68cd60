/*
 * Provides signing entry points on the partial SignatureCreator: signing an existing signature
 * field, signing at a keyword found in the text, and cross-page seals. SealField does its whole
 * job itself: it fills the PDSignature of the named field in m_doc, reserves room for the CMS blob
 * and has ExternalSignatureCreator sign the bytes PDFBox hands out. It then writes the result to
 * savePath, or keeps it in m_signedBase64 after reloading it. SignKeyWord builds a blank seal
 * image and a custom text, then hands off to SealKeyWord, which turns keyword hits into one
 * CrossPageSealItem and calls SealPosition for it. The cross-page methods only check and normalise
 * page numbers before passing on to AcrossPageAllPageSeal. All of them share instance state such
 * as m_doc, m_fileStatus, m_errorMsg and m_signaturedPDFpath, so a document must be loaded first;
 * failures come back as negative return codes with the reason left in m_errorMsg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using java.io;
using System.Security.Cryptography.X509Certificates;
using org.apache.pdfbox.io;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.font;

using log4net;

using org.apache.pdfbox.pdfparser;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.util;

using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible;
using org.apache.pdfbox.pdmodel.graphics.image;

using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.common;
using java.util;


namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region ISignatureCreator 成员

        /// <summary>
        /// Signs the existing signature field named fieldName in the loaded document. With a
        /// non-empty savePath the signed file is written there; with an empty one the result is
        /// kept as Base64 in m_signedBase64. Returns 0 on success and -4 in merged-seal mode.
        /// Returns -2 when no document is loaded or no signing certificate handle can be obtained,
        /// and -3 when the visible branch gets an empty image. Every other failure returns -1, each
        /// time with the reason in m_errorMsg.
        /// </summary>
        public int SealField(string savePath, string fieldName, string image)
        {

            // Merged-seal mode is rejected before any state is touched, so m_signedBase64 and
            // m_fileStatus keep their values from the previous call.
            if (this.IsMergeSealSignModel())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
                log.Error(m_errorMsg);
                return -4;
            }
            log.Info("SealField 执行开始:savePath:" + savePath);
            // GetTotalMemory reports bytes, so dividing by 1024 gives KB; 512000 KB is 500 MB,
            // above which a full collection is forced before the large PDF buffers of this call
            // are built.
            if ((GC.GetTotalMemory(false)) / 1024 > 512000)
            {
                GC.Collect();
            }

            // The Base64 result of an earlier call is dropped, and a document left in the Signed
            // state counts as merely Loaded again, so signing the reloaded result of an earlier
            // pass is allowed.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            // Recorded before any check, so the path is stored even when this call fails later.
            m_signaturedPDFpath = savePath;

            // An existing output file is never overwritten; an empty savePath skips this test
            // because the result then goes to memory.
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            // Only a visible signature needs the seal picture; an invisible one may pass an empty
            // image.
            if (string.IsNullOrEmpty(image) && m_visible)
            {

                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,参数image为空错误！");
                log.Error(m_errorMsg);
                return -1;

            }

            if (m_fileStatus == PdfFileStatus.NotLoaded //没有加载文档
                || m_fileStatus == PdfFileStatus.LoadedFailed)//加载文档失败
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }


            SignatureOptions sigOpts = null;
            PDVisibleSignDesigner visibleSigDesigner = null;
            PDVisibleSigProperties visibleSigProperties = null;

            try
            {

                // The native certificate handle is fetched lazily and cached in m_signCertPtr for
                // later calls; the Base64 certificate in m_signCertEncode is decoded separately
                // below to read names and algorithms.
                if (m_signCertPtr == IntPtr.Zero)
                {
                    log.Info("SealField,GetCertHandleFromEncode开始");
                    m_signCertPtr = this.GetCertHandleFromEncode();
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("SealField Signature Cert Not Found");
                        log.Error(m_errorMsg);
                        return -2;
                    }
                    log.Info("SealField,GetCertHandleFromEncode结束");
                }

                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(m_signCertEncode));

                log.Info("SealField,findExistingSignature,查找" + fieldName);
                // The field must already exist and yield a signature dictionary; a missing one
                // ends the call with -1 before any output file is created.
                PDSignature signature = findExistingSignature(m_doc, fieldName);

                if (signature == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Signature Field:" + fieldName + " Not Found!");
                    log.Error(m_errorMsg);
                    return -1;
                }
                // The filter is chosen from the signature algorithm OID of the signing
                // certificate, while the subfilter below is detached PKCS#7 whichever filter was
                // set.
                switch (cert.SignatureAlgorithm.Value)
                {
                    case "1.2.156.10197.1.501":                                       ///SM2签名算法
                        signature.setFilter(PDSignature.FILTER_CNCA_DocVerify);
                        break;

                    default:
                        signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);      ///RSA签名算法
                        break;

                }
                signature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);
                // The signing time is the current time at this point, taken before the reserved
                // space is sized and the bytes are hashed.
                signature.setSignDate(java.util.Calendar.getInstance());

                if (m_visible)                                             //可视签名
                {
                    //设置印章图片作为可视签名图形
                    #region 设置印章图片

                    if (string.IsNullOrEmpty(image))
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Image为空");
                        log.Error(m_errorMsg);
                        return -3;

                    }
                    // The image argument is Base64 of the seal picture; it is decoded into a Java
                    // stream for PDFBox, and the designer is built for page 1 and then adjusted
                    // for that page's rotation.
                    java.io.InputStream visualSignatureStream = new ByteArrayInputStream(Convert.FromBase64String(image));

                    visibleSigDesigner = new PDVisibleSignDesigner(m_doc, visualSignatureStream, 1);
                    visibleSigDesigner.adjustForRotation();

                    // The signer name shown is the certificate's simple name; location and reason
                    // come from m_location and m_reason, and page(1) places the template on the
                    // first page.
                    string signerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                    visibleSigProperties = new PDVisibleSigProperties();

                    visibleSigProperties.signerName(signerName);
                    visibleSigProperties.signerLocation(m_location).signatureReason(m_reason).page(1);

                    visibleSigProperties.visualSignEnabled(m_visible).setPdVisibleSignature(visibleSigDesigner);
                    // buildSignature builds the visible-signature template from the properties set
                    // above; the getters below then copy name, location and reason into the
                    // signature dictionary.
                    visibleSigProperties.buildSignature();

                    signature.setName(visibleSigProperties.getSignerName());
                    signature.setLocation(visibleSigProperties.getSignerLocation());
                    signature.setReason(visibleSigProperties.getSignatureReason());

                    // The build-properties dictionary names the signing application TalmeVio; the
                    // invisible branch below writes the same dictionary.
                    COSDictionary dict = new COSDictionary();
                    PDPropBuildDataDict propDict = new PDPropBuildDataDict(dict);
                    propDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propDict);
                    signature.setPropBuild(propBuild);
                    #endregion
                }
                else
                {
                    // Invisible signing puts the same metadata into the signature dictionary but
                    // builds no appearance template, so visibleSigProperties stays null and the
                    // visual-signature block below is skipped.
                    signature.setName(cert.GetNameInfo(X509NameType.SimpleName, false));
                    signature.setLocation(m_location);
                    signature.setReason(m_reason);
                    COSDictionary dict = new COSDictionary();
                    PDPropBuildDataDict propDict = new PDPropBuildDataDict(dict);
                    propDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propDict);
                    signature.setPropBuild(propBuild);
                }

                // Created here and closed in the finally block, so it is released on every return
                // path after this point.
                sigOpts = new SignatureOptions();

                if (visibleSigProperties != null && visibleSigProperties.isVisualSignEnabled())
                {
                    // With background text configured, the appearance is drawn by
                    // createVisualSignatureTemplate from the field's widget rectangle instead of
                    // using the template built above.
                    if (m_backGroundText.Length > 0)
                    {
                        log.Info("SealField,调用背景文字绘制开始");
                        #region 遍历域，找到域的页码
                        // An AcroForm is needed to reach the field's widget; without one the call
                        // ends with -1.
                        PDAcroForm tempAcroForm = m_doc.getDocumentCatalog().getAcroForm();
                        if (tempAcroForm == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Signature Field的acroForm:" + fieldName + "没发现！");
                            log.Error(m_errorMsg);
                            return -1;
                        }

                        // The first widget's rectangle gives the size and position of the drawn
                        // appearance.
                        PDAnnotation widget = (PDAnnotation)tempAcroForm.getField(fieldName).getWidgets().get(0);
                        PDRectangle rect = widget.getRectangle();

                        // Stays 0 when no field in the tree has a matching name, in which case the
                        // template is drawn for page 1.
                        int pageNumber = 0;

                        // Walks the field tree and stops at the first field whose fully qualified
                        // name equals fieldName, then looks up the page of its first widget.
                        foreach (PDField tempPDField in tempAcroForm.getFieldTree())
                        {
                            List widgets = tempPDField.getWidgets();
                            if (tempPDField.getFullyQualifiedName() == fieldName)//对相同的域名的字段（名字可能有重复，但是位置不同）进行查找
                            {
                                //获取对应的位置
                                PDAnnotationWidget widget0 = (PDAnnotationWidget)widgets.get(0);
                                PDPage pdfPage = widget0.getPage();
                                // indexOf is 0-based: a widget on the third page gives 2, so
                                // createVisualSignatureTemplate below receives 3.
                                pageNumber = m_doc.getPages().indexOf(pdfPage);
                                break;
                            }
                        }
                        #endregion

                        // The rectangle and the Base64 image come from the field and the caller;
                        // the two trailing zeros are passed unchanged.
                        sigOpts.setVisualSignature(this.createVisualSignatureTemplate(m_doc, pageNumber + 1, rect, image, 0, 0));
                        log.Info("SealField,调用背景文字绘制结束");
                    }
                    else
                    {
                        // Without background text, the template built by PDVisibleSigProperties is
                        // used as the appearance stream.
                        sigOpts.setVisualSignature(visibleSigProperties.getVisibleSignature());
                    }
                    // The options name the page that holds the field's widget (0-based), so the
                    // widget is not attached to the first page as well.
                    sigOpts.setPage(m_doc.getPages().indexOf(((PDAnnotationWidget)m_doc.getDocumentCatalog().getAcroForm().getField(fieldName).getWidgets().get(0)).getPage()));

                }

                {

                    // Space reserved for the CMS blob; when neither revocation data nor a
                    // timestamp is wanted, no preferred size is set on the options. Example: a
                    // timestamp alone gives 8192 + 4192 = 12384 bytes.
                    int estimatedSize;
                    if (m_revInfoIsIncluded ||//强制获取吊销信息
                        !string.IsNullOrEmpty(m_tsaUrl))//使用时间戳
                    {
                        estimatedSize = 8192;//默认值
                        if (!string.IsNullOrEmpty(m_tsaUrl))//使用时间戳
                        {
                            estimatedSize += 4192;//记得申请足够大的预留空间，不然会出现失败码422
                            log.Info("SealField，时间戳地址:" + m_tsaUrl);
                        }
                        if (m_revInfoIsIncluded)//强制获取吊销信息
                        {
                            log.Info("SealPosition,开始计算吊销预留空间大小");
                            var tempEstimatedSize = estimatedSize;
                            // GeteEstimatedSize receives the running size and the certificate
                            // handle and returns the grown size. A result of -1, or one equal to
                            // the input, counts as a failed revocation lookup and ends the call
                            // with -1, with the earlier m_errorMsg appended to the reason.
                            estimatedSize = this.GeteEstimatedSize(estimatedSize, m_signCertPtr);
                            log.Info("SealPosition,吊销预留空间计算结束,大小:" + estimatedSize);

                            //如果计算失败
                            if (estimatedSize == -1
                                || tempEstimatedSize == estimatedSize)
                            {
                                m_errorMsg = "获取吊销信息大小失败，原因:" + m_errorMsg;
                                return -1;
                            }
                        }
                        sigOpts.setPreferredSignatureSize(estimatedSize);//记得申请足够大的预留空间，不然会出现失败码422
                    }


                    // Registers the filled signature dictionary and its options with the document;
                    // this must come before the incremental save below, which reserves the
                    // signature contents space.
                    m_doc.addSignature(signature, sigOpts);

                    {

                        ExternalSigningSupport externalSigning;
                        ByteArrayOutputStream signedPDFOutput = new ByteArrayOutputStream();

                        // With a savePath the incremental revision is streamed straight to the
                        // file; otherwise it goes to the in-memory signedPDFOutput, which is read
                        // back further down.
                        if (!string.IsNullOrEmpty(savePath))
                        {
                            java.io.File file = new java.io.File(savePath);
                            // saveIncrementalForExternalSigning writes everything except the
                            // signature value and returns a handle whose content is the byte
                            // ranges to sign.
                            externalSigning = m_doc.saveIncrementalForExternalSigning(new FileOutputStream(file));

                        }
                        else
                        {
                            externalSigning = m_doc.saveIncrementalForExternalSigning(signedPDFOutput);

                        }

                        {
                            {
                                {
                                    {

                                        try
                                        {
                                            // Repeats the lazy lookup of the certificate handle
                                            // inside this inner try block; a zero handle returns
                                            // -2.
                                            if (m_signCertPtr == IntPtr.Zero)
                                            {
                                                log.Info("SealField,GetCertHandleFromEncode开始");
                                                m_signCertPtr = this.GetCertHandleFromEncode();
                                                if (m_signCertPtr == IntPtr.Zero)
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,ExternalSignatureCreator,Signature Cert Not Found");
                                                    return -2;
                                                }
                                                log.Info("SealField,GetCertHandleFromEncode结束");
                                            }

                                            // The hash algorithm is m_signHashAlgo when set;
                                            // otherwise an RSA public key picks m_defaultRSAHash
                                            // and any other key type picks m_defaultSM2Hash. The
                                            // remaining arguments pass the certificate password,
                                            // timestamp URL, CRL and OCSP URLs, and whether
                                            // revocation data is embedded.
                                            var externalSigner = new ExternalSignatureCreator(m_signCertPtr,
                                                string.IsNullOrEmpty(m_signHashAlgo) ? (cert.PublicKey.Oid.FriendlyName == "RSA" ? m_defaultRSAHash : m_defaultSM2Hash) : m_signHashAlgo,
                                                m_signCertPwd,
                                                m_tsaUrl,
                                                m_signCertCrlUrl,
                                                m_caCertCrlUrl,
                                                m_signCertOcspUrl,
                                                m_caCertOcspUrl,
                                                m_revInfoIsIncluded);

                                            log.Info("SealField,签名开始");
                                            // getContent yields the bytes covered by the
                                            // signature's byte range; the returned CMS signature
                                            // has to fit in the space reserved above.
                                            byte[] cmsSignature = externalSigner.sign(externalSigning.getContent());
                                            log.Info("SealField,签名结束");

                                            // setSignature writes the CMS blob into the reserved
                                            // contents and completes the incremental output, so
                                            // the file or buffer is a finished PDF only after this
                                            // line.
                                            externalSigning.setSignature(cmsSignature);

                                            // For file output, the new file's existence is checked
                                            // and, when IsReloadDocAfterSig allows it, the file is
                                            // loaded again as the working document.
                                            if (!string.IsNullOrEmpty(savePath))
                                            {

                                                //检测savePath路径的文件是否成功生成了
                                                if (!System.IO.File.Exists(savePath))
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("输出签名文件失败,路径:" + savePath);
                                                    log.Error(m_errorMsg);

                                                    signedPDFOutput = null;
                                                    return -1;

                                                }
                                                else//成功生成文件，需要做进一步检测，避免签名虽然是成功了，但是产生了格式错误等，导致相同印章多次签章报错
                                                {
                                                    //使用第三方工具二次验证文件
                                                    //仅对涉及到多次签章的文档进行二次验证
                                                    //脚本签章进行多次验证可能会存在一些依赖关系，导致验章失败
                                                    if (this.IsReloadDocAfterSig())
                                                    {
                                                        // Reloading with m_fileAccessPwd makes the freshly
                                                        // signed file the working document, so a later call
                                                        // adds its signature on top of this one; success
                                                        // marks the state as Signed.
                                                        bool isLoadSuccess = this.LoadDocumnetFromFilePath(savePath, m_fileAccessPwd);
                                                        if (isLoadSuccess)
                                                        {

                                                            m_fileStatus = PdfFileStatus.Signed;
                                                            log.Info("SealPosition，LoadDocumnetFromBytes，重新加载文档成功");


                                                        }

                                                        else
                                                        {
                                                            m_errorMsg = FormatErrorMsg.ErrorMsg("重新加载文档失败,路径:" + savePath);

                                                            log.Error(m_errorMsg);
                                                            return -1;
                                                        }
                                                    }
                                                }
                                            }

                                            // Memory output path: the buffer is turned into bytes,
                                            // size-checked, reloaded as the working document and
                                            // exposed as Base64.
                                            if (string.IsNullOrEmpty(savePath)
                                                || savePath == ""
                                                )
                                            {
                                                if (signedPDFOutput == null)
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,结果输出为空");
                                                    log.Error(m_errorMsg);
                                                    m_signedBase64 = "";
                                                    return -1;
                                                }


                                                log.Info("SealField,输出base64开始");
                                                // toByteArray copies the whole buffered PDF; these
                                                // bytes are loaded back as the working document and
                                                // become m_signedBase64 only after that load
                                                // succeeds.
                                                byte[] fileBytes = signedPDFOutput.toByteArray();
                                                if (fileBytes == null)
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,signedPDFOutput为空。");
                                                    log.Error(m_errorMsg);
                                                    return -1;
                                                }

                                                // 200 * 1024 * 1024 is 209,715,200 bytes; a larger
                                                // result is discarded and m_signedBase64 is set to
                                                // an empty string.
                                                if (fileBytes.Length > 200 * 1024 * 1024)
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,base64签章结果输出超过200M");
                                                    m_signedBase64 = "";
                                                    signedPDFOutput = null;
                                                    return -1;
                                                }


                                                //使用第三方工具二次验证public
                                                bool isLoadSuccess = this.LoadDocumnetFromBytes(fileBytes, m_fileAccessPwd);
                                                if (isLoadSuccess)
                                                {

                                                    m_fileStatus = PdfFileStatus.Signed;
                                                    log.Info("SealPosition，LoadDocumnetFromBytes，重新加载文档成功");

                                                }

                                                else
                                                {
                                                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,重新加载文档失败。");
                                                    log.Error(m_errorMsg);

                                                    return -1;
                                                }


                                                // Base64 of the same bytes that were just reloaded,
                                                // so m_signedBase64 and the working document
                                                // describe the same file.
                                                m_signedBase64 = Convert.ToBase64String(fileBytes);
                                                log.Info("SealField,输出base64成功结束");
                                            }

                                            //关闭输出流
                                            signedPDFOutput.close();
                                            signedPDFOutput = null;

                                            // 0 is returned for both output modes once the output
                                            // is complete.
                                            return 0;
                                        }
                                        catch (Exception e)
                                        {
                                            // Any exception during signing or output ends with -1
                                            // and its message in m_errorMsg; a forced collection
                                            // frees the large buffers.
                                            m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                                            log.Error(m_errorMsg);
                                            GC.Collect();
                                            return -1;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from field lookup, appearance building or size estimation land here
                // with the same -1 result.
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                GC.Collect();
                return -1;
            }
            finally
            {
                log.Info("SealField 执行结束");
                // Runs on every exit, including the early returns that happen before sigOpts is
                // assigned.
                IOUtils.closeQuietly(sigOpts);
            }

        }
        /// <summary>
        /// Keyword signing with a generated blank seal image of width by height and an optional
        /// carried text. It sets the custom text, delegates the search and signing to SealKeyWord
        /// and clears the custom text again, so the text applies only to this call. Returns
        /// SealKeyWord's code, or -1 when the output file already exists or an exception is thrown.
        /// </summary>
        public int SignKeyWord(
            string savePath,
            string keyWord,      //关键字信息
            int startPage,       //指定开始的页码搜索
            int endPage,          //指定结束的页码搜索
            int keyWordIndex,   //要签名是那个关键字位置，可以为负数代表倒数正数代表正数第几个关键字
            int width,           //指定所有签名的宽度
            int height,          //指定所有签名的高度
            int offsetX,         //签名的位置相对在关键字位置的X偏移
            int offsetY,        //签名的位置相对在关键字位置的Y坐标偏移N个单位
            string text        //要签章的文本，为空时不做文本携带
        )
        {
            log.Info("SignKeyWord,开始执行");
            if ((GC.GetTotalMemory(false)) / 1024 > 512000)
            {
                GC.Collect();
            }

            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = savePath;

            // An empty savePath skips the existence test.
            if (savePath.Length > 0 && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SignKeyWord,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            #region 准备图章，由文本控制
            log.Info("SignKeyWord,makeBankImage开始");
            // makeBankImage returns the seal image string that is passed on as the image argument
            // of SealKeyWord; it runs before the try block, so its failures are not caught here.
            string strImage = this.makeBankImage(width, height);
            log.Info("SignKeyWord,makeBankImage结束");
            if (text.Length > 0)
            {
                this.SetCustText(text);
            }
            else
            {
                // An empty text is replaced by a single space rather than left empty.
                this.SetCustText(" ");
            }
            #endregion

            try
            {
                log.Info("SealKeyWord,调用SealKeyWord开始");
                // Logs every argument, including the full generated image string.
                log.Info("入参:" + savePath + "\t" + keyWord + "\t" + startPage + "\t" + endPage + "\t" + keyWordIndex + "\t" + width + "\t" + height + "\t" + offsetX + "\t" + offsetY + "\t" + strImage);
                int r = SealKeyWord(savePath, keyWord, startPage, endPage, keyWordIndex, width, height, offsetX, offsetY, strImage);
                // The custom text is cleared right after the call and again in finally, so it is
                // reset whether SealKeyWord returns or throws.
                SetCustText("");
                log.Info("SealKeyWord,调用SealKeyWord结束");
                return r;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                return -1;
            }
            finally
            {
                SetCustText("");
                log.Info("BatchSign,执行结束");
            }

        }
        /// <summary>
        /// Finds the keyword in the page range, picks one hit by the keyWordIndex rule and signs
        /// there through SealPosition with the given image. Page numbers are 1-based and a negative
        /// page counts from the end. A positive keyWordIndex counts a page's hits from the first, a
        /// negative one from the last. Only the first collected item is signed. Returns 0 on
        /// success, -2 when no document is loaded and -1 otherwise.
        /// </summary>
        public int SealKeyWord(string savePath, string keyWord, int startPage, int endPage, int keyWordIndex, int width, int height, int offsetX, int offsetY, string image)
        {

            log.Info("SealKeyWord 执行开始");

            if ((GC.GetTotalMemory(false)) / 1024 > 512000)
            {
                GC.Collect();
            }

            m_signaturedPDFpath = savePath;

            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            if (keyWord.Length == 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,关键字不能为空");
                log.Error(m_errorMsg);
                return -1;
            }
            if (string.IsNullOrEmpty(image))
            {

                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,参数image为空错误！");
                log.Error(m_errorMsg);
                return -1;

            }

            // A negative endPage counts from the last page; -1 means the last page of the document.
            int actualEndpage = endPage;
            if (endPage < 0)
            {
                // Example: with 10 pages, endPage -3 gives 10 - 3 + 1 = 8.
                actualEndpage = this.GetPagesCount() - System.Math.Abs(endPage) + 1;
            }


            // This range test uses the resolved end page and startPage as passed in.
            if (startPage > actualEndpage)
            {//配置错误
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章页码范围设置错误，结束页码必须大于等于开始页码!");
                log.Error(m_errorMsg);
                return -1;
            }

          

            // Can only trigger for a positive endPage larger than the page count, since a resolved
            // negative value never exceeds it.
            if (actualEndpage > this.GetPagesCount())
            {//配置错误
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章，结束页码超出文档总页数。");
                log.Error(m_errorMsg);
                return -1;
            }

            // -2 separates a missing or failed load from the -1 argument errors.
            if (m_fileStatus == PdfFileStatus.NotLoaded //没有加载文档
                || m_fileStatus == PdfFileStatus.LoadedFailed)//加载文档失败
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            try
            {

                if (m_doc != null)
                {

                    java.lang.StringBuilder sb = new java.lang.StringBuilder();
                    sb.append(keyWord);

                    // PDFKeyWordSearch takes the keyword as a Java StringBuilder plus a page
                    // number, here 1; its KeywordPositionList provides the hits as PdfPosition
                    // items.
                    PDFKeyWordSearch keyWordSearch = new PDFKeyWordSearch(m_doc, sb, 1);
                    IList<PdfPosition> positionList = keyWordSearch.KeywordPositionList;

                    int totalPage = m_doc.getNumberOfPages();

                    // Compares magnitudes, so -12 on a 10-page file fails just like 12.
                    if (System.Math.Abs(startPage) > totalPage || System.Math.Abs(endPage) > totalPage)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,设置的页面超出文件总页数。");
                        return -1;
                    }


                    if (startPage < 0)
                    {
                        // Same rule as for the end page: on 10 pages, startPage -2 becomes 9.
                        startPage = totalPage - System.Math.Abs(startPage) + 1;
                    }

                    if (endPage < 0)
                    {
                        endPage = totalPage - System.Math.Abs(endPage) + 1;
                    }



                    #region 直接使用start-endPage会报错：由于索引与一个假定边界异常，没有弄清楚具体是哪个问题，所以采用逐个查询的方式。

                    // Each pass sets the search page on keyWordSearch and re-reads
                    // KeywordPositionList, so positionList keeps what the property returns after
                    // the pass for endPage.
                    for (int pageNumber = startPage; pageNumber <= endPage; pageNumber++)
                    {
                        keyWordSearch.SetPageNumber(pageNumber);
                        positionList = keyWordSearch.KeywordPositionList;

                    }
                    #endregion


                    // With no hit at all the call fails before any seal item is built.
                    if (positionList.Count == 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("没有找到一个符合的关键字位置信息!");
                        log.Error(m_errorMsg);
                        return -1;
                    }
                    else
                    {
                        // The grouping below expects hits ordered by page. Consecutive positions
                        // with the same PageNum form one page group, whose X and Y values are
                        // gathered in pagex and pagey, and key_index runs one ahead of the group
                        // size.
                        this.m_BathPageSeallists = new List<CrossPageSealItem>();
                        CrossPageSealItem item = null;
                        // index is the page of the current group; it starts at 1, so a first hit
                        // on page 1 does not close a group.
                        int index = 1;
                        int key_index = 1;
                        int loopCount = 0;
                        System.Collections.ArrayList pagex = new System.Collections.ArrayList();
                        System.Collections.ArrayList pagey = new System.Collections.ArrayList();
                        pagex.Clear();
                        pagey.Clear();

                        foreach (PdfPosition pos in positionList)
                        {
                            loopCount++;
                            // A page change closes the previous group: num is the number of hits
                            // on that page, since key_index started at 1 and grew once per hit.
                            if (pos.PageNum != index)
                            {
                                int num = key_index - 1;

                                key_index = num;

                                if (index >= startPage
                                    && index <= endPage)
                                {
                                    int subscript = 0;

                                    // Example for a page with num = 3 hits: keyWordIndex -1 gives
                                    // subscript 3 + (-1) + 1 = 3, the last hit; -3 gives 1; 2
                                    // gives 2. A value of 4 or -4 falls outside 1..3 and only
                                    // records an error message.
                                    if (keyWordIndex < 0)
                                    {
                                        // 为负数的话：-1为获取最后一个  -2倒数第二个   -3倒数第三个
                                        subscript = num + keyWordIndex + 1;
                                    }
                                    else
                                    {
                                        //为非负数的话  1：第一个符合的关键字  2：第2个符合的关键字 3：第三个符合的关键字
                                        subscript = keyWordIndex;
                                    }


                                    // A subscript out of range does not stop the loop; m_errorMsg
                                    // is overwritten, but the call fails only when no page
                                    // produced an item.
                                    if (subscript >= 1 && subscript <= num)
                                    {
                                        if (pagex.Count >= subscript)
                                        {
                                            //有关键字的下标
                                            float xt = (float)pagex[subscript - 1];
                                            float yt = (float)pagey[subscript - 1];
                                            int xpos = (int)xt + offsetX;
                                            // Places the seal at the hit's X plus offsetX and
                                            // centres it vertically on its Y, after truncating
                                            // both floats. Example: X 100.7, Y 500.2, height 60,
                                            // offsetX 10 and offsetY 0 give xpos 110 and ypos 500
                                            // - 30 = 470. An odd height such as 45 subtracts 22.
                                            int ypos = (int)yt - ((int)(height / 2.0)) + offsetY;            //指定高度和偏移量
                                            item = new CrossPageSealItem();


                                            item.m_width = width;               //指定宽度
                                            item.m_height = height;             //指定偏移
                                            item.m_xPos = xpos;
                                            item.m_yPos = ypos;
                                            item.m_QxImage = null;
                                            // The item belongs to the page of the closed group,
                                            // index, not to the current position's page.
                                            item.m_pageNum = index;
                                            this.m_BathPageSeallists.Add(item);

                                        }
                                    }
                                    else
                                    {

                                        m_errorMsg = FormatErrorMsg.ErrorMsg("当前指定的第" + index + "页 第" + keyWordIndex + "关键字不存在!");
                                    }
                                }


                                // The new page's group starts empty; the current position is added
                                // to it at the end of this pass.
                                pagex.Clear();
                                pagey.Clear();
                                key_index = 1;
                            }


                            // The last position never sees a page change, so its group is closed
                            // here; a last hit on a page after endPage skips this and adds
                            // nothing.
                            if (loopCount == positionList.Count
                                 && pos.PageNum <= endPage
                                 )
                            {


                                // key_index already counts the current, not yet stored hit, so num
                                // includes it and pagex holds the num - 1 earlier hits on this
                                // page.
                                int num = key_index;
                                if (pos.PageNum < startPage
                                    || pos.PageNum > endPage)
                                {
                                    break;
                                }
                                int subscript = 0;
                                if (keyWordIndex < 0)
                                {
                                    subscript = num + keyWordIndex + 1;
                                }
                                else
                                {
                                    subscript = keyWordIndex;
                                }
                                if (subscript >= 1 && subscript <= num)
                                {
                                    float xt, yt;
                                    // A subscript up to pagex.Count takes a stored hit; the
                                    // remaining valid subscript, num, is the current hit itself,
                                    // whose X and Y are truncated to whole units first.
                                    if (pagex.Count >= subscript)
                                    {
                                        //使用标记符号对应的坐标签章
                                        xt = (float)pagex[subscript - 1];
                                        yt = (float)pagey[subscript - 1];

                                    }
                                    else
                                    {
                                        //使用关键字对应的端点坐标签章
                                        xt = (int)pos.X;
                                        yt = (int)pos.Y;
                                    }


                                    int xpos = (int)xt + offsetX;
                                    int ypos = (int)yt - ((int)(height / 2.0)) + offsetY;   //指定高度和偏移量
                                    item = new CrossPageSealItem();

                                    item.m_width = width;               //指定宽度
                                    item.m_height = height;             //指定偏移

                                    item.m_xPos = xpos;
                                    item.m_yPos = ypos;
                                    item.m_QxImage = null;
                                    item.m_pageNum = pos.PageNum;
                                    this.m_BathPageSeallists.Add(item);
                                    // break ends the loop, so the last hit is not appended again
                                    // after it has been used.
                                    break;
                                }
                                else
                                {
                                    m_errorMsg = FormatErrorMsg.ErrorMsg("当前指定的第" + pos.PageNum + "页 第" + keyWordIndex + "关键字不存在!");

                                }
                            }

                            // Every position that does not end the loop is added to its page group
                            // and moves the current page and the counter forward.
                            pagex.Add(pos.X);
                            pagey.Add(pos.Y);
                            index = pos.PageNum;
                            key_index++;
                        }
                        // Several pages can each yield an item, but only the first one added is
                        // signed below.
                        if (m_BathPageSeallists.Count == 0)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("获取不到符合的关键字位置信息!");
                            log.Error(m_errorMsg);
                            return -1;//没有找到关键字位置
                        }
                        else
                        {

                            //传入印章图片
                            m_bUseBatchSealAllPageSeal = true;
                            // m_bUseBatchSealAllPageSeal is set for the duration of SealPosition
                            // and cleared right after and again in finally; an empty string is
                            // passed for the argument between height and image.
                            int ret = SealPosition(savePath, m_BathPageSeallists[0].m_pageNum, m_BathPageSeallists[0].m_xPos,
                                m_BathPageSeallists[0].m_yPos, m_BathPageSeallists[0].m_width, m_BathPageSeallists[0].m_height, "", image);

                            m_bUseBatchSealAllPageSeal = false;
                            if (ret != 0)
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("指定关键字签章失败!");
                                log.Error(m_errorMsg);
                                return -1;
                            }
                            return 0;


                        }
                    }
                }
                else
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("错误:打开待签名文档失败！");
                    log.Error(m_errorMsg);
                    // A missing document also shows a modal message box, so this path waits until
                    // the dialog is closed.
                    MessageBox.Show(m_errorMsg);
                    return -1;
                }
            }
            catch (Exception e)
            {
                // Unlike the checks above, exceptions here are not logged; only m_errorMsg is set.
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                return -1;
            }
            finally
            {
                //清空，保证他是做为单次签章
                if (m_BathPageSeallists != null)
                {
                    // The list is emptied on every exit, so items from this call are not reused by
                    // a later one.
                    m_BathPageSeallists.Clear();
                }
                m_bUseBatchSealAllPageSeal = false;
            }

        }
        /// <summary>
        /// Cross-page seal over a page range that accepts mode 1 only and always puts the signature
        /// on startPage; the remaining arguments go straight to AcrossPageSeal, which does the
        /// checks.
        /// </summary>
        public int AcrossPageSealSignatureAllPage(string savePath, int startPage, int endPage, int xPos, int yPos, int mode, string imageBase64, int width, int height)
        {


            if (mode != 1)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("不支持的模式,当前只支持模式1");
                return -1;
            }


            return this.AcrossPageSeal(savePath, startPage, endPage, xPos, yPos, startPage, imageBase64, width, height);
        }
        /// <summary>
        /// Validates and normalises a cross-page seal request and passes it to
        /// AcrossPageAllPageSeal. -1 for endPageNumber or signaturePageNumber means the last page,
        /// and the signature must sit on the first or the last page of the range. Returns -2 when
        /// no document is loaded and -1 for other argument errors.
        /// </summary>
        public int AcrossPageSeal(string savePath, int startPageNumber, int endPageNumber, int xPos, int yPos, int signaturePageNumber, string sealImageBase64, int originalSignatureWidth, int originalSignatureHeight)
        {

            if ((GC.GetTotalMemory(false)) / 1024 > 512000)
            {
                GC.Collect();
            }
            // Stored before validation, so it reflects this request even when a check fails.
            m_signaturedPDFpath = savePath;

            if (endPageNumber == -1)
            {
                endPageNumber = this.GetPagesCount();
            }
            if(signaturePageNumber == -1)
            {
                signaturePageNumber = this.GetPagesCount();
            }
            // Compared after both -1 values are resolved: on a 5-page file, start 1, end -1 and
            // signature page -1 become 1, 5 and 5, which passes since 5 equals the end page.
            if(signaturePageNumber!= startPageNumber
                && signaturePageNumber!=endPageNumber)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,签名页码设置错误，页码：" + signaturePageNumber);
                log.Error(m_errorMsg);
                return -1;
            }
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            if (startPageNumber < 1)
            {//配置错误
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,页码至少从1开始,当前输入页码:" + startPageNumber);
                log.Error(m_errorMsg);
                return -1;
            }

            // The range must span at least two pages; start 3 with end 3 is refused.
            if (startPageNumber >= endPageNumber)
            {//配置错误
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,结束页码必须大于开始页码。");
                log.Error(m_errorMsg);
                return -1;
            }

            if (string.IsNullOrEmpty(sealImageBase64))
            {

                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,印章图片不可以空！");
                log.Error(m_errorMsg);
                return -1;
            }


            if (m_fileStatus == PdfFileStatus.NotLoaded //没有加载文档
                || m_fileStatus == PdfFileStatus.LoadedFailed)//加载文档失败
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            int pagesCount = this.GetPagesCount();
            // A cross-page seal needs at least two pages in the document as well as in the range.
            if (pagesCount < 2)//配置错误
            {//配置错误
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,要求文件至少2页!");
                log.Error(m_errorMsg);
                return -1;
            }

            if (endPageNumber == -1)
            {
                endPageNumber = pagesCount;
            }


            // All normalised values, the seal image and the original width and height go on
            // unchanged, and the return code is passed back as is.
            return this.AcrossPageAllPageSeal(savePath, startPageNumber, endPageNumber, xPos, yPos, signaturePageNumber, sealImageBase64, originalSignatureWidth, originalSignatureHeight);
        }
        #endregion


    }
}
