/*
 * Places signature fields on the PDF held in m_doc through the PDFBox object model. SignPosition
 * clears earlier signing state, builds a blank image of the requested size and hands it, with the
 * coordinates, to SealPosition. DoBatchSealAllPageSealProcess uses the last AcroForm field as a
 * template. For each further entry of m_BathPageSeallists it adds a signature field that shares
 * the template's signature value, places the widget with coordinates adjusted for page rotation,
 * and either reuses the template appearance or builds a rotated one from the image. It must
 * therefore run after that template field exists. GeteEstimatedSize enlarges a signature size
 * estimate by the lengths of the certificate chain and its revocation data, and the remaining
 * helpers convert bitmaps, write content streams and compare floats.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using javax.imageio;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;
namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// 给pdf指定位置进行签名
        /// </summary>
        /// <param name="savePath">保存签名的路径</param>
        /// <param name="pageNum">签名的页码</param>
        /// <param name="xPos">x坐标(从左往右)</param>
        /// <param name="yPos">y坐标(从下往上)</param>
        /// <param name="width">签名宽度</param>
        /// <param name="height">签名高度</param>
        /// <param name="fieldName">签名域名称</param>
        /// <param name="text">签名描述信息</param>
        /// <returns>-4:合并签章模式不支持签名域签章 -1:签名失败 其余为SealPosition的返回值</returns>
        public int SignPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height, string fieldName, string text) {
            log.Info("SignPosition,开始执行");
            // Merged-seal mode is rejected before any state changes, so a -4 result leaves
            // m_signedBase64, m_fileStatus and the stored save path untouched.
            if (IsMergeSealSignModel()) {
                m_errorMsg =
                    FormatErrorMsg.ErrorMsg("合并签章模式不支持签名域签章");
                log.Error(m_errorMsg);
                return -4;
            }

            // GetTotalMemory(false) returns bytes, so dividing by 1024 gives kilobytes; a
            // collection is forced only when the managed heap is above 512000 KB, about 500 MB,
            // and the measurement itself does not wait for a collection.
            if (GC.GetTotalMemory(false) / 1024 > 512000)
            {
                GC.Collect();
            }

            // Results of a previous signing are cleared and a Signed status goes back to Loaded,
            // so the same loaded document can be signed again; other statuses are kept as they
            // are.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            // The output path is stored even when the existence check below then fails.
            m_signaturedPDFpath = savePath;

            // An existing output file is never overwritten; an empty path skips this check and
            // goes on to SealPosition. A null path throws here, before the try block, so that
            // exception reaches the caller.
            if (savePath.Length > 0 && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SignPosition,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }
            
            log.Info("SignPosition,makeBankImage开始");
            // The image string from makeBankImage, sized from the requested width and height, is
            // what SealPosition receives as the seal picture.
            string image = makeBankImage(width, height);
            log.Info("SignPosition,makeBankImage结束");
            //添加自定义文字
            if (text.Length > 0)
            {
                SetCustText(text);
            }
            else
            {
                // An empty description is stored as a single space rather than as the empty
                // string, which is the value the code sets to clear the custom text once sealing
                // ends.
                SetCustText(" ");
            }

            try
            {
                log.Info("SignPosition,调用SealPosition开始");
                log.Info("入参:" + savePath + "\t" + pageNum + "\t" + xPos
                    + "\t" + yPos + "\t" + width + "\t" + height + "\t" + fieldName + "\t" + image);
                // SealPosition's result is returned unchanged, so any code other than -4 and the
                // -1 cases here comes from it; the custom text is cleared here and again in
                // finally, so it does not carry into a later call even when SealPosition throws.
                int ret = SealPosition(savePath, pageNum, xPos, yPos,
                    width, height, fieldName, image);
                SetCustText("");
                log.Info("SignPosition,调用SealPosition结束");
                return ret;
            }
            catch (Exception e)
            {
                // Any exception from SealPosition becomes -1, with its message kept in m_errorMsg.
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Error(m_errorMsg);
                return -1;
            }
            finally {
                SetCustText("");
                log.Info("SignPosition,执行结束");
            }
        }

        /// <summary>
        /// Returns the given estimate plus the byte lengths of every chain certificate and
        /// revocation entry that UtilTool.GetRevInfo reports, or -1 with m_errorMsg set when the
        /// chain or revocation data cannot be obtained. Example: an estimate of 8192 with
        /// certificates of 1200 and 1100 bytes and one 900-byte revocation entry yields 11392.
        /// </summary>
        private int GeteEstimatedSize(int estimatedSize, IntPtr signCertPtr) {

            // m_signCertEncode is turned into bytes with the system default encoding and parsed as
            // the signing certificate; here it is used only to read the issuer.
            byte[] signCerts = System.Text.Encoding.Default.GetBytes(m_signCertEncode);
            X509Certificate2 tempCert = new X509Certificate2(signCerts);
            //对于单位证书，设置默认值
            if (tempCert.Issuer.Contains("Organization ClassA CA"))
            {
                // For certificates whose issuer contains the fixed organization CA name, any OCSP
                // or CRL address left empty gets a built-in default; addresses already set are
                // kept.
                if (String.IsNullOrEmpty(m_signCertOcspUrl))
                {
                    m_signCertOcspUrl = "http://ocsp.ca-service.example/ocspconsole/check.do";
                }

                if (String.IsNullOrEmpty(m_caCertCrlUrl))
                {
                    m_caCertCrlUrl = "http://crl.ca-service.example/crl/root-ca.crl";
                }

                if (String.IsNullOrEmpty(m_signCertCrlUrl))
                {
                    m_signCertCrlUrl = "http://crl.ca-service.example/crl/OrganizationCA.crl";
                }
            }

            // The four addresses are copied into UtilTool's static fields before GetRevInfo runs;
            // being static, they stay in place for every later user of UtilTool until overwritten.
            UtilTool.m_signCertCrlUrl = m_signCertCrlUrl;
            UtilTool.m_caCertCrlUrl = m_caCertCrlUrl;
            UtilTool.m_signCertOcspUrl = m_signCertOcspUrl;
            UtilTool.m_caCertOcspUrl = m_caCertOcspUrl;



            //获取证书链路径
            IntPtr[] certs = null;
            int[] certLens = null;
            int certNum = 0;

            //获取链路对应的吊销信息
            IntPtr[] revocInfo = null;
            int[] revoInfoLens = null;
            int recoNum = 0;

            IntPtr certChainPath = IntPtr.Zero;
            int certChainCount = 0;
            // Builds the chain for the native certificate handle; certChainPath and certChainCount
            // are filled by the call and passed on to GetRevInfo.
            int ret = WeltanoPKICertGetCertPath(signCertPtr, ref certChainPath, ref certChainCount);
            if (ret != CryptoSuccess)
            {
                m_errorMsg = "证书链构建失败！";
                return -1;
            }

            // On success the out arrays hold the chain certificates and revocation entries; only
            // their length arrays are used below.
            bool bRet = UtilTool.GetRevInfo(signCertPtr, certChainPath, certChainCount, out certs, out certLens, out certNum, out revocInfo, out revoInfoLens, out recoNum);
            if (!bRet)
            {
                m_errorMsg = "获取吊销信息失败！";
                return -1;
            }

            // Null or empty length arrays add nothing, so a chain without revocation data returns
            // the estimate enlarged by certificate lengths only.
            if (certLens != null && certLens.Length > 0) {
                foreach (int certLen in certLens) {
                    estimatedSize += certLen;
                }
            }
            if (revoInfoLens != null && revoInfoLens.Length > 0)
            {
                foreach (int certLen in revoInfoLens)
                {
                    estimatedSize += certLen;
                }
            }

            return estimatedSize;
        }

        /// <summary>
        /// The exact comparison comes first because equal infinities subtract to NaN and would fail
        /// the tolerance test; otherwise values closer than DOUBLE_DELTA count as equal.
        /// </summary>
        private bool AreEqualFloat(float value1, float value2)
        {
            return value1 == value2 || Math.Abs(value1 - value2) < DOUBLE_DELTA;
        }

        /// <summary>
        /// 逐页为每一页盖章进行进行处理的一个过程
        /// </summary>
        /// <param name="pageNum"></param>
        /// <param name="xSignPos"></param>
        /// <param name="ySignPos"></param>
        /// <param name="signWidth"></param>
        /// <param name="signHeight"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        public bool DoBatchSealAllPageSealProcess(int pageNum, int xSignPos,
            int ySignPos, int signWidth, int signHeight, string image)
        {
            // Returns true once every entry after the first has its field, and false with
            // m_errorMsg set when a required structure is missing or anything throws.
            try
            {
                // A document without an AcroForm has no template signature field to copy from.
                if (m_doc.getDocumentCatalog().getAcroForm() == null) {

                    m_errorMsg =
                        FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,m_doc.getDocumentCatalog().getAcroForm()==null");
                    log.Error(m_errorMsg);
                    return false;
                }
                java.util.List fieldsList =
                    m_doc.getDocumentCatalog().getAcroForm().getFields();
                if (fieldsList == null)
                {
                    m_errorMsg =
                        FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,fieldsList == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                // The last field is taken as the template and must be a signature field; an empty
                // list or a field of another type throws here and ends in the catch block with
                // false.
                PDSignatureField signField = (PDSignatureField)(fieldsList.get(fieldsList.size() - 1));
                // The template's signature value (V), page (P), rectangle and appearance (AP) must
                // all be present; V and AP are shared with the new fields below.
                COSDictionary PDFd = signField.getCOSObject();
                COSDictionary vDic = PDFd.getCOSDictionary(COSName.V);
                COSDictionary PDic = PDFd.getCOSDictionary(COSName.P);
                COSArray RectArray = PDFd.getCOSArray(COSName.RECT);
                COSDictionary APDic = PDFd.getCOSDictionary(COSName.AP);
                if (signField == null)
                {
                    m_errorMsg =
                        FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                if (PDFd == null || vDic == null || PDic == null || RectArray == null || APDic == null)
                {
                    m_errorMsg =
                        FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                // In merged-seal mode the template field is recorded first with the flag true, and
                // each new field is recorded later in the loop with false.
                if (IsMergeSealSignModel()) {
                    bool isAdded = AddMergeSealSignAttrItemWithBatchSealItem(pageNum, image, signField, true);
                    if (!isAdded)
                    {
                        m_errorMsg =
                            FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                }

                int numberOfPages = m_doc.getPages().getCount();
                PDSignatureField newField = null;
                COSDictionary newPDFd = null;
                PDPage newpage = null;
                PDAnnotationWidget newWidget = null;

                // pageNum is one-based; this page's rotation decides, for each entry, whether the
                // template appearance can be reused.
                PDPage page1 = m_doc.getPage(pageNum - 1);
                int pageOneRotation = page1.getRotation();
                CrossPageSealItem crossPageItem = null;
                int crossPageNum = -1;

                // Entry 0 is not processed here; each later entry gets its own signature field on
                // its own one-based page.
                for (int k = 1; k < m_BathPageSeallists.Count; k++)
                {
                    crossPageItem = m_BathPageSeallists[k];
                    crossPageNum = crossPageItem.m_pageNum;

                    //gc
                    if (k % 499 == 0) {
                        // A collection is forced every 499 entries, at k = 499, 998 and so on, to
                        // bound memory on large batches.
                        System.GC.Collect();
                    }

                    newField = new PDSignatureField(m_doc.getDocumentCatalog().getAcroForm());
                    if (newField == null)
                    {
                        m_errorMsg =
                            FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,newField==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                    newPDFd = newField.getCOSObject();
                    // Every new field references the same V dictionary object as the template, so
                    // all widgets carry one shared signature value.
                    newPDFd.setItem(COSName.V, vDic);
                    //旋转计算改变page
                    newpage = m_doc.getPage(crossPageNum - 1);
                    int nowPageRotation = newpage.getRotation();
                    float pdpageWith = newpage.getMediaBox().getWidth();
                    float pdpageHeight = newpage.getMediaBox().getHeight();

                    // With the same rotation as the template page, the template's appearance fits
                    // unchanged and is reused; otherwise a new appearance is built further down.
                    // Both branches compute the widget rectangle the same way.
                    if (pageOneRotation == nowPageRotation)
                    {
                        byte[] matrixIntVa = new byte[] { 1, 0, 0, 1, 0, 0 };
                        var at = new java.awt.geom.AffineTransform(matrixIntVa[0]
                        , matrixIntVa[1], matrixIntVa[2], matrixIntVa[3], matrixIntVa[4], matrixIntVa[5]);
                        float realxPos = crossPageItem.m_xPos;
                        float realyPos = crossPageItem.m_yPos;
                        float realwidth = crossPageItem.m_width;
                        float realheight = crossPageItem.m_height;
                        float tc = 0;
                        int nowPageRotationTemp = nowPageRotation;
                         switch(nowPageRotationTemp) {
                            // Example for a 595 x 842 media box and an entry at x 100, y 200, size
                            // 50 x 80: rotation 90 gives x 200, y 842 - 100 - 50 = 692, and swaps
                            // the size to 80 x 50.
                            case 90:
                                tc = realyPos;
                                realyPos = (float)(pdpageHeight - realxPos - realwidth);
                                realxPos = tc;
                                at = new java.awt.geom.AffineTransform(0, realheight/realwidth, 
                                    -realwidth/realheight, 0, realwidth, 0);
                                tc = realheight;
                                realheight = realwidth;
                                realwidth = tc;
                                break;
                            // Same example at 180: x 595 - 100 - 50 = 445 and y 842 - 200 - 80 =
                            // 562, size unchanged.
                            case 180:
                                float shunTX = (float)pdpageWith - realxPos - realwidth;
                                float shunTY = (float)pdpageHeight - realyPos - realheight;
                                realxPos = shunTX;
                                realyPos = shunTY;
                                at = new java.awt.geom.AffineTransform(-1, 0, -0, -1, realwidth, realheight);
                                break;
                            // Same example at 270: x 595 - 200 - 80 = 315, y 100, size swapped to
                            // 80 x 50.
                            case 270:
                               
                                tc = realxPos;
                                realxPos = (float)(pdpageWith - realyPos - realheight);
                                realyPos = tc;
                                at = new java.awt.geom.AffineTransform(0, -realheight / realwidth,
                                    realwidth / realheight, 0, 0, realheight);
                                tc = realheight;
                                realheight = realwidth;
                                realwidth = tc;
                                break;
                            case 0:
                                break;
                         }
                        // y is treated as a distance from the top and turned into bottom-up PDF
                        // coordinates: in the 180 example, y 562 and height 80 give y 200 to 280
                        // over x 445 to 495; at rotation 0 the entry gives y 562 to 642 over x 100
                        // to 150.
                        PDRectangle rect = new PDRectangle();
                        rect.setUpperRightX(realxPos + realwidth);
                        rect.setUpperRightY((float)pdpageHeight - realyPos);
                        rect.setLowerLeftY((float)pdpageHeight - realyPos - realheight);
                        rect.setLowerLeftX(realxPos);
                        newPDFd.setItem(COSName.RECT, rect.getCOSObject());
                        // The template's AP dictionary object itself is shared, so all widgets in
                        // this branch show the same appearance.
                        newPDFd.setItem(COSName.AP, APDic);
                        newWidget = (PDAnnotationWidget)newField.getWidgets().get(0);
                        if (newWidget == null)
                        {
                            m_errorMsg =
                                FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // Passing the list back to setAnnotations keeps the page's Annots array
                        // tied to this list, so the add below lands in the page even when it had
                        // no annotations before.
                        java.util.List annotations = newpage.getAnnotations();
                        newpage.setAnnotations(annotations);
                        annotations.add(newWidget);
                        // Marks the page dictionary as changed so an incremental save writes it
                        // with the new widget.
                        newpage.getCOSObject().setNeedToBeUpdated(true);
                        // setPage gives the widget its /P reference; adding the field to
                        // fieldsList makes it part of the form once setFields runs after the loop.
                        newWidget.setPage(newpage);
                        fieldsList.add(newField);
                    }
                    else
                    {

                        // The identity matrix stays in effect for rotation 0 and for any rotation
                        // the switch does not list.
                        byte[] matrixIntVa = new byte[] { 1, 0, 0, 1, 0, 0 };
                        var at = new java.awt.geom.AffineTransform(matrixIntVa[0]
                        , matrixIntVa[1], matrixIntVa[2], matrixIntVa[3], matrixIntVa[4], matrixIntVa[5]);
                        float realxPos = crossPageItem.m_xPos;
                        float realyPos = crossPageItem.m_yPos;
                        float realwidth = crossPageItem.m_width;
                        float realheight = crossPageItem.m_height;
                        float tc = 0;
                        int nowPageRotationTemp = nowPageRotation;
                        switch (nowPageRotationTemp)
                        {
                            case 90:
                                tc = realyPos;
                                realyPos = (float)(pdpageHeight - realxPos - realwidth);
                                realxPos = tc;
                                // For 90 and 270 the form matrix is a quarter turn whose
                                // off-diagonal terms rescale by the ratio of the unswapped height
                                // and width, plus a shift by that width (90) or height (270); it
                                // is built before the size swap.
                                at = new java.awt.geom.AffineTransform(0, realheight / realwidth,
                                    -realwidth / realheight, 0, realwidth, 0);
                                tc = realheight;
                                realheight = realwidth;
                                realwidth = tc;
                                break;
                            case 180:
                                float shunTX = (float)pdpageWith - realxPos - realwidth;
                                float shunTY = (float)pdpageHeight - realyPos - realheight;
                                realxPos = shunTX;
                                realyPos = shunTY;
                                // For 180 the matrix turns the image half round and shifts it back
                                // by its width and height so it stays inside the box.
                                at = new java.awt.geom.AffineTransform(-1, 0, -0, -1, realwidth, realheight);
                                break;
                            case 270:

                                tc = realxPos;
                                realxPos = (float)(pdpageWith - realyPos - realheight);
                                realyPos = tc;
                                at = new java.awt.geom.AffineTransform(0, -realheight / realwidth,
                                    realwidth / realheight, 0, 0, realheight);
                                tc = realheight;
                                realheight = realwidth;
                                realwidth = tc;
                                break;
                            case 0:
                                break;
                        }
                       
                        PDRectangle rect = new PDRectangle();
                        rect.setUpperRightX(realxPos + realwidth);
                        rect.setUpperRightY((float)pdpageHeight - realyPos);
                        rect.setLowerLeftY((float)pdpageHeight - realyPos - realheight);
                        rect.setLowerLeftX(realxPos);
                        newPDFd.setItem(COSName.RECT, rect.getCOSObject());

                        // The new appearance is a chain of three forms: the normal (N) form draws
                        // the FRM form, which draws the form registered as n2, which draws the
                        // image. All of them use a bounding box of the swapped width and height at
                        // the origin.
                        PDStream normalStream = new PDStream(m_doc);
                        PDResources normalRes = new PDResources();
                        PDRectangle normalRectangle = new PDRectangle();
                        normalRectangle.setUpperRightX(realwidth);
                        normalRectangle.setUpperRightY(realheight);
                        normalRectangle.setLowerLeftY((float)0);
                        normalRectangle.setLowerLeftX((float)0);

                        var normalFormXObject = new PDFormXObject(normalStream);
                        // normalRes is made direct so it is written inline in its form's
                        // dictionary.
                        normalRes.getCOSObject().setDirect(true);
                        normalFormXObject.setResources(normalRes);
                        normalFormXObject.setBBox(normalRectangle);
                        normalFormXObject.setFormType(1);
                        var appNormalDic = new PDAppearanceDictionary();
                        appNormalDic.getCOSObject().setDirect(true);    
                        var normalAS = new PDAppearanceStream(normalFormXObject.getCOSObject());
                        appNormalDic.setNormalAppearance(normalAS);
                        newPDFd.setItem(COSName.AP, appNormalDic.getCOSObject());

                        PDStream n2Stream = new PDStream(m_doc);
                        PDResources n2Res = new PDResources();
                        var n2FormXObject = new PDFormXObject(n2Stream);
                        n2FormXObject.setResources(n2Res);
                        n2FormXObject.setBBox(normalRectangle);
                        n2FormXObject.setFormType(1);
                        // The FRM form is kept indirect so one object can be referenced both from
                        // normalRes and from the AcroForm DR XObject dictionary below.
                        n2FormXObject.getCOSObject().setDirect(false);
                        normalRes.getCOSObject().setDirect(true);
                        // add returns the generated resource name, and the N form's content must
                        // draw that name, so it is read back through FName.
                        COSName FName = normalRes.add(n2FormXObject, "FRM");

                        PDStream picStream = new PDStream(m_doc);
                        PDResources picRes = new PDResources();
                        java.io.InputStream inputStream =
                            new java.io.ByteArrayInputStream(Convert.FromBase64String(image));
                        // Turns off ImageIO's disk cache so decoding stays in memory; the image is
                        // decoded and embedded again for every entry that takes this branch.
                        ImageIO.setUseCache(false);
                        // LosslessFactory embeds the decoded image without lossy compression.
                        PDImageXObject imageXObject =
                            LosslessFactory.createFromImage(m_doc, ImageIO.read(inputStream));
                        var picFormXObject = new PDFormXObject(picStream);
                        picFormXObject.setBBox(normalRectangle);
                        // The rotation matrix is applied to the image form only, so the outer
                        // forms keep identity placement.
                        picFormXObject.setMatrix(at);
                        picFormXObject.setResources(picRes);
                        picFormXObject.setFormType(1);

                        COSDictionary d1 = new COSDictionary();
                        // The Darken blend mode keeps the darker of image and page at each point,
                        // so light parts of the seal image do not cover page content.
                        d1.setName("BM", "Darken");
                        PDExtendedGraphicsState colorState1 = new PDExtendedGraphicsState(d1);
                        picRes.add(colorState1);
                        picRes.getCOSObject().setDirect(true);
                        // picFormXObject is registered in n2Res under the fixed name n2, which
                        // picDraw2 below must match.
                        COSName colorStateName = COSName.getPDFName("n2");
                        n2Res.put(colorStateName, picFormXObject);
                        COSName picIGName = picRes.add(imageXObject, "img");
                        PDFormXObject formImageObject = new PDFormXObject(m_doc);
                        formImageObject.setBBox(normalRectangle);
                        formImageObject.setResources(new PDResources());
                        formImageObject.setFormType(1);
                        // An empty form is also registered under n0; none of the content streams
                        // written here draws it.
                        n2Res.put(COSName.getPDFName("n0"), formImageObject);
                        // One ProcSet array object is set on the page and on every resource
                        // dictionary of the new appearance.
                        COSArray procsetArray = new COSArray();
                        procsetArray.add(COSName.getPDFName("PDF"));
                        procsetArray.add(COSName.getPDFName("Text"));
                        procsetArray.add(COSName.getPDFName("ImageB"));
                        procsetArray.add(COSName.getPDFName("ImageC"));
                        procsetArray.add(COSName.getPDFName("ImageI"));


                        n2FormXObject.getResources().getCOSObject().setItem(COSName.PROC_SET, procsetArray);
                        newpage.getCOSObject().setItem(COSName.PROC_SET, procsetArray);
                        n2Res.getCOSObject().setItem(COSName.PROC_SET, procsetArray);
                        picRes.getCOSObject().setItem(COSName.PROC_SET, procsetArray);
                        normalRes.getCOSObject().setItem(COSName.PROC_SET, procsetArray);

                        // cm scales the one-unit image space to realwidth x realheight, and /gs1
                        // must be the name under which colorState1 was registered in picRes. Each
                        // stream gets exactly one write, since appendRawCommands closes it.
                        var picstr = "q /gs1 gs " + realwidth + " 0 0 " + realheight + " 0 0 cm /" + picIGName.getName() + " Do Q\n";
                       
                        var picDraw = "q 1 0 0 1 0 0 cm /" + FName.getName() + " Do Q\n";
                        var picDraw2 = "q 1 0 0 1 0 0 cm /" + colorStateName.getName() + " Do Q\n";
                        appendRawCommands(normalStream.createOutputStream(), picDraw);
                        appendRawCommands(n2Stream.createOutputStream(), picDraw2);
                        appendRawCommands(picStream.createOutputStream(), picstr);
                   
                        newWidget = (PDAnnotationWidget)newField.getWidgets().get(0);
                        // If the AcroForm has a DR dictionary with an XObject entry, the FRM form
                        // is also registered there under the same name; otherwise this step is
                        // skipped.
                        COSDictionary _acroFormRes = m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSDictionary(COSName.DR);
                        COSDictionary _xObjString = _acroFormRes == null ? null : (COSDictionary)_acroFormRes.getItem(COSName.XOBJECT);
                        if (_xObjString != null) {
                            _xObjString.setItem(FName, n2FormXObject.getCOSObject());
                        }

                        if (newWidget == null)
                        {
                            m_errorMsg =
                                FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        java.util.List annotations = newpage.getAnnotations();
                        newpage.setAnnotations(annotations);
                        annotations.add(newWidget);
                        newpage.getCOSObject().setNeedToBeUpdated(true);
                        newWidget.setPage(newpage);
                        fieldsList.add(newField);
                    }
                    // A failure here stops the batch, with the widgets added so far already placed
                    // on their pages.
                    if (IsMergeSealSignModel())
                    {
                        bool isAdded = AddMergeSealSignAttrItemWithBatchSealItem(crossPageNum, image, newField, false);
                        if (!isAdded)
                        {
                            m_errorMsg =
                                FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                    }
                }

                // Writing the list back makes every field added in the loop part of the AcroForm's
                // field list.
                m_doc.getDocumentCatalog().getAcroForm().setFields(fieldsList);
                // A final collection is forced only for batches of more than 1000 entries.
                if (m_BathPageSeallists.Count > 1000)
                {
                    GC.Collect();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including the cast or index failure on the template, ends here
                // and the method returns false.
                m_errorMsg =
                    FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess执行失败,"+e.Message);
                log.Error(m_errorMsg);
            }
            return false;
        }

        /// <summary>
        /// Serializes the bitmap as BMP bytes in memory; on failure it shows a message box and
        /// returns null, so callers must handle null.
        /// </summary>
        private byte[] BMPToByte(Bitmap bmp) {
            try
            {
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Bmp);
                byte[] arr = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                ms.Close();
                return arr;
            }
            catch(Exception e)
            { MessageBox.Show("BMPToBase64 转换失败 Exception:" + e.Message); }
            return null;
        }

        /// <summary>
        /// Writes the commands as UTF-8 and closes the stream, so each stream takes exactly one
        /// call; the operators and names written here are ASCII, for which UTF-8 gives the same
        /// bytes.
        /// </summary>
        public void appendRawCommands(java.io.OutputStream os, string commands)
        {
            os.write(Encoding.UTF8.GetBytes(commands));
            os.close();
        }

        /// <summary>
        /// Returns the page's vertical extent as displayed: for rotation 90 or 270 that is the
        /// media box width, so a 595 x 842 page rotated 90 gives 595, while 0 or 180 gives 842.
        /// </summary>
        private float GetAxixHeightWithRotate(PDPage curpage)
        {
            int rotate = curpage.getRotation();
            if (rotate % 180 == 90)
            {
                return curpage.getMediaBox().getWidth();
            }
            return curpage.getMediaBox().getHeight();
        }


    }

}
