/*
 * Draws base64-encoded images onto PDF pages and builds the appearance template for a visible
 * signature field. addImageFromBase64Ex and docAddImageFromBase64 turn top-left-based positions
 * into PDF page space, or build a rotated matrix on rotated pages, and append the image to the
 * existing page content. createVisualSignatureTemplate makes a one-page PDF whose signature widget
 * appearance draws a background image, then text built from the m_backGround* settings, the
 * certificate in m_signCertEncode and the visibility flags. Text is wrapped by calculateText or
 * calculateTextAutoFit through GetTextRows, then placed by render_text. Failures are reported
 * through the shared m_errorMsg field and the log, with null or false returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using log4net;
using System.Drawing;
using org.apache.pdfbox.util;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.font;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdfwriter;
using java.io;
using java.awt.geom;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// Returns the whole PDF as base64 with the image drawn on each page from startPage to
        /// endPage (1-based, inclusive), or null on any failure with the reason in m_errorMsg.
        /// </summary>
        public string addImageFromBase64Ex(
            string pdfFileBase64,
            string imageBase64,
            int startPage,
            int endPage,
            int xPos,
            int yPos,
            int width,
            int height,
            string password)
        {
            log.Info("addImageFromBase64Ex，开始执行");
            // An endPage of 0 means the last page. Any other endPage must be at least startPage,
            // so (3, 0) is accepted and (3, 2) is rejected.
            if (startPage < 1 || endPage < 0 || ((endPage < startPage) && (endPage != 0)))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,起始或结束页面设置错误");
                return null;
            }
            if (password == null)
            {
                password = "";
            }
            org.apache.pdfbox.pdmodel.PDDocument doc = null;
            byte[] bytes = null;
            try
            {
                // The document and image strings are base64. A bad string throws, and the catch
                // below turns that into a null result.
                byte[] baSrcDocument = System.Convert.FromBase64String(pdfFileBase64);
                doc = org.apache.pdfbox.pdmodel.PDDocument.load(baSrcDocument, password);
                if (doc == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,PDDocument.load加载PDF文档失败！");
                    return null;
                }
                // For example, with startPage 2, endPage 0 and a 5-page document, the loop covers
                // indexes 1 to 4.
                if (endPage == 0)
                {
                    endPage = doc.getPages().getCount();
                }
                int i;
                // Each pass draws on one page, then saves and reloads the document. bytes from the
                // last pass become the result.
                for (i = startPage - 1; i < endPage; i++)
                {
                    PDPage page = doc.getPages().get(i);
                    bytes = null;
                    if (page == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,getPages.get,超出范围");
                        return null;
                    }
                    // The image is decoded and added as a new XObject on every pass, because the
                    // reload below creates a fresh document object.
                    PDImageXObject img = PDImageXObject.createFromByteArray(doc, System.Convert.FromBase64String(imageBase64), "Image");
                    // Opens a content stream that appends after the page's existing content, so
                    // earlier drawing stays underneath the image.
                    PDPageContentStream pageContentStream = new PDPageContentStream(doc, page, true, true, true);
                    float pageHeight = page.getMediaBox().getHeight();
                    int rotationAngle = page.getRotation();//为页面的旋转角度
                    log.Info("addImageFromBase64Ex,drawImage开始");
                    // Any nonzero rotation goes through the matrix path. Only unrotated pages get
                    // the y-range checks below.
                    if (rotationAngle > 0)
                    {
                        // The matrix sets the scale to (height, width) and the translation to
                        // (yPos + height, xPos), then adds the quarter-turn rotation that matches
                        // the page's /Rotate value.
                        AffineTransform matrix = new AffineTransform(Convert.ToSingle(height), 0, 0, Convert.ToSingle(width), yPos + height, xPos);
                        switch (page.getRotation())
                        {
                            case 90:
                                matrix.rotate(Math.PI / 2);
                             break;

                            case 180:
                               matrix.rotate(Math.PI);
                                break;

                            case 270:                   
                                matrix.rotate(Math.PI*(1.5));
                                break;

                            case 0:
                                break;
                        }
                        pageContentStream.drawXObject(img, matrix);
                    }
                    else
                    {
                        // PDF user space has its origin at the bottom left, while yPos is measured
                        // from the top. For example, pageHeight 842, yPos 100 and height 50 give y
                        // = 842 - 150 = 692.
                        float y = pageHeight - (yPos + height);
                        // A negative y means the image's bottom edge would fall below the page.
                        // The whole call then fails, even if earlier pages were already drawn.
                        if (y < 0)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,Y坐标转换计算后小于0");
                            log.Error(m_errorMsg);
                            return null;

                        }

                        // y can only exceed the page height when yPos + height is negative.
                        if (y > pageHeight)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,Y坐标转换计算后大于页面高度");
                            log.Info(m_errorMsg);
                            return null;
                        }

                        pageContentStream.drawImage(img, Convert.ToSingle(xPos), y, Convert.ToSingle(width), Convert.ToSingle(height));

                    }
                    pageContentStream.close();
                    log.Info("addImageFromBase64Ex,drawImage结束");

                    // Serialises the document to memory. These bytes are both the reload source
                    // and, after the last page, the returned result.
                    java.io.ByteArrayOutputStream ms = new java.io.ByteArrayOutputStream();
                    doc.save(ms);
                    bytes = ms.toByteArray();
                    ms.close();

                    if (bytes != null)
                    {
                        // The reloaded document replaces `doc`, which is closed first; the finally
                        // block closes whichever instance is current.
                        doc.close();
                        doc = PDDocument.load(bytes);
                    }

                    else
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法，在第" + (i + 1) + "页增加图片出错");
                        log.Info(m_errorMsg);
                        return null;
                    }
                }

                // bytes holds the output of the last page processed.
                return Convert.ToBase64String(bytes);
            }
            catch (Exception e)
            {
                // Any PDFBox or base64 exception ends the whole call with null, and only the
                // message is kept.
                m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
                log.Info(m_errorMsg);
                return null;
            }
            finally
            {
                // After a reload, doc refers to the newest instance, so only that one is closed
                // here.
                if (doc != null)
                {
                    doc.close();
                }
                log.Info("addImageFromBase64Ex，执行结束");
            }
        }

        /// <summary>
        /// Returns a base64 PNG of the text drawn by GraphicsUtil. If text is empty, the subject
        /// simple name from the signing certificate in m_signCertEncode is drawn instead. An empty
        /// string is returned when the certificate cannot be parsed or no image bytes come back.
        /// </summary>
        private string GetImageFromText(string text, int width, int height)
        {
            string txtSignName = text;
            if (string.IsNullOrEmpty(txtSignName))
            {
                try
                {
                    byte[] signCert = Convert.FromBase64String(m_signCertEncode);
                    X509Certificate2 cert = new X509Certificate2(signCert);
                    txtSignName = cert.GetNameInfo(X509NameType.SimpleName, false);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            GraphicsUtil gu = new GraphicsUtil();
            // The 10 and "png" arguments are passed to GraphicsUtil unchanged, together with the
            // requested pixel size.
            byte[] imageBytes = gu.CompoundTransparentImage(txtSignName, 10, "png", width, height);
            if (imageBytes == null)
            {
                return "";
            }
            return System.Convert.ToBase64String(imageBytes);
        }

        /// <summary>
        /// Returns the widest row as estimated by GetTextWidth, not by font metrics. An empty list
        /// gives 0.
        /// </summary>
        private int GetMaxTextWidth(List<string> textRows, int fontSize)
        {
            int maxTextWidth = 0;
            for (int i = 0; i < textRows.Count; i++)
            {
                maxTextWidth = Math.Max(GetTextWidth(textRows[i], fontSize), maxTextWidth);
            }
            return maxTextWidth;
        }

        /// <summary>
        /// Returns the x offset that places a block of TextWidth inside imageWidth according to
        /// m_horizontalAlignment. For example, width 200 and text 80 give 60 when centred, 0 for
        /// left, and 120 for right.
        /// </summary>
        private float GetBackGroundTextHorizontalAlignment(float imageWidth, int TextWidth)
        {

            switch (m_horizontalAlignment)
            {
                case (int)EHorizontalAlignment.Center:
                    return (imageWidth - TextWidth) / 2;

                case (int)EHorizontalAlignment.Left:
                    return 0;

                case (int)EHorizontalAlignment.Right:
                    return imageWidth - TextWidth;

                // Values outside the enum fall back to centring.
                default:
                    return (imageWidth - TextWidth) / 2;
            }

        }

        /// <summary>
        /// Writes the rows as one vertically centred block inside a width by height area, shifted
        /// right by tx. The caller must already have opened a text object, and each call resets the
        /// text matrix, so blocks do not depend on one another.
        /// </summary>
        private void render_text(PDPageContentStream cs, PDFont fontLoad, int fontSize, float width, float height, float fontHeight, List<string> textRows, float tx)
        {

            cs.setFont(fontLoad, fontSize);

            // The gap between lines is a fixed fraction (m_border_size_ratio) of the line height.
            float fontBorderSize = fontHeight * m_border_size_ratio;
            // Centres the block vertically and gives the baseline of the first row. For example,
            // height 100, fontHeight 10, three rows and a gap of 2: block = 30 + 4 = 34, margin =
            // (100 - 34) / 2 = 33, start = 100 - 33 - 10 = 57.
            float startHeight = height - ((height - fontHeight * textRows.Count - fontBorderSize * (textRows.Count - 1))) / 2 - fontHeight;
            // When the block is taller than the area, the start can go negative. It is then pinned
            // near the bottom edge, and later rows go lower still.
            if (startHeight < 1)
            {
                startHeight = 2;
            }
            // Horizontal alignment uses the widest row's estimated width for every row, so rows
            // are left-aligned within the block rather than aligned one by one.
            float translationTX = GetBackGroundTextHorizontalAlignment(width, GetMaxTextWidth(textRows, fontSize));

            cs.setTextMatrix(Matrix.getTranslateInstance(tx + translationTX, startHeight));
            for (int i = 0; i < textRows.Count; i++)
            {
                if (textRows[i].Contains("\r\n"))
                    continue;
                cs.showText(textRows[i]);
                // Each row moves the baseline down by one line height plus the gap. A row
                // containing CRLF is skipped without moving the baseline.
                cs.newLineAtOffset(0, -fontHeight - fontBorderSize);
            }

        }


        /// <summary>
        /// Builds the appearance stream of a visible signature field as a template PDF.
        /// </summary>
        private java.io.InputStream createVisualSignatureTemplate(PDDocument srcDoc, int pageNum,
               PDRectangle rect, string image, int xPos, int yPos)
        {
            // The template is a separate one-page document holding an AcroForm with a single
            // signature field. Its widget rectangle is rect, and its normal appearance is the form
            // XObject drawn below. The result is the saved template bytes as a stream.
            PDDocument doc = new PDDocument();
            PDPage page = new PDPage();
            doc.addPage(page);
            PDAcroForm acroForm = new PDAcroForm(doc);
            doc.getDocumentCatalog().setAcroForm(acroForm);
            PDSignatureField pdSignatureField = new PDSignatureField(acroForm);
            PDAnnotationWidget widget = (PDAnnotationWidget)pdSignatureField.getWidgets().get(0);
            java.util.List acroFormFields = acroForm.getFields();
            acroForm.setSignaturesExist(true);
            // Marks the form as containing signatures and as append-only, so later changes must be
            // written as incremental updates.
            acroForm.setAppendOnly(true);
            acroForm.getCOSObject().setDirect(true);
            acroFormFields.add(pdSignatureField);
            widget.setRectangle(rect);

            PDStream stream = new PDStream(doc);
            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject form = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(stream);
            PDResources res = new PDResources();
            form.setResources(res);
            form.setFormType(1);
            // The bounding box has rect's size but sits at the origin, so all drawing below uses
            // coordinates local to the widget.
            PDRectangle bbox = new PDRectangle(rect.getWidth(), rect.getHeight());
            float height = bbox.getHeight();
            float width = bbox.getWidth();
            Matrix initialScale = null;

            // pageNum is 1-based. Values below 1 skip the rotation lookup and leave the form
            // unrotated.
            if (pageNum >= 1)
            {
                switch (srcDoc.getPage(pageNum - 1).getRotation())
                {
                    case 90:
                        form.setMatrix(AffineTransform.getQuadrantRotateInstance(1));
                        // On quarter-turn pages, the form matrix rotates the content, and this
                        // scale stretches it by w/h and h/w. The layout width and height are
                        // swapped, so text is laid out in the rotated orientation. For example, a
                        // 200x100 rect lays out text in 100x200 and scales by (2, 0.5).
                        initialScale = Matrix.getScaleInstance(bbox.getWidth() / bbox.getHeight(), bbox.getHeight() / bbox.getWidth());
                        height = bbox.getWidth();
                        width = bbox.getHeight();
                        break;
                    case 180:
                        form.setMatrix(AffineTransform.getQuadrantRotateInstance(2));
                        break;
                    case 270:
                        form.setMatrix(AffineTransform.getQuadrantRotateInstance(3));
                        initialScale = Matrix.getScaleInstance(bbox.getWidth() / bbox.getHeight(), bbox.getHeight() / bbox.getWidth());
                        height = bbox.getWidth();
                        width = bbox.getHeight();
                        break;
                    default:
                        break;
                }
            }
            form.setBBox(bbox);


            // An empty font path falls back to a font file under the common application data
            // folder, and the field is overwritten with that path for later calls.
            if (m_backGroundTextFontPath == "" || string.IsNullOrEmpty(m_backGroundTextFontPath))
            {
                m_backGroundTextFontPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\weltano\fonts\SourceHanSansSC-Regular.ttf";
            }


            // Without the font file, no text can be drawn. The template document is closed before
            // throwing, so it is not left open.
            if (!System.IO.File.Exists(m_backGroundTextFontPath))
            {
                doc.close();
                throw new Exception("WELTANO: 读取" + m_backGroundTextFontPath + " 字体文件失败！");
            }
            log.Info("字体文件路径:" + m_backGroundTextFontPath);
            // A Type0 font loaded from the file is embedded in the template, which lets the CJK
            // label text be shown.
            PDFont fontLoad = PDType0Font.load(doc, new java.io.File(m_backGroundTextFontPath));

            PDAppearanceDictionary appearance = new PDAppearanceDictionary();
            // The appearance dictionary is written inline in the widget, not as a separate
            // indirect object.
            appearance.getCOSObject().setDirect(true);
            PDAppearanceStream appearanceStream = new PDAppearanceStream(form.getCOSObject());
            appearance.setNormalAppearance(appearanceStream);
            widget.setAppearance(appearance);

            PDPageContentStream cs = new PDPageContentStream(doc, appearanceStream);

            // Only set for 90 and 270 degree pages. The scale then applies to everything drawn
            // after it, image and text alike.
            if (initialScale != null)
            {
                cs.transform(initialScale);
            }


            byte[] imageBytes = System.Convert.FromBase64String(image);
            PDImageXObject pdImage = PDImageXObject.createFromByteArray(doc, imageBytes, "");

            // An ExtGState with blend mode Darken is set before the image is drawn, so the image
            // darkens rather than covers what lies beneath it.
            COSDictionary dict = new COSDictionary();
            dict.setName("BM", "Darken");
            PDExtendedGraphicsState pdExtendedGraphicsState = new PDExtendedGraphicsState(dict);
            cs.setGraphicsStateParameters(pdExtendedGraphicsState);

            cs.saveGraphicsState();
            cs.transform(Matrix.getScaleInstance(1, 1));
            // Draws the image at the origin in its own pixel size, with no scaling to the bbox.
            cs.drawImage(pdImage, 0, 0);
            cs.restoreGraphicsState();

            // One text object holds every text block that follows. Font and size are set again
            // inside render_text for each block.
            cs.beginText();
            cs.setFont(fontLoad, m_backGroundTextFontSize);
            cs.setNonStrokingColor(java.awt.Color.black);
          

            // These percentages split the area into a text strip and the remaining image space.
            // Only the plain background text at the end uses the split, offset right by
            // textSpaceWidth.
            float textSpaceWidth = width * m_broundTextWidthPercentage;
            float textSpaceHeight = height * m_broundTextHeightPercentage;
            float imageSpaceWidth = width - textSpaceWidth;
            float imageSpaceHeight = height - textSpaceHeight;

            // A background text of exactly one space selects the certificate-based layout. Here
            // the signer's simple name is read from m_signCertEncode, and a parse failure throws
            // out of this method.
            if (m_backGroundText == " ")
            {
                byte[] certBytes = Convert.FromBase64String(m_signCertEncode);
                X509Certificate2 cert = new X509Certificate2(certBytes);
                string signName = cert.GetNameInfo(X509NameType.SimpleName, false);
                // With every visibility flag off, only the signer name is drawn, centred over the
                // whole area.
                if (!m_signerNameVisible && !m_certSubjectCVisisble && !m_certSubjectSTVisisble && !m_certSubjectLVisisble && !m_certSubjectOVisisble && !m_certSubjectOUVisisble && !m_certSubjectCNVisisble && !m_timeTextVisisble)
                {

                    List<string> listRow = new List<string>();
                    float fontHeight = 0;
                    int maxTextWidth = 0;
                    // In auto-fit mode, nothing is drawn if no size from 50 down to 1 fits. In
                    // fixed mode, the text is drawn at the fixed size even when calculateText
                    // reports that it does not fit.
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        bool bAuto = calculateTextAutoFit(fontLoad, signName, (int)width, (int)height, out listRow, out maxTextWidth, out fontHeight);
                        if (bAuto)
                        {
                            // calculateTextAutoFit returns the chosen font size through the
                            // variable named maxTextWidth, and that size is passed on as the font
                            // size here.
                            render_text(cs, fontLoad, maxTextWidth, width, height, fontHeight, listRow, 0);
                        }
                    }
                    else
                    {
                        float tmpMaxTextWidth;
                        int tmpMaxFontHeight;
                        // The last two outputs of calculateText are not used here. Only the rows
                        // and the line height matter.
                        calculateText(fontLoad, m_backGroundTextFontSize, signName, (int)width, (int)height, out listRow, out fontHeight, out tmpMaxTextWidth, out tmpMaxFontHeight);
                        render_text(cs, fontLoad, m_backGroundTextFontSize, width, height, fontHeight, listRow, 0);
                    }
                }
                else
                {
                    //WELTANO LOGO
                    List<string> row0 = new List<string>();
                    float fontHeight = 0;
                    int maxTextWidth = 0;
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        // Otherwise the area is split into two halves: the signer name goes on the
                        // left half, and the right half gets the label text built below.
                        bool bAuto = calculateTextAutoFit(fontLoad, signName, (int)(width * 0.5), (int)height, out row0, out maxTextWidth, out fontHeight);
                        if (bAuto)
                        {
                            render_text(cs, fontLoad, maxTextWidth, (int)(width * 0.5), height, fontHeight, row0, 0);
                        }
                    }
                    else
                    {
                        float tmpMaxTextWidth;
                        int tmpMaxFontHeight;
                        calculateText(fontLoad, m_backGroundLeftSideTextFontSize, signName, (int)(width * 0.5), (int)height, out row0, out fontHeight, out tmpMaxTextWidth, out tmpMaxFontHeight);
                        render_text(cs, fontLoad, m_backGroundLeftSideTextFontSize, (int)(width * 0.5), height, fontHeight, row0, 0);
                    }

                    log.Info("CN=" + signName);

                    //创建证书
                    IntPtr certBufPtr = Marshal.AllocHGlobal(certBytes.Length);
                    // The certificate bytes are copied into unmanaged memory for the native call,
                    // and that memory is freed as soon as the handle exists.
                    if (certBufPtr == IntPtr.Zero)
                    {
                        doc.close();
                        m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to alloc global memory");
                        log.Error($"SignatureCreator, {m_errorMsg}");
                        return null;
                    }
                    Marshal.Copy(certBytes, 0, certBufPtr, certBytes.Length);
                    // The native handle must be released with WeltanoPKICertFreeCert once all
                    // attributes have been read.
                    IntPtr certHandle = WeltanoPKICertNewCert(certBufPtr, certBytes.Length);
                    Marshal.FreeHGlobal(certBufPtr);
                    certBufPtr = IntPtr.Zero;

                    // This return leaves the template document unclosed and returns null in place
                    // of a stream.
                    if (certHandle == IntPtr.Zero)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertNewCert,certHandle");
                        log.Error($"SignatureCreator, {m_errorMsg}");
                        return null;
                    }

                    // Label lines are joined with CRLF, which GetTextRows treats as a forced line
                    // break.
                    bool bRightHasText = false;
                    string rightSideText = "";
                    //数字签名者姓名
                    if (m_signerNameVisible)
                    {
                        rightSideText += "数字签名者: " + signName;
                        bRightHasText = true;
                        log.Info(rightSideText);
                    }

                    IntPtr ptrAttr = IntPtr.Zero;
                    string countryName = "";
                    string provinceName = "";
                    string cityName = "";
                    string orgName = "";
                    string ouName = "";
                    string cnName = "";
                    string csSignerDN = "";

                    int attrId = 0;

                    //country
                    attrId = 17;

                    // Each attribute is read into a native buffer. On success, the buffer is
                    // decoded and then freed with WeltanoPKICryptoFreeMemory. On failure, the
                    // field stays empty and only a log entry is written.
                    int certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);
                    if (certRet == CryptoSuccess)
                    {
                        // The native buffer is read as UTF-16, turned back into its raw bytes, and
                        // those bytes are decoded as UTF-8. Everything from the first NUL onward
                        // is dropped.
                        countryName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //province
                    attrId = 39;
                    certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);

                    if (certRet == CryptoSuccess)
                    {
                        provinceName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //city
                    attrId = 40;
                    certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);

                    if (certRet == CryptoSuccess)
                    {
                        cityName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //organization
                    attrId = 18;
                    certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);

                    if (certRet == CryptoSuccess)
                    {
                        orgName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //orgunit
                    attrId = 19;
                    certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);

                    if (certRet == CryptoSuccess)
                    {
                        ouName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //commone name
                    attrId = 20;
                    certRet = WeltanoPKICertGetCertStringAttribute(certHandle, attrId, out ptrAttr);

                    if (certRet == CryptoSuccess)
                    {
                        cnName = Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(ptrAttr))).Split('\0')[0];
                        WeltanoPKICryptoFreeMemory(ptrAttr);
                        ptrAttr = IntPtr.Zero;
                        log.Info("CN=" + cnName);
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attrId, certRet);
                    }

                    //证书DN
                    if ((m_certSubjectCVisisble && countryName.Length > 0) ||
                        ((m_certSubjectSTVisisble && provinceName.Length > 0) ||
                        (m_certSubjectLVisisble && cityName.Length > 0) ||
                        (m_certSubjectOVisisble && orgName.Length > 0) ||
                        (m_certSubjectOUVisisble && ouName.Length > 0) ||
                        (m_certSubjectCNVisisble && cnName.Length > 0)))
                    {
                        // The DN line is added only when at least one visible attribute is
                        // non-empty. A CRLF goes before it if the signer-name line is already
                        // there.
                        if (bRightHasText)
                        {
                            rightSideText += "\r\n";
                        }
                        rightSideText += "DN: ";

                        // Parts appear in the fixed order C, ST, L, O, OU, CN, separated by ", ".
                        // For example, visible C = "AA" and O = "BB" give "DN: C=AA, O=BB".
                        bool bDN = false;
                        if (m_certSubjectCVisisble && countryName.Length > 0)
                        {
                            csSignerDN += "C=" + countryName;
                            bDN = true;
                            log.Info("C=" + countryName);
                        }
                        if (m_certSubjectSTVisisble && provinceName.Length > 0)
                        {
                            if (bDN)
                            {
                                csSignerDN += ", ";
                            }
                            csSignerDN += "ST=" + provinceName;
                            bDN = true;
                            log.Info("ST=" + provinceName);
                        }
                        if (m_certSubjectLVisisble && cityName.Length > 0)
                        {
                            if (bDN)
                            {
                                csSignerDN += ", ";
                            }
                            csSignerDN += "L=" + cityName;
                            bDN = true;
                            log.Info("L=" + cityName);
                        }
                        if (m_certSubjectOVisisble && orgName.Length > 0)
                        {
                            if (bDN)
                            {
                                csSignerDN += ", ";
                            }
                            csSignerDN += "O=" + orgName;
                            bDN = true;
                            log.Info("O=" + orgName);
                        }
                        if (m_certSubjectOUVisisble && ouName.Length > 0)
                        {
                            if (bDN)
                            {
                                csSignerDN += ", ";
                            }
                            csSignerDN += "OU=" + ouName;
                            bDN = true;
                            log.Info("OU=" + ouName);
                        }
                        if (m_certSubjectCNVisisble && cnName.Length > 0)
                        {
                            if (bDN)
                            {
                                csSignerDN += ", ";
                            }
                            csSignerDN += "CN=" + cnName;
                            log.Info("CN=" + cnName);
                        }
                        rightSideText += csSignerDN;
                        bRightHasText = true;
                    }
                    else
                    {
                        log.Debug("Cert Info not exist");
                    }


                    //释放证书
                    WeltanoPKICertFreeCert(certHandle);
                    certHandle = IntPtr.Zero;


                    //签名时间
                    if (m_timeTextVisisble)
                    {
                        // The date line gets its CRLF only when an earlier line exists. It can be
                        // the only right-side line.
                        if (bRightHasText)
                        {
                            rightSideText += "\r\n";
                        }

                        rightSideText += "日期:" + m_timeText;
                        log.Info("日期=" + m_timeText);
                    }
                    //WELTANO LOGO 文本添加
                    float calcOneCharWidth = 0;
                    // calcOneCharWidth actually receives the line height from the fit calculation,
                    // and render_text uses it that way.
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        // The right-hand block is fitted to half the width and drawn with tx =
                        // width / 2, so it starts at the middle of the area.
                        bool bAuto = calculateTextAutoFit(fontLoad, rightSideText, (int)(width * 0.5), (int)height, out row0, out maxTextWidth, out calcOneCharWidth);
                        if (bAuto)
                        {
                            render_text(cs, fontLoad, maxTextWidth, (int)(width * 0.5), height, calcOneCharWidth, row0, (width * 0.5f));

                        }
                    }
                    else
                    {
                        float tmpMaxTextWidth;
                        int tmpMaxFontHeight;
                        calculateText(fontLoad, m_backGroundRightSideTextFontSize, rightSideText, (int)(width * 0.5), (int)height, out row0, out calcOneCharWidth, out tmpMaxTextWidth, out tmpMaxFontHeight);
                        render_text(cs, fontLoad, m_backGroundRightSideTextFontSize, (int)(width * 0.5), height, calcOneCharWidth, row0, (width * 0.5f));
                    }
                }
            }



            // Any other non-empty background text is drawn in the image space, shifted right by
            // the text strip width. The certificate layout above is skipped in this case.
            if (m_backGroundText != " " && m_backGroundText.Length > 0)
            {
                List<string> listRow = new List<string>();
                float calcOneCharWidth1 = 0;
                int maxTextWidth2 = 0;
                if (m_backGroundAutoFixTextFontSize)
                {
                    bool bAuto = calculateTextAutoFit(fontLoad, m_backGroundText, (int)imageSpaceWidth, (int)imageSpaceHeight, out listRow, out maxTextWidth2, out calcOneCharWidth1);
                    if (bAuto)
                    {
                        render_text(cs, fontLoad, maxTextWidth2, imageSpaceWidth, imageSpaceHeight, calcOneCharWidth1, listRow, textSpaceWidth);

                    }
                }
                else
                {
                    float tmpMaxTextWidth;
                    int tmpMaxFontHeight;
                    // In fixed mode, this block uses the right-side font size, not
                    // m_backGroundTextFontSize.
                    calculateText(fontLoad, m_backGroundRightSideTextFontSize, m_backGroundText, (int)imageSpaceWidth, (int)imageSpaceHeight, out listRow, out calcOneCharWidth1, out tmpMaxTextWidth, out tmpMaxFontHeight);
                    render_text(cs, fontLoad, m_backGroundRightSideTextFontSize, imageSpaceWidth, imageSpaceHeight, calcOneCharWidth1, listRow, textSpaceWidth);
                }
            }

            // The text object and content stream must be closed before the document is saved, or
            // the appearance stream would be left incomplete.
            cs.endText();
            cs.close();


            // The template is saved into memory and closed, and the caller reads it back from the
            // returned stream.
            java.io.ByteArrayOutputStream baos = new java.io.ByteArrayOutputStream();
            doc.save(baos);
            doc.close();
            return new java.io.ByteArrayInputStream(baos.toByteArray());

        }

        /// <summary>
        /// Wraps the text at fontSize to fit width and checks that the rows fit height. Outputs are
        /// the rows, a line height, the width of one wide character, and the widest row as
        /// estimated by GetTextWidth. When the text does not fit, it returns false with the whole
        /// text as one row and maxTextWidth 0.
        /// </summary>
        private bool calculateText(PDFont fontLoad, int fontSize, string text, int width, int height,
            out List<string> listRow, out float fontHeight, out float tempCalcOneCharWidth, out int maxTextWidth)
        {
            // Line height is taken from the cap height. If that is 0, it tries the ascent, then
            // half the bounding box height, then the x-height.
            PDFontDescriptor fd = fontLoad.getFontDescriptor();
            float fontCapHeight = fd.getCapHeight();
            if (fontCapHeight == 0)
            {
                fontCapHeight = fd.getAscent();
            }
            if (fontCapHeight == 0)
            {
                PDRectangle bbox = fd.getFontBoundingBox();
                fontCapHeight = bbox.getHeight() / 2;
            }

            if (fontCapHeight == 0)
            {
                fontCapHeight = fd.getXHeight();
            }

            List<string> rows = new List<string>();
            // Glyph units are 1/1000 of the font size, and 96/72 scales the result further. For
            // example, cap height 700 at size 12 gives 0.7 * 12 * 96 / 72 = 11.2.
            fontHeight = fontCapHeight / 1000 * fontSize * 96 / 72;
            // The width of one full-width CJK glyph at this size is used as a safety margin.
            tempCalcOneCharWidth = ((float)fontLoad.getStringWidth("宽") / 1000) * fontSize;
            // GetTextRows can let a row run one character past its limit, so wrapping uses width
            // minus one wide character. If that leaves nothing, the text cannot be wrapped.
            if ((int)(width - tempCalcOneCharWidth) <= 0)
            {
                rows.Add(text);
                listRow = rows;
                maxTextWidth = 0;
                return false;
            }
            else
            {
                listRow = GetTextRows(fontLoad, fontSize, text, (int)(width - (tempCalcOneCharWidth)), out maxTextWidth);
            }
            // Total height is n line heights plus n - 1 gaps. This is the same formula render_text
            // uses to centre the block.
            float fontBorderSize = fontHeight * m_border_size_ratio;
            float fontTotalHeight = fontHeight * listRow.Count + fontBorderSize * (listRow.Count - 1);
            if (fontTotalHeight > height)
            {
                rows.Add(text);
                listRow = rows;
                maxTextWidth = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries font sizes from 50 down to 1 and accepts the first where calculateText fits. The
        /// row count must also stay within height / lineHeight and the estimated widest row within
        /// width. The chosen size is returned in fontSize. On failure, the rows are null, fontSize
        /// is -1, and it returns false.
        /// </summary>
        private bool calculateTextAutoFit(PDFont fontLoad,
            string text, int width, int height, out List<string> listRowAutoFit, out int fontSize, out float fontHeight)
        {
            List<string> listRow = new List<string>();
            fontHeight = 0;
            for (int i = 50; i >= 1; i--)
            {
                int maxTextWidth;
                float tempCalcOneCharWidth;
                if (calculateText(fontLoad, i, text, width, height, out listRow, out fontHeight, out tempCalcOneCharWidth, out maxTextWidth))
                {
                    // This is a further height check that ignores the gaps between lines. For
                    // example, height 40 and line height 11.2 allow 3 rows.
                    int maxTextCountShowInHeight = (int)(height / fontHeight);
                    if ((listRow.Count <= maxTextCountShowInHeight) && (maxTextWidth <= width))
                    {
                        listRowAutoFit = listRow;
                        fontSize = i;
                        return true;
                    }
                }
            }
            listRowAutoFit = null;
            fontHeight = 0;
            fontSize = -1;
            return false;
        }

        /// <summary>
        /// Draws one image on the page at zero-based pageNumber of srcDoc, in the same way as
        /// addImageFromBase64Ex but without saving the document. It returns false with m_errorMsg
        /// set on failure. srcDoc is not reassigned.
        /// </summary>
        private bool docAddImageFromBase64(ref PDDocument srcDoc, string imagebase64, int pageNumber, int xPos, int yPos, int width, int height)
        {

            try
            {
                PDPage page = srcDoc.getPages().get(pageNumber);
                if (page == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("docAddImageFromBase64方法,getPages.get,超出范围");
                    return false;
                }
                PDImageXObject img = PDImageXObject.createFromByteArray(srcDoc, System.Convert.FromBase64String(imagebase64), "Image");
                PDPageContentStream pageContentStream = new PDPageContentStream(srcDoc, page, true, true, true);
                float pageHeight = page.getMediaBox().getHeight();
                // Converts the top-based yPos into PDF bottom-up space. Unlike
                // addImageFromBase64Ex, this check runs before the rotation branch, so it applies
                // to rotated pages too.
                float y = pageHeight - (yPos + height);
                if (y < 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("纵坐标超出页面的高度。");
                    log.Error(m_errorMsg);
                    return false;
                }
                if (y > pageHeight)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("纵坐标转换计算后大于页面高度");
                    log.Info(m_errorMsg);
                    return false;
                }
                log.Info("docAddImageFromBase64,drawImage开始");

                // Uses the same Darken blend mode as the signature template, so the image darkens
                // the page content under it.
                COSDictionary dict = new COSDictionary();
                dict.setName("BM", "Darken");
                PDExtendedGraphicsState pdExtendedGraphicsState = new PDExtendedGraphicsState(dict);
                pageContentStream.setGraphicsStateParameters(pdExtendedGraphicsState);
                pageContentStream.saveGraphicsState();
                pageContentStream.transform(Matrix.getScaleInstance(1, 1));



                int rotationAngle = page.getRotation();//为页面的旋转角度
                if (rotationAngle > 0)
                {
                    // Here the scale terms are (height, width), as in addImageFromBase64Ex,
                    // before the quarter-turn rotation is applied.
                    AffineTransform matrix = new AffineTransform(height, 0, 0, width, yPos + height, xPos);
                    switch (page.getRotation())
                    {
                        case 90:                 
                                matrix.rotate(Math.PI / 2);
                        break;

                        case 180:
                            matrix.rotate(Math.PI);
                            break;

                        case 270:
                            matrix.rotate(Math.PI * (1.5));
                            break;

                        case 0:
                            break;
                    }
                    pageContentStream.drawXObject(img, matrix);
                }
                else
                {
                    // On unrotated pages, the image is scaled into the width by height box at the
                    // converted position.
                    pageContentStream.drawImage(img, Convert.ToSingle(xPos), y, Convert.ToSingle(width), Convert.ToSingle(height));
                }
                pageContentStream.close();
                pageContentStream = null;
                // GetTotalMemory is in bytes, so this forces a collection once the managed heap
                // passes 512000 KB (500 MB).
                if (System.GC.GetTotalMemory(false) / 1024 > (1024 * 500))
                {
                    System.GC.Collect();
                }

                log.Info("docAddImageFromBase64,drawImage结束");
                return true;


            }

            catch (Exception e)
            {
                m_errorMsg = "docAddImageFromBase64异常,原因:" + e.Message;
                log.Error(m_errorMsg);
                return false;

            }
        }

        /// <summary>
        /// 获取字符串的宽度，汉字按2个字符计算
        /// </summary>
        private static int GetTextWidth(string text, int fontsize)
        {
            // Counts each ASCII character as one unit and every other character as two, then
            // converts units to width as units * fontsize / 2. For example, "ab中" at size 10 gives
            // 4 units, so 20.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // ASCIIEncoding turns each non-ASCII character into byte 63, which is why that byte is
            // counted as two units. A literal question mark is counted the same way.
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            int len = 0;
            //将字符串转为ascii编码
            byte[] bytes = asciiEncoding.GetBytes(text);
            foreach (byte b in bytes)
            {
                if (b == 63)
                {
                    len += 2;

                }
                else
                {
                    len++;
                }
            }
            return len * fontsize / 2;
        }

        /// <summary>
        /// Splits text into rows at each CRLF and wherever the measured PDF width of the current
        /// row exceeds width. The row that overflows keeps the character that caused the overflow.
        /// maxTextWidth tracks the widest row using GetTextWidth, not font metrics.
        /// </summary>
        private List<string> GetTextRows(PDFont fontLoad, int fontsize, string text, int width, out int maxTextWidth)
        {
            int start = 0, end = 0;
            int len = text.Length;
            maxTextWidth = 0;
            var list = new List<string>();
            // start marks where the current row begins, and end is one past character i.
            for (int i = 0; i < len; i++)
            {
                end = i + 1;
                string val = text.Substring(start, end - start);

                // The last character always closes the final row, taking everything from start.
                if (i == len - 1)
                {
                    list.Add(text.Substring(start));
                }
                else if (end + 1 < text.Length && (text.Substring(end, 2) == "\r\n"))
                {
                    // When a CRLF follows character i, the row ends at i. i then jumps past the
                    // CRLF, so the next row starts right after it. For example, "ab\r\ncd" gives
                    // "ab" and "cd".
                    list.Add(text.Substring(start, end - start));
                    i = i + 2;
                    start = i + 1;
                }
                else if ((float)fontLoad.getStringWidth(val) / 1000 * fontsize > width)
                {
                    // The character that pushed the row past width stays in this row, and the next
                    // row starts after it.
                    list.Add(text.Substring(start, end - start));
                    start = end;

                }
                // This is re-evaluated on every character, but it only changes after a row has
                // been added.
                if (list.Count > 0)
                {
                    maxTextWidth = Math.Max(GetTextWidth(list.Last(), fontsize), maxTextWidth);
                }
            }
            return list;
        }


    }
}
