/*
 * Copies the signature held in the AcroForm's last field onto other pages as a cross-page seal.
 * For every entry in m_CrossPageSeallists whose page differs from pageNum, it creates a new
 * signature field. That field shares the original value dictionary, gets a rectangle adjusted for
 * the page's rotation, and either builds a new appearance from the entry's image or reuses the one
 * built for the entry at m_imageRefIndex. In merge-seal mode the original field and each new field
 * are also registered through AddMergeSealSignAttrItemByAcrossPageSeal. The grown field list is
 * written back to the AcroForm at the end. Any exception sets m_errorMsg and returns false.
 */
using java.util;
using javax.imageio;
using log4net;
using TalmeVio;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.io;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics;
using org.apache.pdfbox.pdmodel.graphics.color;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.pagenavigation;
using org.apache.pdfbox.util;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
			/// <summary>
			/// Perform cross page seal
			/// </summary>
			/// <param name="pageNum"></param>
			/// <param name="xPos"></param>
			/// <param name="yPos"></param>
			/// <param name="width"></param>
			/// <param name="height"></param>
			/// <param name="image"></param>
			public bool DoCrossPageSealProcess(int pageNum, int xPos, int yPos, int width, int height, string image)
        {
            try
            {
                // Without an AcroForm there is no signature field to copy from, so the method
                // stops before touching any page.
                if (m_doc.getDocumentCatalog().getAcroForm() == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,m_doc.getDocumentCatalog().getAcroForm()==null");
                    log.Error(m_errorMsg);
                    return false;
                }
                List fieldsList = m_doc.getDocumentCatalog().getAcroForm().getFields();
                if (fieldsList == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,fieldsList == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                // The last field in the list is taken as the source signature. An empty list makes
                // get(-1) throw, and a non-signature field makes the cast throw; both end in the
                // catch block and return false.
                PDSignatureField signField = (PDSignatureField)fieldsList.get(fieldsList.size() - 1);
                COSDictionary signDic = ((PDField)signField).getCOSObject();
                COSDictionary signValueDic = signDic.getCOSDictionary(COSName.V);
                COSDictionary curPage = signDic.getCOSDictionary(COSName.P);
                COSArray signRect = signDic.getCOSArray(COSName.RECT);
                if (signField == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                else if ((signDic == null) || (signValueDic == null) || (curPage == null) || (signRect == null))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }
                // In merge-seal mode the original field on pageNum is registered first, with the
                // caller's image string and no prepared image object.
                if (IsMergeSealSignModel())
                {
                    bool isResult = AddMergeSealSignAttrItemByAcrossPageSeal(pageNum, image, signField, null);
                    if (!isResult)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("AddMergeSealSignAttrItem ,aWidget==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                }
                int num = m_doc.getPages().getCount();
                PDSignatureField newField = null;
                COSDictionary newSignDic = null;
                PDPage curpage = null;
                PDAnnotationWidget aWidget = null;
                // The count is read once, so the loop covers exactly the entries present at this
                // point.
                int signListsItemNum = m_CrossPageSeallists.Count;
                CrossPageSealItem itemOfSignLists = null;
                int itemOfSignListsPageIndex = 0;
                for (int i = 0; i < signListsItemNum; i++)
                {
                    // Forces a garbage collection at indices 0, 499, 998 and so on while walking
                    // long lists.
                    if (i % 499 == 0)
                    {
                        GC.Collect();
                    }
                    itemOfSignLists = m_CrossPageSeallists[i];
                    itemOfSignListsPageIndex = itemOfSignLists.m_pageNum;
                    // The entry for the page that already holds the original signature is skipped,
                    // so that page does not get a second field.
                    if (itemOfSignListsPageIndex != pageNum)
                    {
                        newField = new PDSignatureField(m_doc.getDocumentCatalog().getAcroForm());
                        if (newField == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,newField==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // m_pageNum is 1-based and getPage is 0-based, so an entry for page 3
                        // loads index 2.
                        curpage = m_doc.getPage((itemOfSignListsPageIndex - 1));
                        if (curpage == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,curpage==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        newSignDic = ((PDField)newField).getCOSObject();
                        // Every copy points at the same signature value dictionary object, so each
                        // widget shows the single signature rather than a new one.
                        newSignDic.setItem(COSName.V, signValueDic);
                        curpage.getMediaBox().getHeight();
                        curpage.getMediaBox().getWidth();
                        // These values form the identity matrix [1 0 0 1 0 0], which stays in
                        // effect for rotation 0 or any value the switch does not handle.
                        byte[] bytes = new byte[] { 1, 0, 0, 1, 0, 0 };
                        var m = new java.awt.geom.AffineTransform((float)bytes[0], (float)bytes[1], (float)bytes[2], (float)bytes[3], (float)bytes[4], (float)bytes[5]);
                        int RotationValue = curpage.getRotation();
                        float itemOfSignList_xPos = itemOfSignLists.m_xPos;
                        float itemOfSignList_yPos = itemOfSignLists.m_yPos;
                        float curPageWidth = curpage.getMediaBox().getWidth();
                        float curPageHeigth = curpage.getMediaBox().getHeight();
                        float itemOfSignList_width = itemOfSignLists.m_width;
                        float itemOfSignList_height = itemOfSignLists.m_height;
                        float BigS_Temp = 0;
                        // Entry positions are measured from the top-left of the unrotated view.
                        // For rotation 90, with page height 842, x=100, y=200, w=80, h=60, the new
                        // y is 842-100-80=662 and the new x is 200. Width and height then swap to
                        // 60 and 80. The matrix (0, 0.75, -1.333, 0, 80, 0) is built from the
                        // pre-swap sizes.
                        switch (RotationValue)
                        {
                            case 90:
                                BigS_Temp = itemOfSignList_yPos;
                                itemOfSignList_yPos = curPageHeigth - itemOfSignList_xPos - itemOfSignList_width;
                                itemOfSignList_xPos = BigS_Temp;
                                // The matrix turns the stamp by a quarter turn. It rescales by h/w
                                // and w/h so the image still fills the bounding box, and shifts by
                                // the old width so the result lands inside it.
                                m = new java.awt.geom.AffineTransform(0f, itemOfSignList_height / itemOfSignList_width, (-itemOfSignList_width / itemOfSignList_height), 0f, (itemOfSignList_width), 0f);

                                BigS_Temp = itemOfSignList_height;
                                itemOfSignList_height = itemOfSignList_width;
                                itemOfSignList_width = BigS_Temp;
                                break;
                            case 180:
                                // For rotation 180 the box is mirrored on both axes. With page
                                // 595x842, x=100, y=200, w=80, h=60, the new position is x=415,
                                // y=582, and the sizes stay the same.
                                float bigXX = curPageWidth - itemOfSignList_xPos - itemOfSignList_width;
                                float bigYY = curPageHeigth - itemOfSignList_yPos - itemOfSignList_height;
                                itemOfSignList_xPos = bigXX;
                                itemOfSignList_yPos = bigYY;
                                // The matrix flips both axes and then translates by w and h, which
                                // brings the flipped image back into the bounding box.
                                m = new java.awt.geom.AffineTransform(-1f, 0f, 0f, -1f, itemOfSignList_width, itemOfSignList_height);
                                break;
                            case 270:
                                BigS_Temp = itemOfSignList_xPos;
                                // For rotation 270 the new x is page width minus y minus h, the
                                // new y is the old x, and the sizes swap as in the 90 case.
                                itemOfSignList_xPos = curPageWidth - itemOfSignList_yPos - itemOfSignList_height;
                                itemOfSignList_yPos = BigS_Temp;

                                m = new java.awt.geom.AffineTransform(0f, (-itemOfSignList_height / itemOfSignList_width), (itemOfSignList_width / itemOfSignList_height), 0f, 0f, (itemOfSignList_height));

                                BigS_Temp = itemOfSignList_height;
                                itemOfSignList_height = itemOfSignList_width;
                                itemOfSignList_width = BigS_Temp;
                                break;
                            default:
                                break;
                        }

                        // The rectangle turns the top-down y into PDF's bottom-up coordinates.
                        // With no rotation, page height 842, x=100, y=200, w=80, h=60 gives
                        // lower-left (100, 582) and upper-right (180, 642).
                        PDRectangle signRectNew = new PDRectangle();
                        signRectNew.setUpperRightX(itemOfSignList_xPos + itemOfSignList_width);
                        signRectNew.setUpperRightY(curPageHeigth - itemOfSignList_yPos);
                        signRectNew.setLowerLeftY(curPageHeigth - itemOfSignList_yPos - itemOfSignList_height);
                        signRectNew.setLowerLeftX(itemOfSignList_xPos);
                        newSignDic.setItem(COSName.RECT, signRectNew.getCOSObject());
                        // Entries without their own image reuse the appearance, inner form, form
                        // name and image object of the entry at m_imageRefIndex. That entry must
                        // have been processed earlier in this loop, because those members are only
                        // filled in while it is processed.
                        if (itemOfSignLists.m_QxImage == null)
                        {
                            int index_ap_ref = itemOfSignLists.m_imageRefIndex;
                            PDAppearanceDictionary ap_ref = m_CrossPageSeallists[index_ap_ref].m_ap_ref;
                            newSignDic.setItem(COSName.AP, ap_ref.getCOSObject());
                            itemOfSignLists.m_innerForm = m_CrossPageSeallists[index_ap_ref].m_innerForm;
                            itemOfSignLists.m_innerFormName = m_CrossPageSeallists[index_ap_ref].m_innerFormName;
                            itemOfSignLists.m_pdImage = m_CrossPageSeallists[index_ap_ref].m_pdImage;
                        }
                        else
                        {
                            // Builds a nested appearance. The normal appearance draws the inner
                            // form under an FRM name. The inner form draws form n2, which holds
                            // the rotation matrix and draws the image. An empty form n0 is also
                            // registered in the inner form's resources.
                            PDStream curPageAPStream = new PDStream(m_doc);
                            PDResources curPageApRe = new PDResources();
                            PDRectangle curPageAPRectangle = new PDRectangle();
                            // The bounding box uses the entry's stored width and height, not the
                            // values swapped for rotation; the stamp form's matrix accounts for
                            // the turn.
                            curPageAPRectangle.setUpperRightX(itemOfSignLists.m_width);
                            curPageAPRectangle.setUpperRightY(itemOfSignLists.m_height);
                            curPageAPRectangle.setLowerLeftY(0);
                            curPageAPRectangle.setLowerLeftX(0);

                            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject curPageAPForm = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(curPageAPStream);
                            ((COSBase)curPageApRe.getCOSObject()).setDirect(true);
                            curPageAPForm.setResources(curPageApRe);
                            curPageAPForm.setBBox(curPageAPRectangle);
                            curPageAPForm.setFormType(1);

                            org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceDictionary curPageAp = new PDAppearanceDictionary();

                            // The appearance is stored on the entry so that later entries whose
                            // m_imageRefIndex points here can reuse it.
                            itemOfSignLists.m_ap_ref = curPageAp;
                            ((COSBase)curPageAp.getCOSObject()).setDirect(true);

                            PDAppearanceStream curPageAPs = new PDAppearanceStream(curPageAPForm.getCOSObject());
                            curPageAp.setNormalAppearance(curPageAPs);

                            newSignDic.setItem(COSName.AP, curPageAp.getCOSObject());

                            PDStream tempItemApStream = new PDStream(m_doc);

                            PDResources tempItemApRe = new PDResources();
                            PDFormXObject ItemAps = new PDFormXObject(tempItemApStream);
                            itemOfSignLists.m_innerForm = ItemAps;
                            ItemAps.setResources(tempItemApRe);

                            ItemAps.setBBox(curPageAPRectangle);
                            ItemAps.setFormType(1);
                            ((COSBase)((PDXObject)ItemAps).getCOSObject()).setDirect(false);
                            ((COSBase)curPageApRe.getCOSObject()).setDirect(true);

                            // add returns a generated name with the FRM prefix. That name is used
                            // in the outer content stream and in the AcroForm default resources
                            // below.
                            COSName tempfrmName = curPageApRe.add(ItemAps, "FRM");
                            itemOfSignLists.m_innerFormName = tempfrmName;

                            PDStream stampInProcStampAPStream = new PDStream(m_doc);
                            PDResources stampInProcStampAPRe = new PDResources();

                            java.io.InputStream bmpStream = new java.io.ByteArrayInputStream(itemOfSignLists.m_QxImage);
                            // Turning off the ImageIO cache keeps decoding in memory instead of
                            // using temporary files.
                            ImageIO.setUseCache(false);
                            // The raw image bytes are decoded and re-encoded losslessly as an
                            // image XObject. It is kept on the entry for reuse and for the
                            // merge-seal step.
                            PDImageXObject stampInProcStampAPImage = LosslessFactory.createFromImage(m_doc, ImageIO.read(bmpStream));
                            itemOfSignLists.m_pdImage = stampInProcStampAPImage;
                            PDFormXObject stampInProcStampAPForm = new PDFormXObject(stampInProcStampAPStream);
                            stampInProcStampAPForm.setBBox(curPageAPRectangle);
                            stampInProcStampAPForm.setMatrix(m);

                            stampInProcStampAPForm.setResources(stampInProcStampAPRe);
                            stampInProcStampAPForm.setFormType(1);
                            COSDictionary DarkenDic = new COSDictionary();
                            // The Darken blend mode keeps the darker of seal and page at each
                            // point, so light areas of the seal do not cover the page content
                            // beneath.
                            DarkenDic.setName("BM", "Darken");
                            PDExtendedGraphicsState DarkenEx = new PDExtendedGraphicsState(DarkenDic);
                            stampInProcStampAPRe.add(DarkenEx);
                            ((COSBase)stampInProcStampAPRe.getCOSObject()).setDirect(true);
                            COSName stampInProcStampResourcesCheckStampFrmName = COSName.getPDFName("n2");

                            tempItemApRe.put(stampInProcStampResourcesCheckStampFrmName, stampInProcStampAPForm);
                            COSName stampInProcStampResourcesCheckStampIMName = stampInProcStampAPRe.add(stampInProcStampAPImage, "img");

                            PDFormXObject nextNormalAPappearance = new PDFormXObject(m_doc);
                            nextNormalAPappearance.setBBox(curPageAPRectangle);
                            nextNormalAPappearance.setResources(new PDResources());
                            nextNormalAPappearance.setFormType(1);
                            COSName nextNormalAPappearanceName = COSName.getPDFName("n0");
                            tempItemApRe.put(nextNormalAPappearanceName, nextNormalAPappearance);

                            // One ProcSet array is placed on the inner form's resources, the page,
                            // and the other resource dictionaries built here.
                            COSArray itemProcSet = new COSArray();
                            itemProcSet.add(COSName.getPDFName("PDF"));
                            itemProcSet.add(COSName.getPDFName("Text"));
                            itemProcSet.add(COSName.getPDFName("ImageB"));
                            itemProcSet.add(COSName.getPDFName("ImageC"));
                            itemProcSet.add(COSName.getPDFName("ImageI"));
                            ItemAps.getResources().getCOSObject().setItem(COSName.PROC_SET, itemProcSet);
                            curpage.getCOSObject().setItem(COSName.PROC_SET, itemProcSet);
                            tempItemApRe.getCOSObject().setItem(COSName.PROC_SET, itemProcSet);
                            stampInProcStampAPRe.getCOSObject().setItem(COSName.PROC_SET, itemProcSet);
                            curPageApRe.getCOSObject().setItem(COSName.PROC_SET, itemProcSet);

                            // PDF draws an image into a unit square, so the cm operator scales it
                            // to the entry's size. For example, width 80 and height 60 give "80 0
                            // 0 60 0 0 cm" before the image is drawn.
                            string rectResourcesInpageText = "q /gs1 gs " + itemOfSignLists.m_width + " 0 0 " + itemOfSignLists.m_height + " 0 0 cm /" + stampInProcStampResourcesCheckStampIMName.getName() + " Do Q\n";
                            string stampInProcStampFrmResourcesText = "q 1 0 0 1 0 0 cm /" + tempfrmName.getName() + " Do Q\n";
                            string stampInProcStampInndataExtGSText = "q 1 0 0 1 0 0 cm /" + stampInProcStampResourcesCheckStampFrmName.getName() + " Do Q\n";

                            // Each content string goes to its own stream. The outer appearance
                            // draws FRM, FRM draws n2, and n2 draws the image.
                            appendRawCommands(curPageAPStream.createOutputStream(), stampInProcStampFrmResourcesText);
                            appendRawCommands(tempItemApStream.createOutputStream(), stampInProcStampInndataExtGSText);
                            appendRawCommands(stampInProcStampAPStream.createOutputStream(), rectResourcesInpageText);
                        }
                        // The inner form is also published in the AcroForm default resources under
                        // the same name. This only happens when DR already has an XObject
                        // dictionary; a missing DR only skips the registration.
                        COSDictionary acroformdr = m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSDictionary(COSName.DR);
                        COSDictionary acroformdr_xobject = acroformdr == null ? null : (COSDictionary)acroformdr.getItem(COSName.XOBJECT);
                        if (acroformdr_xobject != null)
                        {
                            acroformdr_xobject.setItem(itemOfSignLists.m_innerFormName, itemOfSignLists.m_innerForm.getCOSObject());
                        }

                        // The new field's first widget becomes the visible annotation, so a
                        // missing widget stops the whole run.
                        aWidget = (PDAnnotationWidget)newField.getWidgets().get(0);
                        if (aWidget == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // The page's annotation list is set back on the page and then gets the
                        // widget. The page dictionary is also flagged as changed, which PDFBox
                        // uses when saving incrementally.
                        List curPageAnnotations = curpage.getAnnotations();
                        curpage.setAnnotations(curPageAnnotations);
                        curPageAnnotations.add(aWidget);
                        curpage.getCOSObject().setNeedToBeUpdated(true);
                        ((PDAnnotation)aWidget).setPage(curpage);

                        // New fields are gathered in the same list read at the start, which is
                        // written back to the AcroForm after the loop.
                        fieldsList.add(newField);
                        if (IsMergeSealSignModel())
                        {
                            // The image bytes for registration come from this entry, or from the
                            // referenced entry when this one has none. They are passed as Base64
                            // together with the image object kept for this entry.
                            string image2 = "";
                            if (itemOfSignLists.m_QxImage == null)
                            {
                                int imageRefIndex = itemOfSignLists.m_imageRefIndex;
                                image2 = Convert.ToBase64String(m_CrossPageSeallists[imageRefIndex].m_QxImage);
                            }
                            else
                            {
                                image2 = Convert.ToBase64String(itemOfSignLists.m_QxImage);
                            }
                            bool isResult = AddMergeSealSignAttrItemByAcrossPageSeal(itemOfSignListsPageIndex, image2, newField, itemOfSignLists.m_pdImage);
                            if (!isResult)
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                                log.Error(m_errorMsg);
                                return false;
                            }
                        }
                    }
                }
                m_doc.getDocumentCatalog().getAcroForm().setFields(fieldsList);
                // Lists with more than 1000 entries get one more forced collection before
                // returning.
                if (signListsItemNum > 1000)
                {
                    GC.Collect();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including the cast and index failures above, is logged and
                // reported as false. Fields already added to pages stay in the document.
                m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess执行失败," + e.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }
    }
}
