/*
 * Adds a signature field on every other page for a cross-page seal, and all of these fields share
 * the signature value of an existing signature field. The last field returned by getCoustomFields
 * is the template, and its V dictionary is copied into a new field for each m_CrossPageSeallists
 * entry whose page differs from pageNum. Each new widget gets a rectangle adjusted for the page
 * rotation. Its appearance is either reused from an earlier entry named by m_imageRefIndex or
 * built as a chain of form XObjects that draws the seal image in Darken blend mode. The widget is
 * then attached to its page, merge-seal attributes are added when that model is on, and the grown
 * field list is written back to the AcroForm.
 */
using java.awt.geom;
using System;
using System.Collections.Generic;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// Returns false after recording m_errorMsg and logging it on any failed check or
        /// exception, and true once all entries are processed. Of its parameters, only pageNum and
        /// image are read.
        /// </summary>
        public bool DoCrossPageSealProcess(int pageNum, int xPos, int yPos, int width, int height, string image)
        {
            try
            {
                //存在私有域的或者未签名的，后续可以以该域是否存在来判断该文档是否为私有情况或者未签名，获取不到则默认会获取首个非签名域，为开辟灵活操作空间
                if (m_doc.getDocumentCatalog().getAcroForm() == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,m_doc.getDocumentCatalog().getAcroForm()==null");
                    log.Error(m_errorMsg);
                    return false;
                }
               
                // The request size passed to getCoustomFields is the batch list count plus the
                // number of existing AcroForm fields.
                var oldList = m_doc.getDocumentCatalog().getAcroForm().getFields();
                var fieldsList = getCoustomFields(m_BathPageSeallists.Count + oldList.size());
                if (fieldsList == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,fieldsList == null");
                    log.Error(m_errorMsg);
                    return false;
                }

                // The template signature field is the last element of the returned list and is
                // cast without a type check, so a non-signature field there raises an exception,
                // which the catch handles.
                int lastIndex = fieldsList.size() - 1;
                HashSet<string> fullSet = new HashSet<string>();
                init_generatePartialName(fullSet);
       
                org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signField = (org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField)fieldsList.get(lastIndex);
                org.apache.pdfbox.cos.COSDictionary sigDictionary = signField.getCOSObject();
                // V is the signature value dictionary; every new field points at this same object,
                // so all the page fragments share one signature. The P and RECT entries are only
                // checked for presence.
                org.apache.pdfbox.cos.COSDictionary signDict = sigDictionary.getCOSDictionary(org.apache.pdfbox.cos.COSName.V);
                org.apache.pdfbox.cos.COSDictionary pageDict = sigDictionary.getCOSDictionary(org.apache.pdfbox.cos.COSName.P);
                org.apache.pdfbox.cos.COSArray pageRectArray = sigDictionary.getCOSArray(org.apache.pdfbox.cos.COSName.RECT);

                if (signField == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }


                if (sigDictionary == null || signDict == null || pageDict == null || pageRectArray == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,signField == null");
                    log.Error(m_errorMsg);
                    return false;
                }

                bool isSuccess;

                // In merge-seal mode the template field's attribute item is built first, from the
                // caller's page and image.
                if (IsMergeSealSignModel())
                {
                    //先构造数据模型,以便获取到校验的字段
                    isSuccess = AddMergeSealSignAttrItemByAcrossPageSeal(pageNum, image, signField,null);
                    if (!isSuccess)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("AddMergeSealSignAttrItem ,aWidget==null");
                        log.Error(m_errorMsg);
                        return false;
                    }
                }

                org.apache.pdfbox.pdmodel.interactive.form.PDAcroForm pdAcroForm = m_doc.getDocumentCatalog().getAcroForm();

                org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField newField = null;
                org.apache.pdfbox.cos.COSDictionary dictionary = null;
                org.apache.pdfbox.pdmodel.PDPage curpage = null;
                org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotationWidget aWidget = null;

                // Entries are processed in list order. An entry that reuses another's appearance
                // reads it from a lower index, so that entry's image branch must already have run.
                int size = m_CrossPageSeallists.Count;
                CrossPageSealItem itemSeal = null;
                int destPageNum = 0;
                for (int i = 0; i < size; i++)
                {
                    // Forces a garbage collection at iterations 0, 499, 998 and so on.
                    if (i % 499 == 0) { System.GC.Collect(); }
                    itemSeal = m_CrossPageSeallists[i];
                    destPageNum = itemSeal.m_pageNum;
                    // Entries on pageNum itself get no new field.
                    if (destPageNum != pageNum)
                    {
                        newField = new org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField(pdAcroForm, 1);
                        if (newField == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,newField==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // Entry page numbers are 1-based; getPage takes a 0-based index.
                        curpage = m_doc.getPage(destPageNum - 1);
                        if (curpage == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess ,curpage==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // fullSet, seeded by init_generatePartialName, is passed so that each
                        // generated partial name differs from names already taken.
                        newField.setPartialName(generatePartialName(fullSet));
                        dictionary = newField.getCOSObject();
                        dictionary.setItem(org.apache.pdfbox.cos.COSName.V, signDict);

                        float H = curpage.getMediaBox().getHeight();
                        int intPageRotation = curpage.getRotation();

                        // affineTransform starts from the values in BmBytes. It is replaced only
                        // for rotations of 90, 180 and 270, and any other rotation value keeps
                        // this starting matrix.
                        byte[] BmBytes = { 1, 0, 0, 1, 0, 0 };
                        AffineTransform affineTransform = new AffineTransform(BmBytes[0], BmBytes[1], BmBytes[2], BmBytes[3], BmBytes[4], BmBytes[5]);
                        // Entry positions are measured from the top of the unrotated view; the
                        // rectangle code below turns them into PDF bottom-up coordinates.
                        float oriX = itemSeal.m_xPos;
                        float oriY = itemSeal.m_yPos;
                        float pageW = curpage.getMediaBox().getWidth();
                        float pageH = curpage.getMediaBox().getHeight();
                        float imageW = itemSeal.m_width;
                        float imageH = itemSeal.m_height;
                        float tmp;
                        switch (intPageRotation)
                        {
                            // Example on a 600x800 page with x=100, y=200, w=50, h=30: oriY =
                            // 800-100-50 = 650, oriX = 200, and the width and height swap to 30
                            // and 50. The matrix maps image corner (50,0) to (50,30) and (0,30) to
                            // (0,0), which rotates the content while keeping it inside the
                            // original 50x30 box.
                            case 90:
                                tmp = oriY;
                                oriY = pageH - oriX - imageW;
                                oriX = tmp;
                                affineTransform = new AffineTransform(0, imageH / imageW, -imageW / imageH, 0, imageW, 0);
                                tmp = imageH;
                                imageH = imageW;
                                imageW = tmp;
                                break;
                            // Same example: oriX = 600-100-50 = 450 and oriY = 800-200-30 = 570.
                            // The matrix maps (x,y) to (w-x, h-y), which turns the image upside
                            // down inside its box.
                            case 180:
                                float tmpOx = pageW - oriX - imageW;
                                float tmpOy = pageH - oriY - imageH;
                                oriX = tmpOx;
                                oriY = tmpOy;
                                affineTransform = new AffineTransform(-1, 0, 0, -1, imageW, imageH);
                                break;
                            // oriX uses imageH before the swap below, so the order of these
                            // statements matters.
                            case 270:
                                tmp = oriX;
                                oriX = pageW - oriY - imageH;
                                oriY = tmp;
                                affineTransform = new AffineTransform(0, -imageH / imageW, imageW / imageH, 0, 0, imageH);
                                tmp = imageH;
                                imageH = imageW;
                                imageW = tmp;
                                break;
                            case 0:
                            default:
                                break;
                        }

                        // The Y values flip from top-down to bottom-up. With no rotation, H=800,
                        // y=200 and h=30 give an upper Y of 600 and a lower Y of 570.
                        org.apache.pdfbox.pdmodel.common.PDRectangle rect2 = new org.apache.pdfbox.pdmodel.common.PDRectangle();
                        rect2.setUpperRightX(oriX + imageW);
                        rect2.setUpperRightY(H - oriY);
                        rect2.setLowerLeftY(H - oriY - imageH);
                        rect2.setLowerLeftX(oriX);

                        dictionary.setItem(org.apache.pdfbox.cos.COSName.RECT, rect2.getCOSObject());
                        // An entry without its own image bytes borrows the appearance dictionary,
                        // inner form, form name and PDImage of the entry at m_imageRefIndex.
                        // Within this method those values are assigned only in the image branch
                        // below.
                        if (itemSeal.m_QxImage == null)
                        {
                            int innerFormIndex = itemSeal.m_imageRefIndex;
                            var innerAppearance = m_CrossPageSeallists[innerFormIndex].m_ap_ref;
                            //因为这些在不同的页面
                            dictionary.setItem(org.apache.pdfbox.cos.COSName.AP, innerAppearance.getCOSObject());
                            itemSeal.m_innerForm = m_CrossPageSeallists[innerFormIndex].m_innerForm;
                            itemSeal.m_innerFormName = m_CrossPageSeallists[innerFormIndex].m_innerFormName;
                            itemSeal.m_pdImage = m_CrossPageSeallists[innerFormIndex].m_pdImage;
                        }
                        else
                        {
                            //暂时单独分开对待，因为 applicable only in conforming file格式必须是pdfbox了//分开了拷贝的印章仍然受父子机制影响               
                            //最外层加邮戳，dest.0.n0.FRM.X
                            org.apache.pdfbox.pdmodel.common.PDStream cosAP = new org.apache.pdfbox.pdmodel.common.PDStream(m_doc);
                            //dest.0.n0.FRM   是innerform resource form
                            org.apache.pdfbox.pdmodel.PDResources  innerResource0 = new org.apache.pdfbox.pdmodel.PDResources();
                            // rectP is the unrotated seal box, 0,0 to m_width,m_height. It is the
                            // BBox of every form built here; rotation is applied only through
                            // imageForm's matrix.
                            org.apache.pdfbox.pdmodel.common.PDRectangle rectP = new org.apache.pdfbox.pdmodel.common.PDRectangle();
                            rectP.setUpperRightX(itemSeal.m_width);
                            rectP.setUpperRightY(itemSeal.m_height);
                            rectP.setLowerLeftY(0);
                            rectP.setLowerLeftX(0);

                            // apxObject is the normal appearance stream. It is written inline
                            // because both its resources and its appearance dictionary are marked
                            // direct.
                            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject apxObject = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(cosAP);
                            innerResource0.getCOSObject().setDirect(true);
                            apxObject.setResources(innerResource0);
                            apxObject.setBBox(rectP);
                            apxObject.setFormType(1);

                            //dest.0.n
                            org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceDictionary pDAppearanceDictionary = new org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceDictionary();
                            // Stored on the entry so that later entries pointing here through
                            // m_imageRefIndex can reuse the same appearance dictionary.
                            itemSeal.m_ap_ref = pDAppearanceDictionary;
                            pDAppearanceDictionary.getCOSObject().setDirect(true);
                            org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceStream pDAppearanceStream = new org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceStream(apxObject.getCOSObject());
                            pDAppearanceDictionary.setNormalAppearance(pDAppearanceStream);

                            dictionary.setItem(org.apache.pdfbox.cos.COSName.AP, pDAppearanceDictionary.getCOSObject());

                            org.apache.pdfbox.pdmodel.common.PDStream innerFormStream = new org.apache.pdfbox.pdmodel.common.PDStream(m_doc);
                            org.apache.pdfbox.pdmodel.PDResources innerResource1 = new org.apache.pdfbox.pdmodel.PDResources();
                            // innerForm stays an indirect object so that both innerResource0 and
                            // the AcroForm DR XObject dictionary can refer to the same stream.
                            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject innerForm = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(innerFormStream);
                            itemSeal.m_innerForm = innerForm;
                            innerForm.setResources(innerResource1);
                            innerForm.setBBox(rectP);
                            innerForm.setFormType(1);
                            innerForm.getCOSObject().setDirect(false);

                            innerResource0.getCOSObject().setDirect(true);
                            // The name returned by add, with the FRM prefix, is what the outer
                            // appearance stream draws, and it is also the key used in DR below.
                            org.apache.pdfbox.cos.COSName refN = innerResource0.add(innerForm, "FRM");
                            itemSeal.m_innerFormName = refN;
                            ////dest.0.n0.n对应源头n0.n0.n2包括图片和darken操作
                            org.apache.pdfbox.pdmodel.common.PDStream formStream2 = new org.apache.pdfbox.pdmodel.common.PDStream(m_doc);
                            org.apache.pdfbox.pdmodel.PDResources imageResources = new org.apache.pdfbox.pdmodel.PDResources();

                            java.io.InputStream pdImageStream = new java.io.ByteArrayInputStream(itemSeal.m_QxImage);
                            javax.imageio.ImageIO.setUseCache(false);
                            // The image bytes are decoded by ImageIO and embedded with
                            // LosslessFactory. Bytes that ImageIO cannot decode make this call
                            // fail, which ends in the catch block.
                            org.apache.pdfbox.pdmodel.graphics.image.PDImageXObject pdImage = org.apache.pdfbox.pdmodel.graphics.image.LosslessFactory.createFromImage(m_doc, javax.imageio.ImageIO.read(pdImageStream));
                            itemSeal.m_pdImage = pdImage;

                            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject imageForm = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(formStream2);
                            //Jar外面用rect2会异常报错，里面用rectP或者rect2都会不同影响，所以保险起见都用内部设置。             
                            imageForm.setBBox(rectP);
                            // The rotation matrix is set on imageForm, the form that draws the
                            // image, and not on the outer appearance.
                            imageForm.setMatrix(affineTransform);
                            imageForm.setResources(imageResources);

                            imageForm.setFormType(1);

                            //不能全部公用固有的同一个对象，否则不能执行 adding resource that already exists,跨页enclosed or copied 就会恰恰如此
                            org.apache.pdfbox.cos.COSDictionary extGStateRes = new org.apache.pdfbox.cos.COSDictionary();
                            // Each field builds its own graphics state dictionary, so no resource
                            // object is shared between copies.
                            extGStateRes.setName(org.apache.pdfbox.cos.COSName.BM, "Darken");//AND Darken ,Multiply ,HardLight , OVerlay
                            org.apache.pdfbox.pdmodel.graphics.state.PDExtendedGraphicsState pdEx = new org.apache.pdfbox.pdmodel.graphics.state.PDExtendedGraphicsState(extGStateRes);
                            imageResources.add(pdEx);
                            imageResources.getCOSObject().setDirect(true);

                            // innerForm's resources hold two forms: n2, which draws the image, and
                            // n0, an empty placeholder form of the same box size.
                            org.apache.pdfbox.cos.COSName imageFormName = org.apache.pdfbox.cos.COSName.getPDFName("n2");
                            innerResource1.put(imageFormName, imageForm);

                            org.apache.pdfbox.cos.COSName imageRef = imageResources.add(pdImage, "img");
                            org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject n0Form = new org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject(m_doc);
                            n0Form.setBBox(rectP);
                            n0Form.setResources(new org.apache.pdfbox.pdmodel.PDResources());
                            n0Form.setFormType(1);

                            innerResource1.put(org.apache.pdfbox.cos.COSName.getPDFName("n0"), n0Form);
                            org.apache.pdfbox.cos.COSArray procSetArray = new org.apache.pdfbox.cos.COSArray();
                            procSetArray.add(org.apache.pdfbox.cos.COSName.getPDFName("PDF"));
                            procSetArray.add(org.apache.pdfbox.cos.COSName.getPDFName("Text"));
                            procSetArray.add(org.apache.pdfbox.cos.COSName.getPDFName("ImageB"));
                            procSetArray.add(org.apache.pdfbox.cos.COSName.getPDFName("ImageC"));
                            procSetArray.add(org.apache.pdfbox.cos.COSName.getPDFName("ImageI"));
                            // The same ProcSet array is set on the page and on each resource
                            // dictionary built for this entry.
                            innerForm.getResources().getCOSObject().setItem(org.apache.pdfbox.cos.COSName.PROC_SET, procSetArray);
                            curpage.getCOSObject().setItem(org.apache.pdfbox.cos.COSName.PROC_SET, procSetArray);
                            innerResource1.getCOSObject().setItem(org.apache.pdfbox.cos.COSName.PROC_SET, procSetArray);
                            imageResources.getCOSObject().setItem(org.apache.pdfbox.cos.COSName.PROC_SET, procSetArray);
                            innerResource0.getCOSObject().setItem(org.apache.pdfbox.cos.COSName.PROC_SET, procSetArray);

                            // Drawing chain: the appearance draws the FRM form, the FRM form draws
                            // n2, and n2 applies gs1, scales the unit image square to m_width by
                            // m_height and draws the image. For example, w=50 and h=30 give "50 0
                            // 0 30 0 0 cm".
                            string cm = "q /gs1 gs " + itemSeal.m_width + " 0 0 " + itemSeal.m_height + " 0 0 cm /" + imageRef.getName() + " Do Q\n";
                            string cm2 = "q 1 0 0 1 0 0 cm /" + refN.getName() + " Do Q\n";
                            string cm3 = "q 1 0 0 1 0 0 cm /" + imageFormName.getName() + " Do Q\n";
                                                
                            // Each command string goes into its own stream: cm2 into the
                            // appearance, cm3 into innerForm and cm into imageForm.
                            appendRawCommands(cosAP.createOutputStream(), cm2);
                            appendRawCommands(innerFormStream.createOutputStream(), cm3);
                            appendRawCommands(formStream2.createOutputStream(), cm);
                        }

                        // When the AcroForm default resources already hold an XObject dictionary,
                        // the entry's inner form is registered there under its resource name.
                        // Without DR or its XObject entry, this step is skipped.
                        org.apache.pdfbox.cos.COSDictionary cosDR = m_doc.getDocumentCatalog().getAcroForm().getCOSObject().getCOSDictionary(org.apache.pdfbox.cos.COSName.DR);
                        org.apache.pdfbox.cos.COSDictionary drForm = cosDR == null ? null : (org.apache.pdfbox.cos.COSDictionary)cosDR.getItem(org.apache.pdfbox.cos.COSName.XOBJECT);
                        if (drForm != null)
                        {
                            //as is existed before 拷贝的是我自定义的干净的结构
                            drForm.setItem(itemSeal.m_innerFormName, itemSeal.m_innerForm.getCOSObject());
                        }
                        // The new signature field is merged with its single widget, so the RECT
                        // and AP written into dictionary above belong to this widget.
                        aWidget = (org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotationWidget)newField.getWidgets().get(0);
                        if (aWidget == null)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("DoBatchSealAllPageSealProcess ,aWidget==null");
                            log.Error(m_errorMsg);
                            return false;
                        }
                        // If the page has no Annots array, the list from getAnnotations is not yet
                        // part of the page. Setting it back first makes the add below land in the
                        // page dictionary.
                        var annotations = curpage.getAnnotations();
                        curpage.setAnnotations(annotations);

                        annotations.add(aWidget);

                        // Marks the page dictionary as changed so that an incremental save writes
                        // it out.
                        curpage.getCOSObject().setNeedToBeUpdated(true);
                        aWidget.setPage(curpage);
                        // New fields are only collected here; the AcroForm sees them when
                        // setFields runs after the loop.
                        fieldsList.add(newField);

                        // An entry that borrows its appearance also takes the Base64 image from
                        // the entry at m_imageRefIndex, so both fragments carry the same seal
                        // image in their attribute item.
                        if (IsMergeSealSignModel())
                        {
                            String innerSealBase64Str = "";
                            if (itemSeal.m_QxImage == null)
                            {
                                int innerFormIdx = itemSeal.m_imageRefIndex;
                                innerSealBase64Str = Convert.ToBase64String(m_CrossPageSeallists[innerFormIdx].m_QxImage);
                            }
                            else
                            {
                                innerSealBase64Str = Convert.ToBase64String(itemSeal.m_QxImage);
                            }

                            // The attribute item uses the entry's own page and the PDImage either
                            // built above or borrowed.
                            isSuccess = AddMergeSealSignAttrItemByAcrossPageSeal(destPageNum, innerSealBase64Str, newField, itemSeal.m_pdImage);
                            if (!isSuccess)
                            {
                                m_errorMsg = FormatErrorMsg.ErrorMsg("getPDImageXObjectImageHash ,aWidget==null");
                                log.Error(m_errorMsg);
                                return false;
                            }
                        }
                    }
                }
                //注意添加顺序，生成顺序 配合dictno1 模式或 getCOSObject模式，都可以满足
                m_doc.getDocumentCatalog().getAcroForm().setFields(fieldsList);
                // A final collection runs only for lists longer than 1000 entries.
                if (size > 1000)
                {
                    System.GC.Collect();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception from PDFBox, ImageIO or a cast is turned into a false result, and
                // the exception message goes into m_errorMsg.
                m_errorMsg = FormatErrorMsg.ErrorMsg("DoCrossPageSealProcess执行失败," + e.Message);
                log.Error(m_errorMsg);
                return false;
            }
        }
    }
}
