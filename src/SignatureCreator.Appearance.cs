/*
 * Draws stamp images and signature appearances onto PDF pages with PDFBox. addImageFromBase64Ex
 * stamps one image on a range of pages, saving and reloading the document after each page.
 * docAddImageFromBase64 stamps one page of a document the caller already holds open.
 * createVisualSignatureTemplate builds a separate one-page document whose signature widget shows
 * the seal image plus text, and returns it as a stream. The text in that template comes from the
 * certificate in m_signCertEncode, or from m_backGroundText, and is laid out by calculateText and
 * calculateTextAutoFit and drawn by render_text.
 */
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.font;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.cos;
using java.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region 2020添加新功能 Start

        /// <summary>
        /// Writes the PDF bytes returned by addImage to a new randomly named .pdf file and returns
        /// that file's full path. Returns null when addImage returns null. The image arrives as
        /// Base64 and is decoded before the call, so a malformed string throws FormatException
        /// here.
        /// </summary>
        public string addImageFromBase64(string fileName, string Imagebase64, int pageNumber, int x, int y,
            int w, int h)
        {
            // All output files share one fixed subfolder of the user's temp directory, which is
            // created the first time it is needed.
            string dirPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "{EB43C3F0-1D55-4D84-BFD3-E9CA1D77FFB2}");
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            // From here on dirPath holds the full target file path, not the folder.
            // GetRandomFileName supplies the unique part of the name.
            dirPath = System.IO.Path.Combine(dirPath, System.IO.Path.GetRandomFileName() + ".pdf");
            byte[] fileByte = addImage(fileName, Convert.FromBase64String(Imagebase64), pageNumber, x, y, w, h);
            if (fileByte != null)
            {
                System.IO.File.WriteAllBytes(dirPath, fileByte);
                return dirPath;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Stamps the same image on every page from startPage to endPage (1-based, inclusive) and
        /// returns the resulting PDF as Base64, or null with m_errorMsg set. An endPage of 0 means
        /// the last page. The image is placed at xPos and yPos, measured from the top-left corner,
        /// and scaled to width by height.
        /// </summary>
        public string addImageFromBase64Ex(string pdfFileBase64, string imageBase64, 
          int startPage, int endPage, int xPos, int yPos, int width, int height, string password)
        {
            log.Info("addImageFromBase64Ex，开始执行");
            // Accepts startPage of at least 1, and endPage either 0 or not below startPage. For
            // example, (2, 0) and (2, 5) pass, while (0, 3) and (4, 2) are rejected.
            if ((startPage < 1) || (endPage < 0) || ((endPage < startPage) && endPage !=0))
            {
                this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,起始或结束页面设置错误");
                return null;
            }
            // A null password is replaced by an empty string before the document is loaded.
            if (password == null)
                password = "";
            PDDocument document = null;
            byte[] fileByte = null;
            try
            {
                byte[] fs = Convert.FromBase64String(pdfFileBase64);
                // Any exception from Base64 decoding, loading, page lookup or drawing lands in the
                // catch below, which stores the message and returns null.
                document = PDDocument.load(fs, password);
                if (document == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,PDDocument.load加载PDF文档失败！");
                    return null;
                }
                // Example: with startPage 2, endPage 0 and a 5-page file, endPage becomes 5. The
                // loop then runs i = 1..4, which covers pages 2 to 5.
                if (endPage == 0)
                    endPage = document.getPages().getCount();
                for (int i = startPage - 1; i < endPage; i++)
                {
                    PDPage curPage = document.getPages().get(i);
                    fileByte = null;
                    if (curPage == null)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,getPages.get,超出范围");
                        return null;
                    }
                    // The image is decoded and a new XObject is built on every pass, because each
                    // pass works on a freshly reloaded document.
                    byte[] img = Convert.FromBase64String(imageBase64);
                    PDImageXObject img2obj = PDImageXObject.createFromByteArray(document,  img, "Image");
                    // Opens the page content in append mode with compression and a reset graphics
                    // context. The image is drawn over the existing page content, unaffected by
                    // any transform the page left active.
                    PDPageContentStream cs = new PDPageContentStream(document, curPage, true, true, true);
                    float pdf_height = curPage.getMediaBox().getHeight();
                    int rotate = curPage.getRotation();
                    log.Info("addImageFromBase64Ex,drawImage开始");
                    // Rotated pages take the transform path and skip the Y-range checks that the
                    // unrotated branch performs.
                    if (rotate > 0)
                    {
                        // The Java AffineTransform arguments are (m00, m10, m01, m11, m02, m12).
                        // The image is therefore scaled by height along x and by width along y,
                        // and translated to (yPos + height, xPos), with the axes swapped to match
                        // the rotated page. The rotation below is then applied on top of that
                        // translation and scale.
                        java.awt.geom.AffineTransform transform = new java.awt.geom.AffineTransform(height, 0, 0, width, yPos + height, xPos);
                        // transform use reverse of non-stroking space orientation
                        switch (curPage.getRotation())
                        {
                            // Only the rotations 90, 180 and 270 add a turn. Any other positive
                            // value keeps the swapped-axis transform without turning it.
                            case 90:
                                transform.rotate(Math.PI / 2);
                                break;
                            case 180:
                                transform.rotate(Math.PI);
                                break;
                            case 270:
                                transform.rotate(1.5 * Math.PI);
                                break;
                            case 0:
                            default:
                                break;
                        }
                        // The transform both places and sizes the image, because an image XObject
                        // occupies a unit square.
                        cs.drawXObject(img2obj, transform);
                    }
                    else
                    {
                        // PDF y grows upward from the bottom edge, while yPos is measured down
                        // from the top. Example: on an 842-high page, yPos 100 and height 50 give
                        // 842 - 150 = 692 for the image's lower edge.
                        float yAxis_real = pdf_height - (yPos + height);
                        log.Info("addImageFromBase64Ex,drawImage,yAxis_real=" + yAxis_real);
                        // A negative result means the image would extend below the bottom of the
                        // page.
                        if (yAxis_real < 0)
                        {
                            this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,Y坐标转换计算后小于0");
                            log.Error(this.m_errorMsg);
                            return null;
                        }
                        // A result above the page height occurs only when yPos + height is
                        // negative, that is, when the image would start above the top edge.
                        if (yAxis_real > pdf_height)
                        {
                            this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法,Y坐标转换计算后大于页面高度");
                            log.Info(this.m_errorMsg);
                            return null;
                        }
                        cs.drawImage(img2obj, xPos, yAxis_real, width, height);
                    }
                    // The content stream must be closed before saving, or the drawing operators
                    // are not written into the page.
                    cs.close();
                    log.Info("addImageFromBase64Ex,drawImage结束");
                    // The document is serialised after every page. fileByte therefore always holds
                    // the latest complete PDF, and the value returned is the one from the last
                    // page drawn.
                    ByteArrayOutputStream baos = new ByteArrayOutputStream();
                    document.save(baos);
                    fileByte = baos.toByteArray();
                    baos.close();
                    if (fileByte != null)
                    {
                        document.close();
                        // Reloading from the saved bytes means the next page is drawn on the
                        // already-stamped document. The old instance is closed first to release
                        // its resources. The finally block closes whichever instance is current.
                        document = PDDocument.load(fileByte, password);//continue to pad img to next page.
                    }
                    else
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("addImageFromBase64Ex方法，在第" + (i + 1) + "页增加图片出错");
                        log.Info(this.m_errorMsg);
                        return null;
                    }
                }
                // Returns the bytes saved after the final loop pass, encoded as Base64.
                return Convert.ToBase64String(fileByte);
            }
            catch (System.Exception ex)
            {
                this.m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Info(this.m_errorMsg);
                return null;
            }
            finally
            {
                // Runs on success, on early returns and after exceptions. The document is closed
                // in every case, and the end of the call is logged.
                if (document != null)
                    document.close();
                log.Info("addImageFromBase64Ex，执行结束");
            }
        }
        #endregion

        #region 印章相关

        /// <summary>
        /// Produces a Base64 PNG of the given text, or of the signing certificate's simple name
        /// when the text is null or empty. Returns "" when the certificate cannot be parsed or when
        /// no image data comes back.
        /// </summary>
        private string GetImageFromText(string text, int width, int height)
        {
            string certCN = text;
            if (string.IsNullOrEmpty(certCN))
            {
                try
                {
                    // m_signCertEncode is expected to hold a Base64-encoded certificate. A decode
                    // or parse failure is swallowed and reported only through the empty return
                    // value.
                    X509Certificate2 x509 = new X509Certificate2(System.Convert.FromBase64String(m_signCertEncode));
                    certCN = x509.GetNameInfo(X509NameType.SimpleName, false);
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
            GraphicsUtil gu = new GraphicsUtil();

            byte[] imgdata = gu.CompoundTransparentImage(certCN, 10, "png", width, height);

            // The empty string, not null, is the failure value callers receive.
            return imgdata == null ? "" : System.Convert.ToBase64String(imgdata);
        }

        /// <summary>
        /// Returns the largest estimated width among the rows, using the character-count estimate
        /// of GetTextWidth rather than font metrics. An empty list gives 0.
        /// </summary>
        private int GetMaxTextWidth(List<string> textRows, int fontSize)
        {
            int width = 0;
            for (int i = 0; i < textRows.Count; i++)
            {
                width = Math.Max(GetTextWidth(textRows[i], fontSize), width);
            }
            return width;
        }

        /// <summary>
        /// Returns the x offset of a text block inside an area according to m_horizontalAlignment;
        /// any unknown value falls back to centring. Example: an area 200 wide and text 120 wide
        /// give 40 for centre, 0 for left and 80 for right. Text wider than the area gives a
        /// negative offset.
        /// </summary>
        private float GetBackGroundTextHorizontalAlignment(float imageWidth, int TextWidth)
        {
            switch (m_horizontalAlignment)
            {
                case (int)TEXT_ALIGN.TEXT_ALIGN_CENTER:
                    return (imageWidth - TextWidth) / 2;

                case (int)TEXT_ALIGN.TEXT_ALIGN_LEFT:
                    return 0;

                case (int)TEXT_ALIGN.TEXT_ALIGN_RIGHT:
                    return imageWidth - TextWidth;

                default:
                    //defaul is center
                    return (imageWidth - TextWidth) / 2;
            }
        }

        /// <summary>
        /// Draws the rows as a vertically centred block inside a width-by-height area whose left
        /// edge is at tx. It must be called between beginText and endText, because it sets the font
        /// and positions the text matrix itself.
        /// </summary>
        private void render_text(PDPageContentStream cs, PDFont fontLoad, int fontSize, float width, float height, float fontHeight, List<string> textRows, float tx)
        {
            cs.setFont(fontLoad, fontSize);
            // The gap between rows scales with the font height by m_border_size_ratio.
            // calculateText uses the same formula, so the layout check and the drawing agree.
            float rowGap = fontHeight * m_border_size_ratio;
            // ty is the first row's baseline: the top of the centred block minus one font height.
            // Example: height 100, fontHeight 20, two rows and a gap of 4 give a block of 44 and a
            // top at 100 - 28 = 72, so ty = 52.
            float ty = height - (height - fontHeight * textRows.Count - rowGap * (textRows.Count - 1)) / 2 - fontHeight;
            // When the block is taller than the area, ty would fall below the bottom. It is
            // clamped to 2 so that the first row is still placed inside the area.
            if (ty < 1)
            {
                ty = 2;
            }

            // The horizontal offset is computed once from the widest row, so every row starts at
            // the same x. The block is aligned as a whole; rows are not aligned one by one.
            float alignmentOffset = GetBackGroundTextHorizontalAlignment(width, GetMaxTextWidth(textRows,fontSize));        //加权处理
            // setTextMatrix is absolute, so each call starts from (tx + offset, ty) whatever
            // earlier text was drawn in the same text object.
            cs.setTextMatrix(org.apache.pdfbox.util.Matrix.getTranslateInstance(tx + alignmentOffset, ty));
            for (int i = 0; i < textRows.Count; i++)
            {
                // Rows that contain "\r\n" are neither drawn nor advanced past, so they leave no
                // blank line.
                if (!textRows[i].Contains("\r\n"))
                {
                    cs.showText(textRows[i]);
                    cs.newLineAtOffset(0, -fontHeight-rowGap);
                }
            }

        }

        /// <summary>
        /// Builds a standalone one-page PDF with an AcroForm holding one signature field. The
        /// field's widget carries the rect and a normal appearance holding the seal image and text.
        /// The saved document is returned as a stream. srcDoc is read only for the rotation of page
        /// pageNum (1-based); a pageNum below 1 skips rotation handling.
        /// </summary>
        private InputStream createVisualSignatureTemplate(PDDocument srcDoc, int pageNum, PDRectangle rect, string image, int xPos, int yPos)
        {
            // The template is a new document and is independent of srcDoc. It is closed on the
            // font-missing and allocation-failure paths and after saving.
            PDDocument doc = new PDDocument();
            PDPage page = new PDPage();
            doc.addPage(page);
            PDAcroForm acroForm = new PDAcroForm(doc);
            doc.getDocumentCatalog().setAcroForm(acroForm);
            // A new signature field comes with one widget, which is why index 0 is taken below.
            PDSignatureField signatureField = new PDSignatureField(acroForm);
            PDAnnotationWidget widget = (PDAnnotationWidget)signatureField.getWidgets().get(0);
            java.util.List acroFormFields = acroForm.getFields();
            acroForm.setSignaturesExist(true);
            // Marks the form as containing signatures and as append-only, as a signed document's
            // form needs to be.
            acroForm.setAppendOnly(true);
            acroForm.getCOSObject().setDirect(true);
            acroFormFields.add(signatureField);
            widget.setRectangle(rect);
            // from PDVisualSigBuilder.createTemplate
            PDStream stream = new PDStream(doc);
            // The form XObject becomes the widget's appearance stream. Everything drawn below goes
            // into this form, not into any page.
            PDFormXObject form = new PDFormXObject(stream);
            PDResources res = new PDResources();
            form.setResources(res);
            form.setFormType(1);
            // The bounding box starts at the origin and has the rect's size, so drawing
            // coordinates inside the appearance run from 0 to width and from 0 to height.
            PDRectangle bbox = new PDRectangle(rect.getWidth(), rect.getHeight());
            float height = bbox.getHeight();
            float width = bbox.getWidth();
            org.apache.pdfbox.util.Matrix transform = null;
            // For pages turned 90 or 270 degrees, the form is rotated a quarter turn, the drawing
            // space is rescaled, and width and height are swapped. Text is then laid out in the
            // page's upright orientation. A page at 180 degrees needs only the half turn.
            if (pageNum >= 1)
            {
                switch (srcDoc.getPage(pageNum - 1).getRotation())
                {
                    case 90:
                        form.setMatrix(java.awt.geom.AffineTransform.getQuadrantRotateInstance(1));
                        // The scale factors bbox width / height and height / width let content
                        // drawn in the swapped width-by-height space fill the unswapped bounding
                        // box.
                        transform = org.apache.pdfbox.util.Matrix.getScaleInstance(bbox.getWidth() / bbox.getHeight(), bbox.getHeight() / bbox.getWidth());
                        height = bbox.getWidth();
                        width = bbox.getHeight();
                        break;
                    case 180:
                        form.setMatrix(java.awt.geom.AffineTransform.getQuadrantRotateInstance(2));
                        break;
                    case 270:
                        form.setMatrix(java.awt.geom.AffineTransform.getQuadrantRotateInstance(3));
                        transform = org.apache.pdfbox.util.Matrix.getScaleInstance(bbox.getWidth() / bbox.getHeight(), bbox.getHeight() / bbox.getWidth());
                        height = bbox.getWidth();
                        width = bbox.getHeight();
                        break;
                    case 0:
                    default:
                        break;
                }
            }
            form.setBBox(bbox);
            // When no font path is set, it defaults to a fixed font file under the common
            // application data folder. The field is overwritten, so later calls reuse the default.
            if(m_backGroundTextFontPath == "" || string.IsNullOrEmpty(m_backGroundTextFontPath))
            {
                m_backGroundTextFontPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "weltano", "fonts", "SourceHanSansSC-Regular.ttf");
            }
            // A missing font file is fatal for the template. The temporary document is closed and
            // an exception is thrown to the caller.
            if(System.IO.File.Exists(m_backGroundTextFontPath) == false)
            {
                doc.close();
                throw new System.Exception("WELTANO: 读取" + m_backGroundTextFontPath+" 字体文件失败！");
            }
            log.Info("字体文件路径:" + m_backGroundTextFontPath);
            // The TrueType font is loaded as a Type0 font, so CJK text can be shown.
            PDFont fontLoad = PDType0Font.load(doc, new java.io.File(m_backGroundTextFontPath));
            PDAppearanceDictionary appearance = new PDAppearanceDictionary();
            appearance.getCOSObject().setDirect(true);
            // The appearance stream wraps the same COS object as the form, so writing to the
            // stream fills the form set up above.
            PDAppearanceStream appearanceStream = new PDAppearanceStream(form.getCOSObject());
            appearance.setNormalAppearance(appearanceStream);
            widget.setAppearance(appearance);
            PDPageContentStream cs = new PDPageContentStream(doc, appearanceStream);
            // Applies the rotation-compensating scale before any drawing, so the image and all
            // text are affected by it.
            if (transform != null)
            {
                cs.transform(transform);
            }
            //img to PDImageXObject
            byte[] img = Convert.FromBase64String(image);
            // The image arrives as Base64. An invalid image makes PDFBox throw out of this method.
            PDImageXObject img2obj = PDImageXObject.createFromByteArray(doc, img, "");
            //使用color传递      
            COSDictionary cosDictionary = new COSDictionary();
            // Sets the Darken blend mode. It is applied before saveGraphicsState, so it stays in
            // force after the restore and also covers the text drawn later.
            cosDictionary.setName("BM", "Darken");
            PDExtendedGraphicsState pDExtendedGraphicsState = new PDExtendedGraphicsState(cosDictionary);
            cs.setGraphicsStateParameters(pDExtendedGraphicsState);

            cs.saveGraphicsState();
            cs.transform(org.apache.pdfbox.util.Matrix.getScaleInstance(1, 1));
            // Draws the image at the origin at its own pixel size, with no scaling to the bounding
            // box.
            cs.drawImage(img2obj, 0, 0);
            cs.restoreGraphicsState();
            // One text object spans all the text below and is closed by the endText near the end
            // of the method.
            cs.beginText();


            cs.setFont(fontLoad, m_backGroundTextFontSize);
            cs.setNonStrokingColor(java.awt.Color.black);

            // The two percentages carve out a left margin and a reduced height for custom
            // background text. textAreaWidth is what remains to the right of the margin.
            float fontLeftSideWidth = width * m_broundTextWidthPercentage;
            float fontLeftSideHeight = height * m_broundTextHeightPercentage;
            float textAreaWidth = width  - fontLeftSideWidth;

            float minFontHeight = 0.0f;
            int fontSize = 0;

            // A background text of exactly one space selects automatic text built from the signing
            // certificate; any other non-empty value is drawn as given further below.
            if (m_backGroundText == " ")        //自动处理文本字符的显示
            {
                byte[] certBytes = Convert.FromBase64String(m_signCertEncode);
                X509Certificate2 x509cert = new X509Certificate2(certBytes);
                string certCN = x509cert.GetNameInfo(X509NameType.SimpleName, false);
                // When none of the signer, subject or time flags is set, the certificate's simple
                // name fills the whole area. Otherwise the name takes the left half and the chosen
                // details take the right half.
                if (!m_signerNameVisible &&
                    !m_certSubjectCVisisble && !m_certSubjectSTVisisble && !m_certSubjectLVisisble &&
                    !m_certSubjectOVisisble && !m_certSubjectOUVisisble && !m_certSubjectCNVisisble && !m_timeTextVisisble)
                {
                    List<string> listRow = new List<string>();
                    //图片字符排列正常，看是否可以自动调整。
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        bool bAutoFit = false;
                        // With auto-fit, the largest font size from 50 down that fits is used. If
                        // nothing fits, nothing is drawn.
                        bAutoFit = calculateTextAutoFit(fontLoad, certCN, (int)width , (int)height, out listRow, out fontSize, out minFontHeight);
                        if (bAutoFit)
                        {
                            render_text(cs, fontLoad, fontSize, width, height, minFontHeight, listRow, 0);
                        }
                    }
                    else
                    {
                        float oneCharWidth = 0;
                        int maxTextWidth = 0;
                        // Without auto-fit, the configured size is used and the return value is
                        // ignored. If the text does not fit, calculateText returns it as a single
                        // row, and that row is drawn anyway.
                        calculateText(fontLoad, m_backGroundTextFontSize, certCN, (int)width, (int)height, out listRow, out minFontHeight, out oneCharWidth, out maxTextWidth);
                        render_text(cs, fontLoad, m_backGroundTextFontSize, width, height, minFontHeight, listRow, 0);
                    }
                }
                else
                {
                    // Split layout. The left half, from x 0 to width / 2, shows the certificate
                    // name. The right half, starting at width / 2, shows the signer, DN and date
                    // lines.
                    List<string> listRow = new List<string>();
                    float minFontHeight4SignAndOther = 0.0f;
                    int fontSize4SignAndOther = 0;

                    //计算签章左侧 文本设置
                    //图片字符排列正常，看是否可以自动调整。
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        bool bAutoFit = false;
                        bAutoFit = calculateTextAutoFit(fontLoad, certCN, (int)(width * 0.5), (int)height, out listRow, out fontSize4SignAndOther, out minFontHeight4SignAndOther);
                        if (bAutoFit)
                        {
                            // Passing half the width makes render_text centre and align the name
                            // within the left half only.
                            render_text(cs, fontLoad, fontSize4SignAndOther, (int)(width * 0.5), height, minFontHeight4SignAndOther, listRow, 0);
                        }
                    }
                    else
                    {
                        float oneCharWidth = 0;
                        int maxTextWidth = 0;
                        calculateText(fontLoad, m_backGroundLeftSideTextFontSize, certCN, (int)(width * 0.5), (int)height, out listRow, out minFontHeight4SignAndOther, 
                            out oneCharWidth, out maxTextWidth);    //加权处理
                        render_text(cs, fontLoad, m_backGroundLeftSideTextFontSize, (int)(width * 0.5), height, minFontHeight4SignAndOther, listRow, 0);
                    }
                    log.Info("CN=" + certCN);

                    // The certificate bytes are copied to unmanaged memory only for
                    // WeltanoPKICertNewCert and are freed as soon as it returns. The handle
                    // itself is released with WeltanoPKICertFreeCert after all attributes are
                    // read.
                    IntPtr ptrCert = System.Runtime.InteropServices.Marshal.AllocHGlobal(certBytes.Length);
                    // On this path the temporary document is closed before returning null with
                    // m_errorMsg set.
                    if (ptrCert == IntPtr.Zero)
                    {
                        doc.close();
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to alloc global memory");
                        log.Error("SignatureCreator, " + this.m_errorMsg);
                        return null;
                    }
                    System.Runtime.InteropServices.Marshal.Copy(certBytes, 0, ptrCert, certBytes.Length);
                    // The native certificate handle is needed only to read the subject attributes
                    // below.
                    IntPtr certHandle = WeltanoPKICertNewCert(ptrCert, certBytes.Length);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrCert);
                    ptrCert = IntPtr.Zero;
                    // A null handle returns null from the template with m_errorMsg set.
                    if (certHandle == IntPtr.Zero)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertNewCert,certHandle");
                        log.Error("SignatureCreator, " + this.m_errorMsg);
                        return null;
                    }


                    // rightSideHasText is set once any line has been added. The following line
                    // then starts with "\r\n".
                    bool rightSideHasText = false;
                    string rightSideText = "";

                    if (m_signerNameVisible)
                    {
                        rightSideText += "数字签名者: " + certCN;            //拼接到界面显示的信息
                        rightSideHasText = true;

                        log.Info(rightSideText);
                    }

                    // ptrValue receives a native string for each attribute read and is reset after
                    // each one is freed.
                    IntPtr ptrValue = IntPtr.Zero;     //证书内容，开辟内存

                    string certInfo_C = "";
                    string certInfo_ST = "";
                    string certInfo_L = "";
                    string certInfo_O = "";
                    string certInfo_OU = "";
                    string certInfo_CN = "";

                    string subjectDn = "";

                    int rv = 0;

                    // Each attribute id below fills its own certInfo_ variable. A failed read
                    // leaves that variable empty.
                    int attr = 17;              //取证书内容——C=  //定义在netca内，需要的可以查询
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    // A return value of 1 means success, and the returned string is then freed
                    // with WeltanoPKICryptoFreeMemory. On any other value the field stays empty
                    // and is left out of the DN line. The blocks below follow the same pattern.
                    if (rv == CryptoSuccess)
                    {
                        // PtrToStringUni reads UTF-16 units up to a 16-bit zero. Those units are
                        // turned back into their raw bytes, and the bytes are decoded as UTF-8.
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        // new char[1] holds a single NUL character, so the split keeps only the
                        // text before the first NUL produced by the byte round trip.
                        certInfo_C = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }

                    attr = 39;              //取证书内容——ST= //定义在netca内，需要的可以查询
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    if (rv == CryptoSuccess)
                    {
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        certInfo_ST = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }


                    attr = 40;          //取证书内容——L= //定义在netca内，需要的可以查询 
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    if (rv == CryptoSuccess)
                    {
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        certInfo_L = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }


                    attr = 18;          //取证书内容——O=  //定义在netca内，需要的可以查询
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    if (rv == CryptoSuccess)
                    {
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        certInfo_O = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }


                    attr = 19;          // 取证书内容——OU=  //定义在netca内，需要的可以查询
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    if (rv == CryptoSuccess)
                    {
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        certInfo_OU = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }

                    attr = 20;              //取证书内容——CN=  //定义在netca内，需要的可以查询
                    rv = WeltanoPKICertGetCertStringAttribute(certHandle, attr, out ptrValue);
                    if (rv == CryptoSuccess)
                    {
                        string temp = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Unicode.GetBytes(System.Runtime.InteropServices.Marshal.PtrToStringUni(ptrValue)));
                        certInfo_CN = temp.Split(new char[1])[0];
                        WeltanoPKICryptoFreeMemory(ptrValue);
                        ptrValue = IntPtr.Zero;
                        log.Info("CN=" + certInfo_CN);

                    }
                    else
                    {
                        log.ErrorFormat("WeltanoPKICertGetCertStringAttribute fail, attrId={0:G}, rv={1:G}", attr, rv);
                    }




                    // The DN line is added only if at least one attribute is both enabled and
                    // non-empty. So the line never appears as a bare "DN: ".
                    if ((m_certSubjectCVisisble && certInfo_C.Length > 0) ||
                        (m_certSubjectSTVisisble && certInfo_ST.Length > 0) ||
                        (m_certSubjectLVisisble && certInfo_L.Length > 0) ||
                        (m_certSubjectOVisisble && certInfo_O.Length > 0) ||
                        (m_certSubjectOUVisisble && certInfo_OU.Length > 0) ||
                        (m_certSubjectCNVisisble && certInfo_CN.Length > 0))
                    {
                        // rightSideHasText records whether a line already exists, so "\r\n" goes
                        // only between lines and never at the start.
                        if (rightSideHasText)
                            rightSideText += "\r\n";
                        // Parts are joined with ", " in the fixed order C, ST, L, O, OU, CN.
                        // Example: with only C and O enabled and present, the line reads "DN: C=<C
                        // value>, O=<O value>".
                        rightSideText += "DN: ";
                        bool previousOneVisible = false;
                        // previousOneVisible keeps the separator from being placed before the
                        // first part that is actually written.
                        if (m_certSubjectCVisisble && certInfo_C.Length > 0)        //如果界面设置了显示，并且值不为空
                        {
                            subjectDn += "C=" + certInfo_C;
                            previousOneVisible = true;
                            log.Info("C=" + certInfo_C);
                        }
                        if (m_certSubjectSTVisisble && certInfo_ST.Length > 0)      //如果界面设置了显示，并且值不为空
                        {
                            if (previousOneVisible)
                                subjectDn += ", ";         //如果不是第一次追加，在前面增加一个标记
                            subjectDn += "ST=" + certInfo_ST;
                            previousOneVisible = true;
                            log.Info("ST=" + certInfo_ST);
                        }
                        if (m_certSubjectLVisisble && certInfo_L.Length > 0)     //如果界面设置了显示，并且值不为空
                        {
                            if (previousOneVisible)
                                subjectDn += ", ";         //如果不是第一次追加，在前面增加一个标记
                            subjectDn += "L=" + certInfo_L;
                            log.Info("L=" + certInfo_L);
                            previousOneVisible = true;
                        }
                        if (m_certSubjectOVisisble && certInfo_O.Length > 0)        //如果界面设置了显示，并且值不为空
                        {
                            if (previousOneVisible)
                                subjectDn += ", ";         //如果不是第一次追加，在前面增加一个标记
                            subjectDn += "O=" + certInfo_O;
                            log.Info("O=" + certInfo_O);
                            previousOneVisible = true;
                        }
                        if (m_certSubjectOUVisisble && certInfo_OU.Length > 0)      //如果界面设置了显示，并且值不为空
                        {
                            if (previousOneVisible)
                                subjectDn += ", ";         //如果不是第一次追加，在前面增加一个标记
                            subjectDn += "OU=" + certInfo_OU;
                            previousOneVisible = true;
                            log.Info("OU=" + certInfo_OU);
                        }
                        if (m_certSubjectCNVisisble && certInfo_CN.Length > 0)      //如果界面设置了显示，并且值不为空
                        {
                            if (previousOneVisible)
                                subjectDn += ", ";         //如果不是第一次追加，在前面增加一个标记
                            subjectDn += "CN=" + certInfo_CN;
                            log.Info("CN=" + certInfo_CN);
                        }

                        // subjectDn is appended to rightSideText only in this branch, so it stays
                        // empty when no attribute qualifies.
                        rightSideText += subjectDn;
                        rightSideHasText = true;
                    }
                    else
                        log.Debug("Cert Info not exist");

                    // All attributes have been copied into managed strings, so the native handle
                    // is released here and cleared.
                    WeltanoPKICertFreeCert(certHandle);
                    certHandle = IntPtr.Zero;

                    // The date line uses m_timeText exactly as stored; it is not formatted here.
                    if (m_timeTextVisisble)
                    {
                        if (rightSideHasText)
                            rightSideText += "\r\n";

                        rightSideText += "日期:" + m_timeText;
                        log.Info("日期=" + m_timeText);
                    }

                    //计算签章关联签名者信息                        
                    float minFontHeightrightSideText = 0.0f;
                    //图片字符排列正常，看是否可以自动调整。
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        bool bAutoFit = false;
                        // The right-side lines are fitted as one text into half the width,
                        // independently of the font size chosen for the left half.
                        bAutoFit = calculateTextAutoFit(fontLoad, rightSideText, (int)(width * 0.5), (int)height, out listRow, out fontSize4SignAndOther, out minFontHeightrightSideText);
                        if (bAutoFit)
                        {
                            // tx of width / 2 shifts the right block past the left half, and
                            // alignment happens within that half.
                            render_text(cs, fontLoad, fontSize4SignAndOther, (int)(width * 0.5), height, minFontHeightrightSideText, listRow, width*0.5f);
                        }
                    }
                    else
                    {
                        float oneCharWidth = 0;
                        int maxTextWidth = 0;
                        // The non-auto-fit right side uses m_backGroundRightSideTextFontSize,
                        // which is separate from the left side's m_backGroundLeftSideTextFontSize.
                        calculateText(fontLoad, m_backGroundRightSideTextFontSize, rightSideText, (int)(width * 0.5), (int)height, out listRow, out minFontHeightrightSideText, out oneCharWidth, out maxTextWidth);    //加权处理
                        render_text(cs, fontLoad, m_backGroundRightSideTextFontSize, (int)(width * 0.5), height, minFontHeightrightSideText, listRow, width * 0.5f);
                    }
                }
            }

            // Custom text is drawn for any value other than " " or empty. It uses the area right
            // of the left margin, reduced in height by fontLeftSideHeight, with tx at the margin.
            if (!((m_backGroundText == " ") || (m_backGroundText.Length < 1)))
            {
                    List<string> listRow = new List<string>();
                    minFontHeight = 0.0f;
                    fontSize = 0;
                    //图片字符排列正常，看是否可以自动调整。
                    if (m_backGroundAutoFixTextFontSize)
                    {
                        bool bAutoFit = false;
                        // Fits the custom text into the reduced area. As elsewhere, a failed fit
                        // draws nothing.
                        bAutoFit = calculateTextAutoFit(fontLoad, m_backGroundText, (int)textAreaWidth, (int)(height- fontLeftSideHeight), out listRow, out fontSize, out minFontHeight);
                        if (bAutoFit)
                        {
                        render_text(cs, fontLoad, fontSize, textAreaWidth, height- fontLeftSideHeight, minFontHeight, listRow, fontLeftSideWidth);
                        }
                    }
                    else
                    {
                        float oneCharWidth = 0;
                        int maxTextWidth = 0;
                        // The non-auto-fit custom text reuses the right-side font size.
                        calculateText(fontLoad, m_backGroundRightSideTextFontSize, m_backGroundText, (int)textAreaWidth, (int)(height- fontLeftSideHeight), out listRow, out minFontHeight, out oneCharWidth, out maxTextWidth);    //加权处理
                        render_text(cs, fontLoad, m_backGroundRightSideTextFontSize, textAreaWidth, height- fontLeftSideHeight, minFontHeight, listRow, fontLeftSideWidth);
                    }
            }
            // Closes the text object opened before all text branches. It must come before closing
            // the stream.
            cs.endText();
            cs.close();
            ByteArrayOutputStream baos = new ByteArrayOutputStream();
            // The template is saved into memory and the document closed, so the returned stream
            // does not depend on the document.
            doc.save(baos);
            doc.close();
            return new ByteArrayInputStream(baos.toByteArray());
        }

        /// <summary>
        /// Wraps text into rows for a given font size and reports whether the rows fit the area. It
        /// also outputs the row height, the width of one wide reference glyph and the widest row
        /// from GetTextRows. When the text does not fit, it returns false, listRow holds the whole
        /// text as one row and maxTextWidth is 0.
        /// </summary>
        private bool calculateText(PDFont fontLoad, int fontSize, string text, int width, int height, out List<string> listRow, out float fontHeight, out float tempCalcOneCharWidth, out int maxTextWidth)
        {
            PDFontDescriptor fontDescriptor = fontLoad.getFontDescriptor();
            // The row height is taken from the cap height. If that is 0 it falls back to the
            // ascent, then to half the bounding-box height, then to the x-height.
            float fontBoundingBoxCpH = fontDescriptor.getCapHeight();
            if (fontBoundingBoxCpH == 0)
            {
                fontBoundingBoxCpH = fontDescriptor.getAscent();
            }
            if (fontBoundingBoxCpH == 0)
            {
                PDRectangle fontBoundingBox = fontDescriptor.getFontBoundingBox();
                fontBoundingBoxCpH = fontBoundingBox.getHeight() / 2;
            }
            if (fontBoundingBoxCpH == 0)
            {
                fontBoundingBoxCpH = fontDescriptor.getXHeight();
            }
            List<string> textRows = new List<string>();
            // Font metrics are in 1/1000 em. Scaling by fontSize and then by 96 / 72 turns points
            // into pixels. Example: cap height 700 at size 10 gives 700 / 1000 * 10 * 96 / 72 ≈
            // 9.33.
            fontHeight = fontBoundingBoxCpH / 1000 * fontSize * 96 / 72;
            //图片为正常排列，不需要偏移
            tempCalcOneCharWidth = fontLoad.getStringWidth("宽") / 1000 * fontSize;
            //宽度是否足够存储文本
            if (((int)(width - tempCalcOneCharWidth)) <= 0)
            {
                // The width is smaller than one wide glyph, so wrapping is impossible. The caller
                // gets the unsplit text.
                textRows.Add(text);
                //没有换行，最后的不用加偏移，偏移会导致不能显示。
                listRow = textRows;
                maxTextWidth = 0;   //这个值没有用，置为0；
                return false;
            }
            // Wraps to the width minus one wide glyph. This leaves a margin of one character.
            listRow = GetTextRows(fontLoad, fontSize, text, (int)(width - tempCalcOneCharWidth), out maxTextWidth);   //加权处理
                                                                                                                      //行数是否容得下区域
            float rowGap = fontHeight * m_border_size_ratio;
            // Uses the same block height that render_text centres: n rows plus n - 1 gaps.
            float blockHeight = (fontHeight) * listRow.Count + rowGap * (listRow.Count - 1);
            // A block taller than the area fails the fit and returns the unsplit text.
            if (blockHeight > height)
            {
                textRows.Add(text);
                listRow = textRows;
                maxTextWidth = 0;   //这个值没有用，置为0；
                return false;
            }
            // On success, listRow and maxTextWidth hold the wrapped rows from GetTextRows.
            return true;
        }

        /// <summary>
        /// Tries font sizes from 50 down to 1 and returns the first size whose wrapped rows fit
        /// both the height and the width. If none fits, it returns false with null rows, size -1
        /// and height 0. Callers draw nothing in that case.
        /// </summary>
        private bool calculateTextAutoFit(PDFont fontLoad, string text, int width, int height, out List<string> listRowAutoFit, out int fontSize, out float fontHeight)
        {
            List<string> listRow = new List<string>();
            fontHeight = 0.0f;
            //从高到低，自动调整字符大小
            for (int autofitFontSize = 50; autofitFontSize >= 1; autofitFontSize--)
            {
                bool ret;
                float tempCalcOneCharWidth;
                int maxTextWidth;

                // Each attempt recomputes fontHeight. On success, the out value is the height
                // belonging to the chosen size.
                ret = calculateText(fontLoad, autofitFontSize, text, width, height, out listRow, out fontHeight, out tempCalcOneCharWidth, out maxTextWidth);
                if (ret == true)
                {
                    int adjustedMaxRows;
                    // Integer row capacity, ignoring row gaps. Example: height 60 and fontHeight
                    // 9.33 give 6 rows.
                    adjustedMaxRows = (int)((height) / fontHeight);
                    // Besides the row count, the widest wrapped row must not exceed the full
                    // width.
                    if ((listRow.Count <= adjustedMaxRows) && (maxTextWidth <= width))
                    {
                        listRowAutoFit = listRow;
                        fontSize = autofitFontSize;
                        return true;
                    }
                }
            }
            listRowAutoFit = null;
            fontHeight = 0.0f;
            fontSize = -1;
            return false;
        }

        /// <summary>
        /// Stamps one image on the page at 0-based index pageNumber of an open document and returns
        /// true on success. On failure it returns false with m_errorMsg set. The document is
        /// changed in place and not saved here.
        /// </summary>
        private bool docAddImageFromBase64(ref PDDocument srcDoc, string imagebase64, int pageNumber, int xPos, int yPos, int width, int height)
        {
            try
            {
                // Unlike addImageFromBase64Ex, the page index is used directly, without
                // subtracting 1.
                PDPage curPage = srcDoc.getPages().get(pageNumber);
                if (curPage == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("docAddImageFromBase64方法,getPages.get,超出范围");
                    return false;
                }
                // Decoding or image-creation failures are caught below and turned into a false
                // return.
                byte[] img = Convert.FromBase64String(imagebase64);
                PDImageXObject img2obj = PDImageXObject.createFromByteArray(srcDoc, img, "Image");

                // Opens the page content in append mode with compression and a reset graphics
                // context, so the stamp lands on top of the existing content.
                PDPageContentStream cs = new PDPageContentStream(srcDoc, curPage, true, true, true);

                //获取页面y高度
                float y_height = curPage.getMediaBox().getHeight();
                //xPos为左下角坐标x
                //yPos为左上角坐标y
                float yAxis_real = y_height - (yPos + height);
                // Both Y checks run before the rotation branch, so rotated pages are checked with
                // the unrotated formula too.
                if (yAxis_real < 0)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("纵坐标超出页面的高度。");
                    log.Error(this.m_errorMsg);
                    return false;
                }
                // Exceeding the page height occurs only when yPos + height is negative.
                if (yAxis_real > y_height)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("纵坐标转换计算后大于页面高度");
                    log.Info(this.m_errorMsg);
                    return false;
                }
                log.Info("docAddImageFromBase64,drawImage开始");

                // auto adjust img to the right place in a page of PDF. 
                COSDictionary cosDictionary = new COSDictionary();
                // Applies the Darken blend mode before drawing, as the template does.
                cosDictionary.setName("BM", "Darken");
                PDExtendedGraphicsState pDExtendedGraphicsState = new PDExtendedGraphicsState(cosDictionary);
                cs.setGraphicsStateParameters(pDExtendedGraphicsState);
                cs.saveGraphicsState();
                cs.transform(org.apache.pdfbox.util.Matrix.getScaleInstance(1, 1));

                // The rotated path places the image the same way as in addImageFromBase64Ex: a
                // scale with swapped axes, translated to (yPos + height, xPos), then turned by the
                // page's rotation.
                int rotate = curPage.getRotation();
                if (rotate > 0)
                {
                    java.awt.geom.AffineTransform transform = new java.awt.geom.AffineTransform(height, 0, 0, width,
                        yPos + height, xPos);
                    // transform use reverse of non-stroking space orientation
                    switch (curPage.getRotation())
                    {
                        case 90:
                            transform.rotate(Math.PI / 2);
                            break;
                        case 180:
                            transform.rotate(Math.PI);
                            break;
                        case 270:
                            transform.rotate(1.5 * Math.PI);
                            break;
                        case 0:
                        default:
                            break;
                    }
                    cs.drawXObject(img2obj, transform);
                }
                else
                {
                    // Unrotated pages take the bottom-left corner computed above and draw the
                    // image at width by height.
                    cs.drawImage(img2obj, xPos, yAxis_real, width, height);
                }

                cs.close();
                cs = null;
                // GetTotalMemory is in bytes, so this forces a collection when the managed heap
                // exceeds 512000 KiB (500 MiB).
                if (System.GC.GetTotalMemory(false) / 1024 > 512000) System.GC.Collect();
                log.Info("docAddImageFromBase64,drawImage结束");

                // The document stays open and unsaved; the caller saves it.
                return true;
            }
            catch (System.Exception e)
            {
                //Cause PDFBoxException if img is invalid format
                this.m_errorMsg = "docAddImageFromBase64异常,原因:" + e.Message;
                log.Error(this.m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Estimates text width from character count, not from the font. ASCIIEncoding turns each
        /// non-ASCII character into '?' (63), which counts as 2 units; every other byte counts as
        /// 1. The total is multiplied by fontsize / 2 using integer arithmetic.
        /// </summary>
        private static int GetTextWidth(string text, int fontsize)
        {
            // Null and empty strings both measure 0.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            ASCIIEncoding ascii = new ASCIIEncoding();
            int width = 0;
            byte[] tempArray = ascii.GetBytes(text);
            foreach (byte b in tempArray)
            {
                // A literal '?' in the text also counts as 2 units, because it encodes to the same
                // byte.
                if (b == 63)
                {
                    width += 2;  //中文 2                
                }
                else
                {
                    width++;    //英文 1
                }
            }
            // Example: "ab" plus one CJK character gives 1 + 1 + 2 = 4 units. At font size 12 that
            // is 4 * 12 / 2 = 24.
            return width * fontsize / 2;  //总宽度
        }
        #endregion
    }
}
