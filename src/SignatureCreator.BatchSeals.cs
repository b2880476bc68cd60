/*
 * Builds cross-page seals and multi-page batch seals on the loaded PDF in m_doc. It also provides
 * a registry lookup, a COM object-safety stub, and a helper that draws an image onto a PDF read
 * from disk. The "AllPageSeal" methods turn the page range into a list of CrossPageSealItem
 * entries (m_CrossPageSeallists or m_BathPageSeallists) and raise a flag (m_bCrossAllPageSeal or
 * m_bUseBatchSealAllPageSeal). They then make a single SealPosition call for one page, and reset
 * the flag and list in finally so both exist only for that call. The "OnePageSeal" methods instead
 * draw plain images into m_doc on every page except the signature page, save and reload the
 * document, and then sign that one page through SealPosition. Every failure stores text in
 * m_errorMsg and returns a nonzero code; GetErrorMsg exposes that text.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.cos;
using java.awt.geom;
namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region  SetAllowCertType
        /// <summary>
        /// 不适用
        /// </summary>
        /// <param name="allowCertType"></param>
        public void SetAllowCertType(string allowCertType)
        {
            // The flag is set before the empty check, so even a null or empty argument marks the
            // certificate type as configured.
            m_setAllowCertType = true;
            if (string.IsNullOrEmpty(allowCertType))
            {
                return;
            }
            // Encoding.Default is the system ANSI code page; the appended "\0" makes the buffer a
            // NUL-terminated byte string for the native setter.
            byte[] byte_allowCertType = System.Text.Encoding.Default.GetBytes(allowCertType + "\0");
            WeltanoPKICertSetAllowCertType(byte_allowCertType);
        }
        #endregion

        #region SignatureCreator类中，私有方法区域

        #region 骑缝章方法区

        /// <summary>
        /// Cuts one seal image into pieces across pages startPageNumber..endPageNumber and queues
        /// one item per page in m_CrossPageSeallists, in the order first, middle pages, end. Only
        /// the first page is signed directly through SealPosition; the other items travel with that
        /// call through the shared list and flag. Returns 0 on success and -1 on failure.
        /// </summary>
        internal int AcrossPageAllPageSeal(
            String savePath, int startPageNumber,
            int endPageNumber, int xPos, int yPos, int signaturePageNumber,
            string sealImageBase64, int originalSignatureWidth, int originalSignatureHeight)
        {
            try
            {
                log.Info("骑缝章执行开始");
                // Items left from an earlier call are dropped so they can't mix with this page
                // range.
                m_CrossPageSeallists.Clear();

                //2020-06-23 优化内存占用处理
                if ((System.GC.GetTotalMemory(false) / 1024)> (500 * 1024))
                {
                    // GetTotalMemory(false) returns bytes, so dividing by 1024 gives KB; 500 *
                    // 1024 KB is 500 MB, above which a full collection runs before the large image
                    // work.
                    System.GC.Collect();
                }

                // The save path is kept on the instance as well as passed to SealPosition.
                m_signaturedPDFpath = savePath;

                string firstPageSealBase64 = "";
                float firstPageSealBase64_width = 0;
                string middlePageSealBase64 = "";

                string endPageSealBase64 = "";
                float endPageSealBase64_width = 0;
                int perPageSealImageWidth = 0;

                // The seal arrives as Base64 image data; it is decoded into a stream and an Image,
                // and a Bitmap copy is used for all cropping below.
                System.IO.MemoryStream byteStream = new System.IO.MemoryStream(Convert.FromBase64String(sealImageBase64));
                Image sealImage = Image.FromStream(byteStream);
                // The range is inclusive: pages 3 to 7 give 5.
                int sealImagepageCount = endPageNumber - startPageNumber + 1;

                Bitmap bitmap = new Bitmap(sealImage);

                // 根据传过来的参数 计算出印章图片的宽度
                if (originalSignatureWidth == -1)
                {
                    // A width or height of -1 means the bitmap's own pixel size is used.
                    originalSignatureWidth = bitmap.Width;
                }

                if (originalSignatureHeight == -1)
                {
                    originalSignatureHeight = bitmap.Height;
                }
                
                // The split depends on the page count: 2 pages take halves; 3 to 10 pages take 30%
                // for the first page, 40% shared by the middle pages and 30% for the last; more
                // than 10 take 20%, 60% and 20%. A count of 1 or less matches no branch and leaves
                // every piece empty.
                if (sealImagepageCount == 2)
                {
                    // 2页  1部分 后部分
                    firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0f, 0.5f));
                    firstPageSealBase64_width = originalSignatureWidth * 0.5f;

                    endPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0.5f, 1.0f));
                    endPageSealBase64_width = originalSignatureWidth * 0.5f;
                    
                    // With two pages there are no middle pages, so this value is not used for
                    // placement.
                    perPageSealImageWidth = (int)(originalSignatureWidth * 0.5f);
                }

                // The non-short-circuit & gives the same result as && here, because both operands
                // are plain comparisons.
                if (sealImagepageCount > 2 & sealImagepageCount <= 10)
                {
                    // 3页
                    firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0f, 0.3f));
                    // Example: width 200 on 6 pages gives first and last pieces of 60 each. The
                    // middle 80 (40%) is split over 4 pages, so each middle page gets 20.
                    firstPageSealBase64_width = originalSignatureWidth * 0.3f;

                    middlePageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0.3f, 0.7f));
                    endPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0.7f, 1.0f));
                    endPageSealBase64_width = originalSignatureWidth * 0.3f;

                    // 印章图片中的骑缝章长度总长度40%，但是不能少于20
                    perPageSealImageWidth = (int)(originalSignatureWidth * 0.4f) / (sealImagepageCount - 2);
                }

                if (sealImagepageCount > 10)
                {
                    // 10页之上骑缝章取图调整
                    firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0f, 0.2f));
                    firstPageSealBase64_width = originalSignatureWidth * 0.2f;

                    middlePageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0.2f, 0.8f));
                    endPageSealBase64 = BMPToBase64(GetPercentageImageRec(bitmap, 0.8f, 1.0f));
                    endPageSealBase64_width = originalSignatureWidth * 0.2f;

                    // Example: width 300 on 20 pages gives first and last pieces of 60. The middle
                    // 180 (60%) is split over 18 pages, so each middle page gets 10.
                    perPageSealImageWidth = (int)(originalSignatureWidth * 0.6f) / (sealImagepageCount - 2);
                }
                #region 骑缝章取每页印章缩略图

                CrossPageSealItem firstCrossPageSealItem = new CrossPageSealItem();
                firstCrossPageSealItem.m_pageNum = startPageNumber;
                
                // Rotation-aware width, so a piece sits flush with the right edge as the page is
                // displayed.
                int rotPageWidth = GetRolPageWidth(startPageNumber);
                // x is chosen so the piece ends at the right edge: a page 595 wide with a 60-wide
                // piece gives x 535. The same right-edge rule is used for the end and middle
                // pages.
                firstCrossPageSealItem.m_xPos = rotPageWidth - (int)firstPageSealBase64_width;
                firstCrossPageSealItem.m_yPos = yPos;
                firstCrossPageSealItem.m_width = (int)firstPageSealBase64_width;
                firstCrossPageSealItem.m_height = originalSignatureHeight;
                // m_QxImage holds the raw image bytes that are later Base64-encoded again for
                // SealPosition.
                firstCrossPageSealItem.m_QxImage = Convert.FromBase64String(firstPageSealBase64); 
                m_CrossPageSeallists.Add(firstCrossPageSealItem);

                rotPageWidth = GetRolPageWidth(endPageNumber);
                CrossPageSealItem endCrossPageSealItem = new CrossPageSealItem();
                endCrossPageSealItem.m_pageNum = endPageNumber;
                endCrossPageSealItem.m_xPos = rotPageWidth - (int)endPageSealBase64_width;
                endCrossPageSealItem.m_yPos = yPos;
                endCrossPageSealItem.m_width = (int)endPageSealBase64_width;
                endCrossPageSealItem.m_height = originalSignatureHeight;
                // The end item is built now but added only after the middle items, so the list
                // stays in page order.
                endCrossPageSealItem.m_QxImage = Convert.FromBase64String(endPageSealBase64);
                
                #endregion
                CrossPageSealItem middleCrossPageSealItem = null;
                int imageRefIndex = 0;
                // Middle pages exist only when the range spans three or more pages.
                if (sealImagepageCount > 2)
                {

                    // 切割后印章缩略图
                    System.Drawing.Image[] segmentedImageArr = GetImagePartition(sealImagepageCount - 2, middlePageSealBase64);
                    // A configured minimum width applies only when it is above 5; after that, 5 is
                    // the floor. For example, a computed 3 with no minimum set becomes 5.
                    if (m_acrossPageMinWidth > 5 && perPageSealImageWidth < m_acrossPageMinWidth)
                    {
                        perPageSealImageWidth = m_acrossPageMinWidth;
                    }
                    if (perPageSealImageWidth < 5)
                    {
                        perPageSealImageWidth = 5;
                    }
                    int seal_loop = 0;
                    // Middle pages are those strictly between the first and last page.
                    for (int i = startPageNumber + 1; i < endPageNumber; i++)
                    {
                        rotPageWidth = GetRolPageWidth(i);
                        middleCrossPageSealItem = new CrossPageSealItem();
                        middleCrossPageSealItem.m_pageNum = i;
                        middleCrossPageSealItem.m_xPos = rotPageWidth - perPageSealImageWidth;
                        middleCrossPageSealItem.m_yPos = yPos;
                        middleCrossPageSealItem.m_width = perPageSealImageWidth;
                        middleCrossPageSealItem.m_height = originalSignatureHeight;

                        // 5页印章文件情况下，切割后的图片长度只有3份，需要使用 索引方式 进行 取值
                        if (seal_loop < segmentedImageArr.Length)
                        {
                            // While segments remain, each middle page gets its own segment in
                            // order. Pages after that carry no image, only m_imageRefIndex.
                            middleCrossPageSealItem.m_QxImage = BMPToByte((System.Drawing.Bitmap)segmentedImageArr[seal_loop]);
                        }
                        else
                        {
                                // m_imageRefIndex cycles from 1 to the segment count, keyed on the
                                // page number. With 3 segments, page 7 gives ((7-1) % 3) + 1 = 1.
                                imageRefIndex = ((i - 1) % (segmentedImageArr.Length)) + 1;
                                middleCrossPageSealItem.m_imageRefIndex = imageRefIndex;
                        }
                        m_CrossPageSeallists.Add(middleCrossPageSealItem);
                        seal_loop++;
                       
                    }

                }
                m_CrossPageSeallists.Add(endCrossPageSealItem);

                //获取前一页去批量签章
                m_bCrossAllPageSeal = true;
                // The flag is raised only around this call. SealPosition signs the first page with
                // the first piece while the list still holds all items; both are then cleared.
                int ret = SealPosition(savePath, firstCrossPageSealItem.m_pageNum, 
                    firstCrossPageSealItem.m_xPos, firstCrossPageSealItem.m_yPos, firstCrossPageSealItem.m_width,
                    firstCrossPageSealItem.m_height, "", Convert.ToBase64String(firstCrossPageSealItem.m_QxImage));
                m_bCrossAllPageSeal = false;
                m_CrossPageSeallists.Clear();
                if(ret !=0)
                {
                    // The existing error prefix is stripped before the text is wrapped again, so
                    // the prefix appears only once.
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章失败,"
                        + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(), ""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                else
                {
                    log.Info("骑缝章(每页签)，执行结束！");                    
                }

                return 0;
            }
            finally
            {
                // Runs on success, failure and exception alike, so no later seal call sees stale
                // items or a raised flag.
                m_CrossPageSeallists.Clear();
                m_bCrossAllPageSeal = false;
            }
            
        }

        /// <summary>
        /// Draws the seal pieces as ordinary images on every page of the range except
        /// signaturePageNumber, then reloads the document. When m_acorssPageSealSignatureEnable is
        /// set, it signs the signature page with its piece through SealPosition; otherwise it just
        /// saves. Widths are used as given, and the page split rules match the method above.
        /// Returns 0 or -1.
        /// </summary>
        internal int AcrossPageOnePageSeal(
            String savePath, int startPageNumber,
            int endPageNumber, int xPos, int yPos, int signaturePageNumber,
            string sealImageBase64, int originalSignatureWidth, int originalSignatureHeight)
        {
            log.Info("骑缝章执行开始");
            // An encrypted document is refused before any image is decoded.
            if (m_doc.isEncrypted())
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("当前文件已加密，不能盖骑缝章！");
                log.Error(m_errorMsg);
                return -1;
            }

            string firstPageSealBase64 = "";
            float firstPageSealBase64_width = 0;
            string middlePageSealBase64 = "";

            string endPageSealBase64 = "";
            float endPageSealBase64_width = 0;
            int perPageSealImageWidth = 0;

            System.IO.MemoryStream byteStream = new System.IO.MemoryStream(Convert.FromBase64String(sealImageBase64));
            Image sealImage = Image.FromStream(byteStream);
            int sealImagepageCount = endPageNumber - startPageNumber + 1;

            if (sealImagepageCount == 2)
            {
                // 2页  1部分 后部分
                firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0f, 0.5f));
                firstPageSealBase64_width = originalSignatureWidth * 0.5f;

                endPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0.5f, 1.0f));
                endPageSealBase64_width = originalSignatureWidth * 0.5f;

                perPageSealImageWidth = (int)(originalSignatureWidth * 0.5f);
            }

            if (sealImagepageCount > 2 & sealImagepageCount <= 10)
            {
                // 3页
                firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0f, 0.3f));
                firstPageSealBase64_width = originalSignatureWidth * 0.3f;

                middlePageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0.3f, 0.7f));
                endPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0.7f, 1.0f));
                endPageSealBase64_width = originalSignatureWidth * 0.3f;

                // 印章图片中的骑缝章长度总长度40%，但是不能少于20
                perPageSealImageWidth = (int)(originalSignatureWidth * 0.4f) / (sealImagepageCount - 2);
            }

            if (sealImagepageCount > 10)
            {
                // 10页之上骑缝章取图调整
                firstPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0f, 0.2f));
                firstPageSealBase64_width = originalSignatureWidth * 0.2f;

                middlePageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0.2f, 0.8f));
                endPageSealBase64 = BMPToBase64(GetPercentageImageRec(new Bitmap(sealImage), 0.8f, 1.0f));
                endPageSealBase64_width = originalSignatureWidth * 0.2f;

                perPageSealImageWidth = (int)(originalSignatureWidth * 0.6f) / (sealImagepageCount - 2);
            }

            //前N-签章落章
            if (signaturePageNumber != startPageNumber)
            {
                // The first page gets its piece here only when it isn't the signature page;
                // otherwise SealPosition places that piece later. Page indexes passed to
                // docAddImageFromBase64 are zero-based.
                int rotPageWidth = GetRolPageWidth(startPageNumber);
                bool ret_1 = docAddImageFromBase64(ref m_doc, firstPageSealBase64, startPageNumber - 1,
                    rotPageWidth - (int)firstPageSealBase64_width, yPos,
                    (int)firstPageSealBase64_width, originalSignatureHeight);
                if (!ret_1)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + startPageNumber);
                    log.Error(m_errorMsg);

                    return -1;
                }
            }

            //后N-签章落章
            if (signaturePageNumber != endPageNumber)
            {
                int rotPageWidth = GetRolPageWidth(endPageNumber);
                bool ret_2 = docAddImageFromBase64(ref m_doc, endPageSealBase64, endPageNumber - 1,
                    rotPageWidth - (int)endPageSealBase64_width, yPos,
                    (int)endPageSealBase64_width, originalSignatureHeight);
                if (!ret_2)
                {
                    // A fixed prefix is removed from the previous message before it is appended as
                    // the reason.
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + endPageNumber + "，原因:" + m_errorMsg.Replace("WELTANO_", ""));
                    log.Error(m_errorMsg);

                    return -1;
                }
            }

            //中间N-签章落章 - 考虑3页，即只有一张中间图部，pstar 和 pend考虑时，要求使用印章图片横向的长度中间60%，第一张30%，头尾30%平均
            if (sealImagepageCount > 2)
            {
                // Unlike the all-page variant, this method requires one segment per middle page
                // and fails if there are fewer.
                System.Drawing.Image[] segmentedImageArr = GetImagePartition(sealImagepageCount - 2, middlePageSealBase64);
                int length = sealImagepageCount - 2;

                if (segmentedImageArr.Length < length)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章,分割印章失败！");
                    log.Error(m_errorMsg);

                    return -1;
                }
                if (m_acrossPageMinWidth > 5 && perPageSealImageWidth < m_acrossPageMinWidth)
                {
                    perPageSealImageWidth = m_acrossPageMinWidth;
                }
                if (perPageSealImageWidth < 5)
                {
                    perPageSealImageWidth = 5;
                }
                int seal_loop = 0;
                for (int i = startPageNumber + 1; i < endPageNumber; i++)
                {
                    // The signature page is skipped, and seal_loop advances only when an image is
                    // drawn, so segments are used in order without gaps.
                    if (i != signaturePageNumber)
                    {
                        int rotPageWidth = GetRolPageWidth(i);
                        bool ret_3 = docAddImageFromBase64(ref m_doc,
                            BMPToBase64((System.Drawing.Bitmap)segmentedImageArr[seal_loop]),
                                    i - 1, rotPageWidth - perPageSealImageWidth, yPos,
                                    perPageSealImageWidth, originalSignatureHeight);

                        seal_loop += 1;
                        if (!ret_3)
                        {
                            m_errorMsg = FormatErrorMsg.ErrorMsg("骑缝章添加印章失败，页码:" + i +",原因:"+ m_errorMsg.Replace("WELTANO_", ""));
                            log.Error(m_errorMsg);

                            return -1;
                        }

                    }
                }
            }
            // This stays empty on the in-memory path, so the cleanup at the end deletes nothing.
            string filetempname = "";
            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (250 * 1024))
            {
                // Above 250 MB in use, the modified document is written to a randomly named file
                // under a fixed temp subfolder and reloaded from disk instead of from a byte
                // array.
                System.GC.Collect();
                filetempname = Path.GetTempPath() + "{17FE8AF4-8B93-4946-AC73-F441BB334899}\\";
                if (!Directory.Exists(filetempname))
                {
                    Directory.CreateDirectory(filetempname);
                }
                do
                {
                    filetempname = filetempname + Path.GetRandomFileName() + ".pdf";
                } while (File.Exists(filetempname));
                java.io.File tempfile = new java.io.File(filetempname);
                m_doc.save(new java.io.FileOutputStream(tempfile));
                // The disk reload passes m_fileAccessPwd, while the in-memory reload below passes
                // an empty password.
                LoadDocumnetFromFilePath(filetempname, m_fileAccessPwd);
            }
            else
            {
                java.io.ByteArrayOutputStream outputstream = new java.io.ByteArrayOutputStream();
                m_doc.save(outputstream);
                // Saving and reloading replaces m_doc with a document that already contains the
                // drawn images; the signature below is applied to that document.
                LoadDocumnetFromBytes(outputstream.toByteArray(), "");
                outputstream.close();
                outputstream = null;
            }

            // Without cross-page signing, the image-only document is written straight to savePath.
            if (!m_acorssPageSealSignatureEnable)
            {
                m_doc.save(savePath);
                log.Info("骑缝章，无数字签名执行结束！");
                return 0;
            }

           
            // Only a first or last signature page is signed here, using the matching piece and the
            // right-edge position computed the same way as the drawn pieces.
            if (signaturePageNumber == startPageNumber)
            {
                int rotPageWidth = GetRolPageWidth(signaturePageNumber);
                int ret = SealPosition(savePath, signaturePageNumber,
                        rotPageWidth - (int)firstPageSealBase64_width, yPos,
                        (int)firstPageSealBase64_width, originalSignatureHeight, "", firstPageSealBase64);
                if (ret != 0)
                {
                    m_errorMsg = "骑缝章签章在第" + signaturePageNumber + "页失败," + m_errorMsg;
                    log.Error(m_errorMsg);
                    return -1;
                }
            }

            if (signaturePageNumber == endPageNumber)
            {
                int rotPageWidth = GetRolPageWidth(signaturePageNumber);
                int ret = SealPosition(savePath, signaturePageNumber,
                        rotPageWidth - (int)endPageSealBase64_width, yPos, (int)endPageSealBase64_width,
                           originalSignatureHeight, "", endPageSealBase64);
                if (ret != 0)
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
                // A failure to delete the temp file is only logged and does not change the result.
                if (!string.IsNullOrEmpty(filetempname))
                {
                    File.Delete(filetempname);
                }
            }
            catch(Exception ex)
            {
                log.Error("骑缝章，删除临时文件出错,"+ex.Message);
            }
            
            return 0;
        }

        /// <summary>
        /// Returns the page width as displayed. For rotations of 90 or 270 the page height is used,
        /// so an A4 portrait page rotated 90 returns about 842 instead of 595. The value is
        /// truncated to int. Page numbers are one-based, and values below 1 throw.
        /// </summary>
        private int GetRolPageWidth(int pageNum)
        {
            if (pageNum < 1)
            {
                throw new System.Exception("WELTANO:读取页面宽度，页码不可小于1。");
            }
            int rolate = m_doc.getPage(pageNum - 1).getRotation();
            int pageWidth;
            if (rolate == 90 || rolate == 270)
            { 
                pageWidth=(int)GetPageHeight(pageNum);
            }
            else
            {
                pageWidth=(int)GetPageWidth(pageNum);
            }
            return pageWidth;
        }

        #endregion

        #region 批量方法区
        /// <summary>
        /// 缺省使用选中的签章类型
        /// </summary>
        /// <param name="savePath"></param>
        /// <param name="startPage"></param>
        /// <param name="endPage"></param>
        /// <param name="signaturePage"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public int BatchSign(
            string savePath,
            int startPage,
            int endPage,
            int signaturePage,
            int xPos,
            int yPos,
            int width,
            int height,
            string text)
        {
            // Entry point that stamps the same seal on a page range and signs one page. It builds
            // the image with makeBankImage, sets the custom text, and delegates to the range
            // BatchSeal. Exceptions become -1 with the message in m_errorMsg.
            log.Info("BatchSign,开始执行");
            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (500 * 1024))
            {
                System.GC.Collect();
            }
            // Clears any earlier signed result and moves a Signed document back to Loaded so it
            // can be signed again.
            m_signedBase64 = null;
            if (m_fileStatus == PdfFileStatus.Signed)
                m_fileStatus = PdfFileStatus.Loaded;
            m_signaturedPDFpath = savePath;
            // An empty savePath skips the existence check; an existing file is never overwritten.
            if (savePath.Length > 0 && File.Exists(savePath))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("BatchSign,保存签名的文件已存在,路径" + savePath);
                log.Error(m_errorMsg);
                return -1;
            }

            // 这里获取批量的印章图片都是选中的电子印章

            log.Info("BatchSign,makeBankImage开始");
            // The image string passed on comes from makeBankImage at the requested width and
            // height.
            String image = makeBankImage(width, height);
            log.Info("BatchSign,makeBankImage结束");
            // Empty text is replaced by a single space. The text is reset to "" both after the
            // call and in finally, so it never carries into the next operation.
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
                log.Info("BatchSign,调用BatchSign开始");
                // The log line includes the full image string as well as every position argument.
                log.Info("入参:"+savePath + "\t" + startPage+ "\t" + endPage + "\t" + signaturePage + "\t" + xPos
                    + "\t" + yPos + "\t" + width+ "\t" + height + "\t" + image);
                int ret = BatchSeal(savePath, startPage, endPage, signaturePage, xPos, yPos, width, height, image);

                SetCustText("");
                log.Info("BatchSign,调用BatchSign结束");

               
                return ret;

            }
            catch (System.Exception exception)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(exception.Message);

                log.Error(m_errorMsg);
                return -1;
            }
            finally
            {
                SetCustText("");
                log.Info("BatchSign,执行结束");
            }
        }

        public int BatchSeal(
            string savePath,
            int startPage,
            int endPage,
            int signaturePage,
            int xPos,
            int yPos,
            int width,
            int height,
            string image)
        {

            // -1 for endPage or signaturePage means the last page. For example, start 1 and end -1
            // on a 5-page document give end 5, and the signature page must then be 1 or 5.
            if (endPage == -1)
            {
                endPage = GetPagesCount();
            }
            if (signaturePage == -1)
            {
                signaturePage = GetPagesCount();
            }
            // Checks run in a fixed order and the first failure wins: positive pages, more than
            // one page, ascending range, signature page at either end, end within the document,
            // document loaded, no existing output, and a document of more than one page.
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
                // -2 distinguishes "document not loaded" from the -1 used for argument errors.
                return -2;
            }

            if (!string.IsNullOrEmpty(savePath) && File.Exists(savePath))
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

            // Only the all-page variant is used from here.
            return BatchSealAllPageSeal(savePath, startPage, endPage, signaturePage, xPos, yPos, width, height, image);
        }

        public int BatchSeal(
            string savePath,
            int[] pages,
            int signaturePage,
            int xPos,
            int yPos,
            int width,
            int height,
            string image)
        {
            // Overload for an explicit page list. The pages keep the caller's order, and
            // signaturePage must equal the first or last element. Each page gets an item with the
            // same position and size, and a single SealPosition call signs the signature page.
            if (pages.Length == 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章页码数组为0");
                log.Error(m_errorMsg);
                return -1;
            }

            if (signaturePage != pages[0]  && signaturePage != pages.Last())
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

            if (!string.IsNullOrEmpty(savePath) && File.Exists(savePath))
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

            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (500 * 1024))
            {
                System.GC.Collect();
            }

            try
            {
                // A new list replaces any earlier one, so items from previous batches are not
                // reused.
                m_BathPageSeallists = new List<CrossPageSealItem>();
                
                CrossPageSealItem perCrossPageSealItem = null;

                // 设置批量印章对象
                int pageCount = pages.Length;
                for (int i = 0; i < pageCount; i++)
                {
                    perCrossPageSealItem = new CrossPageSealItem();
                    perCrossPageSealItem.m_width = width;
                    perCrossPageSealItem.m_height = height;
                    perCrossPageSealItem.m_xPos = xPos;
                    perCrossPageSealItem.m_yPos = yPos;
                    // m_QxImage stays null: every page uses the same image passed to SealPosition,
                    // not its own piece.
                    perCrossPageSealItem.m_QxImage = null;
                    perCrossPageSealItem.m_pageNum = pages[i];
                    // Item 0 is the signature page, which SealPosition signs; the other pages follow in the list's order.
                    m_BathPageSeallists.Insert(pages[i] == signaturePage ? 0 : m_BathPageSeallists.Count, perCrossPageSealItem);
                }

                // The flag is raised only for the SealPosition call; finally lowers it again if
                // that call throws.
                m_bUseBatchSealAllPageSeal = true;
                
                int ret = SealPosition(savePath, signaturePage,
                    xPos, yPos, width, height, "", image);
                m_bUseBatchSealAllPageSeal = false;
                
                if (ret != 0)
                {
                    // The existing prefix is stripped before wrapping, as in the cross-page path.
                    m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章失败," 
                        + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(), ""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                else
                {
                    log.Info("多页签章，BatchSealAllPageSeal执行结束");
                }

                return 0;
            }
            finally
            {
                m_bUseBatchSealAllPageSeal = false;
            }           
        }



        /// <summary>
        /// Queues one identical item per page from startPage to endPage in m_BathPageSeallists,
        /// with the signature page first, and then signs through a single SealPosition call while
        /// m_bUseBatchSealAllPageSeal is raised. Before signing, the seal position can be checked
        /// against each page's bounds.
        /// </summary>
        internal int BatchSealAllPageSeal(
            String savePath, int startPage,
            int endPage, int signaturePage,
            int xPos, int yPos, int width,
            int height, string image)
        {
            log.Info("多页签章，BatchSealAllPageSeal执行开始");
            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (500 * 1024))
            {
                System.GC.Collect();
            }

            try
            {
                m_BathPageSeallists = new List<CrossPageSealItem>();
                CrossPageSealItem perCrossPageSealItem = null;

                #region  检查盖章位置是否落在页面上
                // The page-bounds check is on by default and is turned off when the named value
                // exists under this machine-wide registry key.
                string sRegKeyName = @"SOFTWARE\WELTANO\PDFReader";
                string sRegValueName = "closeCheckPoint";
                bool checkPoint = true;
                List<int> outPagelist = new List<int>();
                // GetRegistryValue returns true whenever the value exists, whatever it holds, so
                // its mere presence disables the check.
                bool isCheckPointInPage = !(bool)GetRegistryValue(sRegKeyName, sRegValueName);

                #endregion

                for (int i = startPage; i <= endPage; i++)
                {

                    #region  检查盖章位置是否落在页面上
                    if (isCheckPointInPage)
                    {
                        PDPage page = m_doc.getPage(i - 1);
                        // Bounds come from the MediaBox, truncated to int, with width and height
                        // swapped for pages rotated 90 or 270.
                        int pageWidth = (int)page.getMediaBox().getWidth();
                        int pageHeight = (int)page.getMediaBox().getHeight();

                        int rotate = page.getRotation();
                        switch (rotate)
                        {
                            case 90:
                            case 270:
                                int templet = pageWidth;
                                pageWidth = pageHeight;
                                pageHeight = templet;
                                break;
                            case 0:
                            case 180:
                                break;
                        }

                        //判断如果偏离很大的范围，就判断超出了页面，提示位置超出页面。

                        if (xPos <= -width || xPos >= pageWidth || yPos <= -height || yPos >= pageHeight + height)
                        {                            
                            checkPoint = false;
                            outPagelist.Add(i);
                            // Collection stops after three offending pages. The loop ends early,
                            // but the method fails anyway, so the partial item list is never used.
                            if(outPagelist.Count()>=3)
                            {
                                break;
                            }
                           
                        }
                    }
                    #endregion

                    perCrossPageSealItem = new CrossPageSealItem();
                    perCrossPageSealItem.m_width = width;
                    perCrossPageSealItem.m_height = height;
                    perCrossPageSealItem.m_xPos = xPos;
                    perCrossPageSealItem.m_yPos = yPos;
                    perCrossPageSealItem.m_QxImage = null;
                    perCrossPageSealItem.m_pageNum = i;
                    // The signature page goes to index 0 and every other page is appended, so the
                    // rest keep page order.
                    m_BathPageSeallists.Insert(i == signaturePage ? 0 : m_BathPageSeallists.Count, perCrossPageSealItem);
                   
                }

                #region  检查盖章位置是否落在页面上
                if (isCheckPointInPage && checkPoint==false)
                {                            
                    // The message lists up to three offending page numbers separated by commas,
                    // followed by "...".
                    m_errorMsg =FormatErrorMsg.ErrorMsg( "盖章位置超出页面范围，请重新定位，超出的页面为:");

                    for(int k=0;k < outPagelist.Count();k++)
                    {
                        if (k!=0)
                        {
                            m_errorMsg += ", ";
                        }
                        m_errorMsg += outPagelist[k];
                    }
                    
                    m_errorMsg +="...";

                    log.Error(m_errorMsg);
                    return -1;
                }
                #endregion

                // m_doc holds the signed result after this call.
                m_bUseBatchSealAllPageSeal = true;
                //对签章页面进行签章 ,签完章 生成m_doc
                int ret = SealPosition(savePath, signaturePage,
                    xPos, yPos, width, height, "", image);
                m_bUseBatchSealAllPageSeal = false;
                if (ret != 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章失败," + m_errorMsg.Replace(FormatErrorMsg.GetErrorPrefix(),""));
                    log.Error(m_errorMsg);
                    return -1;
                }
                else
                {
                    log.Info("多页签章，BatchSealAllPageSeal执行结束");
                }
                return 0;
            }
            finally
            {
                m_bUseBatchSealAllPageSeal = false;
            }
        }

        /// <summary>
        /// SignMulOnly 方法签章，调用本方法进行落版盖章，内部实现使用制定页码进行落章
        /// </summary>
        /// <param name="savePath"></param>
        /// <param name="startPage"></param>
        /// <param name="endPage"></param>
        /// <param name="signaturePage">落章页码</param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        internal int BatchSealOnePageSeal(
            String savePath, int startPage,
            int endPage, int signaturePage,
            int xPos, int yPos, int width,
            int height, string image)
        {
            // Draws the seal as a plain image on every page of the range except signaturePage. It
            // then signs signaturePage through SealPosition, or simply saves when
            // m_batchSealSignatureEnable is off. Returns 0 or -1.
            log.Info("多页签章，BatchSealOnePageSeal执行开始");
            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (500 * 1024))
            {
                System.GC.Collect();
            }
            m_signaturedPDFpath = savePath;

            //前N-签章落章
            for (int i = startPage - 1; i < endPage; i++)
            {
                if ((i) != (signaturePage - 1))
                {
                    bool ret = docAddImageFromBase64(ref m_doc,
                            image, i, xPos, yPos, width, height);
                    if (!ret)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("多页签章在" + (i + 1) + "页添加印章失败，"
                            + m_errorMsg.Replace("WELTANO_", ""));

                        log.Error(m_errorMsg); 

                        return -1;
                    }
                }
            }

            if (!m_batchSealSignatureEnable)
            {
                // Without a digital signature, the image-only document is saved and the temp-file
                // logic below is never reached.
                m_doc.save(savePath);
                log.Info("多页签章BatchSealOnePageSeal无数字签名执行结束。");
                return 0;
            }

            string filetempname = "";

            //2020-06-23 优化内存占用处理
            if ((System.GC.GetTotalMemory(false) / 1024) > (250 * 1024))
            {
                // Same save-and-reload step as in the cross-page method: a temp file above 250 MB,
                // otherwise a byte array. SealPosition then works on a document that already
                // contains the drawn images.
                System.GC.Collect();
                filetempname = Path.GetTempPath() + "{17FE8AF4-8B93-4946-AC73-F441BB334899}\\";
                if (!Directory.Exists(filetempname))
                {
                    Directory.CreateDirectory(filetempname);
                }
                do
                {
                    filetempname = filetempname + Path.GetRandomFileName() + ".pdf";
                } while (File.Exists(filetempname));
                java.io.File tempfile = new java.io.File(filetempname);
                m_doc.save(new java.io.FileOutputStream(tempfile));
                LoadDocumnetFromFilePath(filetempname, m_fileAccessPwd);
            }
            else
            {
                java.io.ByteArrayOutputStream outputstream = new java.io.ByteArrayOutputStream();
                m_doc.save(outputstream);
                LoadDocumnetFromBytes(outputstream.toByteArray(), "");
                outputstream.close();
                outputstream = null;
            }

            // The signature page is the only one left without an image, and SealPosition places
            // and signs it with the same position and size.
            int ret2 = SealPosition(savePath, signaturePage,
             xPos, yPos, width, height, "", image);
            if (ret2 != 0)
            {
                m_errorMsg = "多页签章在第" + signaturePage + "页签章失败,"
                    +m_errorMsg.Replace("WELTANO_", ""); 
                log.Error(m_errorMsg);
                return -1;
            }

            //删除临时文件
            try
            {
                // The temp file exists only on the disk path, and a failure to delete it is only
                // logged.
                if (!string.IsNullOrEmpty(filetempname))
                {
                    File.Delete(filetempname);
                }
            }
            catch (Exception ex)
            {
                log.Error("多页签章，删除临时文件出错," + ex.Message);
            }      
            log.Info("多页签章BatchSealOnePageSeal执行结束。");
            return 0;
        }

        #endregion

        #region 读注册表方法
        /// <summary>
        /// Opens the key under HKEY_LOCAL_MACHINE read-only. Returns a boxed true when the value
        /// exists, whatever its data, and false when the key or the value is missing. The key is
        /// disposed by the using block.
        /// </summary>
        public static object GetRegistryValue(string keyName, string valueName)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (key != null)
                {
                    object b = key.GetValue(valueName);
                    if (b != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        /// <summary>
        /// 错误由类自己保存，提供这个接口方便统一查询
        /// </summary>
        /// <returns></returns>
        public string GetErrorMsg()
        {
            // Returns the text stored by the last failing call; the shown methods assign it when
            // they fail.
            return this.m_errorMsg;
        }

        #endregion

        #region 获取签名者信息附加方法
        private PDSignature findExistingSignature(PDDocument doc, String sigFieldName) 
        {
            // Returns a new PDSignature that is attached as the field's V entry when the named
            // field exists and has no value yet. Returns null when there is no AcroForm, no such
            // field, or the field already holds a signature. A field of another type makes the
            // cast throw.
            PDSignature signature = null;
            PDAcroForm acroForm = doc.getDocumentCatalog().getAcroForm();
            if (acroForm != null)
            {
                PDSignatureField signatureField = (PDSignatureField)acroForm.getField(sigFieldName);
                if (signatureField != null)
                {
                    // retrieve signature dictionary
                    signature = signatureField.getSignature();
                    if (signature == null)
                    {
                        signature = new PDSignature();
                        // The new dictionary is written into the field's COS object, so it becomes
                        // part of the document as soon as it is created.
                        signatureField.getCOSObject().setItem(COSName.V, signature);
                    }
                    else
                    {
                        return null;
                    }
                }
            } 
            return signature;
        }
        #endregion

        #region ObjectSafe接口实现
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Always reports flag 1 as supported and flag 2 as enabled, ignoring riid.
            pdwSupportedOptions = (int)ObjectSafeEnum.INTERFACESAFE_FOR_UNTRUSTED_CALLER;
            pdwEnabledOptions = (int)ObjectSafeEnum.INTERFACESAFE_FOR_UNTRUSTED_DATA;
        }

        /// <summary>
        /// The requested options are accepted and ignored.
        /// </summary>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }
        /// <summary>
        /// The values are single bits, so they can be combined with bitwise OR.
        /// </summary>
        enum ObjectSafeEnum
        {
            NONE = 0x00000000,
            INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
            INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
            INTERFACE_USES_DISPEX = 0x00000004,
            INTERFACE_USES_SECURITY_MANAGER = 0x00000008
        }
        #endregion

        #region 实现接口，其他接口功能应用使用到

        public byte[] addImage(string fileName, byte[] imgData, int pageNumber, int x, int y, int w, int h)
        {
            // The page number arrives one-based and is converted to zero-based; 0 or less is
            // rejected.
            pageNumber--;
            if (pageNumber < 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("页面设置错误");
                return null;
            }

            org.apache.pdfbox.pdmodel.PDDocument doc = null;
            try
            {
                if (!File.Exists(fileName))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Source File Not Found");
                    return null;
                }

                // Works on a separate document loaded from the file's bytes with m_fileAccessPwd,
                // leaving m_doc untouched. The file on disk is not rewritten; the result is
                // returned and kept in m_fileBytes.
                byte[] docBytes = File.ReadAllBytes(fileName);
                doc = PDDocument.load(docBytes, m_fileAccessPwd);
                if (doc == null)
                {
                    m_errorMsg =FormatErrorMsg.ErrorMsg("PDDocument.load加载PDF文档失败！");
                    return null;
                }
                // An index past the last page throws, and the catch below turns that into a null
                // result with the message.
                PDPage page = doc.getPages().get(pageNumber);
                if (page == null)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("getPages.get,超出范围");
                    return null;
                }

                #region 8.2或以下方法
                PDImageXObject im = PDImageXObject.createFromByteArray(doc, imgData, fileName);
                // PDFBox arguments: append to the existing content, compress the stream, and reset
                // the graphics state, so earlier page content can't shift the image.
                PDPageContentStream contentStream = new PDPageContentStream(doc, page, true, true, true);
                //pdfbox 依靠mediabox 属性可以区分bleedbox 页面，直接使用，这里取值矫正使用
                float pageHeight = page.getMediaBox().getHeight();

                int rotateAngle = page.getRotation();
                //使用坐标高度修改，根据pdf页面中是否也有本质高度来判断使用page.getMediaBox().getHeight()
                //修复页面逆时针旋转，签章位置不一致的问题，经过对比参考全网的交流方式，调整处理
                log.Info("addImage,drawImage开始");
                if (rotateAngle > 0)
                {
                    // For rotated pages the matrix scales the image by h horizontally and w
                    // vertically and moves it to (y + h, x). Width and height, and x and y, trade
                    // places because the displayed axes are turned relative to the page's own
                    // axes. The page rotation is then added to the matrix.
                    AffineTransform transform = new java.awt.geom.AffineTransform(h, 0, 0, w, y + h, x);
                    // https://stackoverflow.com/questions/32713707/pdfbox2-0-rotated-transparent-png-by-affinetransform
                    switch (page.getRotation())
                    {
                        case 90:
                            transform.rotate(Math.PI/2);
                            break;
                        case 0:
                            break;
                        case 180:
                            transform.rotate(Math.PI);
                            break;
                        case 270:
                            transform.rotate(Math.PI*3/2);
                            break;

                    }
                    // drawXObject with a matrix uses the transform for both size and position, so
                    // x, y, w and h take effect only through it.
                    contentStream.drawXObject(im, transform);
                }
                else
                {
                    // PDF user space starts at the bottom-left while y is measured from the top.
                    // On a page 842 high, y 100 with h 50 gives 842 - 150 = 692.
                    float pageYposi = pageHeight - (y + h);
                    // Negative means the image would extend below the page (y + h greater than the
                    // height); above the page height means y + h is negative.
                    if (pageYposi < 0)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImage方法,Y坐标转换计算后小于0");
                        log.Error(m_errorMsg);
                        return null;
                    }
                    if (pageYposi > pageHeight)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("addImage方法,Y坐标转换计算后大于页面高度");
                        log.Info(m_errorMsg);
                        return null;
                    }

                    contentStream.drawImage(im, x, pageYposi, w, h);

                }

                #endregion

                // The content stream is closed before saving so the drawing is written into the
                // page.
                contentStream.close();

                java.io.ByteArrayOutputStream ous = new java.io.ByteArrayOutputStream();
                doc.save(ous);
                // The saved bytes are kept in m_fileBytes and also returned to the caller.
                m_fileBytes = ous.toByteArray();
                ous.close();
                return m_fileBytes;

            }
            catch (System.Exception execption)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(execption.Message);
                return null;
            }
            finally
            {
                if (doc != null)
                {
                    // The temporary document is closed on every path, including early returns and
                    // exceptions.
                    doc.close();
                }
            }
        }
        #endregion
    }
}
