/*
 * Stamps a seal image across several pages of the loaded PDF in m_doc and then signs it once
 * through SealPosition. There are two modes. In the seam-seal mode, one seal picture is cut into
 * slices placed at the right edge of consecutive pages. In the batch mode, the same picture is
 * repeated on every page of a range. The "AllPage" variants only build a list of per-page items in
 * shared fields (m_CrossPageSeallists, m_BathPageSeallists) and raise a flag around a single
 * SealPosition call. The "OnePage" variants draw the images into m_doc themselves, save and reload
 * the document, and then sign the start or end page. Failures return -1, or -2 when no file is
 * loaded, and leave their text in m_errorMsg; the file also holds page-width, certificate-type,
 * signature-field and standalone image helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

using java.awt.geom;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.graphics.image;
using System.Security.Cryptography;
using ThoughtWorks.QRCode.Codec;
using ThoughtWorks.QRCode.Codec.Data;
using System.Drawing.Imaging;
using log4net;
using log4net.Config;


namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator,IObjectSafety
    {
        #region 多页签章，骑缝章
        /// <summary>
        /// 跨页签章，骑缝章，拆分印章图片(按每页补充签)
        /// </summary>
        /// <param name="savePath">签名保存路径</param>
        /// <param name="startPageNumber">签章起始页码</param>
        /// <param name="endPageNumber">签章结束页码</param>
        /// <param name="xPos">签章左下角坐标x</param>
        /// <param name="yPos">签章左下角坐标y</param>
        /// <param name="signaturePageNumber">数字签章的页码</param>
        /// <param name="sealImageBase64">骑缝章的完整印章图片</param>
        /// <param name="originalSignatureWidth">骑缝章的印章宽度</param> 
        /// <param name="originalSignatureHeight">骑缝章的印章高度</param>
        /// <returns>0成功，-1失败</returns>
        internal int AcrossPageAllPageSeal(string savePath, int startPageNumber, int endPageNumber, int xPos,
                                                     int yPos, int signaturePageNumber, string sealImageBase64,
                                                     int originalSignatureWidth, int originalSignatureHeight)
        {
            // The try exists only for the finally below, which clears the shared seal list and
            // drops the seam flag even if slicing or signing throws.
            try
            {
                log.Info("骑缝章执行开始");
                // Clearing first makes sure no items left over from an earlier call get signed
                // together with this one.
                m_CrossPageSeallists.Clear();
                // GetTotalMemory returns bytes, so dividing by 1024 gives KB; 512000 KB is the 500
                // MB threshold named in the comment.
                if (System.GC.GetTotalMemory(false) / (1024) > 512000)//已使用内存数超过500MB
                {
                    System.GC.Collect();
                }
                m_signaturedPDFpath = savePath;
               
                string firstPage = "";
                float firstWidth = (float)0.0f;
                string secondPage = "";
                string lastPage = "";
                float lastWidth = (float)0.0f;
                int per = 0;

                MemoryStream ms = new MemoryStream(System.Convert.FromBase64String(sealImageBase64));
                Image image = Image.FromStream(ms);
                // Number of pages the seal spans, both ends included; for example, pages 3 to 7
                // give 5.
                int partCount = endPageNumber - startPageNumber + 1;
                Bitmap bi1 = new Bitmap(image);
                // A width or height of -1 means "use the image's own pixel size", so a caller can
                // pass -1 to keep the seal at its natural dimensions.
                if (originalSignatureWidth == -1)
                {
                    originalSignatureWidth = bi1.Width;
                }
                if (originalSignatureHeight == -1)
                {
                    originalSignatureHeight = bi1.Height;
                }

                // With exactly two pages, the seal is cut in half and each end page gets 50% of
                // the width; the middle slice stays empty because no middle pages exist.
                if (partCount == 2)
                {
                    firstPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.0f, (float)0.5f));// 截取2份
                    firstWidth = originalSignatureWidth * 0.5f;
                    lastPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.5f, (float)1.0f));
                    lastWidth = originalSignatureWidth * 0.5f;
                    per = (int)(originalSignatureWidth * 0.5f);
                }
                // For 3 to 10 pages, the end pages keep 30% each and the middle 40% is shared
                // among the inner pages. For example, a 200-wide seal over 5 pages gives end
                // slices of 60 and per = (int)80 / 3 = 26 for each of the 3 inner pages.
                if ((partCount > 2) && (partCount <= 10))
                {
                    firstPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.0f, (float)0.3f));// 截取3份至10分之1份
                    firstWidth = originalSignatureWidth * 0.3f;                                    //骑缝章实际印章宽度(中间部分保留与原有一致宽度)
                    secondPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.3f, (float)0.7f));
                    lastPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.7f, (float)1.0f));
                    lastWidth = originalSignatureWidth * 0.3f;
                    per = (int)(originalSignatureWidth * 0.4f) / (partCount - 2);
                }
                // Above 10 pages, the ends shrink to 20% so the middle 60% has more room. For
                // example, 200 wide over 12 pages gives ends of 40 and per = 120 / 10 = 12.
                if (partCount > 10)
                {
                    firstPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.0f, (float)0.2f));// 截取10以上分之1份
                    firstWidth = originalSignatureWidth * 0.2f;
                    secondPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.2f, (float)0.8f));
                    lastPage = BMPToBase64(GetPercentageImageRec(bi1, (float)0.8f, (float)1.0f));
                    lastWidth = originalSignatureWidth * 0.2f;
                    per = (int)(originalSignatureWidth * 0.6f) / (partCount - 2);
                }

                int pageWidth = 0;
                int ret = 0;

                // Every slice is right-aligned: x is the visible page width minus the slice width,
                // so a 60-wide slice on a 595-wide page starts at 535.
                pageWidth = GetRolPageWidth(startPageNumber);

                CrossPageSealItem item = new CrossPageSealItem();
                item.m_pageNum = startPageNumber;
                item.m_xPos = pageWidth - (int)firstWidth;
                item.m_yPos = yPos;
                item.m_width = (int)firstWidth;
                item.m_height = originalSignatureHeight;
                item.m_QxImage = System.Convert.FromBase64String(firstPage);
                // The start-page item goes into the list first; the end-page item is built now but
                // appended only after the middle pages, so the list stays in page order.
                m_CrossPageSeallists.Add(item);

                pageWidth = GetRolPageWidth(endPageNumber);
                CrossPageSealItem item1 = new CrossPageSealItem();
                item1.m_pageNum = endPageNumber;
                item1.m_xPos = pageWidth - (int)lastWidth;
                item1.m_yPos = yPos;
                item1.m_width = (int)lastWidth;
                item1.m_height = originalSignatureHeight;
                item1.m_QxImage = System.Convert.FromBase64String(lastPage);

                CrossPageSealItem item2 = null;
                int imageRefIndex = 0;// 名称数组的下标序号
                if (partCount > 2)
                {
                    // GetImagePartition receives the middle slice and the number of inner pages;
                    // the pieces it returns are handed out to the inner pages in order.
                    Image[] imageArray = GetImagePartition(partCount - 2, secondPage);
                    // A configured minimum width above 5 raises a too-narrow per-page slice, and 5
                    // is always the floor. For example, 40 inner pages of a 200-wide seal compute
                    // per = 120 / 38 = 3, which becomes 5 or the configured minimum.
                    if (m_acrossPageMinWidth > 5 && per < m_acrossPageMinWidth)
                    {
                        per = m_acrossPageMinWidth;
                    }
                    if (per < 5)//每页印章宽度至少为5,否则添加的印章会不明显
                    {
                        per = 5;
                    }
                    int sArrayItem = 0;
                    for (int i = startPageNumber + 1; i < endPageNumber; i++)
                    {
                        pageWidth = GetRolPageWidth(i);
                        item2 = new CrossPageSealItem();
                        item2.m_pageNum = i;
                        item2.m_xPos = pageWidth - per;
                        item2.m_yPos = yPos;
                        item2.m_width = (int)per;
                        item2.m_height = originalSignatureHeight;
                        // Inner pages beyond the number of pieces carry no image bytes of their
                        // own; they get m_imageRefIndex instead. For example, with 3 pieces, page
                        // 5 gives ((5-1) % 3) + 1 = 2.
                        if (sArrayItem < imageArray.Length)
                        {
                            item2.m_QxImage = BMPToByte((Bitmap)imageArray[sArrayItem]);
                        }
                        else
                        {
                            imageRefIndex = ((i - 1) % (imageArray.Length)) + 1;
                            item2.m_imageRefIndex = imageRefIndex;
                        }
                        m_CrossPageSeallists.Add(item2);
                        sArrayItem++;
                    }
                }

                // The end-page item is added last, after all inner pages.
                m_CrossPageSeallists.Add(item1);



                //调用
                m_bCrossAllPageSeal = true;//执行盖骑缝章
                ret = SealPosition(savePath, item.m_pageNum, item.m_xPos, item.m_yPos, item.m_width, item.m_height, "", System.Convert.ToBase64String(item.m_QxImage));
                m_bCrossAllPageSeal = false;



                // The list is cleared right after the call so the items cannot leak into a later
                // SealPosition.
                m_CrossPageSeallists.Clear();
                if (ret != 0)
                {

                    // The generic error prefix is stripped from the inner message before
                    // rewrapping, so the prefix does not appear twice.
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章失败," + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(),""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                log.Info("骑缝章(每页签)，执行结束！");
                return 0;
            }
            finally
            {
                m_CrossPageSeallists.Clear();
                m_bCrossAllPageSeal = false;
            }
        }

        /// <summary>
        /// 跨页签章，骑缝章，拆分印章图片(每页加盖)
        /// </summary>
        /// <param name="savePath">签名保存路径</param>
        /// <param name="startPageNumber">签章起始页码</param>
        /// <param name="endPageNumber">签章结束页码</param>
        /// <param name="xPos">签章左下角坐标x</param>
        /// <param name="yPos">签章左下角坐标y</param>
        /// <param name="signaturePageNumber">数字签章的页码</param>
        /// <param name="sealImageBase64">骑缝章的完整印章图片</param>
        /// <param name="originalSignatureWidth">骑缝章的印章宽度</param> 
        /// <param name="originalSignatureHeight">骑缝章的印章高度</param>
        /// <returns>0成功，-1失败</returns>
        internal int AcrossPageOnePageSeal(string savePath, int startPageNumber, int endPageNumber, int xPos, 
                                                     int yPos, int signaturePageNumber, string sealImageBase64,
                                                     int originalSignatureWidth, int originalSignatureHeight)
        {
            // Unlike AcrossPageAllPageSeal, this variant draws every slice into m_doc directly and
            // signs only afterwards.
            log.Info("骑缝章执行开始");

            // An encrypted document is refused before any image is drawn.
            if (m_doc.isEncrypted())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("当前文件已加密，不能盖骑缝章！");
                log.Error(m_errorMsg);
                return -1;
            }


            string firstPage = "";
            float firstWidth = (float)0.0f;
            string secondPage = "";
            string lastPage = "";
            float lastWidth = (float)0.0f;
            int per = 0;

            MemoryStream ms = new MemoryStream(System.Convert.FromBase64String(sealImageBase64));
            Image image = Image.FromStream(ms);
            // The slicing rules match AcrossPageAllPageSeal: halves for 2 pages, 30/40/30 for 3 to
            // 10 pages, and 20/60/20 above 10. Here a fresh Bitmap is made from the image for each
            // slice.
            int partCount = endPageNumber - startPageNumber + 1;
            if (partCount == 2)
            {
                firstPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.0f, (float)0.5f));// 截取2份
                firstWidth = originalSignatureWidth * 0.5f;
                lastPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.5f, (float)1.0f));
                lastWidth = originalSignatureWidth * 0.5f;
                per = (int)(originalSignatureWidth * 0.5f);
            }
            if ((partCount > 2) && (partCount <= 10))
            {
                firstPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.0f, (float)0.3f));// 截取3份至10分之1份
                firstWidth = originalSignatureWidth * 0.3f;//骑缝章实际印章宽度(中间部分保留与原有一致宽度)
                secondPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.3f, (float)0.7f));
                lastPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.7f, (float)1.0f));
                lastWidth = originalSignatureWidth * 0.3f;
                per = (int)(originalSignatureWidth * 0.4f) / (partCount - 2);
            }
            if (partCount > 10)
            {
                firstPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.0f, (float)0.2f));// 截取10以上分之1份
                firstWidth = originalSignatureWidth * 0.2f;
                secondPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.2f, (float)0.8f));
                lastPage = BMPToBase64(GetPercentageImageRec(new Bitmap(image), (float)0.8f, (float)1.0f));
                lastWidth = originalSignatureWidth * 0.2f;
                per = (int)(originalSignatureWidth * 0.6f) / (partCount - 2);
            }

            int pageWidth = 0;
            bool rol = false;
            // The page that will carry the digital signature is skipped here; it receives its
            // slice later through SealPosition, so it is not stamped twice.
            if (signaturePageNumber != startPageNumber)
            {
                //添加骑缝,start page
                pageWidth = GetRolPageWidth(startPageNumber);
                // docAddImageFromBase64 takes a zero-based page index, hence startPageNumber - 1;
                // x is again right-aligned to the rotation-aware page width.
                rol = docAddImageFromBase64(ref m_doc, firstPage, startPageNumber - 1, pageWidth - (int)firstWidth, yPos, (int)firstWidth, originalSignatureHeight);
                if (rol == false)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + startPageNumber);
                    log.Error(m_errorMsg);
                    return -1;
                }
            }
            if (signaturePageNumber != endPageNumber)
            {
                //添加骑缝,last page
                pageWidth = GetRolPageWidth(endPageNumber);
                rol = docAddImageFromBase64(ref m_doc, lastPage, endPageNumber - 1, pageWidth - (int)lastWidth, yPos, (int)lastWidth, originalSignatureHeight);
                if (rol == false)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + endPageNumber + "，原因:" + m_errorMsg.Replace("WELTANO_",""));
                    log.Error(m_errorMsg);
                    return -1;
                }
            }
            if (partCount > 2)
            {
                Image[] imageArray = GetImagePartition(partCount - 2, secondPage);
                int arrayLen = partCount - 2;
                // Each inner page must have its own piece here; a shorter partition aborts before
                // any inner page is touched, with the end pages already stamped into m_doc.
                if (imageArray.Length < arrayLen)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,分割印章失败！");
                    log.Error(m_errorMsg);
                    return -1;
                }
                if (m_acrossPageMinWidth > 5 && per < m_acrossPageMinWidth)
                {
                    per = m_acrossPageMinWidth;
                }
                if (per < 5)//每页印章宽度至少为5,否则添加的印章会不明显
                {
                    per = 5;
                }
                int sArrayItem = 0;
                // A middle page equal to signaturePageNumber gets no slice, and sArrayItem
                // advances only on stamped pages, so the pieces stay contiguous.
                for (int i = startPageNumber + 1; i < endPageNumber; i++)
                {
                    if (i != signaturePageNumber)
                    {
                        pageWidth = GetRolPageWidth(i);
                        rol = docAddImageFromBase64(ref m_doc, BMPToBase64((Bitmap)imageArray[sArrayItem]), i - 1, pageWidth - per, yPos, (int)per, originalSignatureHeight);
                        sArrayItem++;
                        if (rol == false)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + i + ",原因:" + m_errorMsg.Replace("WELTANO_", ""));
                            log.Error(m_errorMsg);
                            return -1;
                        }
                    }
                    
                }
            }

            string temPath = "";

            // Above 256000 KB of managed memory, the stamped document is written to a temp file
            // and reloaded from disk; below that, it is round-tripped through a byte array in
            // memory.
            if (System.GC.GetTotalMemory(false) / (1024) > 256000)//已使用内存数超过256MB
            {
                System.GC.Collect();

                temPath = Path.GetTempPath() + "{17FE8AF4-8B93-4946-AC73-F441BB334899}\\";
                if (!Directory.Exists(temPath))
                {
                    Directory.CreateDirectory(temPath);
                }
                //生成临时文件
                do
                {
                    temPath = temPath + Path.GetRandomFileName() + ".pdf";
                }
                while (File.Exists(temPath));

                java.io.File tempFile = new java.io.File(temPath);
                m_doc.save(new global::java.io.FileOutputStream(tempFile));
                // The reload replaces m_doc with a fresh copy that already contains the drawn
                // slices; m_fileAccessPwd is reused because the file is reopened from disk.
                LoadDocumnetFromFilePath(temPath, m_fileAccessPwd);
            }
            else
            {
                global::java.io.ByteArrayOutputStream mstream = new global::java.io.ByteArrayOutputStream();
                m_doc.save(mstream);
                LoadDocumnetFromBytes(mstream.toByteArray(),"");
                mstream.close();
                mstream = null;
            }

            //add sign
            if (m_acorssPageSealSignatureEnable == false)
            {
                m_doc.save(savePath);
                log.Info("骑缝章，无数字签名执行结束！");
                return 0;
            }
            else
            {
                // Only a start or end page can receive the signature here; if signaturePageNumber
                // is an inner page, no SealPosition call is made, and that page got no slice
                // either.
                if (signaturePageNumber == startPageNumber)
                {
                    pageWidth = GetRolPageWidth(signaturePageNumber);
                    int result = SealPosition(savePath, signaturePageNumber, pageWidth - (int)firstWidth, yPos, (int)firstWidth, originalSignatureHeight, "", firstPage);
                    if (result != 0)
                    {
                        m_errorMsg = "骑缝章签章在第" + signaturePageNumber + "页失败," + m_errorMsg;
                        log.Error(m_errorMsg);
                        return -1;
                    }
                }
                if (signaturePageNumber == endPageNumber)
                {
                    pageWidth = GetRolPageWidth(signaturePageNumber);
                    int result = SealPosition(savePath, signaturePageNumber, pageWidth - (int)lastWidth, yPos, (int)lastWidth, originalSignatureHeight, "", lastPage);
                    if (result != 0)
                    {
                        m_errorMsg = "骑缝章签章在第" + signaturePageNumber + "页失败," + m_errorMsg;
                        log.Error(m_errorMsg);
                        return -1;
                    }
                }
                log.Info("骑缝章，执行结束！");


                //删除临时文件
                try
                {
                    if (!string.IsNullOrEmpty(temPath))
                    {
                        File.Delete(temPath);
                    }
                }
                catch (Exception exp)
                {
                    log.Error("骑缝章，删除临时文件出错," + exp.Message);
                }
                return 0;
            }
        }

        /// <summary>
        /// 获取从左向右流向的页面宽度
        /// </summary>
        /// <param name="pageNum"></param>
        /// <returns></returns>
        private int GetRolPageWidth(int pageNum)
        {
            if (pageNum < 1)
            {
                throw new Exception("WELTANO:读取页面宽度，页码不可小于1。");
            }
            // getPage takes a zero-based index, hence pageNum - 1.
            int rotation = m_doc.getPage(pageNum - 1).getRotation();
            int pageWidth;
            if (rotation == 90 || rotation == 270)
            {
                pageWidth = (int)GetPageHeight(pageNum);
            }
            else
            {
                pageWidth = (int)GetPageWidth(pageNum);
            }
            return pageWidth;
        }
        #endregion

        #region 多页签章
        /// <summary>
        /// 手写批量签章
        /// </summary>
        /// <param name="savePath">文件保存位置</param>
        /// <param name="startPage">批量签章开始页</param>
        /// <param name="endPage">批量签章结束页</param>
        /// <param name="signaturePage">添加数字签章的页</param>
        /// <param name="xPos">签章印章位置横坐标</param>
        /// <param name="yPos">签章印章位置纵坐标</param>
        /// <param name="width">印章宽度</param>
        /// <param name="height">印章高度</param>
        /// <param name="text">签字画板的文字</param>
        /// <returns></returns>
        public int BatchSign(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string text)
        {
            // BatchSign is the handwriting entry point: it builds an image of the given size with
            // makeBankImage, sets the pad text, and delegates to the range BatchSeal.
            log.Info("BatchSign,开始执行");
            if (System.GC.GetTotalMemory(false) / (1024) > 512000)//已使用内存数超过500MB
            {
                System.GC.Collect();
            }

            // The result of any earlier signing is dropped, and a Signed status is moved back to
            // Loaded, so this call starts from the loaded document.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = savePath;

            // An existing target file is refused rather than overwritten; an empty savePath skips
            // this check.
            if (savePath.Length > 0 && File.Exists(savePath) == true)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("BatchSign,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            log.Info("BatchSign,makeBankImage开始");
            string img = makeBankImage(width, height);
            log.Info("BatchSign,makeBankImage结束");

            // An empty text is replaced by a single space; the text is reset to empty afterwards,
            // both after the call and in the finally.
            if (text.Length > 0)
                SetCustText(text);
            else
                SetCustText(" ");
            try
            {
                log.Info("BatchSign,调用BatchSign开始");
                log.Info("入参:" + savePath + "\t" + startPage + "\t" + endPage + "\t" + signaturePage + "\t" + xPos + "\t" + yPos + "\t" + width + "\t" + height + "\t" + img);
                // Exceptions from the whole batch are caught below and turned into -1 with the
                // message stored in m_errorMsg.
                int ret = BatchSeal(savePath, startPage, endPage, signaturePage, xPos, yPos, width, height, img);
                SetCustText("");
                log.Info("BatchSign,调用BatchSign结束");
                return ret;
            }
            catch (Exception exp)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(exp.Message);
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
        /// 从开始页到尾页，按照数字签章的印章图加一定的x，y偏移值加盖图片
        /// 特别适用于:并排两个或多个印章之间的计算
        /// </summary>
        /// <param name="savePath">数字签章保存路径</param>
        /// <param name="startPage">多页签章的起始页码</param>
        /// <param name="endPage">多页签章的结束页码</param>
        /// <param name="signaturePage">数字签章的页码</param>
        /// <param name="xPos">横坐标需要加的偏移量</param>
        /// <param name="yPos">纵坐标需要加的偏移量</param>
        /// <param name="width">印章宽度</param>
        /// <param name="height">印章高度</param>
        /// <param name="image">印章的图片base64流</param>
        /// <returns></returns>
        public int BatchSeal(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string image)
        {
            //此if后的GetPagesCount不要乱移动,建议在此if后增加if判断
            if (endPage == -1)
            {
                // -1 means "last page" for both endPage and signaturePage. For example, with a
                // 10-page document, start 3, end -1 and signature -1 become the range 3 to 10,
                // signed on page 10.
                endPage = GetPagesCount();
            }
            if (signaturePage == -1)
            {
                signaturePage = GetPagesCount();
            }

            // The checks run in a fixed order and stop at the first failure; an unloaded file
            // returns -2, and every other failure returns -1.
            if (startPage <= 0 || endPage <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章页码范围设置，页码要求大于0。");
                log.Error(m_errorMsg);
                return -1;
            }
            if (endPage - startPage == 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，要求设置文档页数超过1页。");
                log.Error(m_errorMsg);
                return -1;
            }
            if (startPage > endPage)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章页码范围设置，结束页码必须大于开始页码!");
                log.Error(m_errorMsg);
                return -1;
            }
            // The signature page must be the first or last page of the range; any inner page is
            // rejected.
            if (signaturePage != startPage && signaturePage != endPage)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，电子签章页码不在批量页码范围。");
                log.Error(m_errorMsg);
                return -1;
            }
            if (endPage > GetPagesCount())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，结束页码超出文档总页数。");
                log.Error(m_errorMsg);
                return -1;
            }
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            if (string.IsNullOrEmpty(savePath) == false && File.Exists(savePath) == true)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，保存的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }
            if (GetPagesCount() <= 1)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，文档页数要求大于1。");
                log.Error(m_errorMsg);
                return -1;
            }
            // This overload always routes to BatchSealAllPageSeal, the list-and-flag variant.
            int ret = BatchSealAllPageSeal(savePath, startPage, endPage, signaturePage, xPos, yPos, width, height, image);
            return ret;
        }


        /// <summary>
        /// 手写批量签章,单页在此页码数组之外,页码数组需连续且最少2页,否则不可执行
        /// </summary>
        /// <param name="savePath"></param>
        /// <param name="pages"></param>
        /// <param name="signaturePage"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        public int BatchSeal(string savePath, int[] pages, int signaturePage, int xPos, int yPos, int width, int height, string image)
        {
            // Takes an explicit page list instead of a range; the signature page must be its first
            // or last element.
            if (pages.Length==0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章页码数组为0");
                log.Error(m_errorMsg);
                return -1;
            }
            if (signaturePage != pages[0] && signaturePage != pages.Last())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，电子签章页码不在批量页码数组范围。");
                log.Error(m_errorMsg);
                return -1;
            }
            if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，源文件未加载成功!");
                log.Error(m_errorMsg);
                return -2;
            }

            if (string.IsNullOrEmpty(savePath) == false && File.Exists(savePath) == true)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，保存的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }
            if (GetPagesCount() <= 1)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章，文档页数要求大于1。");
                log.Error(m_errorMsg);
                return -1;
            }
           
            if (System.GC.GetTotalMemory(false) / (1024) > 512000)//已使用内存数超过500MB
            {
                System.GC.Collect();
            }
            try
            {
                //批量印章添加 
                m_BathPageSeallists = new List<CrossPageSealItem>();
                CrossPageSealItem item = null;
                string sessionId = Guid.NewGuid().ToString();

                int len = pages.Length;
                // Builds one item per listed page. The signature page's item is inserted at index
                // 0 and the others are appended in array order. For example, pages {4,5,6} with
                // signature 6 give [6,4,5].
                for (int i = 0; i < len; i++)
                {
                    item = new CrossPageSealItem();
                    item.m_width = width;
                    item.m_height = height;
                    item.m_xPos = xPos;
                    item.m_yPos = yPos;
                    item.m_QxImage = null;
                    item.m_pageNum = pages[i];
                    m_BathPageSeallists.Insert(pages[i] == signaturePage ? 0 : m_BathPageSeallists.Count, item);
                }

                //调用
                m_bUseBatchSealAllPageSeal = true;//执行批量盖章
                int ret = SealPosition(savePath, signaturePage, xPos, yPos, width, height, "", image);
                m_bUseBatchSealAllPageSeal = false;

                if (ret != 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章失败," + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(), ""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                log.Info("多页签章，BatchSealAllPageSeal执行结束");
            }
            finally
            {
                m_bUseBatchSealAllPageSeal = false;
            }
            return 0;
        }

        /// <summary>
        /// Fills m_BathPageSeallists with identical items for every page from startPage to endPage,
        /// each with the same position and size and no image bytes of its own. It then signs once
        /// on signaturePage with the flag raised. For example, range 2 to 5 with signature 5 gives
        /// the list order [5,2,3,4].
        /// </summary>
        internal int BatchSealAllPageSeal(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string image)
        {
            log.Info("多页签章，BatchSealAllPageSeal执行开始");
            if (System.GC.GetTotalMemory(false) / (1024) > 512000)//已使用内存数超过500MB
            {
                System.GC.Collect();
            }
            try
            {
                //批量印章添加 
                m_BathPageSeallists = new List<CrossPageSealItem>();
                CrossPageSealItem item = null;
                string sessionId = Guid.NewGuid().ToString();
                for (int i = startPage; i <= endPage; i++)
                {
                    item = new CrossPageSealItem();
                    item.m_width = width;
                    item.m_height = height;
                    item.m_xPos = xPos;
                    item.m_yPos = yPos;
                    item.m_QxImage = null;
                    item.m_pageNum = i;
                    m_BathPageSeallists.Insert(i == signaturePage ? 0 : m_BathPageSeallists.Count, item);
                }

                //调用
                m_bUseBatchSealAllPageSeal = true;//执行批量盖章
                // The image and coordinates passed here belong to the signature page; the other
                // pages reuse the same values through their list items.
                int ret = SealPosition(savePath, signaturePage, xPos, yPos, width, height, "", image);
                m_bUseBatchSealAllPageSeal = false;

                if (ret != 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章失败," + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(), ""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                log.Info("多页签章，BatchSealAllPageSeal执行结束");
            }
            finally
            {
                m_bUseBatchSealAllPageSeal = false;
            }
            return 0;
        }

        /// <summary>
        /// Draws the image on every page of the range except the signature page, directly into
        /// m_doc, then optionally reloads and signs only signaturePage. The loop index is
        /// zero-based, so page n is index n - 1.
        /// </summary>
        internal int BatchSealOnePageSeal(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string image)
        {
            log.Info("多页签章，BatchSealOnePageSeal执行开始");
            if (System.GC.GetTotalMemory(false) / (1024) > 512000)//已使用内存数超过500MB
            {
                System.GC.Collect();
            }
            m_signaturedPDFpath = savePath;
            {
                bool rol = false;
                for (int i = startPage - 1; i < endPage; i++)
                {
                    if (i != signaturePage - 1)
                    {
                        rol = docAddImageFromBase64(ref m_doc, image, i, xPos, yPos, width, height);
                        if (rol == false)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章在" + (i + 1) + "页添加印章失败，" + m_errorMsg.Replace("WELTANO_",""));
                            log.Error(m_errorMsg);
                            return -1;
                        }
                    }
                }
            }
            // When batch signing is disabled, the stamped document is saved to savePath and the
            // method ends without a signature.
            if (m_batchSealSignatureEnable == false)
            {
                m_doc.save(savePath);
                log.Info("多页签章BatchSealOnePageSeal无数字签名执行结束。");
                return 0;
            }
            {
                string temPath = "";
                // The same memory-dependent reload as in AcrossPageOnePageSeal: a temp file above
                // 256000 KB, otherwise an in-memory byte array.
                if (System.GC.GetTotalMemory(false) / (1024) > 256000)//已使用内存数超过256MB
                {
                    System.GC.Collect();
                    temPath = Path.GetTempPath() + "{17FE8AF4-8B93-4946-AC73-F441BB334899}\\";
                    if (!Directory.Exists(temPath))
                    {
                        Directory.CreateDirectory(temPath);
                    }
                    //生成临时文件
                    do
                    {
                        temPath = temPath + Path.GetRandomFileName() + ".pdf";
                    }
                    while (File.Exists(temPath));

                    java.io.File tempFile = new java.io.File(temPath);
                    m_doc.save(new java.io.FileOutputStream(tempFile));
                    LoadDocumnetFromFilePath(temPath,m_fileAccessPwd);
                }
                else
                {
                    global::java.io.ByteArrayOutputStream mstream = new global::java.io.ByteArrayOutputStream();
                    m_doc.save(mstream);
                    LoadDocumnetFromBytes(mstream.toByteArray(),"");
                    mstream.close();
                    mstream = null;
                }
               
                // The signature page receives its image here, so it ends up with the same seal as
                // the stamped pages, plus the digital signature.
                int ret = SealPosition(savePath, signaturePage, xPos, yPos, width, height, "", image);
                if (ret != 0)
                {
                    m_errorMsg = "多页签章在第" + signaturePage + "页签章失败," + m_errorMsg.Replace("WELTANO_","");
                    log.Error(m_errorMsg);
                    return -1;

                }

                //删除临时文件
                try
                {
                    if (!string.IsNullOrEmpty(temPath))
                    {
                        File.Delete(temPath);
                    }
                }
                catch (Exception exp)
                {
                    log.Error("多页签章，删除临时文件出错," + exp.Message);
                }
                log.Info("多页签章BatchSealOnePageSeal执行结束。");
                return 0;
            }
        }

        #endregion



        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <returns></returns>
        public string GetErrorMsg()
        {
            return m_errorMsg;
        }

        /// <summary>
        /// 设置允许签名时可用的证书类型
        /// </summary>
        /// <param name="allowCertType"></param>
        public void SetAllowCertType(string allowCertType)
        {
            m_setAllowCertType = true;
            if (string.IsNullOrEmpty(allowCertType))
            {
                return;//为空则返回，不设置证书可用类型
            }

            // Encoding.Default uses the system's current ANSI code page, so the bytes handed to
            // WeltanoPKICertSetAllowCertType depend on the machine's locale.
            byte[] bAllowCertType = Encoding.Default.GetBytes(allowCertType);
            WeltanoPKICertSetAllowCertType(bAllowCertType);
        }

        /// <summary>
        /// Returns a new, empty PDSignature attached as the V value of the named signature field
        /// when that field exists and is unsigned. It returns null when the document has no
        /// AcroForm, no such field exists, or the field already holds a signature.
        /// </summary>
        private org.apache.pdfbox.pdmodel.interactive.digitalsignature.PDSignature findExistingSignature(org.apache.pdfbox.pdmodel.PDDocument doc, string sigFieldName)
        {
            org.apache.pdfbox.pdmodel.interactive.digitalsignature.PDSignature signature = null;
            org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signatureField;
            org.apache.pdfbox.pdmodel.interactive.form.PDAcroForm acroForm = doc.getDocumentCatalog().getAcroForm();
            if (acroForm != null)
            {
                signatureField = (org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField)acroForm.getField(sigFieldName);
                if (signatureField != null)
                {
                    // retrieve signature dictionary
                    signature = signatureField.getSignature();
                    if (signature == null)
                    {
                        signature = new org.apache.pdfbox.pdmodel.interactive.digitalsignature.PDSignature();
                        signatureField.getCOSObject().setItem(org.apache.pdfbox.cos.COSName.V, signature);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return signature;
        }

        #region IObjectSafety 成员

        /// <summary>
        /// Reports the CALLER flag as supported and the DATA flag as enabled, whatever riid is
        /// asked about.
        /// </summary>
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = (int)ObjectSafeEnum.INTERFACESAFE_FOR_UNTRUSTED_CALLER;// INTERFACESAFE_FOR_UNTRUSTED_CALLER
            pdwEnabledOptions = (int)ObjectSafeEnum.INTERFACESAFE_FOR_UNTRUSTED_DATA;//INTERFACESAFE_FOR_UNTRUSTED_DATA
        }

        /// <summary>
        /// The options a container tries to set are accepted and have no effect.
        /// </summary>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }
        /// <summary>
        /// Bit-flag values combined in the IObjectSafety option masks.
        /// </summary>
        enum ObjectSafeEnum
        {
            NONE = 0x00000000,//是指接口对于它们要求所在区域没有任何限制
            /// <summary>
            /// 此标记指示控件满足IObjectSafety::SetInterfaceSafetyOptions中的语义
            /// 当此位与INTERFACESAFE_FOR_UNTRUSTED_数据一起设置时，
            /// 表示支持为非受信任内容初始化。这个标志隐含如下限制：
            /// 对象执行IPersistMoniker接口的BindToObject方法脚本可以设置任意控件属性，但是不执行与控件属性值无关的操作。
            /// </summary>
            INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,//使用调用方属性的接口在进行方法调用时使用调用方“陌生的调用方”属性
            /// <summary>
            /// 此标记指示控件满足IObjectSafety::SetInterfaceSafetyOptions中的语义
            /// 当此位与INTERFACESAFE_FOR_UNTRUSTED_CALLER一起设置时，表示支持为非受信任内容初始化。
            /// 这个标志隐含如下限制：对象执行IPersistPropertyBag，IPersistStreamInit或IPersistStream的Load方法/
            /// 脚本可以为任意控件属性设置任意值，但是不执行与控件属性值无关的操作。
            /// 这个标志中可以与接口相关联，它们应当谨慎地设置。
            /// </summary>
            INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,//按接口条件
            INTERFACE_USES_DISPEX = 0x00000004,
            INTERFACE_USES_SECURITY_MANAGER = 0x00000008 //带此位的接口在GetInterfaceSafetyOptions中返回
        }
        #endregion

        #region 文件 铵铃添加
        /// <summary>
        /// Loads the PDF at fileName, draws imgData on the one-based pageNumber at (x, y) with size
        /// w by h, and returns the saved bytes, also keeping them in m_fileBytes. It returns null
        /// with m_errorMsg set on any failure, and the file on disk is not changed.
        /// </summary>
        public byte[] addImage(String fileName,byte[] imgData, int pageNumber, int x, int y, int w, int h)
        {
            // Converts the one-based page number to a zero-based index; 0 or less is rejected.
            pageNumber--;
            if (pageNumber < 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("页面设置错误");
                return null;
            }
            PDDocument doc = null;
            try
            {
                if (!File.Exists(fileName))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Source File Not Found");
                    return null;
                }

                Byte[] pdf = File.ReadAllBytes(fileName);
                // The document is loaded from a byte copy using the shared m_fileAccessPwd, and it
                // is closed in the finally on every path.
                doc = PDDocument.load(pdf, m_fileAccessPwd);
                if (doc == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                    return null;
                }
                PDPage page = doc.getPages().get(pageNumber);
                if (page == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("getPages.get,超出范围");
                    return null;
                }

                PDImageXObject pdImage = PDImageXObject.createFromByteArray(doc, imgData, fileName);

                // The three true flags open the stream in append mode, so existing page content is
                // kept and the image is drawn on top.
                PDPageContentStream contentStream = new PDPageContentStream(doc, page, true, true, true);

                float VerticalValue = page.getMediaBox().getHeight();
                int iRotation = page.getRotation();

                log.Info("addImage,drawImage开始");

                
                // On rotated pages, the matrix scales by h and w and moves to (y + h, x), i.e. the
                // axes are swapped, and it is then turned by the page's own rotation angle.
                if (iRotation > 0)
                {
                    AffineTransform imgTransform = new AffineTransform(h, 0, 0, w, y+h, x);

                    switch (page.getRotation())
                    {
                        case 90:
                            imgTransform.rotate(Math.PI / 2);
                            break;
                        case 180:
                            imgTransform.rotate(Math.PI);
                            break;
                        case 270:
                            imgTransform.rotate(Math.PI * 3 / 2);
                            break;
                        case 0://不旋转
                            break;
                    }
                    contentStream.drawXObject(pdImage, imgTransform);
                }
                else
                {
                    // On unrotated pages, y is taken from the top edge, while PDF coordinates
                    // start at the bottom. For example, a media box height of 842 with y = 100 and
                    // h = 50 puts the image's bottom at 692.
                    float imageY = VerticalValue - (y + h);
                    if (imageY < 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImage方法,Y坐标转换计算后小于0");
                        log.Error(m_errorMsg);
                        return null;
                    }

                    // This is reached only when y + h is negative, which would put the image above
                    // the top of the page.
                    if (imageY > VerticalValue)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImage方法,Y坐标转换计算后大于页面高度");
                       log.Info(m_errorMsg);
                        return null;
                    }
                    contentStream.drawImage(pdImage, x, imageY, w, h);
                }
                // The content stream must be closed before saving, or the drawing operations are
                // not written to the page.
                contentStream.close();

                global::java.io.ByteArrayOutputStream mstream = new global::java.io.ByteArrayOutputStream();
                doc.save(mstream);
                m_fileBytes = mstream.toByteArray();
                mstream.close();
                return m_fileBytes;
            }
            catch (Exception exp)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(exp.Message);
                return null;
            }
            finally
            {
                if (doc != null)
                {
                    doc.close();
                }
            }
        }





        /// <summary>
        /// Wraps addImage for Base64 input and writes the result as a randomly named .pdf in a
        /// fixed temp subfolder. It returns that path, or null when addImage failed, in which case
        /// no file is written. The caller owns the returned file.
        /// </summary>
        public String addImageFromBase64(String fileName,String Imagebase64, int pageNumber, int x, int y, int w, int h)
        {
            string outsavePath = Path.GetTempPath() + "{EB43C3F0-1D55-4D84-BFD3-E9CA1D77FFB2}\\";
            if (!Directory.Exists(outsavePath))
            {
                Directory.CreateDirectory(outsavePath);
            }

            outsavePath = outsavePath + Path.GetRandomFileName()+".pdf";

            // Invalid Base64 makes Convert.FromBase64String throw here, outside addImage's try, so
            // that exception reaches the caller instead of becoming a null result.
            byte[] bs = addImage(fileName, Convert.FromBase64String(Imagebase64), pageNumber,x, y, w, h);

            if (bs != null)
            {
                File.WriteAllBytes(outsavePath, bs);
                return outsavePath;
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
