using System;
using System.Collections.Generic;
using java.io;
using java.util;
using org.apache.pdfbox.io;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using System.Security.Cryptography.X509Certificates;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// 使用签名域方式进行签章
        /// </summary>
        /// <param name="fieldName">签名域名</param>
        /// <param name="image">印章图片</param>
        /// <returns></returns>
        public int SealField(String savePath, string fieldName, string image)
        {
            //检查是否为合并签章模式
            if (IsMergeSealSignModel())
            {
                // Merge-seal mode is rejected before any state is touched, so m_signaturedPDFpath,
                // m_signedBase64 and m_fileStatus keep their values from the previous call.
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
                log.Error(m_errorMsg);
                return -4;
            }

            // GetTotalMemory returns bytes, so the check below divides by 1024 and compares
            // against 500 * 1024 KiB, which forces a collection once the managed heap passes 500
            // MiB. For example, 600 MiB gives 614400 KiB, which is above 512000.
            log.Info("SealField 执行开始:savePath:" + savePath);

            //	首先检查System.GC中占用内存情况  
            if (System.GC.GetTotalMemory(false) / 1024 > 500 * 1024)
            {
                //	强制进行垃圾回收  
                System.GC.Collect();
            }

            // The previous Base64 result is dropped, and a document already marked Signed goes
            // back to Loaded so it can be signed again. m_signaturedPDFpath records the target
            // even when a later check returns early.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = savePath;

            // An existing output file is never overwritten. An empty savePath means the signed
            // document is returned as Base64 in m_signedBase64 instead of being written to disk.
            if (!String.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            // An image is required only when the signature is visible; an invisible signature may
            // be created with an empty image.
            if (String.IsNullOrEmpty(image) && m_visible)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,参数image为空错误！");
                log.Error(m_errorMsg);
                return -1;
            }

            // The document must have loaded successfully before any signing work. Signed was
            // turned into Loaded above, so a signed document passes this check.
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            SignatureOptions signatureOptions = null;

            try
            {
                // The native certificate handle is looked up once and cached in m_signCertPtr for
                // later calls; a zero handle after the lookup means no usable signing certificate
                // was found.
                if (m_signCertPtr == IntPtr.Zero)
                {
                    log.Info("SealField,GetCertHandleFromEncode开始");
                    m_signCertPtr = GetCertHandleFromEncode();
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("SealField Signature Cert Not Found");
                        log.Error(m_errorMsg);
                        return -2;
                    }
                    log.Info("SealField,GetCertHandleFromEncode结束");
                }

                // A managed certificate is parsed from the Base64 text in m_signCertEncode,
                // separately from the native handle, so that its signature algorithm, public key
                // type and subject name can be read.
                X509Certificate2 signCert = new X509Certificate2(Convert.FromBase64String(m_signCertEncode));

                log.Info("SealField,findExistingSignature,查找" + fieldName);
                // The signature dictionary comes from the field named fieldName. A null result
                // ends the call with -1 before anything is added to the document or saved.
                PDSignature signature = findExistingSignature(m_doc, fieldName);

                if (signature == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Signature Field:" + fieldName + " Not Found!");
                    log.Error(m_errorMsg);
                    return -1;
                }

                // The filter depends on the certificate's signature algorithm OID: the one OID
                // tested here selects the CNCA filter, and any other selects Adobe PPKLite. The
                // subfilter is detached PKCS#7 in both cases, so the signature covers the file
                // bytes outside the reserved contents.
                String sigAlgOid = signCert.SignatureAlgorithm.Value;
                if (sigAlgOid == "1.2.156.10197.1.501")
                {
                    signature.setFilter(PDSignature.FILTER_CNCA_DocVerify);
                }
                else
                {
                    signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);
                }
                signature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);

                // The signing time is the current time from Calendar.getInstance, set on the
                // dictionary before the appearance is built.
                Calendar cal = Calendar.getInstance();

                signature.setSignDate(cal);
                PDVisibleSignDesigner visibleSignDesigner = null;
                PDVisibleSigProperties signatureProperties = null;

                // Visible mode builds an appearance from the image. The check below repeats the
                // earlier image test but returns -3 instead of -1.
                if (m_visible)
                {
                    if (string.IsNullOrEmpty(image))
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Image为空");
                        log.Error(m_errorMsg);
                        return -3;
                    }

                    // The image argument is Base64 text; Convert.FromBase64String throws
                    // FormatException for invalid input, and the outer catch turns that into -1.
                    InputStream stream = new ByteArrayInputStream(Convert.FromBase64String(image));

                    // The designer is created for page 1 of m_doc from the decoded image, and
                    // adjustForRotation adapts it to that page's rotation before the properties
                    // are built.
                    visibleSignDesigner = new PDVisibleSignDesigner(m_doc, stream, 1);
                    visibleSignDesigner.adjustForRotation();
                    // The signer name is the simple name from the certificate subject, with the
                    // issuer flag false.
                    string signerName = signCert.GetNameInfo(X509NameType.SimpleName, false);

                    signatureProperties = new PDVisibleSigProperties();

                    signatureProperties.signerName(signerName);
                    // page(1) is one-based; the options take the field's own page further down.
                    signatureProperties.signerLocation(m_location).signatureReason(m_reason).page(1);
                    signatureProperties.visualSignEnabled(m_visible).setPdVisibleSignature(visibleSignDesigner);

                    // buildSignature creates the appearance template from the designer and
                    // properties. Name, location and reason are then copied from the properties,
                    // so the dictionary matches what the appearance was built with.
                    signatureProperties.buildSignature();

                    signature.setName(signatureProperties.getSignerName());
                    signature.setLocation(signatureProperties.getSignerLocation());
                    signature.setReason(signatureProperties.getSignatureReason());

                    // Reserve content
                    COSDictionary dict = new COSDictionary();
                    // Both branches write the same PropBuild entry naming the application
                    // "TalmeVio" into the signature dictionary.
                    PDPropBuildDataDict propBuildDict = new PDPropBuildDataDict(dict);
                    propBuildDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildDict);
                    signature.setPropBuild(propBuild);
                }
                else
                {
                    // Invisible mode sets the same name, location and reason directly from the
                    // certificate and the fields, without building any appearance.
                    signature.setName(signCert.GetNameInfo(X509NameType.SimpleName, false));
                    signature.setLocation(m_location);
                    signature.setReason(m_reason);

                    // Reserve content
                    COSDictionary dict = new COSDictionary();
                    PDPropBuildDataDict propBuildDict = new PDPropBuildDataDict(dict);
                    propBuildDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildDict);
                    signature.setPropBuild(propBuild);
                }


                // The options carry the appearance template, the page and the reserved signature
                // size. They are closed in finally whatever the outcome, including on early
                // returns.
                signatureOptions = new SignatureOptions();
                //处理水印文字

                if (signatureProperties != null && signatureProperties.isVisualSignEnabled())
                {
                    // With background text set, the appearance is built by
                    // createVisualSignatureTemplate over the widget's own rectangle. With no text,
                    // the designer's template from buildSignature is used unchanged.
                    if (m_backGroundText.Length > 0)
                    {
                        log.Info("SealField,调用背景文字绘制开始");

                        //添加背景文字
                        PDAcroForm acroForm = m_doc.getDocumentCatalog().getAcroForm();

                        if (acroForm == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,Signature Field的acroForm:" + fieldName + "没发现！");
                            log.Error(m_errorMsg);
                            return -1;
                        }

                        // The first widget of the named field supplies the rectangle that the
                        // appearance must fill.
                        PDAnnotationWidget widget = (PDAnnotationWidget)acroForm.getField(fieldName).getWidgets().get(0);
                        PDRectangle annotationRectangle = widget.getRectangle();

                        int pagenumber = 0;

                        // The field tree is walked to find the field by fully qualified name and
                        // take the 0-based index of its widget's page.
                        // createVisualSignatureTemplate gets that index plus one; for example, a
                        // field on the third page gives index 2 and page 3. If no name matches,
                        // the index stays 0 and page 1 is used.
                        foreach (PDField field in acroForm.getFieldTree())
                        {
                            List widgets = field.getWidgets();

                            if (field.getFullyQualifiedName() == fieldName)
                            {
                                PDAnnotationWidget w = (PDAnnotationWidget)widgets.get(0);
                                PDPage fieldPage = w.getPage();
                                pagenumber = m_doc.getPages().indexOf(fieldPage);

                                break;
                            }
                        }

                        signatureOptions.setVisualSignature(createVisualSignatureTemplate(m_doc, pagenumber + 1, annotationRectangle, image, 0, 0));
                        log.Info("SealField,调用背景文字绘制结束");
                    }
                    else
                    {
                        signatureOptions.setVisualSignature(signatureProperties.getVisibleSignature());
                    }

                    // The options name the page that holds the field's widget (0-based), so the
                    // widget is not attached to the first page as well.
                    signatureOptions.setPage(m_doc.getPages().indexOf(((PDAnnotationWidget)m_doc.getDocumentCatalog().getAcroForm().getField(fieldName).getWidgets().get(0)).getPage()));
                }


                // Extra space is reserved in the signature contents only when a timestamp or
                // revocation data will be embedded; otherwise the library's default size applies.
                if (m_revInfoIsIncluded || !string.IsNullOrEmpty(m_tsaUrl))
                {
                    int estimatedSize = 8192;

                    if (!string.IsNullOrEmpty(m_tsaUrl))
                    {
                        // With a TSA URL the estimate grows from 8192 to 12384 bytes to leave room
                        // for the timestamp token.
                        estimatedSize += 4192;
                        log.Info("SealField，时间戳地址:" + m_tsaUrl);
                    }


                    if (m_revInfoIsIncluded)
                    {
                        log.Info("SealPosition,开始计算吊销预留空间大小");

                        int orgSize = estimatedSize;

                        // GeteEstimatedSize receives the current estimate and the certificate
                        // handle. A result of -1, or a size equal to the one passed in, counts as
                        // failure; the reason it left in m_errorMsg is kept behind a prefix, and
                        // this path does not log.
                        estimatedSize = GeteEstimatedSize(estimatedSize, m_signCertPtr);

                        log.Info("SealPosition,吊销预留空间计算结束,大小:" + estimatedSize);

                        if (estimatedSize == -1 || orgSize == estimatedSize)
                        {
                            m_errorMsg = "获取吊销信息大小失败，原因:" + m_errorMsg;
                            return -1;
                        }
                    }


                    signatureOptions.setPreferredSignatureSize(estimatedSize);
                }

                // Attaches the signature dictionary with the chosen options. The document is then
                // saved incrementally, so the bytes before the new revision, including any earlier
                // signatures, stay unchanged.
                m_doc.addSignature(signature, signatureOptions);

                ExternalSigningSupport externalSigning;

                //Save the signed document to a new OutputStream in integrity ('Incremental') mode.
                ByteArrayOutputStream signedPDFOutput = new ByteArrayOutputStream();


                // With a save path, the incremental save streams into a FileOutputStream on that
                // path. Otherwise it goes into the in-memory buffer, which is read back later for
                // the Base64 result.
                if (!string.IsNullOrEmpty(savePath))
                {
                    java.io.File file = new java.io.File(savePath);

                    // The returned ExternalSigningSupport supplies the bytes to sign through
                    // getContent and completes the file when setSignature is called with the
                    // signature.
                    externalSigning = m_doc.saveIncrementalForExternalSigning(new FileOutputStream(file));
                }
                else
                {
                    externalSigning = m_doc.saveIncrementalForExternalSigning(signedPDFOutput);
                }


                try
                {

                    // The handle is checked again because signing needs it. Here a missing handle
                    // returns -2 without writing to the log.
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        log.Info("SealField,GetCertHandleFromEncode开始");
                        m_signCertPtr = GetCertHandleFromEncode();
                        if (m_signCertPtr == IntPtr.Zero)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("SealField,ExternalSignatureCreator,Signature Cert Not Found");
                            return -2;
                        }

                        log.Info("SealField,GetCertHandleFromEncode结束");
                    }

                    // The hash algorithm is m_signHashAlgo when it is set. Otherwise it follows
                    // the public key type: m_defaultRSAHash when the key OID's friendly name is
                    // RSA, and m_defaultSM2Hash for any other key.
                    ExternalSignatureCreator externalSigner = new ExternalSignatureCreator(m_signCertPtr,
                        (string.IsNullOrEmpty(m_signHashAlgo) ? (signCert.PublicKey.Oid.FriendlyName == "RSA" ? m_defaultRSAHash : m_defaultSM2Hash) : m_signHashAlgo),
                        m_signCertPwd,
                        m_tsaUrl,
                        m_signCertCrlUrl,
                        m_caCertCrlUrl,
                        m_signCertOcspUrl,
                        m_caCertOcspUrl,
                        m_revInfoIsIncluded,
                        m_signHashCallBack,
                        m_signDataCallBack,
                        m_signTbsCallBack
                        );


                    //设置回调函数
                    if (m_signHashCallBack != null)
                    {
                        // The hash callback is already passed to the constructor; this call
                        // registers it again together with its context object, and only when a
                        // callback is set.
                        externalSigner.SetSignHashCallBack(m_signHashCallBack, m_signHashCallBackContext);
                    }

                    // getContent yields the bytes covered by the signature's byte range. The
                    // external signer signs them into the PKCS#7 blob that setSignature writes
                    // into the reserved contents.
                    log.Info("SealField,签名开始");
                    //Get the document signature bytes
                    byte[] pkcsSignature = externalSigner.sign(externalSigning.getContent());
                    log.Info("SealField,签名结束");

                    //Inject the verifiable structure into the signature placeholder in the document.
                    externalSigning.setSignature(pkcsSignature);


                    // For file output, success is confirmed by checking that the file exists. When
                    // IsReloadDocAfterSig holds, the signed file becomes m_doc with status Signed,
                    // so a following call signs on top of it.
                    if (!string.IsNullOrEmpty(savePath))
                    {
                        if (!System.IO.File.Exists(savePath))
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("输出签名文件失败,路径:" + savePath);
                            log.Error(m_errorMsg);
                            signedPDFOutput = null;

                            return -1;
                        }

                        if (IsReloadDocAfterSig())
                        {
                            bool bResult = LoadDocumnetFromFilePath(savePath, m_fileAccessPwd);
                            if (bResult)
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

                    // In the in-memory path the signed bytes are taken from the buffer and checked
                    // before they are encoded.
                    if (string.IsNullOrEmpty(savePath) || savePath == "")
                    {
                        if (signedPDFOutput == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,结果输出为空");
                            log.Error(m_errorMsg);
                            m_signedBase64 = "";
                            return -1;
                        }

                        log.Info("SealField,输出base64开始");
                        byte[] fileBytes = signedPDFOutput.toByteArray();
                        if (fileBytes == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,signedPDFOutput为空。");
                            log.Error(m_errorMsg);
                            return -1;
                        }

                        // Results larger than 200 MiB (209715200 bytes) are refused before Base64
                        // encoding, which would grow them by about a third.
                        if (fileBytes.Length > 200 * 1024 * 1024)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签名失败,base64签章结果输出超过200M");
                            m_signedBase64 = "";
                            signedPDFOutput = null;

                            return -1;
                        }

                        // In this path the signed bytes are always loaded back as the current
                        // document. That way m_doc and m_signedBase64 describe the same signed
                        // file, and a failed reload returns -1 without setting the Base64 result.
                        bool bResult = LoadDocumnetFromBytes(fileBytes, m_fileAccessPwd);
                        if (bResult)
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

                        m_signedBase64 = Convert.ToBase64String(fileBytes);
                        log.Info("SealField,输出base64成功结束");
                    }


                    // The buffer is closed on both output paths; when a file path was used,
                    // nothing was ever written to it.
                    signedPDFOutput.close();
                    signedPDFOutput = null;

                    return 0;
                }
                catch (Exception ex)
                {
                    // Failures during signing, writing or reloading end here. A collection is
                    // forced because large buffers may be left behind.
                    m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                    log.Error(m_errorMsg);
                    System.GC.Collect();
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Failures before the incremental save, such as certificate parsing or appearance
                // building, are caught here, with the same handling as the inner catch.
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error(m_errorMsg);
                System.GC.Collect();
                return -1;

            }
            finally
            {
                // closeQuietly accepts the null options left by early returns, so the finally
                // block runs safely on every path.
                log.Info("SealField 执行结束");
                IOUtils.closeQuietly(signatureOptions);
            }
        }

        //生成关键字签名
        public int SignKeyWord(String savePath,
                                  String keyWord,
                                  int startPage,
                                  int endPage,
                                  int keyWordIndex,
                                  int width,
                                  int height,
                                  int offsetX,
                                  int offsetY,
                                  string text)
        {
            //	首先检查System.GC中占用内存情况  
            log.Info("SignKeyWord,开始执行");

            // Same heap check as SealField: a collection is forced above 500 MiB of managed
            // memory.
            if (System.GC.GetTotalMemory(false) / 1024 > 500 * 1024)
            {
                //	强制进行垃圾回收  
                System.GC.Collect();
            }

            // Clears the previous Base64 result and turns Signed back into Loaded before the
            // keyword signing starts.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = savePath;

            // An existing output file is refused here, before the image is generated; SealKeyWord
            // repeats the check.
            if (savePath.Length > 0 && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg($"SignKeyWord,保存签名的文件已存在,路径{savePath}");
                log.Error(m_errorMsg);
                return -1;
            }

            log.Info("SignKeyWord,makeBankImage开始");
            // The seal image is generated by makeBankImage at the requested width and height, so
            // callers of this method pass text rather than an image.
            String image = makeBankImage(width, height);
            log.Info("SignKeyWord,makeBankImage结束");


            // An empty text is replaced by a single space, so some custom text is always set while
            // SealKeyWord runs. It is reset to empty after the call and again in finally, so it
            // does not carry into later signings.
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
                log.Info("SealKeyWord,调用SealKeyWord开始");
                log.Info($"入参:{savePath}\t{keyWord}\t{startPage}\t{endPage}\t{keyWordIndex}\t{width}\t{height}\t{offsetX}\t{offsetY}\t{image}");
                // SealKeyWord's return code is passed back unchanged. The catch below handles only
                // exceptions that escape SealKeyWord.
                int returnRs = SealKeyWord(savePath, keyWord, startPage, endPage, keyWordIndex, width, height, offsetX, offsetY, image);

                SetCustText("");
                log.Info("SealKeyWord,调用SealKeyWord结束");

                return returnRs;
            }
            catch (Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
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
        /// Finds keyword hits, picks at most one hit per page in the requested range using
        /// keyWordIndex, and turns each pick into a seal rectangle. It then signs through
        /// SealPosition using the first rectangle. Negative page numbers count back from the last
        /// page, and a negative keyWordIndex counts back from the last hit on a page.
        /// </summary>
        public int SealKeyWord(String savePath,
                                 String keyWord,
                                 int startPage,
                                 int endPage,
                                 int keyWordIndex,
                                 int width,
                                 int height,
                                 int offsetX,
                                 int offsetY,
                                 string image)
        {
            //	首先检查System.GC中占用内存情况  
            log.Info("SealKeyWord 执行开始");

            // Same heap check as the other entry points: a collection is forced above 500 MiB of
            // managed memory.
            if (System.GC.GetTotalMemory(false) / 1024 > 500 * 1024)
            {
                //	强制进行垃圾回收  
                System.GC.Collect();
            }

            m_signaturedPDFpath = savePath;

            // The output path is recorded above before validation; an existing file at that path
            // stops the call.
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            // An empty keyword is rejected, as is an empty image, since the seal is always drawn
            // from an image.
            if (keyWord.Length == 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,关键字不能为空");
                log.Error(m_errorMsg);
                return -1;
            }

            if (String.IsNullOrEmpty(image))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,参数image为空错误！");
                log.Error(m_errorMsg);
                return -1;
            }

            // A negative endPage counts back from the last page: with 10 pages, -1 gives 10 and -3
            // gives 8. This resolved value is used only for the two range checks below; endPage
            // itself is resolved again after the search.
            int resolvedEndPage = endPage;

            if (endPage < 0)
            {
                resolvedEndPage = GetPagesCount() - Math.Abs(endPage) + 1;
            }


            if (startPage > resolvedEndPage)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章页码范围设置错误，结束页码必须大于等于开始页码!");
                log.Error(m_errorMsg);
                return -1;
            }

            // An end page past the document's last page is rejected, whether it was given directly
            // or resolved from a negative value.
            if (resolvedEndPage > GetPagesCount())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章，结束页码超出文档总页数。");
                log.Error(m_errorMsg);
                return -1;
            }


            // The load status is checked after the page-range checks, so a range error is reported
            // first.
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            try
            {
                if (m_doc != null)
                {
                    // PDFKeyWordSearch takes the keyword in a java.lang.StringBuilder rather than
                    // a .NET string.
                    java.lang.StringBuilder keyWordBuilder = new java.lang.StringBuilder();
                    keyWordBuilder.append(keyWord);

                    PDFKeyWordSearch keyWordSearch = new PDFKeyWordSearch(m_doc, keyWordBuilder, 1);
                    IList<PdfPosition> keywordpositionList = keyWordSearch.KeywordPositionList;

                    int pageCount = m_doc.getNumberOfPages();

                    // The bound check uses absolute values, so on a 10-page document both 12 and
                    // -12 are rejected.
                    if (Math.Abs(startPage) > pageCount || Math.Abs(endPage) > pageCount)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("关键字签章失败,设置的页面超出文件总页数。");
                        return -1;
                    }

                    // A negative startPage is resolved the same way as endPage: with 10 pages, -2
                    // becomes page 9.
                    if (startPage < 0)
                    {
                        startPage = pageCount - Math.Abs(startPage) + 1;
                    }

                    if (endPage < 0)
                    {
                        endPage = pageCount - Math.Abs(endPage) + 1;
                    }

                    // SetPageNumber is called for every page from startPage to endPage, and
                    // KeywordPositionList is read after each call. The list used below is the one
                    // read after the last call.
                    for (int i = startPage; i <= endPage; i++)
                    {
                        keyWordSearch.SetPageNumber(i);
                        keywordpositionList = keyWordSearch.KeywordPositionList;
                    }

                    // No hit at all ends the call with -1 before any seal item is built.
                    if (keywordpositionList.Count == 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("没有找到一个符合的关键字位置信息!");
                        log.Error(m_errorMsg);
                        return -1;
                    }

                    //for Bath seal
                    m_BathPageSeallists = new List<CrossPageSealItem>();

                    // The seal list is a class field recreated on each call. Each entry holds one
                    // rectangle with its page, position and size, with m_QxImage left null.
                    CrossPageSealItem curPageKeyWordItem = null;

                    // keywordpageNum is the page of the previous hit. hitIndexInPage is one more than
                    // the hits collected so far on that page.
                    int keywordpageNum = 1; //关键字命中数，从1开始计算
                    int hitIndexInPage = 1;		// logic start from 1

                    //循环条数，从1开始计算
                    int loopCount = 0;

                    // listX and listY hold the coordinates of the hits already seen on the current
                    // page, in search order, so index sealIndex - 1 is the sealIndex-th hit. The
                    // values are read back with a float cast.
                    System.Collections.ArrayList listX = new System.Collections.ArrayList();
                    System.Collections.ArrayList listY = new System.Collections.ArrayList();

                    listX.Clear();
                    listY.Clear();

                    // A page is closed out whenever a hit's page differs from the previous hit's
                    // page; at that point its chosen hit becomes a seal item if the page lies in
                    // range. The last hit triggers the same choice for its own page and ends the
                    // loop.
                    foreach (PdfPosition pdfPosition in keywordpositionList)
                    {
                        loopCount += 1;
                        // okay on a new page
                        if (pdfPosition.PageNum != keywordpageNum)
                        {
                            // Hits collected on the page just finished; hitIndexInPage started at
                            // 1, hence the -1.
                            int keyWordNumInCurPage = hitIndexInPage - 1;

                            //这一页签章信息处理,篇章生成
                            if (keywordpageNum >= startPage && keywordpageNum <= endPage)
                            {
                                //define mode

                                int sealIndex = 0;
                                // A negative index counts from the end of the page's hits: with 3
                                // hits, -1 gives 3 + (-1) + 1 = 3 (the last hit), -3 gives 1, and
                                // -4 gives 0, which the range test rejects. A positive index is
                                // used as given.
                                if (keyWordIndex < 0)
                                {
                                    sealIndex = keyWordNumInCurPage + keyWordIndex + 1;
                                }
                                else
                                {
                                    sealIndex = keyWordIndex;
                                }




                                // An index outside 1 to the number of hits on the page skips that
                                // page and only sets m_errorMsg. The loop continues, and later
                                // pages can still add items.
                                if (sealIndex >= 1 && sealIndex <= keyWordNumInCurPage)
                                {
                                    //传入 width,height
                                    if (listX.Count >= sealIndex)
                                    {
                                        float xpos = (float)listX[sealIndex - 1];
                                        float ypos = (float)listY[sealIndex - 1];

                                        // The X offset is added to the truncated hit position; the
                                        // page recorded is the finished page, not the page of the
                                        // current hit.
                                        int sealX = (int)xpos + offsetX;

                                        //转换悬浮窗和盖章坐标对应的原点，窗体sizeSign.Width, sizeSign.Height向上偏移,
                                        int sealY = (int)ypos - (height / 2) + offsetY;

                                        curPageKeyWordItem = new CrossPageSealItem();
                                        curPageKeyWordItem.m_width = width;
                                        curPageKeyWordItem.m_height = height;
                                        curPageKeyWordItem.m_xPos = sealX;
                                        curPageKeyWordItem.m_yPos = sealY;
                                        curPageKeyWordItem.m_QxImage = null;
                                        curPageKeyWordItem.m_pageNum = keywordpageNum;

                                        m_BathPageSeallists.Add(curPageKeyWordItem);
                                    }
                                }
                                else
                                {
                                    m_errorMsg = FormatErrorMsg.ErrorMsg($"当前指定的第{keywordpageNum}页 第{keyWordIndex}关键字不存在!");
                                }

                            }

                            // The lists are emptied only when the page changes, so they hold hits
                            // from a single page at a time.
                            listX.Clear();
                            listY.Clear();

                            // reset counters
                            hitIndexInPage = 1;
                        }

                        // At the last hit, that hit is not yet in listX but hitIndexInPage already
                        // counts it, so keyWordNumInCurPage equals the page's full hit count. When
                        // sealIndex points at this last hit, listX is one short, and the hit's own
                        // X and Y are used instead.
                        if (loopCount == keywordpositionList.Count)
                        {
                            int keyWordNumInCurPage = hitIndexInPage;

                            // If the last hit lies outside the range, the loop ends without adding
                            // anything for its page.
                            if (pdfPosition.PageNum < startPage || pdfPosition.PageNum > endPage)
                            {
                                break;
                            }

                            int sealIndex = 0;

                            if (keyWordIndex < 0)
                            {
                                sealIndex = keyWordNumInCurPage + keyWordIndex + 1;
                            }
                            else
                            {
                                sealIndex = keyWordIndex;
                            }

                            if (sealIndex >= 1 && sealIndex <= keyWordNumInCurPage)
                            {
                                float xpos;
                                float ypos;

                                if (listX.Count >= sealIndex)
                                {
                                    xpos = (float)listX[sealIndex - 1];
                                    ypos = (float)listY[sealIndex - 1];
                                }
                                else
                                {
                                    // The current hit's coordinates are truncated to whole numbers
                                    // before being stored as float, as happens to the stored ones
                                    // at the int cast below.
                                    xpos = (int)pdfPosition.X;
                                    ypos = (int)pdfPosition.Y;
                                }

                                int sealX = (int)xpos + offsetX;

                                //转换悬浮窗和盖章坐标对应的原点，窗体sizeSign.Width, sizeSign.Height向上偏移
                                int sealY = (int)ypos - (height / 2) + offsetY;

                                curPageKeyWordItem = new CrossPageSealItem();

                                curPageKeyWordItem.m_width = width;
                                curPageKeyWordItem.m_height = height;
                                curPageKeyWordItem.m_xPos = sealX;
                                curPageKeyWordItem.m_yPos = sealY;
                                curPageKeyWordItem.m_QxImage = null;
                                curPageKeyWordItem.m_pageNum = pdfPosition.PageNum;

                                m_BathPageSeallists.Add(curPageKeyWordItem);
                                // The break only ends the loop, which was at its last element
                                // anyway; the item list is checked right after.
                                break;
                            }
                            else
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg($"当前指定的第{pdfPosition.PageNum}页 第{keyWordIndex}关键字不存在!");
                                break;
                            }
                        }

                        // Every hit is recorded after the page-change handling, so a new page's
                        // list starts with its own first hit.
                        listX.Add(pdfPosition.X);
                        listY.Add(pdfPosition.Y);

                        keywordpageNum = pdfPosition.PageNum;
                        hitIndexInPage++;
                    }

                    // If every page in range was skipped, for example because keyWordIndex
                    // exceeded the hit count on all of them, the call ends with -1 and a general
                    // message.
                    if (m_BathPageSeallists.Count == 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg($"获取不到符合的关键字位置信息!");
                        log.Error(m_errorMsg);
                        return -1;
                    }

                    // The flag and m_BathPageSeallists are class fields set before SealPosition
                    // runs. The flag is reset right after the call, and both are reset again in
                    // finally. Only the first item's page, position and size are passed as
                    // arguments, with an empty string before the image.
                    m_bUseBatchSealAllPageSeal = true;

                    int ret = SealPosition(savePath,
                        m_BathPageSeallists[0].m_pageNum,
                        m_BathPageSeallists[0].m_xPos,
                        m_BathPageSeallists[0].m_yPos,
                        m_BathPageSeallists[0].m_width,
                        m_BathPageSeallists[0].m_height,
                        "",
                        image
                        );

                    m_bUseBatchSealAllPageSeal = false;

                    // Any non-zero result from SealPosition becomes -1, and m_errorMsg is
                    // overwritten with a general keyword-seal message.
                    if (ret != 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("指定关键字签章失败!");
                        log.Error(m_errorMsg);
                        return -1;
                    }

                    return 0;
                }
                else
                {
                    // With no document object the error is also shown in a Windows Forms message
                    // box, which blocks until the user dismisses it.
                    m_errorMsg = FormatErrorMsg.ErrorMsg("错误:打开待签名文档失败！");
                    log.Error(m_errorMsg);
                    System.Windows.Forms.MessageBox.Show(m_errorMsg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes m_errorMsg; unlike the other failure paths, this
                // catch does not write to the log.
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                return -1;
            }
            finally
            {
                // The shared seal list is emptied and the batch flag cleared on every exit,
                // including exceptions, so the next call starts without stale entries.
                if (m_BathPageSeallists != null)
                {
                    m_BathPageSeallists.Clear();
                }

                m_bUseBatchSealAllPageSeal = false;
            }
        }

        /// <summary>
        /// 所有页面骑缝章
        /// </summary>
        /// <param name="savePath"></param>
        /// <param name="startPage"></param>
        /// <param name="endPage"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="mode"></param>
        /// <param name="imageBase64"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public int AcrossPageSealSignatureAllPage(String savePath,
                                                    int startPage, int endPage,
                                                    int xPos, int yPos, int mode,
                                                    string imageBase64,
                                                    int width,
                                                    int height)
        {
            // Only mode 1 is accepted. In that mode the seal is signed on startPage, because
            // startPage is passed as the signature page number.
            if (mode != 1)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("不支持的模式,当前只支持模式1");
                return -1;
            }

            // Width and height are passed through as the original size of the seal image.
            return AcrossPageSeal(savePath, startPage, endPage,
                xPos, yPos, startPage, imageBase64, width, height);
        }

        /**
         * Cross page seal. 骑缝章
         * 功能: 所有页面，骑缝章
         * @param savePath
         * @param startPageNumber
         * @param endPageNumber
         * @param xPos
         * @param yPos
         * @param sealImageBase64		base64格式的签名图片
         */
        public int AcrossPageSeal(String savePath,
                                  int startPageNumber,
                                  int endPageNumber,
                                  int xPos,
                                  int yPos,
                                  int signaturePageNumber,
                                  String sealImageBase64,
                                  int originalSignatureWidth,
                                  int originalSignatureHeight)
        {
            //首先检查System.GC中占用内存情况  
            if (System.GC.GetTotalMemory(false) / 1024 > 500 * 1024)
            {
                //强制进行垃圾回收  
                System.GC.Collect();
            }

            // The output path is recorded before any validation, so it is set even when the call
            // fails.
            m_signaturedPDFpath = savePath;

            // An end page or signature page of -1 means the document's last page: with 8 pages, -1
            // becomes 8.
            if (endPageNumber == -1)
            {
                endPageNumber = GetPagesCount();
            }

            if (signaturePageNumber == -1)
            {
                signaturePageNumber = GetPagesCount();
            }

            // The signature must sit on the first or last page of the range: for pages 2 to 5,
            // signature page 5 is accepted and 3 is rejected.
            if (signaturePageNumber != startPageNumber && signaturePageNumber != endPageNumber)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg($"骑缝章,签名页码设置错误，页码：{signaturePageNumber}");
                log.Error(m_errorMsg);
                return -1;
            }

            // An existing output file is never overwritten.
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            // The range is checked next: pages are numbered from 1, so 0 or a negative start page
            // is rejected.
            if (startPageNumber < 1)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg($"骑缝章,页码至少从1开始,当前输入页码:{startPageNumber}");
                log.Error(m_errorMsg);
                return -1;
            }

            // A cross-page seal needs at least two pages in the range, so a start page equal to or
            // greater than the end page is refused; for example, 3 to 3 fails.
            if (startPageNumber >= endPageNumber)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,结束页码必须大于开始页码。");
                log.Error(m_errorMsg);
                return -1;
            }

            // An empty seal image is rejected.
            if (String.IsNullOrEmpty(sealImageBase64))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,印章图片不可以空！");
                log.Error(m_errorMsg);
                return -1;
            }

            // The load status is checked after page numbers were already resolved through
            // GetPagesCount above.
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            // A document with fewer than two pages cannot carry a cross-page seal, whatever range
            // was given.
            int totalPageNumber = GetPagesCount();

            if (totalPageNumber < 2)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,要求文件至少2页!");
                log.Error(m_errorMsg);
                return -1;
            }

            if (endPageNumber == -1)
            {
                endPageNumber = totalPageNumber;
            }

            // AcrossPageAllPageSeal does the sealing with the validated arguments, and its return
            // code is passed through unchanged.
            return AcrossPageAllPageSeal(savePath,
                    startPageNumber,
                    endPageNumber,
                    xPos,
                    yPos,
                    signaturePageNumber,
                    sealImageBase64,
                    originalSignatureWidth,
                    originalSignatureHeight);
        }
    }
}
