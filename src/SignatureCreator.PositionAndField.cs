/*
 * Adds a PDF digital signature to the loaded document `m_doc` in one of two ways. SealPosition
 * places a new signature field, with an optional image, at given page coordinates. SignField fills
 * an existing signature field with a blank image and custom text by handing off to SealField.
 * SealPosition builds the signature dictionary and appearance, sizes the reserved signature space,
 * registers the signature and writes an incremental save for external signing. It then gets the
 * signature bytes either from ExternalSignatureCreator or from stored merge-seal data, and writes
 * the result to `savePath` or to a Base64 string. Both methods share instance state:
 * `m_fileStatus`, `m_signedBase64`, `m_errorMsg`, the certificate handle, and the merge-seal mode
 * checks, which choose between normal signing, merge-seal signing that records signature info, and
 * merge-seal generation that replays a recorded signature.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using java.io;
using java.util;

using org.apache.pdfbox.cos;
using org.apache.pdfbox.io;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region Public Methods

        /// <summary>
        /// Returns 0 on success, -1 for argument, field, signing or output failures, and -2 when
        /// the document is not loaded or the signing certificate handle cannot be obtained. An
        /// empty savePath sends the signed PDF to `m_signedBase64` instead of a file. A non-empty
        /// savePath must not already exist, but that check is skipped in both merge-seal modes.
        /// </summary>
        public int SealPosition(string savePath, int pageNum,
		int xPos, int yPos, int width, int height,
		string fieldName, string image)
	    {

            log.Info("SealPosition执行开始，savePath:" + savePath);

            // GetTotalMemory returns bytes, so dividing by 1024 gives KB and the threshold is
            // 512,000 KB. For example, a 600 MB heap (614,400 KB) triggers a full collection
            // before the PDF work starts.
            if (System.GC.GetTotalMemory(false) / 1024 > 1024 * 500)
                System.GC.Collect();

            // Clears the previous Base64 result and downgrades a Signed status to Loaded, so a
            // failure in this call cannot leave an earlier success visible to callers.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            //签章输出文件路存
            m_signaturedPDFpath = savePath;

            // Generation mode leaves the recorded merge-seal info untouched because it is replayed
            // later. Merge signing starts a fresh info object stamped with the current version,
            // which the signing branch fills in.
            if (IsMergeSealGenerateModel())
            {
                //只生成合并签章信息，不需要对数据进行修改
            }
            else if (IsMergeSealSignModel())
            {
                m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();
                m_MergesSealInfoObject.version = (int)SignatureMergeSealConst.MergeSealVersion.MERGESEAL_VERSION;
            }
            else
            {
                if (!string.IsNullOrEmpty(savePath))
                {
                    if (System.IO.File.Exists(savePath))
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,保存签名的文件已存在,路径" + savePath);
                        log.Error(m_errorMsg);
                        return -1;
                    }
                }
            }

            // An empty image is an error only for visible signatures; invisible signing goes ahead
            // without one.
            if (string.IsNullOrEmpty(image))
		    {
			    if (m_visible)
			    {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,参数image为空错误");
                    log.Error(m_errorMsg);
                    return -1;
			    }
		    }

            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
		    {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,源文件未加载成功");
                log.Error(m_errorMsg);
			    return -2;
		    }

            SignatureOptions signatureOptions = null;
            PDVisibleSignDesigner visibleSignDesigner = null;
            PDVisibleSigProperties visibleSignatureProperties = null;

            try
            {

                if (!IsMergeSealGenerateModel())
                {
                    // The certificate handle is created lazily from `m_signCertEncode` and cached
                    // in `m_signCertPtr`. The same lookup repeats before revocation sizing and
                    // before signing, and each returns -2 on failure. Generation mode skips it
                    // because no signing happens there.
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        m_signCertPtr = GetCertHandleFromEncode();
                        if (m_signCertPtr == IntPtr.Zero)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                            log.Error(m_errorMsg);
                            return -2;
                        }
                    }
                }

                // Parsed from the stored Base64 encoding and used for three things: the signature
                // algorithm OID, the signer name, and the public key type that picks the default
                // hash.
                X509Certificate2 signCert = new X509Certificate2(Convert.FromBase64String(m_signCertEncode));

                //获取证书的数字签名算法（用以区分GM和RSA)

                //创建签名对象
                /***************************************************************/
                log.Info("SealPosition调用findExistingSignature查找fieldName:" + fieldName);
                // Refuses to add a second signature under a field name that already holds one.
                PDSignature signature = findExistingSignature(m_doc, fieldName);
                if (signature != null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名域已存在");
                    log.Error(m_errorMsg);
                    return -1;
                }
                log.Info("SealPosition调用findExistingSignature结束," + fieldName);
                /*******************************************************************/

                signature = new PDSignature();

                string signAlgoOid = signCert.SignatureAlgorithm.Value;

                // One specific algorithm OID selects the CNCA DocVerify filter, and any other OID
                // gets Adobe PPKLite. The subfilter is PKCS#7 detached in both cases.
                if (signAlgoOid == "1.2.156.10197.1.501")
                {
                    signature.setFilter(PDSignature.FILTER_CNCA_DocVerify);
                }
                else
                {
                    signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE); //默认的签名过滤器
                }
                signature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);

                // 设置签名时间
                signature.setSignDate(Calendar.getInstance());

                // Rewrites xPos and yPos in place according to the origin setting. The flip below
                // may further change the image, position and size, but only for single-seal calls
                // (neither batch nor cross-page) when `m_originalPointLocation` is 4.
                originalPointLocation(pageNum, ref xPos, ref yPos);
                if (!m_bUseBatchSealAllPageSeal && !m_bCrossAllPageSeal)
                {
                    if (m_originalPointLocation == 4)
                    {
                        rotation_flip(pageNum, ref image, ref xPos, ref yPos, ref width, ref height);
                    }
                }

                // The visible branch builds the appearance through the designer and reads name,
                // location and reason back from the properties object. The invisible branch sets
                // them directly from the certificate and fields. Both attach the same
                // property-build dictionary carrying a fixed application name.
                if (m_visible)
			    {
                    //创建签名图片流
                    InputStream imageIS = new ByteArrayInputStream(Convert.FromBase64String(image));

                    visibleSignDesigner =
                        new PDVisibleSignDesigner(m_doc, imageIS, pageNum);

                    visibleSignDesigner.xAxis(xPos)
                        .yAxis(yPos).width(width).height(height)
                        .signatureFieldName(fieldName);
                    // Runs after the position and size setters so the rotation adjustment applies
                    // to the final rectangle.
                    visibleSignDesigner.adjustForRotation();

                    //获取签章者姓名、设置签名域名称（需要先获取姓名）
                    string signerName = signCert.GetNameInfo(X509NameType.SimpleName, false);

                    visibleSignatureProperties = new PDVisibleSigProperties();

                    visibleSignatureProperties.signerName(signerName);

                    // buildSignature must run after setPdVisibleSignature so the appearance
                    // template exists before getVisibleSignature reads it further down.
                    visibleSignatureProperties
                            .signerLocation(m_location)
                            .signatureReason(m_reason)
                            .page(pageNum)
                            .visualSignEnabled(m_visible)
                            .setPdVisibleSignature(visibleSignDesigner);

                    //完成visible签名所需的外观构建
                    visibleSignatureProperties.buildSignature();

                    // register signature dictionary
                    signature.setName(visibleSignatureProperties.getSignerName());
                    signature.setLocation(visibleSignatureProperties.getSignerLocation());
                    signature.setReason(visibleSignatureProperties.getSignatureReason());

                    COSDictionary propBuildFilterDictionary = new COSDictionary();
                    PDPropBuildDataDict propBuildDataDict =
                        new PDPropBuildDataDict(propBuildFilterDictionary);
                    propBuildDataDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildDataDict);
                    signature.setPropBuild(propBuild);
                }
                else
                {
                    // register signature dictionary
                    signature.setName(signCert.GetNameInfo(X509NameType.SimpleName, false));
                    signature.setLocation(m_location);
                    signature.setReason(m_reason);

                    COSDictionary propBuildFilterDictionary = new COSDictionary();
                    PDPropBuildDataDict propBuildDataDict =
                        new PDPropBuildDataDict(propBuildFilterDictionary);
                    propBuildDataDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildDataDict);
                    signature.setPropBuild(propBuild);
                }


                signatureOptions = new SignatureOptions();

                if (visibleSignatureProperties != null &&
                    visibleSignatureProperties.isVisualSignEnabled())
                {
                    // When background text is configured, the appearance comes from
                    // createVisualSignatureTemplate over a rectangle that createSignatureRectangle
                    // derives from the same coordinates. Otherwise the designer's template is used
                    // unchanged.
                    if (m_backGroundText.Length > 0)
                    {
                        log.Info("SealPosition,调用背景文字绘制开始");

                        java.awt.geom.Rectangle2D humanRect =
                            new java.awt.geom.Rectangle2D.Float(xPos, yPos,
                                    width, height);
                        PDRectangle rect = createSignatureRectangle(m_doc, pageNum, humanRect);

                        signatureOptions.setVisualSignature(
                            createVisualSignatureTemplate(m_doc, pageNum, rect,
                                    image, xPos, yPos));

                        log.Info("SealPosition,调用背景文字绘制结束");
                    }
                    else
                    {
                        log.Info("SealPosition,setVisualSignature开始");

                        signatureOptions.setVisualSignature(
                            visibleSignatureProperties.getVisibleSignature());

                        log.Info("SealPosition,setVisualSignature结束");
                    }

                    // The properties hold a 1-based page number while SignatureOptions takes a
                    // zero-based index, so page 1 becomes 0.
                    signatureOptions.setPage(visibleSignatureProperties.getPage() - 1);
                }

                // Counts the seals covered by this one signature: 1 normally, or the number of
                // batch or cross-page entries. If both flags are set, the cross-page count wins
                // because it is assigned last.
                int signatureCnt = 1;

                if (m_bUseBatchSealAllPageSeal)
                {
                    signatureCnt = m_BathPageSeallists.Count;
                }

                if (m_bCrossAllPageSeal)
                {
                    signatureCnt = m_CrossPageSeallists.Count;
                }

                // Generation reserves the recorded Base64 length plus 1000, which exceeds the
                // decoded byte count; for example, 4000 characters decode to 3000 bytes and 5000
                // are reserved. Merge signing first sets 16 KB plus 500 per seal (3 seals give
                // 17,884). The TSA/revocation block replaces that when it applies, and the GM flag
                // finally overrides any earlier size with 30,720.
                if (IsMergeSealGenerateModel())
                {
                    //仅生成合并签章信息
                    signatureOptions.setPreferredSignatureSize(m_MergesSealInfoObject.signValue.Length + 1000);
                }
                else
                {

                    //如果是合并签章模式，需要预留足够大的空间
                    if (IsMergeSealSignModel())
                    {
                        signatureOptions.setPreferredSignatureSize(16 * 1024 + 500 * signatureCnt);
                    }

                    // Worked example with a TSA only, merge signing and 3 cross-page seals: 8192 +
                    // 4192 = 12,384, plus 8192 = 20,576, plus 1500 = 22,076 bytes reserved.
                    if (m_revInfoIsIncluded || !string.IsNullOrEmpty(m_tsaUrl))
                    {
                        //默认预留空间8K
                        int preferredSignatureSize = 8 * 1024;

                        if (!string.IsNullOrEmpty(m_tsaUrl))
                        {
                            log.Info("SealPosition,时间戳地址:" + m_tsaUrl);
                            //默认预留时间戳空间
                            preferredSignatureSize += 4192;
                        }

                        if (m_revInfoIsIncluded)
                        {
                            log.Info("SealPosition,开始计算吊销预留空间大小");
                            if (m_signCertPtr == IntPtr.Zero)
                            {
                                m_signCertPtr = GetCertHandleFromEncode();
                                if (m_signCertPtr == IntPtr.Zero)
                                {
                                    m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                                    log.Error(m_errorMsg);
                                    return -2;
                                }
                            }
                            int sizeBeforeRevocation = preferredSignatureSize;
                            // The estimate must grow the size to leave room for revocation data. A
                            // result of -1 or an unchanged size both count as failure, returning
                            // -1 with the reason prefixed to `m_errorMsg`.
                            preferredSignatureSize = GeteEstimatedSize(preferredSignatureSize, m_signCertPtr);

                            log.Info("SealPosition,吊销预留空间计算结束,大小:" + preferredSignatureSize);
                            if (preferredSignatureSize == -1 || (sizeBeforeRevocation == preferredSignatureSize))
                            {
                                m_errorMsg = "获取吊销信息大小失败,原因:" + m_errorMsg;
                                return -1;
                            }
                        }
                        if (IsMergeSealSignModel())
                        {

                            preferredSignatureSize = preferredSignatureSize + 8 * 1024;

                            //添加骑缝或者多页盖章参数 
                            preferredSignatureSize = preferredSignatureSize + 500 * signatureCnt;
                        }

                        signatureOptions.setPreferredSignatureSize(preferredSignatureSize);
                    }

                    if (m_bGMSignatureFlag)
                    {
                        signatureOptions.setPreferredSignatureSize(30 * 1024);
                    }

                }


                // Registers the signature dictionary and appearance. This must come before the
                // incremental save below, which writes the placeholder that the signature bytes
                // later fill.
                m_doc.addSignature(signature, signatureOptions);


                // Merge-seal, batch and cross-page processing runs after addSignature and before
                // the save; each returns -1 with its own message on failure.
                if (IsMergeSealSignModel() && !InitSealSignAttrInfo(pageNum, image))
                {
                    m_errorMsg = "初始化合并签章信息失败!";
                    return -1;
                }

                if (m_bUseBatchSealAllPageSeal && !DoBatchSealAllPageSealProcess(pageNum, xPos, yPos, width, height, image))
                {
                    m_errorMsg = "多页盖章生成失败!";
                    return -1;
                }

                if (m_bCrossAllPageSeal)
                {
                    if (!DoCrossPageSealProcess(pageNum, xPos, yPos, width, height, image))
                    {
                        m_errorMsg = "骑缝盖生成失败!";
                        return -1;
                    }
                }

                //获取需要进行外部签名的数据块
                /*****************************************************************/
                ExternalSigningSupport externalSigningSupport;

                //如果是仅生成合并签章信息模式，不需要签名执行的操作，保留JAVA格式，方便如果需要的话直接查看
                ByteArrayOutputStream signedPDFOutput = new ByteArrayOutputStream();

                //如果是合并签章信息生成模式，修改签名时间为用户的时间
                if (IsMergeSealGenerateModel())
                {
                    // Generation replays the recorded signing time so the rebuilt dictionary
                    // carries the same date as the original merge signing. A signDate of 0 keeps
                    // the current time set earlier.
                    if (m_MergesSealInfoObject.signDate > 0)
                    {
                        Calendar ca = Calendar.getInstance();
                        ca.setTimeInMillis(m_MergesSealInfoObject.signDate);
                        signature.setSignDate(ca);
                    }
                }
                else if (IsMergeSealSignModel())
                { 
                        //do nothing 
                }
                
                // A non-empty savePath streams the incremental save straight to that file;
                // otherwise it goes to the in-memory stream used for Base64 output.
                if (!string.IsNullOrEmpty(savePath))
                {
                    java.io.File f = new java.io.File(savePath);
                    externalSigningSupport =
                        m_doc.saveIncrementalForExternalSigning(new FileOutputStream(f));
                }
                else
                {
                    externalSigningSupport =
                        m_doc.saveIncrementalForExternalSigning(signedPDFOutput);
                }
                /*****************************************************************/

                //外部签名
                /*****************************************************************/
                try
                {
                    if (!IsMergeSealGenerateModel())
                    {
                        if (m_signCertPtr == IntPtr.Zero)
                        {
                            m_signCertPtr = GetCertHandleFromEncode();
                            if (m_signCertPtr == IntPtr.Zero)
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                                log.Error(m_errorMsg);
                                return -2;
                            }
                        }
                    }

                    // Picks the hash algorithm: `m_signHashAlgo` when set, otherwise
                    // `m_defaultRSAHash` for an RSA public key and `m_defaultSM2Hash` for any
                    // other key type.
                    ExternalSignatureCreator creator =
                    new ExternalSignatureCreator(m_signCertPtr,
                        string.IsNullOrEmpty(m_signHashAlgo) ? signCert.PublicKey.Oid.FriendlyName == "RSA" ? m_defaultRSAHash : m_defaultSM2Hash : m_signHashAlgo,
                            m_signCertPwd, m_tsaUrl,
                            m_signCertCrlUrl, m_caCertCrlUrl,
                            m_signCertOcspUrl, m_caCertOcspUrl,
                            m_revInfoIsIncluded, m_signHashCallBack,
                            m_signDataCallBack,
                            m_signTbsCallBack);

                    log.Info("SealPosition,调用sign签名开始");

                    byte[] sign = null;

                    // For GM signatures the creator also receives the SM3 data-signing callback
                    // and its context. A hash callback, when set, is passed with its own context.
                    if (m_bGMSignatureFlag)
                    {
                        //国密需要参与签名的原文以及签名和摘要的回调
                        creator.SetUseGMsignature(m_bGMSignatureFlag, m_signGMDataWithSM3HashCallBack, m_signGMDataWithSM3HashCallBackContext);
                    }

                    if (m_signHashCallBack != null)
                    {
                        creator.SetSignHashCallBack(m_signHashCallBack, m_signHashCallBackContext);
                    }

                    // Gets the signature bytes in one of three ways. Merge signing signs through
                    // mergeSealSignFile and records the certificate, Base64 signature and
                    // placement. Generation decodes the previously recorded signature without
                    // signing anything. The normal path signs the content exposed by the
                    // external-signing support.
                    if (IsMergeSealSignModel())
                    {
                        //合并签章签名的时候，使用自己的签名方法
                        sign = creator.mergeSealSignFile(m_MergeSealFileByte, m_doc, m_MergeSealSignAttrObject);

                        //记录合并签章信息
                        m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                        m_MergesSealInfoObject.certEncode = m_signCertEncode;
                        m_MergesSealInfoObject.signValue = Convert.ToBase64String(sign);

                        //如果需要，制作合并签章基础数据
                        if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.Normal
                            )//普通盖章 
                        {
                            // A normal seal stores its placement directly in the info object.
                            // Batch and cross-page seals hand the recording to their helpers.
                            m_MergesSealInfoObject.fieldName = fieldName;
                            m_MergesSealInfoObject.posX = xPos;
                            m_MergesSealInfoObject.posY = yPos;
                            m_MergesSealInfoObject.page = pageNum;
                            m_MergesSealInfoObject.image = image;
                            m_MergesSealInfoObject.imageHeight = height;
                            m_MergesSealInfoObject.imageWidth = width;

                        }
                        else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.MultiPage
                            ) //批量盖章 
                        {
                            AddMergerSealInfosByBatchSeal(pageNum, image, xPos, yPos, width, height);
                        }
                        else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.CrossPage
                            ) //骑缝盖章
                        {
                            AddMergerSealInfosByAcrossPageSeal(pageNum, image, xPos, yPos, width, height);
                        }

                        // Records the signing time in milliseconds since the epoch; generation
                        // mode later restores it when the value is above 0. If reading the clock
                        // fails, 0 is stored, so generation keeps the current time instead.
                        long lSignDate = 0;
                        try
                        {
                            Date dt = new Date();
                            Calendar cal = Calendar.getInstance();
                            cal.setTime(dt);

                            lSignDate = cal.getTimeInMillis();
                        }
                        catch (Exception)
                        {
                            lSignDate = 0;
                        }

                        m_MergesSealInfoObject.signDate = lSignDate;
                    }
                    else if (IsMergeSealGenerateModel())
                    {
                        //生成合并签章信息，直接获取字符串信息即可
                        sign = Convert.FromBase64String(m_MergesSealInfoObject.signValue);
                    }
                    else
                    {
                        //其他普通的执行流程
                        sign = creator.sign(externalSigningSupport.getContent());
                    }
                    log.Info("SealPosition,调用sign签名结束");

                    // Writes the signature bytes into the reserved placeholder, completing the
                    // incremental save.
                    externalSigningSupport.setSignature(sign);

                    // Read after setSignature because the byte range is filled in during the save;
                    // merge-seal processing uses it to locate the signed regions.
                    int[] byteRange = signature.getByteRange();

                    if (string.IsNullOrEmpty(savePath))
                    {
                        if (signedPDFOutput == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput输出为空");
                            log.Error(m_errorMsg);
                            return -1;
                        }
                    }

                    if (!string.IsNullOrEmpty(savePath))
                    {
                        if (!System.IO.File.Exists(savePath))
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章输出签名文件不存在,路径:" + savePath);
                            log.Error(m_errorMsg);
                            signedPDFOutput = null;
                            return -1;
                        }

                        //判断是否加载文档
                        if (IsReloadDocAfterSig())
                        {
                            // With reload enabled, the document is reloaded from the written file;
                            // status becomes Signed on success and the method returns -1 if the
                            // reload fails. Merge-seal file processing then runs only in the two
                            // merge modes, after closing the reloaded document. Without reload,
                            // the document is closed and the processing runs for every mode.
                            if (LoadDocumnetFromFilePath(savePath, m_fileAccessPwd))
                            {
                                m_fileStatus = PdfFileStatus.Signed;
                                log.Info("SealPosition，LoadDocumnetFromFilePath，重新加载文档成功");

                                //进行合并签章处理（如果需要）
                                if (IsMergeSealSignModel() || IsMergeSealGenerateModel())
                                {
                                    CloseDocument();

                                    if (!ProcessMergeSeaIfNeedWithFile(byteRange, savePath))
                                    {
                                        m_errorMsg = FormatErrorMsg.ErrorMsg("处理签章信息失败");
                                        log.Error(m_errorMsg);
                                        m_signedBase64 = "";
                                        signedPDFOutput = null;
                                        return -1;
                                    }
                                }
                            }
                            else
                            {
                                m_errorMsg =
                                    FormatErrorMsg.ErrorMsg("重新加载文档失败,路径:" + savePath);
                                log.Error(m_errorMsg);
                                return -1;
                            }
                        }
                        else
                        {
                            CloseDocument();

                            if (!ProcessMergeSeaIfNeedWithFile(byteRange, savePath))
                            {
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
                    /*****************************************************************/
                    if (string.IsNullOrEmpty(savePath) || savePath == "")
                    {
                        //base64输出
                        byte[] fileBytes = signedPDFOutput.toByteArray();

                        // Two guards come before the Base64 conversion: a null array, and output
                        // above 200 × 1024 × 1024 = 209,715,200 bytes. The size guard also clears
                        // `m_signedBase64`.
                        if (fileBytes == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput为空。");
                            return -1;
                        }

                        //申请内存过大 200M限制 
                        if (fileBytes.Length > 200 * 1024 * 1024)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,base64签章结果输出超过200M");
                            log.Error(m_errorMsg);
                            m_signedBase64 = "";
                            signedPDFOutput = null;
                            return -1;
                        }

                        // A successful reload from the signed bytes sets status Signed; a failed
                        // reload does not stop the Base64 output.
                        if (LoadDocumnetFromBytes(fileBytes, m_fileAccessPwd))
                        {
                            m_fileStatus = PdfFileStatus.Signed;
                            log.Info("SealPosition，LoadDocumnetFromBytes，重新加载文档成功");
                        }

                        // The processing may replace fileBytes through the ref parameter, so the
                        // Base64 string is built from whatever it leaves there.
                        if (!ProcessMergeSeaIfNeedWithBytes(byteRange, ref fileBytes))
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("处理签章信息失败");
                            log.Error(m_errorMsg);
                            m_signedBase64 = "";
                            signedPDFOutput = null;
                            return -1;
                        }

                        m_signedBase64 = Convert.ToBase64String(fileBytes);
                        log.Info("SealPosition，成功输出base64");
                    }

                    signedPDFOutput.close();
                    signedPDFOutput = null;

		            return 0;
                }
                catch (Exception e)
                {
                    // Failures during signing or output return -1 with the exception message and
                    // force a collection. The outer handler does the same for earlier steps, and
                    // the finally block closes the signature options on every exit from the try.
                    m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                    signedPDFOutput.close();
                    signedPDFOutput = null;
                    System.GC.Collect();
                    log.Error(m_errorMsg);
                    return -1;

                }

            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败，" + e.Message);
                log.Error(m_errorMsg);
                System.GC.Collect();
                return -1;
            }
            finally
            {
                log.Info("SealPosition 执行结束.");
                IOUtils.closeQuietly(signatureOptions);
            }

        }


        /// <summary>
        /// Signs an existing signature field. Returns -4 in merge-seal signing mode, -2 when the
        /// document is not loaded, -1 when savePath already exists or the form, field or widget is
        /// missing, and otherwise the result of SealField.
        /// </summary>
        public int SignField(string savePath, string fieldName, string text)
        {
            log.Info("SignField 执行开始:savePath:" + savePath);

            if (IsMergeSealSignModel())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
                log.Error(m_errorMsg);
                return -4;
            }


            if (System.GC.GetTotalMemory(false) / 1024 > 1024 * 500)
                System.GC.Collect();

            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            //签章输出文件路存
            m_signaturedPDFpath = savePath;

            if (!string.IsNullOrEmpty(savePath))
            {
                if (System.IO.File.Exists(savePath))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("保存签名的文件已存在,路径" + savePath);
                    log.Error(m_errorMsg);
                    return -1;
                }
            }

            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("签名的源文件加载失败(" + m_fileStatus + ")");
                log.Error(m_errorMsg);
                return -2;
            }

            PDAcroForm acroForm = m_doc.getDocumentCatalog().getAcroForm();
            if (acroForm == null)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("获取PDF的AcroForm字典失败,请确认当前文档是否存在签名域");
                log.Error(m_errorMsg);
                return -1;
            }

            // Because of the `as` cast, a field that exists but is not a signature field is
            // reported the same way as a missing one.
            PDSignatureField signatureField = acroForm.getField(fieldName) as PDSignatureField;
            if (signatureField == null)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("查找签名域" + fieldName + "失败");
                log.Error(m_errorMsg);
                return -1;
            }

            // Only the field's first widget is used; its rectangle sizes the blank image so the
            // appearance matches the field.
            PDAnnotation annotation = (PDAnnotation)acroForm.getField(fieldName).getWidgets().get(0);
            if (annotation == null)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("查找签名域" + fieldName + "失败,PDAnnotation字典不存在");
                log.Error(m_errorMsg);
                return -1;
            }

            PDRectangle pos = annotation.getRectangle();
            string imageBase64 = makeBankImage((int)pos.getWidth(), (int)pos.getHeight());

            // An empty text is replaced with a single space before SealField runs.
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
                int ret = SealField(savePath, fieldName, imageBase64);
                // The custom text is cleared after SealField both here and in the finally block,
                // so it cannot carry over into a later call that reads it.
                SetCustText(""); //清除文字

                return ret;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                return -1;
            }
            finally
            {
                SetCustText(""); //清除文字
                log.Info("SignField 执行结束:");
            }
        }

	    #endregion
    }
}
