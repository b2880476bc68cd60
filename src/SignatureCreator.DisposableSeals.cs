/*
 * Adds one signature whose visible seal is drawn at many positions. DisposableSealSign builds a
 * PDSignature from the first entry of m_DisposableSeallists and registers it with
 * m_doc.addSignature. When the list has more entries, it calls DoDisposablePageSealProcess, which
 * takes the last AcroForm field as a template and clones extra signature fields onto the other
 * pages; each clone shares the template's /V signature dictionary but has its own widget,
 * rectangle and image appearance. The document is then saved incrementally for external signing,
 * and the CMS from ExternalSignatureCreator is embedded. The result is either written to savePath
 * or kept as Base64 in m_signedBase64, and the document is reloaded or closed afterwards.
 * Merge-seal helpers set and read the m_bUseMergeSealModel mode, and ModifyByteRangeWithBytes
 * patches a /ByteRange array inside raw PDF bytes without changing their length.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using java.awt;
using java.awt.geom;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible;
using org.apache.pdfbox.pdmodel.interactive.form;
using javax.imageio;
using System.Security.Cryptography.X509Certificates;
using org.apache.pdfbox.io;


namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// Clones the signature field just added by addSignature onto every entry of
        /// m_DisposableSeallists after index 0, and returns false on any missing object or
        /// exception. Each seal's page, geometry and image come from its own list item. Each clone
        /// reuses the template's /V dictionary, so all seals point at the single signature value
        /// that external signing fills in later.
        /// </summary>
        public bool DoDisposablePageSealProcess(int pageNum,int xPos,int yPos,int width,int height,string image)
        {
            try
            {
                // Without an AcroForm there is no field list in which to find the freshly added
                // signature, so the process stops with false.
                if (this.m_doc.getDocumentCatalog().getAcroForm() == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,m_doc.getDocumentCatalog().getAcroForm()==null");
                    log.Error(this.m_errorMsg);
                    return false;
                }
                
                java.util.List list = this.m_doc.getDocumentCatalog().getAcroForm().getFields();
                if (list == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,fieldsList == null");
                    log.Error(this.m_errorMsg);
                    return false;
                }
                // Index of the last field, which after addSignature is taken to be the new
                // signature field. If that field is not a PDSignatureField, the cast below throws
                // and the catch returns false. An empty list gives -1, so get throws and also ends
                // in the catch.
                int index = list.size()-1;
                // Copies the fields into a new ArrayList and installs it as the AcroForm's field
                // list. New fields are appended to it in the loop, and setFields runs again after
                // the loop. The initial capacity is only a sizing hint.
                java.util.List locallist= new java.util.ArrayList(this.m_BathPageSeallists.Count + list.size());
                locallist.addAll(list);
                this.m_doc.getDocumentCatalog().getAcroForm().setFields(locallist);
                PDSignatureField signField = (PDSignatureField)locallist.get(index);
                // The template's dictionary supplies /V, the shared signature dictionary. /P and
                // /Rect are read only so their presence can be checked below.
                COSDictionary signatureValueDict_O = signField.getCOSObject();
                COSDictionary signatureValueDict = signatureValueDict_O.getCOSDictionary(COSName.V);
                COSDictionary signatureValueDict_P = signatureValueDict_O.getCOSDictionary(COSName.P);
                COSArray signatureValueDict_RECT = signatureValueDict_O.getCOSArray(COSName.RECT);
                if (signField == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(this.m_errorMsg);
                    return false;
                }
                // All four dictionaries or arrays must be present. If any one is missing, the
                // method returns false before any new field is created.
                if (signatureValueDict_O == null || signatureValueDict == null || signatureValueDict_P == null || signatureValueDict_RECT == null)
                {
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(this.m_errorMsg);
                    return false;
                }
                int numberOfPages = this.m_doc.getPages().getCount();
                PDSignatureField newField = null;
                COSDictionary acroFormNewFieldDict = null;
                PDPage curpage = null;
                PDAnnotationWidget newWidget = null;
                //from second page seal
                int DisposableSealPageCount = this.m_DisposableSeallists.Count;
                DisposableSealItem tempitem = null;
                int curpagenum = 0;
                // Starts at 1 because entry 0 is the seal that DisposableSealSign places through
                // the visible signature designer.
                for (int i = 1; i < DisposableSealPageCount; i++)
                {
                    // A full garbage collection runs at i = 499, 998, 1497 and so on. This keeps
                    // memory in check while many seal images are decoded within one call.
                    if (i % 499 == 0)
                    {
                        System.GC.Collect();
                    }
                    tempitem = m_DisposableSeallists[i];
                    curpagenum = tempitem.m_pageNum;
                    // SetRotation turns every seal of the signature, as DisposableSealSign turns the first.
                    string itemImage = tempitem.m_QxImage;
                    int itemX = tempitem.m_xPos, itemY = tempitem.m_yPos, itemWidth = tempitem.m_width, itemHeight = tempitem.m_height;
                    // rotation_flip can rewrite the image and box through ref. Because it works on
                    // local copies, the list item's own m_QxImage and coordinates stay as they
                    // were.
                    rotation_flip(curpagenum, ref itemImage, ref itemX, ref itemY, ref itemWidth, ref itemHeight);



                    // A new field bound to the same AcroForm. With no /Kids, the field and its
                    // single widget share one COS dictionary, so the /V, /Rect and /AP written
                    // into that dictionary below apply to the widget.
                    newField = new PDSignatureField(this.m_doc.getDocumentCatalog().getAcroForm());
                    if (newField == null)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,newField==null");
                        log.Error(this.m_errorMsg);
                        return false;
                    }
                    // Seal page numbers are 1-based and getPage takes a 0-based index, so page 1
                    // maps to index 0. An out-of-range number throws and ends in the catch.
                    curpage = this.m_doc.getPage(curpagenum - 1);
                    if (curpage == null)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,curpage==null");
                        log.Error(this.m_errorMsg);
                        return false;
                    }

                    acroFormNewFieldDict = newField.getCOSObject();
                    // Points the new field at the template's signature dictionary, so every cloned
                    // seal belongs to the same signature rather than carrying a separate one.
                    acroFormNewFieldDict.setItem(COSName.V, signatureValueDict);
                    // The MediaBox size converts the seal box, which is measured from the top-left
                    // corner, into PDF user space, whose origin is bottom-left.
                    float pageHeight = curpage.getMediaBox().getHeight();
                    float pageWidth = curpage.getMediaBox().getWidth();
                    int pageRotation = curpage.getRotation();
                    //
                    byte[] matrix = new byte[] { 1, 0, 0, 1, 0, 0 };
                    AffineTransform at = new AffineTransform((float)matrix[0], (float)matrix[1], (float)matrix[2], (float)matrix[3], (float)matrix[4], (float)matrix[5]);
                    float sealXPos = itemX;
                    float sealYPos = itemY;
                    float sealWidth = itemWidth;
                    float sealHeight = itemHeight;
                    // Maps the seal box from the page as displayed to the page's unrotated
                    // coordinates, and picks a matrix that counter-rotates the image form. Example
                    // for 90 with x=100, y=50, w=80, h=40 on an 842-high page: sealYPos =
                    // 842-100-80 = 662, sealXPos = 50, and width and height swap to 40 by 80.
                    switch (pageRotation)
                    {
                        case 90:
                            float tempR = sealYPos;
                            sealYPos = pageHeight - sealXPos - sealWidth;
                            sealXPos = tempR;
                            // Built from the unswapped width and height. It turns the content a
                            // quarter turn, and the h/w and w/h factors compensate for the swapped
                            // aspect. The translation by sealWidth keeps the transformed BBox at
                            // non-negative coordinates, so the viewer can fit it into the swapped
                            // /Rect.
                            at = new AffineTransform(0f, sealHeight / sealWidth, -sealWidth / sealHeight, 0f, sealWidth, 0f);
                            tempR = sealHeight;
                            sealHeight = sealWidth;
                            sealWidth = tempR;
                            break;
                        case 180:
                            // For 180 the box is mirrored through the page centre. On a 595 by 842
                            // page, x=100 and w=80 give 595-100-80 = 415, and the matrix
                            // point-reflects the content back into the w by h box.
                            float xAlpha = pageWidth - sealXPos - sealWidth;
                            float yAlpha = pageHeight - sealYPos - sealHeight;
                            sealXPos = xAlpha;
                            sealYPos = yAlpha;
                            at = new AffineTransform(-1f, 0f, 0f, -1f, sealWidth, sealHeight);
                            break;
                        case 270:
                            tempR = sealXPos;
                            // For 270, e.g. y=50 and h=40 on a 595-wide page give sealXPos =
                            // 595-50-40 = 505. The original x becomes the vertical offset, and
                            // width and height swap as in the 90 case.
                            sealXPos = pageWidth - sealYPos - sealHeight;
                            sealYPos = tempR;
                            at = new AffineTransform(0f, -sealHeight / sealWidth, sealWidth / sealHeight, 0f, 0f, sealHeight);
                            tempR = sealHeight;
                            sealHeight = sealWidth;
                            sealWidth = tempR;
                            break;
                        default:
                            break;
                    }
                    
                    // The rectangle lies in unrotated page space with a bottom-left origin. In the
                    // 90 example the upper y is 842-662 = 180 and the lower y is 180-80 = 100.
                    PDRectangle rectSignLocation = new PDRectangle();
                    rectSignLocation.setUpperRightX(sealXPos + sealWidth);
                    rectSignLocation.setUpperRightY(pageHeight - sealYPos);
                    rectSignLocation.setLowerLeftY(pageHeight - sealYPos - sealHeight);
                    rectSignLocation.setLowerLeftX(sealXPos);
                    acroFormNewFieldDict.setItem(COSName.RECT, rectSignLocation.getCOSObject());



                    // The appearance is built as nested form XObjects. n1 is the normal appearance
                    // and draws the form named FRM (n0), n0 draws n2, and n2 paints the seal image
                    // through the gs1 graphics state. n0's resources also list an empty form n3
                    // under the name n0.
                    PDStream n1StreamForm = new PDStream(this.m_doc);
                    PDResources n1StreamResources = new PDResources();
                    // The BBox uses the seal's unrotated width and height and is shared by n1, n0,
                    // n2 and n3. On a rotated page the /Rect has swapped sides, and n2's matrix
                    // reconciles the two.
                    PDRectangle BBoxRect = new PDRectangle();
                    BBoxRect.setUpperRightX(itemWidth);
                    BBoxRect.setUpperRightY(itemHeight);
                    BBoxRect.setLowerLeftY(0);
                    BBoxRect.setLowerLeftX(0);
                    PDFormXObject n1XObjectForm = new PDFormXObject(n1StreamForm);
                    // Marks the resource dictionary as direct, so it is written inline in its form
                    // rather than as a separate indirect object.
                    n1StreamResources.getCOSObject().setDirect(true);
                    n1XObjectForm.setResources(n1StreamResources);
                    n1XObjectForm.setBBox(BBoxRect);
                    n1XObjectForm.setFormType(1);

                    PDAppearanceDictionary apDictAppearance = new PDAppearanceDictionary();
                    // The list item keeps references to what is built for it: this appearance
                    // dictionary, and below the inner form, its resource name and the embedded
                    // image.
                    tempitem.m_ap_ref = apDictAppearance;
                    apDictAppearance.getCOSObject().setDirect(true);
                    PDAppearanceStream n1AppearanceStream = new PDAppearanceStream(n1XObjectForm.getCOSObject());
                    apDictAppearance.setNormalAppearance(n1AppearanceStream);
                    acroFormNewFieldDict.setItem(COSName.AP, apDictAppearance.getCOSObject());
                    

                    // n0StreamForm
                    PDStream n0StreamForm = new PDStream(this.m_doc);
                    PDResources n0StreamResources = new PDResources();
                    PDFormXObject n0XObjectForm = new PDFormXObject(n0StreamForm);
                    tempitem.m_innerForm=(n0XObjectForm);

                    n0XObjectForm.setResources(n0StreamResources);
                    n0XObjectForm.setBBox(BBoxRect);
                    n0XObjectForm.setFormType(1);
                    // n0 stays indirect, so one stream object can be referenced both from n1's
                    // resources and from the AcroForm /DR XObject dictionary further down.
                    n0XObjectForm.getCOSObject().setDirect(false);
                    

                    //add n0XObjectForm into n1Resources and put name

                    n1StreamResources.getCOSObject().setDirect(true);

                    // add generates a name beginning with FRM. That exact name is what the Do in
                    // commands uses, and what is registered in /DR.
                    COSName roleName1 = n1StreamResources.add(n0XObjectForm,"FRM");
                    
                    tempitem.m_innerFormName = roleName1;
                    // n2StreamForm

                    PDStream n2StreamForm = new PDStream(this.m_doc);
                    PDResources n2StreamResources = new PDResources();

                    // The item's image is Base64 text. It is decoded, read through ImageIO with
                    // its disk cache turned off, and embedded losslessly. Invalid Base64 throws
                    // and ends in the catch.
                    var stream = new ByteArrayInputStream(System.Convert.FromBase64String(itemImage));
                    ImageIO.setUseCache(false);
                    PDImageXObject pdImage = LosslessFactory.createFromImage(this.m_doc, ImageIO.read(stream));
                    tempitem.m_pdImage = pdImage;
                    PDFormXObject n2XObjectForm = new PDFormXObject(n2StreamForm);
                    n2XObjectForm.setBBox(BBoxRect);
                    n2XObjectForm.setMatrix(at);
                    n2XObjectForm.setResources(n2StreamResources);
                    n2XObjectForm.setFormType(1);
                    // The Darken blend mode keeps the darker of the seal and the page underneath,
                    // so white areas of the seal image leave page content visible. n2's resources
                    // start empty, so add names this state gs1, the name hard-coded in commands3.
                    COSDictionary maskDictm = new COSDictionary();
                    maskDictm.setName("BM", "Darken");
                    PDExtendedGraphicsState alpha = new PDExtendedGraphicsState(maskDictm);
                    n2StreamResources.add(alpha);
                    n2StreamResources.getCOSObject().setDirect(true);

                    // n2 is stored under the fixed name n2 in n0's resources, matching the Do in
                    // commands2. The image goes into n2's resources under an img-prefixed name
                    // that commands3 reads back from roleName2.
                    COSName roleName = COSName.getPDFName("n2");
                    n0StreamResources.put(roleName, n2XObjectForm);
                    COSName roleName2 = n2StreamResources.add(pdImage,"img");

                    PDFormXObject n3XObjectForm = new PDFormXObject(this.m_doc);
                    n3XObjectForm.setBBox(BBoxRect);
                    n3XObjectForm.setResources(new PDResources());
                    n3XObjectForm.setFormType(1);
                    n0StreamResources.put(COSName.getPDFName("n0"), n3XObjectForm);



                    // One ProcSet array object naming the classic procedure sets is placed on the
                    // page and on the n0, n1 and n2 resource dictionaries.
                    COSArray array = new COSArray();
                    array.add(COSName.getPDFName("PDF"));
                    array.add(COSName.getPDFName("Text"));
                    array.add(COSName.getPDFName("ImageB"));
                    array.add(COSName.getPDFName("ImageC"));
                    array.add(COSName.getPDFName("ImageI"));
                    n0XObjectForm.getResources().getCOSObject().setItem(COSName.PROC_SET, array);
                    curpage.getCOSObject().setItem(COSName.PROC_SET, array);
                    n0StreamResources.getCOSObject().setItem(COSName.PROC_SET, array);
                    n2StreamResources.getCOSObject().setItem(COSName.PROC_SET, array);
                    n1StreamResources.getCOSObject().setItem(COSName.PROC_SET, array);

                    // commands3 scales the unit image square to the BBox; for an 80 by 40 seal it
                    // reads q /gs1 gs 80 0 0 40 0 0 cm, then Do of the image, then Q. The other
                    // two strings use an identity cm and only draw the next nested form.
                    string commands3 = "q /gs1 gs " + itemWidth + " 0 0 " + itemHeight + " 0 0 cm /" + roleName2.getName() + " Do Q" + "\n";
                    string commands = "q 1 0 0 1 0 0 cm /" + roleName1.getName() + " Do Q" + "\n";
                    string commands2 = "q 1 0 0 1 0 0 cm /" + roleName.getName() + " Do Q" + "\n";

                    // Each content stream is written once, through its own output stream, by
                    // appendRawCommands with the raw operator text.
                    appendRawCommands(n1StreamForm.createOutputStream(), commands);
                    appendRawCommands(n0StreamForm.createOutputStream(), commands2);
                    appendRawCommands(n2StreamForm.createOutputStream(), commands3);



                    // A missing /DR, or a missing /XObject entry in DR, only skips the
                    // registration.
                    COSDictionary acroFormDR_COSDictionary = this.m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSDictionary(COSName.DR);
                    // Registering the inner form under its resource name in the AcroForm default
                    // resources makes it reachable from /DR as well as from n1.
                    COSDictionary XObjectDictionary = acroFormDR_COSDictionary == null ? null : (COSDictionary)acroFormDR_COSDictionary.getItem(COSName.XOBJECT);
                    if (XObjectDictionary != null)
                    {
                        XObjectDictionary.setItem(tempitem.m_innerFormName, tempitem.m_innerForm.getCOSObject());
                    }
 

                    // With no /Kids, the widget wraps the field's own dictionary, so it already
                    // carries the /Rect, /AP and /V set above.
                    newWidget = (PDAnnotationWidget)newField.getWidgets().get(0);
                    if (newWidget == null)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                        log.Error(this.m_errorMsg);
                        return false;
                    }


                    // setAnnotations installs the page's annotation list before the widget is
                    // appended. setNeedToBeUpdated flags the page so the incremental save writes
                    // it.
                    java.util.List pageAnnotsList = curpage.getAnnotations();
                    curpage.setAnnotations(pageAnnotsList);
                    pageAnnotsList.add(newWidget);
                    curpage.getCOSObject().setNeedToBeUpdated(true);
                    newWidget.setPage(curpage);
                    // The clone joins locallist, which is installed as the AcroForm field list
                    // once the loop ends.
                    locallist.add(newField);

                }
                // Sets the same list object again, now holding the original fields plus every
                // clone.
                this.m_doc.getDocumentCatalog().getAcroForm().setFields(locallist);

                // One more full collection after very large runs of more than 1000 seals.
                if(DisposableSealPageCount>1000)
                {
                    System.GC.Collect();
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception, from COS access, page lookup, Base64 decoding or image reading,
                // is logged into m_errorMsg and turned into false.
                this.m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess执行失败," + ex.Message);
                log.Error(this.m_errorMsg);
                return false;
            }
        }
        /// <summary>Sign a PDF document with the disposable seal list.
        ///  @return  0 success, -1 error, -2 cert handle or source file unavailable</summary>
        public int DisposableSealSign(string savePath)
        {
            log.Info("DisposableSealSign执行开始，savePath:" + savePath);
            // An empty seal list returns -1 before any document or output state is touched.
            if (this.m_DisposableSeallists.Count <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,参数image为空错误");
                log.Error(this.m_errorMsg);
                return -1;
            }
            // Entry 0 supplies the signature's own visible seal. The remaining entries are cloned
            // after addSignature.
            int firstpageNum = m_DisposableSeallists[0].m_pageNum;
            int firstxPos = m_DisposableSeallists[0].m_xPos;
            int firstyPos = m_DisposableSeallists[0].m_yPos;
            int firstwidth = m_DisposableSeallists[0].m_width;
            int firstheight = m_DisposableSeallists[0].m_height;
            string firstfieldName = "";
            string firstimage = m_DisposableSeallists[0].m_QxImage;
            // GetTotalMemory reports bytes and dividing by 1024 gives KB, so a collection runs
            // when more than 512000 KB, about 500 MB, is in use.
            if (GC.GetTotalMemory(false) / 1024 > 512000)
            {
                System.GC.Collect();
            }

            // Clears any earlier Base64 result. Resetting Signed to Loaded lets a document signed
            // earlier in this session be signed again.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            this.m_signaturedPDFpath = savePath;
            // An existing output file is never overwritten. An empty savePath means the result
            // goes to memory instead.
            if (!string.IsNullOrEmpty(savePath) && System.IO.File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,保存签名的文件已存在,路径" + savePath);
                log.Error(this.m_errorMsg);
                return -1;
            }
            // A visible signature needs the first image, while an invisible one can proceed
            // without it.
            if (string.IsNullOrEmpty(firstimage) && this.m_visible)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,参数image为空错误");
                log.Error(this.m_errorMsg);
                return -1;
            }
            // -2 marks a source document that was never loaded or failed to load.
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("SealPosition,源文件未加载成功");
                log.Error(this.m_errorMsg);
                return -2;
            }
            SignatureOptions signatureOptions = null;
            PDVisibleSignDesigner visibleSignDesigner = null;
            PDVisibleSigProperties visibleSigProperties = null;
            try
            {

                // The certificate handle is fetched lazily from the encoded certificate and cached
                // in m_signCertPtr. If it cannot be obtained, the method returns -2. The same
                // check repeats before the revocation size is estimated and before signing.
                if (this.m_signCertPtr==IntPtr.Zero)
                {
                    m_signCertPtr = GetCertHandleFromEncode();
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        this.m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                        log.Error(this.m_errorMsg);
                        return -2;
                    }
                }
                // The managed certificate parsed from m_signCertEncode supplies the signer name,
                // the filter choice and the default hash choice.
                X509Certificate2 signCert = new X509Certificate2(System.Convert.FromBase64String(this.m_signCertEncode));



                log.Info("SealPosition调用findExistingSignature查找fieldName:" + firstfieldName);
                // An existing signature found under this name stops signing with -1.
                PDSignature signature = this.findExistingSignature(this.m_doc, firstfieldName);
                if (signature != null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("签名域已存在");
                    log.Error(this.m_errorMsg);
                    return -1;

                }
                log.Info("SealPosition调用findExistingSignature结束," + firstfieldName);
                signature = new PDSignature();
                string sigAlg = signCert.SignatureAlgorithm.Value;

                // The certificate's signature algorithm OID selects the filter: this one value
                // gives FILTER_CNCA_DocVerify, and any other gives the Adobe PPKLite filter. The
                // subfilter is always adbe.pkcs7.detached.
                if (sigAlg=="1.2.156.10197.1.501")
                {

                    signature.setFilter(PDSignature.FILTER_CNCA_DocVerify);
                }
                else
                {
                    signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);
                }
                signature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);
                signature.setSignDate(java.util.Calendar.getInstance());

                // The first seal is rotated here only when neither the batch all-page mode nor the
                // cross-page mode is active. The clones are always rotated inside
                // DoDisposablePageSealProcess.
                if (!this.m_bUseBatchSealAllPageSeal && !this.m_bCrossAllPageSeal)
                {
                    rotation_flip(firstpageNum, ref firstimage, ref firstxPos, ref firstyPos, ref firstwidth, ref firstheight);
                }

                // In visible mode the designer builds the first seal's appearance from the image
                // and box after any rotation, and name, location and reason are read back from the
                // built properties. The invisible branch sets the same values directly. Both
                // branches attach a build dictionary naming the application.
                if (this.m_visible)
                {


                    java.io.InputStream file = new ByteArrayInputStream(System.Convert.FromBase64String(firstimage));
                    visibleSignDesigner = new PDVisibleSignDesigner(this.m_doc, file, firstpageNum);
                    visibleSignDesigner.xAxis(firstxPos).yAxis(firstyPos).width(firstwidth).height(firstheight).signatureFieldName(firstfieldName);
                    //Perform rotation on visible signature field
                    visibleSignDesigner.adjustForRotation();
                    string signerName = signCert.GetNameInfo(X509NameType.SimpleName, false);

                    visibleSigProperties = new PDVisibleSigProperties();
                    visibleSigProperties.signerName(signerName);
                    visibleSigProperties.signerLocation(this.m_location).signatureReason(this.m_reason).page(firstpageNum);
                    visibleSigProperties.visualSignEnabled(this.m_visible).setPdVisibleSignature(visibleSignDesigner);
                    visibleSigProperties.buildSignature();

                    signature.setName(visibleSigProperties.getSignerName());
                    signature.setLocation(visibleSigProperties.getSignerLocation());
                    signature.setReason(visibleSigProperties.getSignatureReason());
                    COSDictionary propBuildDict = new COSDictionary();
                    PDPropBuildDataDict propBuildAppDict = new PDPropBuildDataDict(propBuildDict);
                    propBuildAppDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildAppDict);
                    signature.setPropBuild(propBuild);
                }
                else
                {
                    signature.setName(signCert.GetNameInfo(X509NameType.SimpleName, false));
                    signature.setLocation(this.m_location);
                    signature.setReason(this.m_reason);
                    COSDictionary propBuildDict = new COSDictionary();
                    PDPropBuildDataDict propBuildAppDict = new PDPropBuildDataDict(propBuildDict);
                    propBuildAppDict.setName("TalmeVio");
                    PDPropBuild propBuild = new PDPropBuild();
                    propBuild.setPDPropBuildApp(propBuildAppDict);
                    signature.setPropBuild(propBuild);
                }
                signatureOptions = new SignatureOptions();
                // With background text set, the template comes from createVisualSignatureTemplate
                // over a rectangle derived from the first seal's box; otherwise the designer's
                // template is used.
                if (visibleSigProperties != null && visibleSigProperties.isVisualSignEnabled())
                {
                    if (this.m_backGroundText.Length > 0)
                    {
                        log.Info("DisposableSealSign,调用背景文字绘制开始");
                        PDRectangle canvasRectangle = null;
                        Rectangle2D visualSignatureBox = new Rectangle2D.Float(firstxPos,firstyPos,firstwidth,firstheight);
                        canvasRectangle = createSignatureRectangle(m_doc, firstpageNum, visualSignatureBox);
                        signatureOptions.setVisualSignature(createVisualSignatureTemplate(m_doc, firstpageNum, canvasRectangle, firstimage, firstxPos, firstyPos));
                        log.Info("DisposableSealSign,调用背景文字绘制结束");
                    }
                    else
                    {
                        log.Info("DisposableSealSign,setVisualSignature开始");
                        signatureOptions.setVisualSignature(visibleSigProperties.getVisibleSignature());
                        log.Info("DisposableSealSign,setVisualSignature结束");
                    }
                    // The properties hold a 1-based page number, while SignatureOptions takes a
                    // 0-based index.
                    signatureOptions.setPage(visibleSigProperties.getPage() - 1);
                }
                //默认生成单个章
                int alphaSealNum = 1;
                // Space for /Contents is reserved explicitly only when revocation data or a
                // timestamp will be embedded. Otherwise SignatureOptions keeps its default size.
                if (this.m_revInfoIsIncluded || !string.IsNullOrEmpty(this.m_tsaUrl))
                {
                    //计算预留空间大小
                    //预留8192个字节对应4096个字节的pdf编码后大小
                    int estimatedSize = 0x2000;
                    if (!string.IsNullOrEmpty(this.m_tsaUrl))
                    {
                        log.Info("DisposableSealSign,时间戳地址:" + this.m_tsaUrl);
                        estimatedSize += 4192;
                    }
                    if (m_revInfoIsIncluded)
                    {
                        log.Info("DisposableSealSign,开始计算吊销预留空间大小");

                        if (m_signCertPtr == IntPtr.Zero)
                        {
                            m_signCertPtr = GetCertHandleFromEncode();
                            if (m_signCertPtr == IntPtr.Zero)
                            {
                                this.m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                                log.Error(this.m_errorMsg);
                                return -2;
                            }
                        }
                        int originalEsimatedSize = estimatedSize;
                        // The estimate counts as failed when it returns -1 or leaves the size
                        // unchanged. Both cases return -1, with the earlier m_errorMsg appended.
                        estimatedSize = GeteEstimatedSize(estimatedSize, m_signCertPtr);
                        log.Info("SealPosition,吊销预留空间计算结束,大小:" + estimatedSize);
                        if (estimatedSize == -1 || originalEsimatedSize == estimatedSize)
                        {
                            this.m_errorMsg = "获取吊销信息大小失败,原因:" + this.m_errorMsg;
                            return -1;
                        }
                    }
                    // Merge-seal signing adds another 0x2000 plus 500 bytes per seal; with
                    // alphaSealNum at 1 that is 8692 more.
                    if (this.IsMergeSealSignModel())
                    {
                        estimatedSize += 0x2000;
                        estimatedSize += 500 * alphaSealNum;
                    }
                    signatureOptions.setPreferredSignatureSize(estimatedSize);
                }
                // The signature must be added before the clones are made, because
                // DoDisposablePageSealProcess takes the last AcroForm field as its template and
                // reuses its /V.
                this.m_doc.addSignature(signature, signatureOptions);

                
                // A single-entry list needs no clones. A cloning failure returns -1 before
                // anything is saved.
                if (this.m_DisposableSeallists.Count > 1)
                {
                    if (!DoDisposablePageSealProcess(firstpageNum, firstxPos, firstyPos, firstwidth, firstheight, firstimage))
                    {
                        this.m_errorMsg = "多次盖章生成失败!";
                        return -1;
                    }
                }

                ExternalSigningSupport externalSigning;
                java.io.ByteArrayOutputStream signedPDFOutput = null;
     
                    // The in-memory buffer is always created. It receives the incremental save
                    // only when savePath is empty; otherwise a FileOutputStream on savePath does.
                    signedPDFOutput = new java.io.ByteArrayOutputStream();


                    if (!string.IsNullOrEmpty(savePath))
                    {
                        java.io.File psave = new java.io.File(@savePath);
                        // saveIncrementalForExternalSigning writes the document with a placeholder
                        // /Contents. getContent then yields the bytes covered by /ByteRange, and
                        // setSignature writes the CMS into the placeholder.
                        externalSigning = this.m_doc.saveIncrementalForExternalSigning(new java.io.FileOutputStream(psave));
                    }
                    else
                    {
                        externalSigning = this.m_doc.saveIncrementalForExternalSigning(signedPDFOutput);
                    }
               

                ExternalSignatureCreator external = null;
                byte[] cmsSignature = null;
                try
                {
                    if (m_signCertPtr == IntPtr.Zero)
                    {
                        m_signCertPtr = GetCertHandleFromEncode();
                        if (m_signCertPtr == IntPtr.Zero)
                        {
                            this.m_errorMsg = FormatErrorMsg.ErrorMsg("获取签章证书句柄失败");
                            log.Error(this.m_errorMsg);
                            return -2;
                        }
                    }
                    // The hash is m_signHashAlgo when set. Otherwise it is the RSA default for an
                    // RSA public key and the SM2 default for any other key type.
                    external = new ExternalSignatureCreator(m_signCertPtr, string.IsNullOrEmpty(this.m_signHashAlgo) ? (signCert.PublicKey.Oid.FriendlyName == "RSA" ? this.m_defaultRSAHash : this.m_defaultSM2Hash) : this.m_signHashAlgo, m_signCertPwd, m_tsaUrl, m_signCertCrlUrl, m_caCertCrlUrl, m_signCertOcspUrl, m_caCertOcspUrl, m_revInfoIsIncluded, m_signHashCallBack, m_signDataCallBack, m_signTbsCallBack);
                    log.Info("DisposableSealSign,调用sign签名开始");
                    cmsSignature = null;

                    // Signs the byte-range content. The timestamp URL, revocation URLs and
                    // callbacks passed to the constructor shape the CMS that comes back.
                    cmsSignature = external.sign(externalSigning.getContent());

                    log.Info("DisposableSealSign,调用sign签名结束");

                    externalSigning.setSignature(cmsSignature);

                    int[] byteRange = signature.getByteRange();


                    if (string.IsNullOrEmpty(savePath) && signedPDFOutput == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput输出为空");
                        log.Error(this.m_errorMsg);
                        return -1;
                    }

                    // With a path, the written file must exist. IsReloadDocAfterSig then decides
                    // between reloading the document from it and closing the document; both paths
                    // mark the status Signed, but a failed reload returns -1.
                    if (!string.IsNullOrEmpty(savePath))
                    {

                        if (!System.IO.File.Exists(savePath))
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章输出签名文件不存在,路径:" + savePath);
                            log.Error(this.m_errorMsg);
                            signedPDFOutput = null;
                            return -1;
                        }
                        if (IsReloadDocAfterSig())
                        {
                            bool bloadresult = LoadDocumnetFromFilePath(savePath, m_fileAccessPwd);
                            if (bloadresult)
                            {
                                this.m_fileStatus = PdfFileStatus.Signed;
                                log.Info("SealPosition，LoadDocumnetFromFilePath，重新加载文档成功");
                            }
                            else
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("重新加载文档失败,路径:" + savePath);
                                log.Error(this.m_errorMsg);
                                return -1;
                            }
                        }
                        else
                        {
                            CloseDocument();
                            log.Info("SealPosition，no IsReloadDocAfterSig");
                            this.m_fileStatus = PdfFileStatus.Signed;
                        }
                    }
                    // For memory output, the signed bytes are capped at 200 MB (209715200 bytes),
                    // loaded back as the current document and exposed as Base64 in m_signedBase64.
                    if (string.IsNullOrEmpty(savePath) || savePath == "")
                    {
                        byte[] bytesdata=signedPDFOutput.toByteArray();
                        if (bytesdata == null)
                        {
                            this.m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,signedPDFOutput为空。");
                            return -1;
                        }
                        //base64签名结果不能超过200MB
                        if (bytesdata.Length > 200 * 1024 * 1024)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败,base64签章结果输出超过200M");
                            log.Error(this.m_errorMsg);
                            this.m_signedBase64 = "";
                            signedPDFOutput = null;
                            return -1;
                        }
                        bool bloadresult = LoadDocumnetFromBytes(bytesdata, m_fileAccessPwd);
                        if (bloadresult)
                        {
                            this.m_fileStatus = PdfFileStatus.Signed;
                            log.Info("SealPosition，LoadDocumnetFromBytes，重新加载文档成功");
                        }
  
                        //可以下载
                        this.m_signedBase64 = System.Convert.ToBase64String(bytesdata);
                        log.Info("SealPosition，成功输出base64");
                    }
                    // The buffer is closed on success whether or not it received the output.
                    signedPDFOutput.close();
                    signedPDFOutput = null;
                    return 0;
                }
                catch (System.Exception ex)
                {
                    // Failures while signing, saving or reloading are logged, the buffer is
                    // released, garbage is collected and -1 is returned.
                    this.m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                    signedPDFOutput.close();
                    signedPDFOutput = null;
                    GC.Collect();
                    log.Error(this.m_errorMsg);
                    return -1;
                }

            }
            catch (System.Exception ex)
            {
                this.m_errorMsg = FormatErrorMsg.ErrorMsg("签章失败，" + ex.Message);
                log.Error(this.m_errorMsg);
                GC.Collect();
                return -1;
            }
            finally
            {
                log.Info("SealPosition 执行结束.");
                // signatureOptions is closed on every path, early returns included. closeQuietly
                // skips a null value and ignores errors raised while closing.
                IOUtils.closeQuietly((Closeable)signatureOptions);
            }
        }

        /// <summary>
        /// 重置合并盖章信息
        /// </summary>
        public void ResetMergeSealInfo()
        {
            // Only these four merge-seal fields are reset; m_bUseMergeSealModel keeps its value.
            m_MergesSealInfoObject = null;
            m_MergeSealJsonInfo = "";
            m_MergeSealSignAttrObject = null;
            m_MergeSealFileByte = null;
        }
        /// <summary>
        /// 获取合并盖章增量信息
        /// </summary>
        public string GetMergeSealIncrementInfo()
        {
            // Returns the stored merge-seal JSON, which is empty after ResetMergeSealInfo.
            return m_MergeSealJsonInfo;
        }

        /// <summary>
        /// 使用合并盖章模式传入mergeFile 为合并章图片，bPath 为是否路径，生成签章会读取该字段
        /// </summary>
        public bool UseMergeSealModel(string mergeFile, bool bPath)
        {
            try
            {
                m_bUseMergeSealModel = 1;//生成合并盖章本地印章

                // bPath chooses between reading the file at mergeFile and decoding mergeFile as
                // Base64. A read or decode error returns false, with the mode flag already set to
                // 1.
                if (bPath)
                {
                    m_MergeSealFileByte = System.IO.File.ReadAllBytes(mergeFile);

                }
                else
                {
                    m_MergeSealFileByte = System.Convert.FromBase64String(mergeFile);
                }
                // A fresh info object, so a new merge-seal run starts without data from an earlier
                // one.
                m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 使用合并盖章模式sign签名
        /// </summary>
        private bool IsMergeSealSignModel()
        {
            // True only when the flag equals 1; 0 or 2 give false.
            if (m_bUseMergeSealModel == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 使用合并盖章盖章模式
        /// </summary>
        private bool IsMergeSealGenerateModel()
        {
            // True only when the flag equals 2, the generate mode, as opposed to the sign mode 1.
            if (m_bUseMergeSealModel == 2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// ModifyByteRangeWithBytes
        /// </summary>
        private bool ModifyByteRangeWithBytes(int[] oldByteRange, int[] newByteRange, ref byte[] pdfFileByte)
        {

            // Rewrites a signature's /ByteRange array in place within pdfFileByte. Returns false
            // when either range lacks exactly four numbers, when /ByteRange or its bracket is not
            // found, or when an index falls outside the array.
            if (oldByteRange.Length != 4 || newByteRange.Length != 4)
            {
                return false;
            }
            try
            {
                // oldByteRange[2] is the offset just after the old /Contents string. The
                // /ByteRange entry is searched for in the 100 bytes from there, decoded as UTF-8;
                // fewer than 100 remaining bytes make Array.Copy throw, which returns false.
                int signContentsOffset = oldByteRange[2];

                byte[] signContentsFirstBytes = new byte[100];
                Array.Copy(pdfFileByte, signContentsOffset, signContentsFirstBytes, 0, signContentsFirstBytes.Length);
                String content = System.Text.Encoding.UTF8.GetString(signContentsFirstBytes);


                int byteRangeIndex = content.IndexOf("/ByteRange");
                if (byteRangeIndex == -1)
                {
                    return false;
                }

                int startIndex = content.IndexOf("[", byteRangeIndex);
                if (startIndex == -1)
                {
                    return false;
                }
                // The first number is written as 0 and the rest come from newByteRange. Spaces pad
                // the text to 35 bytes after the [, so file length and later offsets do not move.
                // Example: "0 1272 16896 1453]" is 18 bytes, followed by 17 spaces.
                String newByteRangeContent = "0 " + newByteRange[1] + " " + newByteRange[2] + " " + newByteRange[3] + "]";
                byte[] newByteRangeContentBytes = System.Text.Encoding.UTF8.GetBytes(newByteRangeContent);
                int positionLengthAdd = 35;
                for (int i = 0; i < positionLengthAdd; i++)//ByteRange[0 1272 16896 1453] 位置长度加35个字节
                {
                    if (i >= newByteRangeContentBytes.Length)
                    {
                        pdfFileByte[signContentsOffset + startIndex + 1 + i] = Convert.ToByte(' ');
                    }
                    else
                    {
                        //+1跳过“[”
                        pdfFileByte[signContentsOffset + startIndex + 1 + i] = newByteRangeContentBytes[i];
                    }

                }
            }
            catch (System.Exception)
            {
                // Index or copy errors while reading or patching the bytes return false;
                // pdfFileByte may already be partly written by then.
                return false;
            }

            return true;
        }




    }
}
