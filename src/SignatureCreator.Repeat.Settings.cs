/*
 * Converts signature and seal placement between screen-style and PDF page coordinates, and cuts,
 * crops and encodes the seal images that are placed. It holds the setters for the watermark text
 * options and the rotation option, and it writes and reads the PDF DocMDP permission and signature
 * field lock. It also runs the merge-seal workflow. UseMergeSealModel loads a document into
 * m_MergeSealFileByte and sets mode 1, and CreateMergerSealInfo_SealPostion serializes
 * m_MergesSealInfoObject as Base64 UTF-8 JSON, which GetMergeSealIncrementInfo returns.
 * AddMergeSealIncrementInfo decodes that same format, sets mode 2 and replays the seals through
 * SealPosition using shared list and flag fields that it clears again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using TalmeVio.SignCheckMD.library;
using Newtonsoft.Json;
using log4net;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.io;




namespace TalmeVio
{
    /// <summary>
    /// 产生普通的签名图片
    /// </summary>
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        #region 私有函数
        /// <summary>
        /// Turns a rectangle measured from the page's top-left corner into a PDF user-space
        /// rectangle, whose origin is bottom-left, for the 1-based pageNum. With rotation 0, a
        /// media height of 842, y=100 and height=50, the result spans Y 692 to 742 and X is
        /// unchanged.
        /// </summary>
        private PDRectangle createSignatureRectangle(PDDocument doc, int pageNum, java.awt.geom.Rectangle2D humanRect)
        {
            float x = (float)humanRect.getX();
            float y = (float)humanRect.getY();
            float width = (float)humanRect.getWidth();
            float height = (float)humanRect.getHeight();

            PDPage page = doc.getPage(pageNum - 1);
            PDRectangle pageRect = new PDRectangle();

            // signing should be at the same position regardless of page rotation.
            switch (page.getRotation())
            {
                // At 90 degrees, x and y swap axes with no mirroring: x becomes the vertical span
                // and y becomes the horizontal span.
                case 90:
                    pageRect.setLowerLeftY(x);
                    pageRect.setUpperRightY(x + width);
                    pageRect.setLowerLeftX(y);
                    pageRect.setUpperRightX(y + height);
                    break;
                // At 180 degrees, X is mirrored against the media width and Y is kept as given.
                // With width 595, x=100 and width=80, X runs from 415 to 495.
                case 180:
                    pageRect.setUpperRightX(page.getMediaBox().getWidth() - x);
                    pageRect.setLowerLeftX(page.getMediaBox().getWidth() - x - width);
                    pageRect.setLowerLeftY(y);
                    pageRect.setUpperRightY(y + height);
                    break;
                // At 270 degrees, both axes are swapped and mirrored. x is measured down from the
                // media height and y is measured in from the media width.
                case 270:
                    pageRect.setLowerLeftY(page.getMediaBox().getHeight() - x - width);
                    pageRect.setUpperRightY(page.getMediaBox().getHeight() - x);
                    pageRect.setLowerLeftX(page.getMediaBox().getWidth() - y - height);
                    pageRect.setUpperRightX(page.getMediaBox().getWidth() - y);
                    break;
                // Any rotation value other than 90, 180 or 270 falls through to the unrotated
                // mapping, which flips only Y.
                case 0:
                default:
                    pageRect.setLowerLeftX(x);
                    pageRect.setUpperRightX(x + width);
                    pageRect.setLowerLeftY(page.getMediaBox().getHeight() - height - y);
                    pageRect.setUpperRightY(page.getMediaBox().getHeight() - y);
                    break;
            }
            return pageRect;
        }

        /// <summary>
        /// 分割骑缝章图片
        /// </summary>
        /// <param name="num">骑缝章数量</param>
        /// <param name="imageBase64">骑缝章图片</param>
        /// <returns></returns>
        private Image[] GetImagePartition(int num, String imageBase64)
        {
            // Decodes the Base64 image and cuts it into vertical strips from left to right, one
            // for each page of a cross-page seal. The result can hold fewer than num strips when a
            // raised minimum width uses up the image early. A num of 0 makes the division below
            // throw.
            MemoryStream stream = new MemoryStream(Convert.FromBase64String(imageBase64));
            List<Image> listImages = new List<Image>();
            Image image = Image.FromStream(stream);

            int nWidth = image.Width;
            int nHeight = image.Height;

            // This is the even share for each strip. For example, a 300 px wide image with num 4
            // gives 75 px.
            int nScale = image.Width / num;

            // A configured minimum width above 5 raises a smaller computed share to it. Strips are
            // never narrower than 5 px.
            if (m_acrossPageMinWidth > 5 && nScale < m_acrossPageMinWidth)
                nScale = m_acrossPageMinWidth;
            if (nScale < 5)
                nScale = 5;

            Bitmap bitMap = null;
            int nTopX = 0;
            int nTopY = 0;
            int offsetWidth = 0;

            // With width 300, num 4 and no minimum, the strips are 75, 75, 75 and then 300-225=75.
            // With a minimum of 100, three strips of 100 reach the right edge and the loop stops
            // after three.
            for (int i = 0; i < num; i++)
            {
                // The last strip takes whatever width is left, so rounding from the division is
                // absorbed there.
                if (i == (num - 1))
                    nScale = image.Width - offsetWidth;

                if(nScale < 5) nScale = 5;

                // The bitmap is as tall as the source and as wide as the strip, so the full-size
                // draw below is clipped to this strip.
                bitMap = new Bitmap(nScale, image.Height);

                using (Graphics dGC = Graphics.FromImage(bitMap))
                {
                    dGC.Clear(Color.White);
                    dGC.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    dGC.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // Source and destination rectangles have the same size, so there is no
                    // scaling. Only the columns starting at nTopX are copied, and the bitmap
                    // bounds cut them off at nScale.
                    Rectangle destRect = new Rectangle(0, 0, nWidth, nHeight);
                    Rectangle scrRect = new Rectangle(nTopX, nTopY, nWidth, nHeight);

                     dGC.DrawImage(image, destRect, scrRect, GraphicsUnit.Pixel);

                    nTopX = nTopX + nScale;
                    // Once the strips reach the right edge, the strip is added here and the loop
                    // ends before the add below. The final iteration always ends this way, so each
                    // strip is stored exactly once.
                    if (nTopX >= nWidth)
                    {
                        listImages.Add(bitMap);
                        nTopX = 0;
                        break;
                    }
                }
                // offsetWidth tracks how many columns earlier strips have used, so the last strip
                // can take the remainder.
                offsetWidth += nScale;
                listImages.Add(bitMap);
            }
            return listImages.ToArray();

        }


        /// <summary>
        /// 暂不支持
        /// </summary>
        /// <param name="param">不支持</param>
        public void SetAcorssPageSealSignatureEnable(bool param)
        {
            // Always throws. The cross-page seal flag cannot be set through this method.
            throw new Exception("SetAcorssPageSealSignatureEnable方法暂不支持");
        }

        /// <summary>
        /// 暂不支持
        /// </summary>
        /// <param name="param">不支持</param>
        public void SetBatchSealSignatureEnable(bool param)
        {
            // Always throws. The batch seal flag cannot be set through this method.
            throw new Exception("SetBatchSealSignatureEnable方法暂不支持");
        }

        /// <summary>
        /// Bitmap转成byte[]且保持高清晰度
        /// </summary>
        /// <param name="bitmap">Bitmap型的图像</param>
        /// <returns>一个byte数组</returns>
        private static byte[] BitmapByte(Bitmap bitmap)
        {
            // Encodes as JPEG in memory, then rewinds to the start and copies the whole stream
            // into an array sized to its length.
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                byte[] bytes = new byte[ms.Length];
 
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
                return bytes;
            }
        }

        /*图片的截取算法*/
        private Bitmap GetPartOfImageRec(Bitmap sourceBitmap, int width, int height, int offsetX, int offsetY)
        {
            //截取指定大小的矩形图片
            Bitmap bmp = new Bitmap(width, height);
            // Copies a width by height block starting at (offsetX, offsetY) at its original scale.
            // The white clear means any part of the block that lies outside the source stays
            // white.
            using (Graphics gdi = Graphics.FromImage(bmp))
            {
                gdi.Clear(Color.White);
                gdi.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gdi.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                Rectangle destRect = new Rectangle(0, 0, width, height);
                Rectangle scrRect = new Rectangle(offsetX, offsetY, width, height);
                gdi.DrawImage(sourceBitmap, destRect, scrRect, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        /*截取比例算法*/
        private static Bitmap GetPercentageImageRec(Bitmap sourceBitmap, float startpercentage,float endpercentage)
        {
            //截取指定大小的矩形图片
            int width = (int)(sourceBitmap.Width * (endpercentage - startpercentage));
            // Width is the source width times (endpercentage - startpercentage), truncated. A 400
            // px image with 0.25 to 0.5 gives 100 px starting at column 100. An end at or below
            // the start gives width 0, and the Bitmap constructor rejects that.
            int height = sourceBitmap.Height;

            Bitmap bmp = new Bitmap(width, height);
            using (Graphics gdi = Graphics.FromImage(bmp))
            {
                int offsetX = 0;
                int offsetY = 0;

                //原始图片的截取范围计算
                offsetX = (int)(sourceBitmap.Width * startpercentage);

                // The full source height is kept, and only a horizontal slice is taken.
                gdi.Clear(Color.White);
                gdi.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gdi.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                Rectangle destRect = new Rectangle(0, 0, width, height);
                Rectangle scrRect = new Rectangle(offsetX, offsetY, width, height);
                gdi.DrawImage(sourceBitmap, destRect, scrRect, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        /*将bitmap图片转化为Base64的字符串*/
        private string BMPToBase64(Bitmap bmp)
        {
            try
            {
                // Saves as uncompressed BMP before Base64-encoding. On any failure, a message box
                // is shown and an empty string is returned, so callers must check for it.
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Bmp);
                byte[] arr = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                ms.Close();
                return Convert.ToBase64String(arr);
            }
            catch (Exception ex)
            {
                MessageBox.Show("BMPToBase64 转换失败 Exception:" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 以指定区域的方式截图
        /// </summary>
        /// <param name="sourceBitmap">原始的图像</param>
        /// <param name="width">截取的宽度</param>
        /// <param name="height">截图的高度</param>
        /// <param name="offsetX">截图x偏移量</param>
        /// <param name="offsetY">截图y偏移量</param>
        /// <returns></returns>
        private Bitmap GetBitmapPartOfImageRec(Bitmap sourceBitmap, int width, int height, int offsetX, int offsetY)
        {
            //截取指定大小的矩形图片
            Bitmap bmp = new Bitmap(width, height);
            // Same crop as GetPartOfImageRec but without a white clear. Areas outside the source
            // keep the new bitmap's initial transparent pixels.
            using (Graphics gdi = Graphics.FromImage(bmp))
            {
                Rectangle destRect = new Rectangle(0, 0, width, height);
                Rectangle scrRect = new Rectangle(offsetX, offsetY, width, height);
                gdi.DrawImage(sourceBitmap, destRect, scrRect, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        #endregion


        #region 形印新增部分
        /// <summary>
        /// 设置生成形印时的文字样式大小
        /// </summary>
        /// <param name="fontsize">修改字体大小</param>
        public void SetBackGroundTextFontSize(int fontsize)
        {
            // Stored only; the value is read when the watermark image is drawn.
            m_backGroundTextFontSize = fontsize;
        }

        /// <summary>
        /// 设置生成形印时要显示文字的字体位置
        /// </summary>
        /// <param name="fontPath">字体的路径</param>
        public void SetBackGroundTextFontPath(string fontPath)
        {
            m_backGroundTextFontPath = fontPath;
        }

        /// <summary>
        /// 设置生成形印时要显示的文字内容
        /// </summary>
        /// <param name="text">显示文字的内容</param>
        public void SetBackGroundText(string text)
        {
            // The text is kept as given until the watermark is drawn.
            m_backGroundText = text;
        }

        /// <summary>
        /// 设置文字高度的百分比，0-1表示文字填充整个图片高度的百分比
        /// </summary>
        /// <param name="percentage">页面中文字的高度百分比</param>
        public void SetBackGroundTextHeightPercentage(float percentage)
        {
            // A fraction of the image height from 0 to 1. The value is not range-checked here.
            m_broundTextHeightPercentage = percentage;
        }

        /// <summary>
        /// 设置文字宽度的百分比，0-1表示文字填充整个图片宽度的百分比
        /// </summary>
        /// <param name="percentage">页面中文字的宽度百分比</param>
        public void SetBackGroundTextWidthPercentage(float percentage)
        {
            // A fraction of the image width from 0 to 1. The value is not range-checked here.
            m_broundTextWidthPercentage = percentage;
        }

        /// <summary>
        /// 添加文档锁，没有对文档进行操作的权限
        /// </summary>
        /// <param name="doc">签章的文档对象，接口形式</param>
        /// <param name="signature">签章的当前PDDocument</param>
        /// <param name="accessPermissions">权限的枚举值</param>
        public static void setMDPPermission(PDDocument doc, PDSignature signature, int accessPermissions)
        {
            // Set the access permissions granted for this document in the signature
            COSDictionary sigDict = signature.getCOSObject();
            // DocMDP specific stuff
            COSDictionary transformParameters = new COSDictionary();
            // In DocMDP transform parameters, P follows the PDF standard: 1 allows no changes, 2
            // allows form filling and signing, and 3 also allows annotations. V is the transform
            // version.
            transformParameters.setItem(COSName.TYPE, COSName.getPDFName("TransformParams"));
            transformParameters.setInt(COSName.P, accessPermissions);
            transformParameters.setName(COSName.V, "1.2");
            transformParameters.setNeedToBeUpdated(true);
            // The signature reference names the DocMDP transform and the digest method, and points
            // at the parameters above. Marking these objects for update makes PDFBox write them in
            // an incremental save.
            COSDictionary referenceDict = new COSDictionary();
            referenceDict.setItem(COSName.TYPE, COSName.getPDFName("SigRef"));
            referenceDict.setItem("TransformMethod", COSName.DOCMDP);
            referenceDict.setItem("DigestMethod", COSName.getPDFName("SHA1"));
            referenceDict.setItem("TransformParams", transformParameters);
            referenceDict.setNeedToBeUpdated(true);
            // The reference array goes on the signature dictionary under /Reference, which is
            // where getMDPPermission looks for it.
            COSArray referenceArray = new COSArray();
            referenceArray.add(referenceDict);
            sigDict.setItem("Reference", referenceArray);
            referenceArray.setNeedToBeUpdated(true);
            // Catalog

            COSDictionary catalogDict = doc.getDocumentCatalog().getCOSObject();
            // A new /Perms dictionary replaces any existing one in the catalog, and its /DocMDP
            // entry points to this signature. This makes it the certifying signature.
            COSDictionary permsDict = new COSDictionary();
            catalogDict.setItem(COSName.PERMS, permsDict);
            permsDict.setItem(COSName.DOCMDP, signature);
            catalogDict.setNeedToBeUpdated(true);
            permsDict.setNeedToBeUpdated(true);
        }

        /// <summary>
        /// 获取进行签章的文档权限设置
        /// </summary>
        /// <param name="doc">签章不是原始的文档，而是进行操作后的文档对象</param>
        /// <returns></returns>
        public static int getMDPPermission(PDDocument doc)
        {
            // Follows catalog /Perms, then /DocMDP, then the signature's /Reference array, and
            // returns P from the first reference whose TransformMethod is DocMDP. A missing or
            // wrongly typed link at any step ends at the 0 below.
            COSBase baseObj = doc.getDocumentCatalog().getCOSObject().getDictionaryObject(COSName.PERMS);
            if (baseObj is COSDictionary)
            {
                COSDictionary permsDict = (COSDictionary)baseObj;
                baseObj = permsDict.getDictionaryObject(COSName.DOCMDP);
                if (baseObj is COSDictionary)
                {
                    COSDictionary signatureDict = (COSDictionary)baseObj;
                    baseObj = signatureDict.getDictionaryObject("Reference");
                    if (baseObj is COSArray)
                    {
                        COSArray refArray = (COSArray)baseObj;
                        for (int i = 0; i < refArray.size(); ++i)
                        {
                            baseObj = refArray.getObject(i);
                            if (baseObj is COSDictionary)
                            {
                                COSDictionary sigRefDict = (COSDictionary)baseObj;
                                if (COSName.DOCMDP.Equals(sigRefDict.getDictionaryObject("TransformMethod")))
                                {
                                    baseObj = sigRefDict.getDictionaryObject("TransformParams");
                                    if (baseObj is COSDictionary)
                                    {
                                        COSDictionary transformDict = (COSDictionary)baseObj;
                                        // A TransformParams without P counts as 2, the default
                                        // level.
                                        int accessPermissions = transformDict.getInt(COSName.P, 2);
                                        // Values outside 1 to 3 are treated as 2. For example, P=5
                                        // returns 2.
                                        if (accessPermissions < 1 || accessPermissions > 3)
                                        {
                                            accessPermissions = 2;
                                        }
                                        return accessPermissions;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns 0 when the document carries no DocMDP certification, so callers can tell
            // that case apart from the levels 1 to 3.
            return 0; // PDF not encrypted for access permissions (DocMDP)
        }

        /// <summary>
        /// 锁定签章域
        /// </summary>
        /// <param name="pdSignatureField">已经创建的签章域</param>
        /// <param name="acroForm">文档目录</param>
        public static void setLock(PDSignatureField pdSignatureField, PDAcroForm acroForm)
        {
            // Puts a /Lock dictionary of type SigFieldLock with Action All on the signature field.
            // Under the PDF standard, this asks viewers to lock every form field once the field is
            // signed.
            COSDictionary sigFieldDictionary = new COSDictionary();
            sigFieldDictionary.setItem(COSName.getPDFName("Action"), COSName.getPDFName("All"));
            sigFieldDictionary.setItem(COSName.TYPE, COSName.getPDFName("SigFieldLock"));
            pdSignatureField.getCOSObject().setItem(COSName.getPDFName("Lock"), sigFieldDictionary);
        }
        #endregion

        #region 专门用来创建一张银行的信息图片

        /// <summary>
        /// 创建指定大小的图片，用来生成银行公告信息，透明背景
        /// </summary>
        /// <param name="width">需要创建的圖片長度</param>
        /// <param name="height">需要创建的图片宽度</param>
        /// <returns>返回图片的base64字符串</returns>
        private String makeBankImage(int width, int height)
        {
            // The new bitmap is cleared to transparent and saved as PNG, which keeps the alpha
            // channel, then returned as Base64.
            Bitmap bitmap = new Bitmap(width, height);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.Transparent);
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] bytes = new byte[ms.Length];

                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
                return Convert.ToBase64String(bytes);
            }
        }
        /// <summary>
        /// 设置生成形印时文字的排列方式
        /// </summary>
        /// <param name="alignment">文字排列方式的常量</param>
        public void SetBackGroundTextHorizontalAlignment(int alignment)
        {
            // The alignment constant is stored as given and read when the watermark text is laid
            // out.
            m_horizontalAlignment = alignment;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSignerNameVisible(bool isVisible)
        {
            // This and the following subject-part flags only decide which certificate fields are
            // added to the watermark text when it is drawn.
            m_signerNameVisible = isVisible;
        }


        /// <summary>
        /// 生成形印时是否带有证书的持有人包含C内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectCVisible(bool isVisible)
        {
            m_certSubjectCVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人包含ST内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectSTVisible(bool isVisible)
        {
            m_certSubjectSTVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人包含L内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectLVisible(bool isVisible)
        {
            m_certSubjectLVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人包含O内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectOVisible(bool isVisible)
        {
            m_certSubjectOVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人包含OU内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectOUVisible(bool isVisible)
        {
            m_certSubjectOUVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有证书的持有人包含CN内容
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundCertSubjectCNVisible(bool isVisible)
        {
            m_certSubjectCNVisisble = isVisible;
        }

        /// <summary>
        /// 生成形印时是否带有当前时间文本
        /// </summary>
        /// <param name="isVisible">使否显示</param>
        public void SetBackGroundTextTimeVisible(bool isVisible)
        {
            // Only controls whether the time text appears. Its content comes from
            // SetBackGroundTextTimeFormat.
            m_timeTextVisisble = isVisible;
        }

        /// <summary>
        /// 设置生成形印水印文字中时间文本的格式
        /// </summary>
        /// <param name="format">格式常量</param>
        public void SetBackGroundTextTimeFormat(int format)
        {

            // The time is captured when this method is called, not when the seal is drawn.
            switch (format)
            {
                case 1:
                    // Format 1 gives the local date only, in a year-month-day pattern with Chinese
                    // unit characters.
                    m_timeText = DateTime.Now.ToString("yyyy年MM月dd日");
                    break;
                case 2:
                    // Format 2 gives local date and time using the current culture's default
                    // pattern.
                    m_timeText = DateTimeOffset.UtcNow.ToLocalTime().ToString();
                    break;
                // Any other format leaves m_timeText as it was.
                default:
                    return;
            }
        }

        /// <summary>
        /// 当页面宽度不够时是否自动获取合适的文字大小，控制需要居中的文字并不会实际减小
        /// </summary>
        /// <param name="autoFix"></param>
        public void SetBackGroundAutoFixTextFontSize(bool autoFix)
        {
            // Stored only; applied when text would be wider than the image.
            m_backGroundAutoFixTextFontSize = autoFix;
        }


        /// <summary>
        /// 在指定的情况下设置左右两侧文字的大小
        /// </summary>
        /// <param name="fontsize">文字的大小设置</param>
        public void SetBackGroundLeftSizeTextFontSize(int fontsize)
        {
            // Sets the font size used for left-side text in the cases where that text is drawn.
            m_backGroundLeftSideTextFontSize = fontsize;
        }

        /// <summary>
        /// 在指定的情况下设置左右两侧文字的大小
        /// </summary>
        /// <param name="fontsize"></param>
        public void SetBackGroundRightSizeTextFontSize(int fontsize)
        {
            // Sets the font size used for right-side text in the cases where that text is drawn.
            m_backGroundRightSideTextFontSize = fontsize;
        }

        /// <summary>
        /// 当前签章成功后是否重新加载文档
        /// </summary>
        /// <returns>返回是否需要加载文档结果</returns>
        public bool IsReloadDocAfterSig()
        {
            return m_bReloadAfterSign;
        }
        /// <summary>
        /// 控制签章成功后是否重新加载文档，接下来需要清空文档签章、文档加锁、文档锁定域等操作
        /// </summary>
        /// <param name="reload">是否加载文档信息</param>
        public void SetReloadDocAfterSig(Int32 reload)
        {
            // Only the value 1 turns reloading on. Every other value, including 2 or -1, turns it
            // off.
            if(1 == reload)
            {
                m_bReloadAfterSign = true;
            }
            else
            {
                m_bReloadAfterSign = false;
            }
        }

        /// <summary>
        /// 签章前设置旋转属性
        /// 本次设置旋转会影响后续的签章设置，如签章坐标，及签章后操作文档的状态
        /// 文档旋转涉及的操作均使用2.2.2.0以上接口
        /// </summary>
        /// <param name="rotation">旋转角度 0 90 180 270</param>
        /// <returns>true 设置成功 false 参数错误或设置失败</returns>
        public bool SetRotation(Int32 rotation)
        {
            // Only the four right angles are accepted. Anything else records and logs an error and
            // leaves the previous m_rotation in place.
            if ((rotation != 0) && (rotation != 90) && (rotation != 180) && (rotation != 270))
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("错误的旋转角度");
                log.Error(m_errorMsg);
                return false;
            }
            // The stored angle is read later by rotation_flip when it adjusts the seal image and
            // position.
            m_rotation = rotation;
            return true;
        }

        /// <summary>
        /// 本接口未使用
        /// </summary>
        /// <param name="pageNum"></param>
        /// <param name="image"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void rotation_flip(Int32 pageNum, ref String image, ref Int32 xPos, ref Int32 yPos, ref Int32 width, ref Int32 height)
        {
            // A page number of zero or less returns at once and leaves all ref arguments
            // untouched.
            if (pageNum <= 0) return;
            // Needs m_doc to be loaded already. The media box size is used for mirroring
            // positions.
            PDPage page = m_doc.getPage(pageNum - 1);
            Int32 pageWidth = (Int32)page.getMediaBox().getWidth();
            Int32 pageHeight = (Int32)page.getMediaBox().getHeight();
            Int32 tmp;
            Image ImageRotate;

            // The image is rotated opposite to the page rotation so that it appears upright once
            // the page is shown rotated.
            ImageRotate = Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(image)));
            switch (m_rotation)
            {
                case 0:
                    break;
                // At 90 degrees, width and height swap, x takes the old y, and y is measured back
                // from the page height. On a 595×842 page with x=100, y=200, w=80 and h=40, the
                // result is w=40, h=80, x=200 and y=842-100-80=662.
                case 90:
                    ImageRotate.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    tmp = width;
                    width = height;
                    height = tmp;
                    tmp = xPos;
                    xPos = yPos;
                    yPos = pageHeight - tmp - height;
                    break;
                // At 180 degrees, the size is kept and both coordinates are mirrored. With x=100
                // and w=80 on a 595-wide page, x becomes 415.
                case 180:
                    ImageRotate.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    xPos = pageWidth - xPos - width;
                    yPos = pageHeight - yPos - height;
                    break;
                // At 270 degrees, width and height swap, x is mirrored against the page width
                // using the new width, and y takes the old x.
                case 270:
                    ImageRotate.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    tmp = width;
                    width = height;
                    height = tmp;
                    tmp = xPos;
                    xPos = pageWidth - yPos - width;
                    yPos = tmp;
                    break;
            }
            // The image is always re-encoded as PNG, even at rotation 0, so the returned string
            // can differ from the input.
            MemoryStream Ms = new MemoryStream();
            ImageRotate.Save(Ms, ImageFormat.Png);
            image = Convert.ToBase64String(Ms.ToArray());
            Ms.Close();
        }

        /*合并签章*/
        public void ResetMergeSealInfo()
        {
            // Clears the merge data, the stored input document and the produced JSON.
            // m_bUseMergeSealModel is left as it is.
            m_MergesSealInfoObject = null;
            m_MergeSealJsonInfo = "";
            m_MergeSealSignAttrObject = null;
            m_MergeSealFileByte = null;
        }

        /// <summary>
        /// Returns the Base64 JSON written by CreateMergerSealInfo_SealPostion. It is empty before
        /// that runs, after a failure and after ResetMergeSealInfo.
        /// </summary>
        public string GetMergeSealIncrementInfo()
        {
            return m_MergeSealJsonInfo;
        }

        public bool UseMergeSealModel(string mergeFile,bool bPath)
        {
            try
            {
                // Mode 1 is set before the input is read, so it stays set even when reading fails
                // and false is returned.
                m_bUseMergeSealModel = 1;

                // bPath chooses between reading a file from disk and decoding mergeFile as Base64.
                // A missing file or bad Base64 ends in the catch and returns false.
                if (bPath)
                {
                    m_MergeSealFileByte = File.ReadAllBytes(mergeFile);
                }
                else
                {
                    m_MergeSealFileByte = Convert.FromBase64String(mergeFile);
                }
                // An empty info object is created here and filled in during signing before it is
                // serialized.
                m_MergesSealInfoObject = new SignatureMergeSealConst.MergerSealInfo();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Mode 1, set by UseMergeSealModel, is the pass that collects merge information.
        /// </summary>
        private bool IsMergeSealSignModel()
        {
            if (m_bUseMergeSealModel == 1) return true;
            return false;
        }

        /// <summary>
        /// Mode 2, set by AddMergeSealIncrementInfo, is the pass that replays collected merge
        /// information into a document.
        /// </summary>
        private bool IsMergeSealGenerateModel()
        {
            if (m_bUseMergeSealModel == 2)  return true;
            return false;
        }

        /// <summary>
        /// Rewrites the /ByteRange array inside an in-memory PDF without changing its length. Both
        /// arrays must have exactly four entries, or false is returned.
        /// </summary>
        private bool ModifyByteRangeWithBytes(int[] oldByteRange, int[] newByteRange, ref byte[] pdfFileByte)
        {
            if (oldByteRange.Length != 4 || newByteRange.Length != 4)
            {
                return false;
            }
            try
            {
                // oldByteRange[2] is where the second signed range starts, right after the
                // signature contents. /ByteRange must appear within the next 100 bytes.
                int len = oldByteRange[2];
                byte[] temp = new byte[100];
                // Fewer than 100 bytes after that offset makes the copy throw, which the catch
                // turns into false.
                System.Array.Copy(pdfFileByte, len, temp, 0, temp.Length);//复制文件流

                string content = Encoding.UTF8.GetString(temp);

                // Positions found in the decoded string are used as byte offsets. This holds only
                // while those bytes are single-byte characters.
                int ByteRange = content.IndexOf("/ByteRange");
                if (ByteRange == -1)
                {
                    return false;
                }

                int seek1 = content.IndexOf("[", ByteRange);
                if (seek1 == -1)
                {
                    return false;
                }

                // The first value is always written as 0, and newByteRange[0] is ignored. For {0,
                // 1000, 9000, 500}, the text is "0 1000 9000 500]", which is 16 bytes.
                string newRange = "0 " + newByteRange[1] + " " + newByteRange[2] + " " + newByteRange[3] + "]";
                byte[] newRangeByte = System.Text.Encoding.UTF8.GetBytes(newRange);

                // Exactly 35 bytes after the '[' are overwritten, and bytes past the new text are
                // padded with spaces. The file size and every later offset stay the same. Text
                // longer than 35 bytes would be cut off.
                int j = 35;
                for (int i = 0; i < j; i++)
                {
                    if (i >= newRangeByte.Length)
                    {
                        pdfFileByte[len + seek1 + 1 + i] = (byte)' ';
                    }
                    else
                    {
                        pdfFileByte[len + seek1 + 1 + i] = newRangeByte[i];
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does the same /ByteRange rewrite as ModifyByteRangeWithBytes, but directly in the file
        /// at savePath, opened for read and write.
        /// </summary>
        private bool ModifyByteRange(int[] oldByteRange, int[] newByteRange, string savePath)
        {
            if (oldByteRange.Length != 4 || newByteRange.Length != 4)
            {
                return false;
            }

            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(savePath, FileMode.Open, FileAccess.ReadWrite);

                long fileSize = fileStream.Length;
                // Only 80 bytes are read, so /ByteRange and its '[' must fall within 80 bytes of
                // oldByteRange[2]. The rest of the 100-byte buffer stays zero.
                int temp = 80;
                int len = oldByteRange[2];
                fileStream.Seek(len, SeekOrigin.Begin);

                byte[] buffer = new byte[100];
                fileStream.Read(buffer, 0, temp);
                string content = Encoding.UTF8.GetString(buffer);

                int ByteRange = content.IndexOf("/ByteRange");
                if (ByteRange == -1)
                {
                    fileStream.Close();
                    return false;
                }

                int seek1 = content.IndexOf("[", ByteRange);
                if (seek1 == -1)
                {
                    fileStream.Close();
                    return false;
                }

                //移动受影响的内容
                fileStream.Seek(len+seek1+1, SeekOrigin.Begin);
                
                // The stream is positioned just past the '[' before this text is written over the
                // old values.
                string newRange = "0 " + newByteRange[1] + " " + newByteRange[2] + " " + newByteRange[3] + "]";
                byte[] newRangeByte = System.Text.Encoding.UTF8.GetBytes(newRange);
               
                // The same fixed 35-byte window with space padding keeps the file length
                // unchanged.
                int j = 35;
                for (int i = 0; i < j; i++)
                {
                    if (i >= newRangeByte.Length)
                    {
                        fileStream.WriteByte((byte)' ');
                    }
                    else
                    {
                        fileStream.WriteByte(newRangeByte[i]);
                    }
                }

                // The stream is closed here and again in finally. Any exception, such as a locked
                // or missing file, returns false.
                fileStream.Flush();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return true;
        }

        /*独立合并签章*/
        public bool AddMergeSealIncrementInfo(String file,bool bPath,String saveFile, String info)
        {
            // Replays merge information into a document. info is Base64 of UTF-8 JSON in the form
            // written by CreateMergerSealInfo_SealPostion, and file is a path or Base64 depending
            // on bPath. The output goes to saveFile.
            try
            {
                //判断参数
                Byte[] pdfByte = null;
                String strJsonInfo = "";
                // A null or empty document argument is rejected before any decoding.
                if (file == null || file.Length <= 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，合成文档数据为空");
                    return false;
                }

                //信息解码
                try
                {
                    // A null info makes this call throw, so it is handled by the catch below like
                    // malformed Base64.
                    pdfByte = Convert.FromBase64String(info);
                    if (pdfByte == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息格式不正确");
                        log.Error(m_errorMsg);
                        return false;
                    }
                    strJsonInfo = System.Text.Encoding.UTF8.GetString(pdfByte);
                }
                catch (Exception ex)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息格式不正确");
                    log.Error(m_errorMsg);
                    return false;
                }
                // JSON that yields no object returns false without setting a new error message.
                m_MergesSealInfoObject = JsonConvert.DeserializeObject<SignatureMergeSealConst.MergerSealInfo>(strJsonInfo);

                if (m_MergesSealInfoObject == null)
                {
                    return false;
                }

                // These checks match the ones CreateMergerSealInfo_SealPostion makes. A null field
                // throws instead and ends in the outer catch.
                if(m_MergesSealInfoObject.certEncode.Length <= 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(1)");
                    return false;
                }

                if (m_MergesSealInfoObject.signValue.Length <= 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(3)");
                    return false;
                }

                if (m_MergesSealInfoObject.byteRange.Count != 4)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(4)");
                    return false;
                }
  

                // The document is loaded before the mode switch, and the returned status is not
                // used here.
                if (bPath)
                {
                    SetSignPDF(file, "");
                }
                else
                {
                    SetSignPDFBase64(file, "");
                }

                // Mode 2 stays set after this method returns. The certificate from the merge data
                // becomes the signing certificate.
                m_bUseMergeSealModel = 2;
                m_signCertEncode = m_MergesSealInfoObject.certEncode;
                int ret = -1;

                //合并签章
                if (m_MergesSealInfoObject.type == 2)
                {
                    log.Info("多页签章，合并");
                    try
                    {
                        // Type 2 is a batch seal over several pages. Each seal keeps only its
                        // page, position and size, and the single top-level image is passed to
                        // SealPosition.
                        m_BathPageSeallists = new List<CrossPageSealItem>();
                        CrossPageSealItem item = null;
                        SignatureMergeSealConst.MergerSealInfoItem infoItem = null;
                        for (int i = 0; i < m_MergesSealInfoObject.seals.Count; i++)
                        {
                            infoItem = m_MergesSealInfoObject.seals[i];
                            item = new CrossPageSealItem();
                            item.m_width = infoItem.imageWidth;
                            item.m_height = infoItem.imageHeight;
                            item.m_xPos = infoItem.posX;
                            item.m_yPos = infoItem.posY;
                            item.m_QxImage = null;
                            item.m_pageNum = infoItem.page;
                            m_BathPageSeallists.Add(item);
                        }
                        // SealPosition picks up the batch list through this flag. It is cleared
                        // afterwards, and finally clears it again along with the list even if
                        // SealPosition throws.
                        m_bUseBatchSealAllPageSeal = true;
                        // The first seal's page, position and size are passed directly, so an
                        // empty seal list throws here and the method returns false.
                        ret = SealPosition(saveFile, m_MergesSealInfoObject.seals[0].page, m_MergesSealInfoObject.seals[0].posX, m_MergesSealInfoObject.seals[0].posY, m_MergesSealInfoObject.seals[0].imageWidth, m_MergesSealInfoObject.seals[0].imageHeight, "", m_MergesSealInfoObject.image);
                        m_bUseBatchSealAllPageSeal = false;
                        log.Info("合并多页签章，BatchSealAllPageSeal执行结束");
                    }
                    finally
                    {
                        m_bUseBatchSealAllPageSeal = false;
                        m_BathPageSeallists.Clear();
                    }

                }
                else if(m_MergesSealInfoObject.type == 3)
                {
                    try
                    {
                        log.Info("骑缝签章，合并");
                        // Type 3 is a cross-page seal. Each strip has either its own image bytes
                        // or an index pointing at an image stored elsewhere.
                        m_CrossPageSeallists = new List<CrossPageSealItem>();
                        CrossPageSealItem item = null;
                        SignatureMergeSealConst.MergerSealInfoItem infoItem = null;
                        for (int i = 0; i < m_MergesSealInfoObject.seals.Count; i++)
                        {
                            infoItem = m_MergesSealInfoObject.seals[i];
                            item = new CrossPageSealItem();
                            item.m_width = infoItem.imageWidth;
                            item.m_height = infoItem.imageHeight;
                            item.m_xPos = infoItem.posX;
                            item.m_yPos = infoItem.posY;
                            // An empty or null image string means the strip's image is taken by
                            // reference through imageRefIndex.
                            if (infoItem.image != null && infoItem.image != "")
                            {
                                item.m_QxImage = Convert.FromBase64String(infoItem.image);
                            }
                            else
                            {
                                item.m_imageRefIndex = infoItem.imageRefIndex;
                            }
                            item.m_pageNum = infoItem.page;
                            m_CrossPageSeallists.Add(item);
                        }
                        // SealPosition reads m_CrossPageSeallists while this flag is set. Both are
                        // reset afterwards, and again in finally.
                        m_bCrossAllPageSeal = true;
                        ret = SealPosition(saveFile, m_MergesSealInfoObject.seals[0].page, m_MergesSealInfoObject.seals[0].posX, m_MergesSealInfoObject.seals[0].posY, m_MergesSealInfoObject.seals[0].imageWidth, m_MergesSealInfoObject.seals[0].imageHeight, "", m_MergesSealInfoObject.seals[0].image);
                        m_bCrossAllPageSeal = false;
                        m_CrossPageSeallists.Clear();
                        log.Info("合并骑缝签章，执行结束");
                    }
                    finally
                    {
                        m_bCrossAllPageSeal = false;
                        m_CrossPageSeallists.Clear();
                    }
                }
                else if(m_MergesSealInfoObject.type == 1)
                {
                    // Type 1 is a single seal, using the top-level position, size, field name and
                    // image. Any other type leaves ret at -1, which fails below.
                    ret = SealPosition(saveFile, m_MergesSealInfoObject.page, m_MergesSealInfoObject.posX, m_MergesSealInfoObject.posY, m_MergesSealInfoObject.imageWidth, m_MergesSealInfoObject.imageHeight, m_MergesSealInfoObject.fieldName, m_MergesSealInfoObject.image);
                }
                // Only a return of 0 from SealPosition counts as success.
                if (ret != 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败");
                    log.Error(m_errorMsg);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The new message is built around the previous m_errorMsg, so a message set by an
                // inner step is kept.
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败:"+m_errorMsg);
                log.Error(m_errorMsg);
            }
            return false;
        }

        /// <summary>
        /// Runs after signing in mode 1. It checks the collected merge info and stores it as Base64
        /// of indented UTF-8 JSON, which AddMergeSealIncrementInfo can decode again.
        /// </summary>
        private bool CreateMergerSealInfo_SealPostion()
        {
            // Cleared first so that every failure path leaves GetMergeSealIncrementInfo returning
            // an empty string.
            m_MergeSealJsonInfo = "";
            if (m_MergesSealInfoObject.certEncode.Length <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，证书信息为空");
                log.Error(m_errorMsg);
                return false;
            }

            if (m_MergesSealInfoObject.signValue.Length <= 0)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签名信息为空");
                log.Error(m_errorMsg);
                return false;
            }

            if (m_MergesSealInfoObject.byteRange.Count != 4)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签名范围异常");
                log.Error(m_errorMsg);
                return false;
            }

            try
            {
                // Indented formatting only affects whitespace. Decoding with JsonConvert reads it
                // the same way.
                string jsonString = JsonConvert.SerializeObject(m_MergesSealInfoObject, Formatting.Indented);
                if (jsonString == null || jsonString.Length <= 0)
                {
                    return false;
                }

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
                // The JSON is encoded as UTF-8 before Base64, the reverse of the decoding in
                // AddMergeSealIncrementInfo.
                m_MergeSealJsonInfo = Convert.ToBase64String(bytes);
                if (m_MergeSealJsonInfo == null || m_MergeSealJsonInfo == "")
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败,Base64编码失败");
                    log.Error(m_errorMsg);
                    m_MergeSealJsonInfo = "";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败:" + m_errorMsg);
                log.Error(m_errorMsg);
            }
            return false;
        }


        #endregion

    }
}
