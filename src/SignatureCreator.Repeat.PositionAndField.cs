/*
 * Signs the loaded PDF with an incremental signature, either at a page position (SealPosition) or
 * into an existing signature field (SignField, which builds a blank image of the field's size and
 * passes it to SealField). SealPosition checks state, builds a PDSignature and an optional visible
 * appearance, reserves space for the signature container, adds the signature to m_doc, saves
 * incrementally for external signing and then inserts the signature bytes. The merge-seal models
 * change this path: the sign model computes the signature and records it with position data in
 * m_MergesSealInfoObject, while the generate model reuses that stored value and date instead of
 * signing. The output goes to savePath, or to m_signedBase64 when savePath is empty, and
 * m_fileStatus becomes Signed. Failures are reported through m_errorMsg and negative return codes.
 */
using log4net;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.measurement;
using org.apache.pdfbox.io;
using org.apache.pdfbox.cos;

using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using ThoughtWorks.QRCode.Codec;
using java.io;
using java.awt;
using javax.imageio;
using java.util;
using java.awt.geom;
using java.util.zip;
using System.Xml.XPath;
using System.Security.Permissions;

namespace TalmeVio
{
public partial class SignatureCreator : ISignatureCreator, IObjectSafety{

    /// <summary>
    /// 基于坐标位置签章模式签署PDF可视化签名.
    /// </summary>
    /// <param name="savePath">签章后文件保存路径：PDF文件以及TXT文件.</param> 
    /// <param name="fieldName">签名域名称，如果该域已存在，则签章失败。</param>
    /// <param name="pageNum">签名所在页码，从1开始.</param> 
    /// <param name="xPos">签名域的左下角 X 位置.</param>
    /// <param name="yPos">签名域的左下角 Y 位置.</param>
    /// <param name="width">签章图片的宽.</param>
    /// <param name="height">签章图片的高.</param>
    /// <param name="image">签章图片BASE64（宽高建议宽120高60像素），可输入值为 图片路径、图片BASE64、图章内容containInfoJson（该模式下无原图片）.</param>
    /// <returns>
    /// <b>=0</b>成功<br />
    /// <b>-1</b>取签章Base64或者签章文件出错或者保存签章文件失败<br />
    /// <b>-2</b>源文件未加载成功或者获取签章证书句柄失败<br />
    /// </returns>
    public int SealPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height, string fieldName, string image) {
        log.Info("SealPosition执行开始，savePath:" + savePath);
        // GetTotalMemory is in bytes, so dividing by 1024 gives kilobytes; a forced collection
        // runs only above 512000 KB, about 500 MB.
        if (System.GC.GetTotalMemory(false) / 1024L > 512000L) {
            System.GC.Collect();
        }

        m_signedBase64 = null; // 每次签名结束后，都需要保证m_signedBase64属性置空，否则后续生成的签名结果还是会返回
        // A document left in the Signed state by an earlier call is treated as Loaded again, so it
        // can be signed repeatedly; the later check rejects only NotLoaded and LoadedFailed.
        if (m_fileStatus == PdfFileStatus.Signed) {
            m_fileStatus = PdfFileStatus.Loaded;
        }
        m_signaturedPDFpath = savePath;

        // In the generate model the existing m_MergesSealInfoObject is kept because it carries the
        // stored signature value and date. The sign model starts a fresh record and does not
        // refuse an existing savePath. Only the normal model refuses to overwrite an existing
        // file.
        if (!IsMergeSealGenerateModel()) {
            if (IsMergeSealSignModel()) {
                m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();
                m_MergesSealInfoObject.version = (int)SignatureMergeSealConst.MergeSealVersion.MERGESEAL_VERSION;
            } else if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath)) {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }
        }

        // An image is required only for visible signatures; with m_visible false an empty image is
        // accepted.
        if (string.IsNullOrEmpty(image) && m_visible == true) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,参数image为空错误");
            log.Error(m_errorMsg);
            return -1;
        }

        if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,源文件未加载成功");
            log.Error(m_errorMsg);
            return -2;
        }

        SignatureOptions signatureOptions = null;
        PDVisibleSignDesigner visibleSignDesigner = null;
        PDVisibleSigProperties visibleSigProperties = null;

        try {
            if (!IsMergeSealGenerateModel()) {
                // The certificate handle is obtained lazily and cached in m_signCertPtr. The
                // generate model never needs it, because it does not sign.
                if (m_signCertPtr == IntPtr.Zero) {
                    m_signCertPtr = GetCertHandleFromEncode();
                    if (m_signCertPtr == IntPtr.Zero) {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                        log.Error(m_errorMsg);
                        return -2;
                    }
                }
            }

            // The certificate is parsed from m_signCertEncode in every model. It supplies the
            // signer name, the signature algorithm for choosing the filter, and the key type for
            // choosing the default hash.
            X509Certificate2 x509Certificate = new X509Certificate2(Convert.FromBase64String(m_signCertEncode));

            log.Info("SealPosition调用findExistingSignature查找fieldName:" + fieldName);
            // A field name that already holds a signature makes the call fail with -1 before
            // anything is added to the document.
            PDSignature newPDSignature = findExistingSignature(m_doc, fieldName);
            if (newPDSignature != null) {
                m_errorMsg = FormatErrorMsg.ErrorMsg("签名域已存在");
                log.Error(m_errorMsg);
                return -1;
            }
            log.Info("SealPosition调用findExistingSignature结束," + fieldName);

            newPDSignature = new PDSignature();

            // Only an exact match with the one OID checked below selects the CNCA filter; any
            // other algorithm gets the Adobe PPKLite filter.
            string sigAlg = x509Certificate.SignatureAlgorithm.Value;

            // 当国密签署的时候，样式返回值需要为.WeltanoCnca中文版的样式
			if( sigAlg == "1.2.156.10197.1.501")
				newPDSignature.setFilter(PDSignature.FILTER_CNCA_DocVerify);
			else
				newPDSignature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);

            newPDSignature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);
            newPDSignature.setSignDate(Calendar.getInstance());

            // rotation_flip may rewrite the image and all four geometry values by reference for
            // page rotation. It is skipped in multi-page and cross-page modes, which use the
            // values as given.
            if (!m_bUseBatchSealAllPageSeal && !m_bCrossAllPageSeal) {
                rotation_flip(pageNum, ref image, ref xPos, ref yPos, ref width, ref height);
            }

            if (m_visible) {
                InputStream signImageStream = new ByteArrayInputStream(Convert.FromBase64String(image));
                // The designer takes the decoded image bytes and the 1-based page number;
                // adjustForRotation then adapts the placement to the page's rotation.
                visibleSignDesigner = new PDVisibleSignDesigner(m_doc, signImageStream, pageNum);
                visibleSignDesigner.xAxis(xPos).yAxis(yPos).width(width).height(height).signatureFieldName(fieldName);
                visibleSignDesigner.adjustForRotation();

                // SimpleName is taken without issuer data, so it is the subject's simple name that
                // appears as the signer.
                string strName = x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                visibleSigProperties = new PDVisibleSigProperties();
                visibleSigProperties.signerName(strName);
                visibleSigProperties.signerLocation(m_location)
                                    .signatureReason(m_reason)
                                    .page(pageNum);

                visibleSigProperties.visualSignEnabled(m_visible)
                                    .setPdVisibleSignature(visibleSignDesigner);
                // buildSignature creates the appearance template; the name, location and reason
                // are then read back from the properties so both agree.
                visibleSigProperties.buildSignature();

                newPDSignature.setName(visibleSigProperties.getSignerName());
                newPDSignature.setLocation(visibleSigProperties.getSignerLocation());
                newPDSignature.setReason(visibleSigProperties.getSignatureReason());

                // 制作应用信息
                COSDictionary cosDictionary = new COSDictionary();
                PDPropBuildDataDict pDPropBuildDataDict = new PDPropBuildDataDict(cosDictionary);
                pDPropBuildDataDict.setName("TalmeVio");
                PDPropBuild pDPropBuild = new PDPropBuild();
                pDPropBuild.setPDPropBuildApp(pDPropBuildDataDict);

                newPDSignature.setPropBuild(pDPropBuild);
            }
            else {
                // An invisible signature gets the same name, location, reason and build
                // dictionary, but no appearance.
                newPDSignature.setName(x509Certificate.GetNameInfo(X509NameType.SimpleName, false));
                newPDSignature.setLocation(m_location);
                newPDSignature.setReason(m_reason);

                // 制作应用信息
                COSDictionary cosDictionary = new COSDictionary();
                PDPropBuildDataDict pDPropBuildDataDict = new PDPropBuildDataDict(cosDictionary);
                pDPropBuildDataDict.setName("TalmeVio");
                PDPropBuild pDPropBuild = new PDPropBuild();
                pDPropBuild.setPDPropBuildApp(pDPropBuildDataDict);

                newPDSignature.setPropBuild(pDPropBuild);
            }

            signatureOptions = new SignatureOptions();

            if (visibleSigProperties != null && visibleSigProperties.isVisualSignEnabled())
            {
                // With background text, the designer's template is replaced by one built by
                // createVisualSignatureTemplate over the rectangle from createSignatureRectangle,
                // using the original position and image.
                if (m_backGroundText.Length > 0)
                {
                    log.Info("SealPosition,调用背景文字绘制开始");

                    PDRectangle rect = null;
                    Rectangle2D.Float f = new Rectangle2D.Float(xPos, yPos, width, height);
                    rect = createSignatureRectangle(m_doc, pageNum, f);

                    signatureOptions.setVisualSignature(createVisualSignatureTemplate(m_doc, pageNum, rect, image, xPos, yPos));

                    log.Info("SealPosition,调用背景文字绘制结束");
                }
                else
                {
                    log.Info("SealPosition,setVisualSignature开始");
                    signatureOptions.setVisualSignature(visibleSigProperties.getVisibleSignature());
                    log.Info("SealPosition,setVisualSignature结束");
                }

                // SignatureOptions uses a zero-based page index, so page 1 becomes 0.
                signatureOptions.setPage(visibleSigProperties.getPage() - 1);
            }

            // Counts the seals that the reserved signature space must cover. If both multi-page
            // and cross-page modes are on, the cross-page list wins because it is assigned last.
            int nSealPageNum = 1;

            // 多页盖章制作模式
            if (m_bUseBatchSealAllPageSeal) {
                nSealPageNum = m_BathPageSeallists.Count;
            }
            // 骑缝盖制作模式
            if (m_bCrossAllPageSeal) {
                nSealPageNum = m_CrossPageSeallists.Count;
            }

            // The generate model reserves the stored signature's Base64 length plus 1000 bytes, so
            // the reused value fits in the placeholder.
            if (IsMergeSealGenerateModel()) {
                signatureOptions.setPreferredSignatureSize(m_MergesSealInfoObject.signValue.Length + 1000);
            }
            else {
                if (IsMergeSealSignModel()) {
                    // For example, with three pages: 16384 + 500 * 3 = 17884. This value is
                    // overridden below when revocation data or a timestamp is requested.
                    signatureOptions.setPreferredSignatureSize(16384 + 500 * nSealPageNum);
                }

                // Worked example for a timestamp without revocation data in the merge sign model
                // with three pages: 8192 + 4192 = 12384, plus 8192 gives 20576, plus 1500 gives
                // 22076.
                if (m_revInfoIsIncluded || !string.IsNullOrEmpty(m_tsaUrl)) {
                    int preferredSignatureSize = 8192;   // 预留出来的空间大小

                    // 调整预留空间
                    if (!string.IsNullOrEmpty(m_tsaUrl)) // 时间戳的话 预留空间大小设置+4192
                    {
                        log.Info("SealPosition,时间戳地址:" + m_tsaUrl);
                        preferredSignatureSize += 4192;
                    }

                    if (m_revInfoIsIncluded)   // 吊销的话 预留空间大小已调用接口进行设置
                    {
                        log.Info("SealPosition,开始计算吊销预留空间大小");
                        // 获取证书句柄
                        if (m_signCertPtr == IntPtr.Zero) {
                            m_signCertPtr = GetCertHandleFromEncode();
                            if (m_signCertPtr == IntPtr.Zero) {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                                log.Error(m_errorMsg);
                                return -2;
                            }
                        }
                        // The size before estimation is kept so the estimate can be compared with
                        // it. Both -1 and an unchanged size count as failure and return -1.
                        int preferedSize = preferredSignatureSize;
                        // 根据预留空间大小 获取吊销信息大小
                        preferredSignatureSize = GeteEstimatedSize(preferredSignatureSize, m_signCertPtr);
                        log.Info("SealPosition,吊销预留空间计算结束,大小:" + preferredSignatureSize);
                        if (preferredSignatureSize == -1 || preferedSize == preferredSignatureSize) {
                            m_errorMsg = "获取吊销信息大小失败,原因:" + m_errorMsg;
                            return -1;
                        }
                    }

                    if (IsMergeSealSignModel()) {
                        preferredSignatureSize += 8192;
                        preferredSignatureSize += 500 * nSealPageNum;
                    }

                    // The preferred size must be set before addSignature, because that is where
                    // the placeholder for the signature contents is reserved.
                    signatureOptions.setPreferredSignatureSize(preferredSignatureSize);
                }
            }

            // From here the signature dictionary belongs to m_doc. The merge, multi-page and
            // cross-page steps below work on the document that already contains it.
            m_doc.addSignature(newPDSignature, signatureOptions);
			
			// 如果需要设置合并签章属性
            if (IsMergeSealSignModel()) {
                // In the sign model, m_MergeSealSignAttrObject must be prepared before signing,
                // because mergeSealSignFile reads it and its type.
                if (!InitSealSignAttrInfo(pageNum, image)) {
                    m_errorMsg = "初始化合并签章信息失败!";
                    return -1;
                }
            }

            // 进行多页盖制作（先制作出多页盖的图片）
            if (m_bUseBatchSealAllPageSeal) {
                // The multi-page and cross-page seals are drawn before the incremental save, so
                // their content is inside the signed byte range.
                if (!DoBatchSealAllPageSealProcess(pageNum, xPos, yPos, width, height, image)) {
                    m_errorMsg = "多页盖章生成失败!";
                    return -1;
                }
            }

            // 进行骑缝盖的制作
            if (m_bCrossAllPageSeal) {
                if (!DoCrossPageSealProcess(pageNum, xPos, yPos, width, height, image)) {
                    m_errorMsg = "骑缝盖生成失败!";
                    return -1;
                }
            }

            ExternalSigningSupport externalSigning;
            // The buffer receives the output only when savePath is empty; in file mode it stays
            // unused but is still closed later.
            ByteArrayOutputStream signedPDFOutput = new ByteArrayOutputStream();

            // 当预生成的时候 需要对签署时间进行特殊处理
            if (IsMergeSealGenerateModel()) {
                // The stored date is set only when it is positive, so the signature dictionary
                // written by the save below carries the date recorded at signing time. A date of 0
                // from a failed lookup leaves the current date in place.
                if (m_MergesSealInfoObject.signDate > 0) {
                    Calendar date = java.util.Calendar.getInstance();
                    date.setTimeInMillis(m_MergesSealInfoObject.signDate);
                    newPDSignature.setSignDate(date);
                }
            }

            // The incremental save writes the document with an empty signature placeholder, and
            // getContent returns the bytes that must be signed.
            if (!string.IsNullOrEmpty(savePath)) {
                java.io.File file = new java.io.File(savePath);
                externalSigning = m_doc.saveIncrementalForExternalSigning(new FileOutputStream(file));
            }
            else {
                externalSigning = m_doc.saveIncrementalForExternalSigning(signedPDFOutput);
            }

            try {

                // 获取证书句柄
                if (!IsMergeSealGenerateModel()) {
                    // The handle is checked again, since the revocation branch may not have run
                    // and the earlier lookup may have been skipped.
                    if (m_signCertPtr == IntPtr.Zero) {
                        m_signCertPtr = GetCertHandleFromEncode();
                        if (m_signCertPtr == IntPtr.Zero) {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                            log.Error(m_errorMsg);
                            return -2;
                        }
                    }
                }

                // The hash algorithm is m_signHashAlgo when it is set; otherwise RSA keys use
                // m_defaultRSAHash and other keys use m_defaultSM2Hash.
                ExternalSignatureCreator externalSigner = new ExternalSignatureCreator(m_signCertPtr,
                    string.IsNullOrEmpty(m_signHashAlgo) ? x509Certificate.PublicKey.Oid.FriendlyName == "RSA" ? m_defaultRSAHash : m_defaultSM2Hash : m_signHashAlgo,
                    m_signCertPwd,
                    m_tsaUrl,
                    m_signCertCrlUrl,
                    m_caCertCrlUrl,
                    m_signCertOcspUrl,
                    m_caCertOcspUrl,
                    m_revInfoIsIncluded);

                log.Info("SealPosition,调用sign签名开始");

                byte[] signatureBytes = null;
                // Three paths produce the signature bytes: the sign model signs through
                // mergeSealSignFile and records the result; the generate model decodes the stored
                // value; the normal model signs the content of the incremental save.
                if (IsMergeSealSignModel()) {
                    signatureBytes = externalSigner.mergeSealSignFile(m_MergeSealFileByte, m_doc, m_MergeSealSignAttrObject);
                    m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                    m_MergesSealInfoObject.certEncode = this.m_signCertEncode;
                    m_MergesSealInfoObject.signValue = System.Convert.ToBase64String(signatureBytes);

                    // The Normal type stores one position and image. The multi-page and cross-page
                    // types delegate to helpers that record an entry for each page.
                    if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.Normal) {
                        m_MergesSealInfoObject.fieldName = fieldName;
                        m_MergesSealInfoObject.posX = xPos;
                        m_MergesSealInfoObject.posY = yPos;
                        m_MergesSealInfoObject.page = pageNum;
                        m_MergesSealInfoObject.image = image;
                        m_MergesSealInfoObject.imageHeight = height;
                        m_MergesSealInfoObject.imageWidth = width;
                    }
                    else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.MultiPage) {
                        AddMergerSealInfosByBatchSeal(pageNum, image, xPos, yPos, width, height);
                    }
                    else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.CrossPage) {
                        AddMergerSealInfosByAcrossPageSeal(pageNum, image, xPos, yPos, width, height);
                    }

                    // The signing time in epoch milliseconds is stored for the generate model to
                    // restore. If it cannot be read, 0 is stored, which the generate path skips.
                    long lsigDate = 0;
                    try {
                        var date = new java.util.Date();
                        Calendar cal = java.util.Calendar.getInstance();
                        cal.setTime(date);

                        lsigDate = cal.getTimeInMillis();
                    }
                    catch (Exception) {
                        lsigDate = 0;
                    }

                    m_MergesSealInfoObject.signDate = lsigDate;
                }
                else if (IsMergeSealGenerateModel()) {
                    signatureBytes = System.Convert.FromBase64String(m_MergesSealInfoObject.signValue);
                }
                else {
                    signatureBytes = externalSigner.sign(externalSigning.getContent());
                }

                log.Info("SealPosition,调用sign签名结束");

                // setSignature writes the bytes into the reserved placeholder. They must fit the
                // size reserved above.
                externalSigning.setSignature(signatureBytes);
                // The byte range is read after the signature is written and passed to the
                // merge-seal processing of the finished file or bytes.
                int[] byteRange = newPDSignature.getByteRange();

                if (string.IsNullOrEmpty(savePath) && signedPDFOutput == null) {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput输出为空");
                    log.Error(m_errorMsg);
                    return -1;
                }
                if (!string.IsNullOrEmpty(savePath)) {
                    if (!System.IO.File.Exists(savePath)) {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("签章输出签名文件不存在,路径:" + savePath);
                        log.Error(m_errorMsg);
                        signedPDFOutput = null;
                        return -1;
                    }
                    // When reloading is enabled, the signed file becomes the new m_doc. Merge-seal
                    // processing then runs only in the two merge models, after the document is
                    // closed.
                    if (IsReloadDocAfterSig()==true) {
                        // 重新加载文档
                        bool bLoadDocment = LoadDocumnetFromFilePath(savePath, m_fileAccessPwd);
                        if (bLoadDocment) {
                            m_fileStatus = PdfFileStatus.Signed;
                            log.Info("SealPosition，LoadDocumnetFromFilePath，重新加载文档成功");
                            if (IsMergeSealSignModel() || IsMergeSealGenerateModel()) {
                                CloseDocument();
                                bool bDoMergeSeal = ProcessMergeSeaIfNeedWithFile(byteRange, savePath);
                                if (bDoMergeSeal == false) {
                                    m_errorMsg = FormatErrorMsg.ErrorMsg("处理签章信息失败");
                                    log.Error(m_errorMsg);
                                    m_signedBase64 = "";
                                    signedPDFOutput = null;
                                    return -1;
                                }
                            }
                        }
                        else {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("重新加载文档失败,路径:" + savePath);
                            log.Error(m_errorMsg);
                            return -1;
                        }
                    }
                    else {
                        // Without reloading, the document is closed and merge-seal processing is
                        // always called on the saved file.
                        CloseDocument();
                        // 文件签章的合并签章处理逻辑
                        bool bDoMergeSeal = ProcessMergeSeaIfNeedWithFile(byteRange, savePath);
                        if (bDoMergeSeal==false) {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("处理签章信息失败");
                            log.Error(m_errorMsg);
                            m_signedBase64 = "";
                            signedPDFOutput = null;
                            return -1;
                        }
                        log.Info("SealPosition，no IsReloadDocAfterSig");
                        m_fileStatus = PdfFileStatus.Signed;
                    }
                }
                // Bytes mode: the output is read back, size-checked, reloaded as the current
                // document, processed, and exposed as Base64.
                if (string.IsNullOrEmpty(savePath) || savePath == "") {
                    byte[] fileBytes = signedPDFOutput.toByteArray();
                    if (fileBytes == null) {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput为空。");
                        return -1;
                    }

                    // 209715200 is 200 * 1024 * 1024 bytes; larger results are refused rather than
                    // encoded.
                    if (fileBytes.Length > 209715200) // 200M
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,base64签章结果输出超过200M");
                        log.Error(m_errorMsg);
                        m_signedBase64 = "";
                        signedPDFOutput = null;
                        return -1;
                    }

                    // 重新加载文档
                    bool bLoadDocment = LoadDocumnetFromBytes(fileBytes, m_fileAccessPwd);
                    if (bLoadDocment) {
                        m_fileStatus = PdfFileStatus.Signed;
                        log.Info("SealPosition，LoadDocumnetFromBytes，重新加载文档成功");
                    }

                    // The processing may replace fileBytes by reference, so the Base64 result is
                    // built from the processed bytes.
                    bool blResult = ProcessMergeSeaIfNeedWithBytes(byteRange, ref fileBytes);
                    if (blResult == false) {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("处理签章信息失败");
                        log.Error(m_errorMsg);
                        m_signedBase64 = "";
                        signedPDFOutput = null;
                        return -1;
                    }

                    m_signedBase64 = Convert.ToBase64String(fileBytes);
                    log.Info("SealPosition，成功输出base64");
                }

                // signedPDFOutput is also closed in file mode, where it was created but never
                // written.
                signedPDFOutput.close();
                signedPDFOutput = null;
                return 0;
            }
            catch (Exception exc) {
                m_errorMsg = FormatErrorMsg.ErrorMsg(exc.Message);
                // An exception from signing or processing returns -1 with its message; the output
                // buffer is released first.
                signedPDFOutput.close();
                signedPDFOutput = null;

                System.GC.Collect();
                log.Error(m_errorMsg);
                return -1;
            }
        }
        catch (Exception exc) {
            // Failures before the save, such as a bad certificate encoding or an invalid image,
            // are reported with this prefix.
            m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败，" + exc.Message);
            log.Error(m_errorMsg);
            System.GC.Collect();
            return -1;
        }
        finally {
            log.Info("SealPosition 执行结束.");
            // Runs on every exit, including early returns inside the try block, so the options and
            // any visual template stream are closed.
            IOUtils.closeQuietly(signatureOptions);
        }
    }

    /// <summary>
    /// 基于签名域的签章模式签署PDF可视化签名.
    /// </summary> 
    /// <param name="savePath">签章后文件保存路径：PDF文件以及TXT文件.</param> 
    /// <param name="fieldName">已存在的签名域名称.</param>
    /// <param name="text">签章文字，此时签章图片被忽略.</param> 
    /// <returns>
    /// <b>=0</b>成功<br />
    /// <b>-1</b>签名域不存在或者保存签章文件失败<br />
    /// <b>-2</b>源文件未加载成功<br />
    /// <b>-4</b>合并签章模式不支持签名域签章<br />
    /// </returns>
    public int SignField(string savePath, string fieldName, string text) {
        log.Info("SignField 执行开始:savePath:" + savePath);
        
        // The merge-sign model is refused with -4 before any state is touched.
        if (IsMergeSealSignModel()) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
            log.Error(m_errorMsg);
            return -4;
        }

        if (System.GC.GetTotalMemory(false) / 1024L > 512000L) {
            System.GC.Collect();
        }

        m_signedBase64 = null;
        if (m_fileStatus == PdfFileStatus.Signed) {
            m_fileStatus = PdfFileStatus.Loaded;
        }
        m_signaturedPDFpath = savePath;

        // Unlike SealPosition, an existing output file is refused in every model this method
        // accepts.
        if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath)) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("保存签名的文件已存在,路径" + savePath);
            log.Error(m_errorMsg);
            return -1;
        }

        if (m_fileStatus == PdfFileStatus.NotLoaded ||
           m_fileStatus == PdfFileStatus.LoadedFailed) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("签名的源文件加载失败(" + m_fileStatus + ")");
            log.Error(m_errorMsg);
            return -2;
        }

        // A document without an AcroForm has no fields to sign, so -1 is returned.
        PDAcroForm acroForm = m_doc.getDocumentCatalog().getAcroForm();
        if (acroForm == null) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("获取PDF的AcroForm字典失败,请确认当前文档是否存在签名域");
            log.Error(m_errorMsg);
            return -1;
        }

        // The cast yields null both when the name is missing and when the field is not a signature
        // field.
        PDSignatureField signField = acroForm.getField(fieldName) as PDSignatureField;
        if (signField == null) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("查找签名域" + fieldName + "失败");
            log.Error(m_errorMsg);
            return -1;
        }

        // Only the first widget is used, so a field shown in several places is signed using its
        // first rectangle.
        PDAnnotation widget = (PDAnnotation)acroForm.getField(fieldName).getWidgets().get(0);

        if (widget == null) {
            m_errorMsg = FormatErrorMsg.ErrorMsg("查找签名域" + fieldName + "失败,PDAnnotation字典不存在");
            log.Error(m_errorMsg);
            return -1;
        }

        PDRectangle rect = widget.getRectangle();

        // The blank image matches the widget size, truncated to whole units, for example 120.7 by
        // 60.4 becomes 120 by 60.
        String imageBase64 = makeBankImage((int)rect.getWidth(), (int)rect.getHeight());

        // An empty text is replaced by a single space, so custom text is still set while SealField
        // runs.
        if (text.Length > 0) {
            SetCustText(text);
        }
        else {
            SetCustText(" ");
        }

        try {
            // The actual signing is delegated to SealField with the generated blank image.
            // Its return code is passed through unchanged.
            int iRet = SealField(savePath, fieldName, imageBase64);
            // The custom text is cleared here and again in finally, so it is reset on both success
            // and exception.
            SetCustText("");
            return iRet;
        }
        catch (Exception exc) {
            m_errorMsg = FormatErrorMsg.ErrorMsg(exc.Message);
            log.Error(m_errorMsg);
            return -1;
        }
        finally {
            SetCustText("");
            log.Info("SignField 执行结束:");
        }
    }
}
}
