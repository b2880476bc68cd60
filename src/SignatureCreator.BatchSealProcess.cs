/*
 * Replicates one existing signature field across many pages as a batch seal, and adds helpers for
 * writing raw content streams, converting bitmaps to bytes and reading a page's rotated height.
 * The batch method takes the last field returned by getCoustomFields as a template. For each
 * remaining entry in m_BathPageSeallists it creates a new signature field that shares the
 * template's signature value. It maps the entry's top-left-based box into PDF space according to
 * the page rotation. It then reuses the template's appearance or builds a rotated image
 * appearance, and attaches the new widget to its page. All new fields are added to fieldsList,
 * which is installed as the form's field list only after the loop, so a failure partway leaves the
 * AcroForm's field list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using java.awt.geom;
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
    public partial class SignatureCreator
    {
        /// <summary>
        /// Returns true on success; every failure, including any exception, is logged into
        /// m_errorMsg and returns false. pageNum is 1-based and names the page of the template
        /// seal, and image is a Base64-encoded picture of the seal.
        /// </summary>
        public bool DoBatchSealAllPageSealProcess(int pageNum, int xSignPos, int ySignPos, int signWidth, int signHeight, string image)
        {
            try
            {
                // Without an AcroForm there is no template field to copy, so the batch cannot
                // proceed.
                if (m_doc.getDocumentCatalog().getAcroForm() == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,m_doc.getDocumentCatalog().getAcroForm()==null");
                    log.Error(m_errorMsg);
                    return false;
                }

                java.util.List existingFields = m_doc.getDocumentCatalog().getAcroForm().getFields();
                // The requested count is the batch size plus the fields already in the form, so
                // the returned list can hold every field once the loop finishes.
                COSArrayList fieldsList = getCoustomFields(m_BathPageSeallists.Count + existingFields.size());
                if (fieldsList == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,fieldsList == null");
                    log.Error(m_errorMsg);
                    return false;
                }

                // The template is taken from the end of the list; batch entry 0 corresponds to it,
                // which is why the loop below starts at 1.
                int lastIndex = fieldsList.size() - 1;
                PDAcroForm acroForm = m_doc.getDocumentCatalog().getAcroForm();
                HashSet<string> partialNames = new HashSet<string>();
                // The set collects names already in use, so each generatePartialName call below
                // yields a name not yet taken.
                init_generatePartialName(partialNames);

                // V (signature value), P (page), Rect and AP are read from the template. All must
                // be present, but only V and AP are reused for the new fields.
                PDSignatureField signField = (PDSignatureField)fieldsList.get(lastIndex);
                COSDictionary signFieldDict = signField.getCOSObject();
                COSDictionary signatureDict = signFieldDict.getCOSDictionary(COSName.V);
                COSDictionary pageDict = signFieldDict.getCOSDictionary(COSName.P);
                COSArray rectArray = signFieldDict.getCOSArray(COSName.RECT);
                COSDictionary appearanceDict = signFieldDict.getCOSDictionary(COSName.AP);
                if (signField == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                if (signFieldDict == null || signatureDict == null || pageDict == null || rectArray == null || appearanceDict == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }

                // The template field is registered with the flag true; every copied field in the
                // loop uses false.
                if (IsMergeSealSignModel())
                {
                    if (!AddMergeSealSignAttrItemWithBatchSealItem(pageNum, image, signField, true))
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                }

                // The template page's rotation decides whether a copy can share the template
                // appearance or needs one built with a rotation matrix.
                PDPage firstPage = m_doc.getPage(pageNum - 1);
                int firstRotation = firstPage.getRotation();

                for (int i = 1; i < m_BathPageSeallists.Count; i++)
                {
                    CrossPageSealItem item = m_BathPageSeallists[i];
                    int itemPageNum = item.m_pageNum;
                    // Forces a collection every 499 entries (i = 499, 998, …) to bound memory on
                    // very large batches.
                    if (i % 499 == 0)
                    {
                        GC.Collect();
                    }

                    PDSignatureField newField = new PDSignatureField(acroForm, 1);
                    if (newField == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,newField==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                    // Field names must be unique within the form, hence the shared partialNames
                    // set.
                    newField.setPartialName(generatePartialName(partialNames));
                    COSDictionary newFieldDict = newField.getCOSObject();
                    // Every copy points at the same signature dictionary, so all widgets show one
                    // signature value rather than separate signatures.
                    newFieldDict.setItem(COSName.V, signatureDict);

                    // item.m_pageNum is 1-based like pageNum.
                    PDPage page = m_doc.getPage(itemPageNum - 1);
                    int rotation = page.getRotation();
                    float pageWidth = page.getMediaBox().getWidth();
                    float pageHeight = page.getMediaBox().getHeight();

                    // The item's box is measured from the page's top-left corner, with y growing
                    // downward; the switch below remaps it for rotated pages.
                    float x = item.m_xPos;
                    float y = item.m_yPos;
                    float width = item.m_width;
                    float height = item.m_height;
                    float temp;
                    AffineTransform matrix = new AffineTransform();
                    // Rotation values other than 0, 90, 180 and 270 match no case and leave the
                    // box and the identity matrix unchanged.
                    switch (rotation)
                    {
                        // Worked example: pageHeight 842, x 100, y 200, width 80, height 40 gives
                        // x 200, y 662, then width 40 and height 80. The matrix is built before
                        // the swap, so it uses the unswapped 80 and 40.
                        case 90:
                            temp = y;
                            y = pageHeight - x - width;
                            x = temp;
                            matrix = new AffineTransform(0f, height / width, -width / height, 0f, width, 0f);
                            temp = height;
                            height = width;
                            width = temp;
                            break;
                        // Mirrors the box across both page axes; the matrix turns the image upside
                        // down within the same width and height.
                        case 180:
                            x = pageWidth - x - width;
                            y = pageHeight - y - height;
                            matrix = new AffineTransform(-1f, 0f, 0f, -1f, width, height);
                            break;
                        // The reverse of the 90 case: the new x comes from pageWidth and the old
                        // y, and width and height are swapped after the matrix is built.
                        case 270:
                            temp = x;
                            x = pageWidth - y - height;
                            y = temp;
                            matrix = new AffineTransform(0f, -height / width, width / height, 0f, 0f, height);
                            temp = height;
                            height = width;
                            width = temp;
                            break;
                        case 0:
                            break;
                    }

                    // Converts top-down y to PDF's bottom-up space. Example: pageHeight 842, y
                    // 100, height 50 gives lower-left y 692 and upper-right y 742.
                    PDRectangle rect = new PDRectangle();
                    rect.setUpperRightX(x + width);
                    rect.setUpperRightY(pageHeight - y);
                    rect.setLowerLeftY(pageHeight - y - height);
                    rect.setLowerLeftX(x);
                    newFieldDict.setItem(COSName.RECT, rect.getCOSObject());

                    // Pages with the template's rotation share the template's appearance
                    // dictionary object directly.
                    if (rotation == firstRotation)
                    {
                        newFieldDict.setItem(COSName.AP, appearanceDict);
                    }
                    else
                    {
                        // Builds a nested appearance: the normal appearance draws FRM, FRM draws
                        // n2, and n2 draws the seal image under the rotation matrix. All of these
                        // use a bounding box of the swapped width and height.
                        PDStream apStream = new PDStream(m_doc);
                        PDResources apResources = new PDResources();
                        PDRectangle bbox = new PDRectangle();
                        bbox.setUpperRightX(width);
                        bbox.setUpperRightY(height);
                        bbox.setLowerLeftY(0f);
                        bbox.setLowerLeftX(0f);

                        PDFormXObject apForm = new PDFormXObject(apStream);
                        apResources.getCOSObject().setDirect(true);
                        apForm.setResources(apResources);
                        apForm.setBBox(bbox);
                        apForm.setFormType(1);

                        PDAppearanceDictionary appearance = new PDAppearanceDictionary();
                        appearance.getCOSObject().setDirect(true);
                        PDAppearanceStream normalAppearance = new PDAppearanceStream(apForm.getCOSObject());
                        appearance.setNormalAppearance(normalAppearance);
                        newFieldDict.setItem(COSName.AP, appearance.getCOSObject());

                        PDStream frmStream = new PDStream(m_doc);
                        PDResources frmResources = new PDResources();
                        PDFormXObject frmForm = new PDFormXObject(frmStream);
                        frmForm.setResources(frmResources);
                        frmForm.setBBox(bbox);
                        frmForm.setFormType(1);
                        frmForm.getCOSObject().setDirect(false);
                        apResources.getCOSObject().setDirect(true);
                        // add returns the resource name actually assigned, which the AP content
                        // stream must reference.
                        COSName frmName = apResources.add(frmForm, "FRM");

                        PDStream imageStream = new PDStream(m_doc);
                        PDResources imageResources = new PDResources();
                        // The seal image is decoded from Base64 again for every page whose
                        // rotation differs from the template's.
                        java.io.InputStream imageInput = new java.io.ByteArrayInputStream(Convert.FromBase64String(image));
                        // Turning off ImageIO's cache makes ImageIO.read keep its working data in
                        // memory instead of temporary files.
                        ImageIO.setUseCache(false);
                        PDImageXObject sealImage = LosslessFactory.createFromImage(m_doc, ImageIO.read(imageInput));

                        PDFormXObject imageForm = new PDFormXObject(imageStream);
                        imageForm.setBBox(bbox);
                        imageForm.setMatrix(matrix);
                        imageForm.setResources(imageResources);
                        imageForm.setFormType(1);

                        // The Darken blend mode keeps the darker of seal and page at each point,
                        // so white areas of the seal do not hide the page content beneath.
                        COSDictionary blendDict = new COSDictionary();
                        blendDict.setName("BM", "Darken");
                        PDExtendedGraphicsState graphicsState = new PDExtendedGraphicsState(blendDict);
                        imageResources.add(graphicsState);
                        imageResources.getCOSObject().setDirect(true);

                        COSName n2Name = COSName.getPDFName("n2");
                        frmResources.put(n2Name, imageForm);
                        COSName imageName = imageResources.add(sealImage, "img");

                        PDFormXObject n0Form = new PDFormXObject(m_doc);
                        n0Form.setBBox(bbox);
                        n0Form.setResources(new PDResources());
                        n0Form.setFormType(1);
                        frmResources.put(COSName.getPDFName("n0"), n0Form);

                        COSArray procSet = new COSArray();
                        procSet.add(COSName.getPDFName("PDF"));
                        procSet.add(COSName.getPDFName("Text"));
                        procSet.add(COSName.getPDFName("ImageB"));
                        procSet.add(COSName.getPDFName("ImageC"));
                        procSet.add(COSName.getPDFName("ImageI"));
                        frmForm.getResources().getCOSObject().setItem(COSName.PROC_SET, procSet);
                        page.getCOSObject().setItem(COSName.PROC_SET, procSet);
                        frmResources.getCOSObject().setItem(COSName.PROC_SET, procSet);
                        imageResources.getCOSObject().setItem(COSName.PROC_SET, procSet);
                        apResources.getCOSObject().setItem(COSName.PROC_SET, procSet);

                        // An image XObject paints into a unit square, so the cm operator scales it
                        // to width by height. Example: width 40 and height 80 give "40 0 0 80 0 0
                        // cm".
                        string imageCommands = string.Concat(new object[] { "q /gs1 gs ", width, " 0 0 ", height, " 0 0 cm /", imageName.getName(), " Do Q\n" });
                        string frmCommands = "q 1 0 0 1 0 0 cm /" + frmName.getName() + " Do Q\n";
                        string n2Commands = "q 1 0 0 1 0 0 cm /" + n2Name.getName() + " Do Q\n";
                        // Each stream receives its content exactly once; appendRawCommands closes
                        // the output stream after writing.
                        appendRawCommands(apStream.createOutputStream(), frmCommands);
                        appendRawCommands(frmStream.createOutputStream(), n2Commands);
                        appendRawCommands(imageStream.createOutputStream(), imageCommands);

                        // If the form's default resources already have an XObject dictionary, FRM
                        // is registered there too; otherwise this step is skipped.
                        COSDictionary defaultResources = m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSDictionary(COSName.DR);
                        COSDictionary xObjects = defaultResources == null ? null : (COSDictionary)defaultResources.getItem(COSName.XOBJECT);
                        if (xObjects != null)
                        {
                            xObjects.setItem(frmName, frmForm.getCOSObject());
                        }
                    }

                    // A new field without kids has one widget that wraps the field's own
                    // dictionary, so the Rect and AP set on newFieldDict above are the widget's.
                    PDAnnotationWidget widget = (PDAnnotationWidget)newField.getWidgets().get(0);
                    if (widget == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                    // Setting the list back onto the page makes the page's Annots array the one
                    // the list writes into, so the add below reaches the page.
                    java.util.List annotations = page.getAnnotations();
                    page.setAnnotations(annotations);
                    annotations.add(widget);
                    // Marks the page dictionary as changed so an incremental save writes it.
                    page.getCOSObject().setNeedToBeUpdated(true);
                    widget.setPage(page);
                    // The field is added only to the local list, which is written to the form
                    // after the loop.
                    fieldsList.add(newField);

                    if (IsMergeSealSignModel())
                    {
                        if (!AddMergeSealSignAttrItemWithBatchSealItem(itemPageNum, image, newField, false))
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                    }
                }

                // Replaces the form's field list with the extended list holding the existing
                // fields, the template and every copy.
                m_doc.getDocumentCatalog().getAcroForm().setFields(fieldsList);
                // A final collection runs only for batches of more than 1000 entries.
                if (m_BathPageSeallists.Count > 1000)
                {
                    GC.Collect();
                }
                return true;
            }
            catch (Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess执行失败," + ex.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Encodes the bitmap in BMP format through a memory stream and returns the encoded bytes.
        /// On any exception it shows a message box and returns null, so callers must handle null.
        /// </summary>
        private byte[] BMPToByte(Bitmap bmp)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                bmp.Save(stream, ImageFormat.Bmp);
                byte[] bytes = new byte[stream.Length];
                stream.Position = 0L;
                stream.Read(bytes, 0, (int)stream.Length);
                stream.Close();
                return bytes;
            }
            catch (Exception ex)
            {
                MessageBox.Show("BMPToBase64 转换失败 Exception:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the operators as UTF-8 and closes the stream, which finalizes the PDStream
        /// content. The stream cannot be written again afterwards.
        /// </summary>
        public void appendRawCommands(java.io.OutputStream os, string commands)
        {
            // The content operators built above are plain ASCII, whose UTF-8 bytes are the same as
            // their ASCII bytes.
            os.write(Encoding.UTF8.GetBytes(commands));
            os.close();
        }

        /// <summary>
        /// Returns the page's vertical extent as it is displayed: the media box width for pages
        /// turned a quarter turn, otherwise its height.
        /// </summary>
        private float GetAxixHeightWithRotate(PDPage curpage)
        {
            int rotation = curpage.getRotation();
            // In C#, 90 % 180 and 270 % 180 both give 90, while -90 % 180 gives -90, so a rotation
            // of -90 returns the height.
            if (rotation % 180 == 90)
            {
                return curpage.getMediaBox().getWidth();
            }
            return curpage.getMediaBox().getHeight();
        }
    }
}
