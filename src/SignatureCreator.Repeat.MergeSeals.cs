/*
 * Records merge-seal data for PDF signing, where one signature covers several seal images, and
 * selects the signing certificate through native PKI calls. InitSealSignAttrInfo resets
 * m_MergeSealSignAttrObject and the per-page Add...SignAttrItem methods append to it.
 * addMergeSealSignAttr then serializes it to JSON, wraps it with the native encode calls and
 * attaches it to a signed-data handle. In parallel, m_MergesSealInfoObject collects seal
 * positions, images and a byte range. The ProcessMergeSea... methods write that byte range into
 * the file or byte array. The chosen certificate is kept as Base64 text in m_signCertEncode and
 * can be turned back into a native handle that carries its key pair.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using org.apache.pdfbox.pdmodel.interactive.form;
using java.io;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.graphics.image;
using System.Security.Cryptography;

using org.apache.pdfbox.pdfwriter;


using log4net;
using log4net.Config;
using java.awt.geom;
using Newtonsoft.Json;

namespace TalmeVio
{
    /// <summary>
    /// 制作印章对象
    /// </summary>
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        public static readonly ILog log = LogManager.GetLogger("TalmeVio.Logging");

        enum PdfFileStatus
        {
            NotLoaded = 1,
            Loaded = 2,
            LoadedFailed = 3,
            Signed = 4,
            editing = 5
        }

        /// <summary>
        /// One seal piece placed on one page, kept in m_CrossPageSeallists or m_BathPageSeallists
        /// and copied into MergerSealInfoItem entries by the AddMergerSealInfos... methods.
        /// </summary>
        private class CrossPageSealItem
        {
            /// <summary>
            /// Image bytes for this piece; when null, the piece is written out by m_imageRefIndex
            /// instead of an embedded Base64 image.
            /// </summary>
            public byte[] m_QxImage;
            public int m_xPos;
            public int m_yPos;
            public int m_width;
            public int m_height;
            public org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceDictionary m_ap_ref;
            public org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject m_innerForm;
            public org.apache.pdfbox.cos.COSName m_innerFormName;
            public PDImageXObject m_pdImage;
            /// <summary>
            /// -1 means no image reference; it is read only when m_QxImage is null.
            /// </summary>
            public int m_imageRefIndex = -1;
            /// <summary>
            /// Page this piece lies on; AddMergerSealInfosByAcrossPageSeal compares it with the
            /// current page to skip the piece already added from the method's own arguments.
            /// </summary>
            public int m_pageNum = -1;
        }

        /// <summary>
        /// 判断是否合并盖章情况下处理的方法
        /// </summary>
        bool ProcessMergeSeaIfNeedWithFile(int[] oldByteRange, string pdfFile)
        {
            //只有在合并盖章模式下，才需要处理
            if (IsMergeSealSignModel())
            {
                // Opening the file for read/write and closing it at once makes a missing or locked
                // file throw here, before any byte range is rewritten.
                System.IO.FileStream fs = null;

                //创建文件流方式
                fs = new System.IO.FileStream(pdfFile, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
                fs.Close();

                //pdf文件中未签署附加信息的字节长度
                int contentLength = oldByteRange[2] + oldByteRange[3];

                #region  /* 合并盖章模式下，修改要签名数据范围和 数据内容共享空间的修改*/

                // The new range covers the first sealLenth bytes and the last 6 bytes. With
                // sealLenth 800 and contentLength 9500 it becomes [0, 800, 9494, 6].
                int[] mergeSealByteRange = new int[4];
                //文档开始的字节总长度，包含在byteRange[+2+3]
                int sealLenth = m_MergeSealFileByte.Length;
                mergeSealByteRange[0] = 0;
                mergeSealByteRange[1] = sealLenth;
                mergeSealByteRange[2] = contentLength - 6;
                mergeSealByteRange[3] = 6;

                //存储自定义签章信息
                m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                // The range is stored before the file is rewritten, so that a later generate-mode
                // pass can reuse entries 0 and 1 of it.
                m_MergesSealInfoObject.byteRange = new List<int>();
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[0]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[1]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[2]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[3]);

                // ModifyByteRange writes the new range over the old one in pdfFile; on failure the
                // seal positions are not created.
                bool bModifyFile = ModifyByteRange(oldByteRange, mergeSealByteRange, pdfFile);
                if (bModifyFile == false)
                {
                    //失败
                    return false;
                }

                //写入文件后再去获取才能判断对位置是否完全正确
                //创建自定义印章信息
                bModifyFile = CreateMergerSealInfo_SealPostion();

                // bModifyFile now holds whether the merge-seal info was created.
                bool ret = bModifyFile;
                //是否修改成功
                if (ret == false)
                {
                    //失败
                    return false;
                }
                #endregion
                return true;
            }
            //生成模式合盖章
            else if (IsMergeSealGenerateModel())
            {
                // Generate mode takes the start and length saved by an earlier sign-mode pass, so
                // m_MergesSealInfoObject.byteRange must already hold at least two entries; only
                // the tail part is recomputed from this file's length.
                int[] mergeSealByteRange = new int[4];
                mergeSealByteRange[0] = m_MergesSealInfoObject.byteRange[0];
                mergeSealByteRange[1] = m_MergesSealInfoObject.byteRange[1];
                int contentLength = oldByteRange[2] + oldByteRange[3];
                mergeSealByteRange[2] = contentLength - 6;
                mergeSealByteRange[3] = 6;

                bool bModifyFile = ModifyByteRange(oldByteRange, mergeSealByteRange, pdfFile);
                if (bModifyFile == false)
                {
                    //失败
                    return false;
                }

                return true;
            }

            // Outside both merge-seal modes the file is left untouched and the call counts as
            // success.
            return true;
        }

        /// <summary>
        /// 判断是否合并盖章情况下处理的方法
        /// </summary>
        bool ProcessMergeSeaIfNeedWithBytes(int[] oldByteRange, ref byte[] pdfFileByte)
        {
            //只有在合并盖章模式下，才需要处理
            if (IsMergeSealSignModel())
            {
                //pdf文件中未签署附加信息的字节长度
                int contentLength = oldByteRange[2] + oldByteRange[3];

                #region  /* 合并盖章模式下，修改要签名数据范围和 数据内容共享空间的修改*/

                // Same computation as the file variant, e.g. old range [0, 1000, 9000, 500] with
                // an 800-byte seal file gives [0, 800, 9494, 6]; here the range is changed in
                // pdfFileByte, which ModifyByteRangeWithBytes receives by ref and may replace.
                int[] mergeSealByteRange = new int[4];
                //文档开始的字节总长度，包含在byteRange[+2+3]
                int sealLenth = m_MergeSealFileByte.Length;
                mergeSealByteRange[0] = 0;
                mergeSealByteRange[1] = sealLenth;
                mergeSealByteRange[2] = contentLength - 6;
                mergeSealByteRange[3] = 6;

                //存储自定义签章信息
                m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                m_MergesSealInfoObject.byteRange = new List<int>();
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[0]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[1]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[2]);
                m_MergesSealInfoObject.byteRange.Add(mergeSealByteRange[3]);
                bool bModifyFile = ModifyByteRangeWithBytes(oldByteRange, mergeSealByteRange, ref pdfFileByte);
                if (bModifyFile == false)
                {
                    //失败
                    return false;
                }

                //写入文件后再去获取才能判断对位置是否完全正确
                //创建自定义印章信息
                bModifyFile = CreateMergerSealInfo_SealPostion();

                // The seal-position step runs only after the byte range has been written into the
                // array, so it sees the final layout.
                bool ret = bModifyFile;
                //是否修改成功
                if (ret == false)
                {
                    //失败
                    return false;
                }
                #endregion
                return true;
            }
            //生成模式合盖章
            else if (IsMergeSealGenerateModel())
            {
                // Reuses the stored start and length from the sign-mode pass and rebuilds only the
                // trailing 6-byte part from this document's length.
                int[] mergeSealByteRange = new int[4];
                mergeSealByteRange[0] = m_MergesSealInfoObject.byteRange[0];
                mergeSealByteRange[1] = m_MergesSealInfoObject.byteRange[1];
                int contentLength = oldByteRange[2] + oldByteRange[3];
                mergeSealByteRange[2] = contentLength - 6;
                mergeSealByteRange[3] = 6;

                bool bModifyFile = ModifyByteRangeWithBytes(oldByteRange, mergeSealByteRange, ref pdfFileByte);
                if (bModifyFile == false)
                {
                    //失败
                    return false;
                }

                return true;
            }

            // Neither merge-seal mode is active, so the bytes are returned unchanged.
            return true;
        }

        /// <summary>
        /// Copies each item into native memory, asks the native library to encode them together as
        /// one set, and returns a managed copy of the result, or null when the native call does not
        /// return 1.
        /// </summary>
        internal static byte[] BaseEncodeSetOf(byte[][] items)
        {
            int ret;
            IntPtr lis = IntPtr.Zero;
            int lisBufLen;

            int itemCount = items.Length;
            // The pointers created here are released one by one in the finally block, whether
            // encoding succeeds or not.
            IntPtr[] blobArray = Utils.ToIntPtrArray(items);
            try
            {
                ret = WeltanoPKIEncodeSetOf(blobArray, Utils.ToLengthArray(items), itemCount, out lis, out lisBufLen);
                if (ret != 1)
                {

                    // The output pointer is reset before the finally block passes it to the free
                    // call.
                    lis = IntPtr.Zero;
                    return null;
                }

                byte[] retBytes = Utils.GetByteArray(lis, lisBufLen);
                return retBytes;
            }
            finally
            {
                for (int i = 0; i < itemCount; i++)
                {
                    WeltanoPKICryptoFreeMemory(blobArray[i]);
                }
                // Releases the buffer the native encoder allocated for the output, after its bytes
                // have been copied into retBytes.
                WeltanoPKICryptoFreeMemory(lis);
            }
        }

        /// <summary>
        /// Sequential layout mirrors the native blob returned by the encoder: a data pointer
        /// followed by its length, read with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public IntPtr data;
            public int dataLength;
        }

        /// <summary>
        /// Encodes a native value of the given type and copies the resulting blob into a managed
        /// array; the blob is freed in finally, so native memory is released even if the copy
        /// throws.
        /// </summary>
        internal static byte[] base_weltano_asn1_mem_encode(int type, IntPtr value)
        {
            IntPtr pBlob = weltano_asn1_mem_encode(type, value);
            DataBlob blob = (DataBlob)Marshal.PtrToStructure(pBlob, typeof(DataBlob));
            try
            {
                return Utils.GetByteArray(blob.data, blob.dataLength);
            }
            finally
            {
                weltano_data_blob_free(pBlob);
            }
        }
        /// <summary>
        /// Turns UTF-8 bytes into a native string value, encodes it with type code 9, and wraps
        /// that single encoding in a one-item set via BaseEncodeSetOf.
        /// </summary>
        internal static byte[] DoEncodeSetOf(byte[] json)
        {
            // The native string created here is released once it is encoded.
            IntPtr pValue = weltano_asn1_string_new(json, json.Length);
            int type = 9;
            byte[] encoder = base_weltano_asn1_mem_encode(type, pValue);
            weltano_asn1_value_free(type, pValue);

            // A null or empty encoding stops here with null, which addMergeSealSignAttr treats as
            // failure.
            if (encoder == null || encoder.Length <= 0)
            {
                return null;
            }

            // The encoding goes into a fresh array because BaseEncodeSetOf takes a jagged array of
            // items, here with exactly one entry.
            byte[][] items = new byte[1][];
            items[0] = new byte[encoder.Length];
            System.Array.Copy(encoder, 0, items[0], 0, encoder.Length);

            return BaseEncodeSetOf(items);
        }

        /// <summary>
        /// 签名域位置信息
        /// </summary>
        /// <param name="signField"></param>
        /// <returns></returns>
        static int[] getSignFieldRect(PDSignatureField signField)
        {

            // Reads the field's /Rect entry as integers in the order left, bottom, right, top.
            try
            {
                org.apache.pdfbox.cos.COSDictionary cosDic = signField.getCOSObject();

                org.apache.pdfbox.cos.COSArray arr = cosDic.getCOSArray(org.apache.pdfbox.cos.COSName.RECT);
                // Any /Rect that does not have exactly four entries is rejected with null.
                if (arr.size() != 4)
                {
                    return null;
                }

                int nleft = arr.getInt(0);
                int nBottom = arr.getInt(1);
                int nRight = arr.getInt(2);
                int nTop = arr.getInt(3);

                return new int[]{nleft, nBottom, nRight, nTop};
            }
            catch (Exception)
            {
                // A missing /Rect (null array) or a non-numeric entry throws and also ends here as
                // null, so callers only need to check for null.
                return null;
            }
        }

        /// <summary>
        /// Builds the text stored as a seal's image value. The Base64 input is decoded and
        /// converted by ImageCVProcess to an ARGB stream, and that stream is read as UTF-8 text.
        /// When a non-empty hash is not already part of that text it is prefixed with a bar, e.g.
        /// hash "H" and text "ABC" give "H|ABC". An empty return signals failure to callers.
        /// </summary>
        static string coreProcessImageHash(string filedImageHash, string image)
        {
            // Invalid Base64 throws FormatException, which is not caught here and reaches the
            // caller.
            byte[] imageByte = System.Convert.FromBase64String(image);
            if (imageByte == null)
            {
                return "";
            }
            byte[] imageARGB = ImageCVProcess.Get().DoWeltanoCVPDFUtilGetImageBitmapARGBStream(imageByte);
            if (imageARGB == null)
            {
                return "";
            }

            UTF8Encoding utf8 = new System.Text.UTF8Encoding();
            string imageBASE64 = utf8.GetString(imageARGB);
            // An empty hash, or one already found in the text, leaves the text as it is, so the
            // hash is never added twice.
            if (filedImageHash != "")
            {
                int nSepareIndex = imageBASE64.IndexOf(filedImageHash);
                if (nSepareIndex == -1)
                {
                    string imageHashBASE64 = filedImageHash + "|" + imageBASE64;
                    return imageHashBASE64;
                }
                return imageBASE64;
            }
            return imageBASE64;
        }
        /// <summary>
        /// 取印章区域的hash值
        /// </summary>
        /// <param name="signField"></param>
        public static string getSignFieldImageHash(PDSignatureField signField, string image)
        {
            string filedImageHash = "";
            // If the field yields no rendered image or no bitmap bytes, the hash stays empty and
            // only the processed image text is returned.
            java.awt.image.RenderedImage img = Utils.GetSignFieldImage(signField);
            if (img != null)
            {
                byte[] bytes = Utils.getBitmapStream(img);
                if (bytes != null)
                {
                    filedImageHash = Utils.SM3HashData(bytes);
                }
            }

            return coreProcessImageHash(filedImageHash, image);
        }

        /// <summary>
        /// 取印章图片的hash值
        /// </summary>
        /// <param name="imageObj"></param>
        public static string getPDImageXObjectImageHash(PDImageXObject imageObj, string image)
        {
            // Same as getSignFieldImageHash, but the bitmap comes from an image XObject, which the
            // cross-page path uses when it has the piece's image.
            string imageHash = "";
            byte[] bytes = Utils.getBitmapStream(imageObj.getImage());
            if (bytes != null)
            {
                imageHash = Utils.SM3HashData(bytes);
            }

            return coreProcessImageHash(imageHash, image);
        }


        /// <summary>
        /// Serializes the attribute object to indented JSON with Json.NET; an empty result or any
        /// serialization exception becomes "", which addMergeSealSignAttr rejects.
        /// </summary>
        static string getMergeSealSignAttrJson(PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {
            try
            {
                string json = JsonConvert.SerializeObject(signSealAtt, Newtonsoft.Json.Formatting.Indented);

                if (json == null || json.Length <= 0)
                {
                    return "";
                }
                return json;

            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 向签名信息中添加多盖章信息
        /// </summary>
        /// <param name="hSignedData"></param>
        /// <param name="doc"></param>
        /// <param name="signSealAtt"></param>
        /// <returns></returns>
        public static bool addMergeSealSignAttr(IntPtr hSignedData, PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {
            // Pipeline: object to JSON, JSON to UTF-8, UTF-8 to an encoded one-item set, then
            // added as a signed attribute under a fixed OID. Any empty intermediate result, non-1
            // native return or exception gives false.
            try
            {
                string json = getMergeSealSignAttrJson(doc, signSealAtt);
                if (json == null || json.Length <= 0)
                {
                    return false;
                }

                byte[] jsonutf = Utils.Utf8Encode(json);
                if (jsonutf == null || jsonutf.Length <= 0)
                {
                    return false;
                }
                byte[] jsoncodec = DoEncodeSetOf(jsonutf);
                if (jsoncodec == null || jsoncodec.Length <= 0)
                {
                    return false;
                }

                // The OID is passed to the native call as UTF-8 text, not as encoded OID bytes.
                string oid = "1.3.6.1.4.1.18760.1004.2";
                byte[] oidutf = Utils.Utf8Encode(oid);
                if (oidutf == null || oidutf.Length <= 0)
                {
                    return false;
                }
                // The attribute is added at index 0 of the signed data; only a return of 1 counts
                // as success.
                int ret = WeltanoPKIMsgSignedDataAddSignedAttribute(hSignedData, 0, oidutf, jsoncodec, jsoncodec.Length);
                if (ret != 1)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds m_MergeSealSignAttrObject from scratch and must run before the
        /// Add...SignAttrItem methods, which check its type. The batch flag wins over the
        /// cross-page flag when both are set. Any failed lookup returns false and leaves the object
        /// partly filled.
        /// </summary>
        private bool InitSealSignAttrInfo(int PageNum, string image)
        {
            m_MergeSealSignAttrObject = new SignatureMergeSealConst.MergeSealSignAttr();
            m_MergeSealSignAttrObject.version = 1;
            SignatureMergeSealConst.MergerSealType type = SignatureMergeSealConst.MergerSealType.Normal;
            if (m_bUseBatchSealAllPageSeal)
            {
                type = SignatureMergeSealConst.MergerSealType.MultiPage;
            }
            else if (m_bCrossAllPageSeal)
            {
                type = SignatureMergeSealConst.MergerSealType.CrossPage;
            }

            m_MergeSealSignAttrObject.type = (int)type;
            m_MergeSealSignAttrObject.seals = new List<SignatureMergeSealConst.MergeSealSignAttrItem>();
            // A normal seal is described by the document's last signature field: its image hash,
            // rectangle and the given page go into the top-level fields.
            if (m_MergeSealSignAttrObject.type == SignatureMergeSealConst.MergerSealType.Normal.ToInt())
            {
                PDSignatureField signField = Utils.getDocumentLastSignField(m_doc);
                if (signField == null)
                {
                    log.Error("InitSealSignAttrInfo  getDocumentLastSignField Fail");
                    return false;
                }
                string imgHash = getSignFieldImageHash(signField, image);
                if (imgHash == null || imgHash.Length <= 0)
                {
                    log.Error("InitSealSignAttrInfo  getPDImageXObjectImageHash Fail");
                    imgHash = "";
                    return false;
                }

                int[] rect = getSignFieldRect(signField);
                if (rect == null)
                {
                    log.Error("AddMergeSealSignAttrItem getLastSignFieldRect Fail");
                    return false;
                }
                m_MergeSealSignAttrObject.rect = new List<int>();
                m_MergeSealSignAttrObject.rect.Add(rect[0]);
                m_MergeSealSignAttrObject.rect.Add(rect[1]);
                m_MergeSealSignAttrObject.rect.Add(rect[2]);
                m_MergeSealSignAttrObject.rect.Add(rect[3]);
                m_MergeSealSignAttrObject.sealimage = imgHash;
                m_MergeSealSignAttrObject.page = PageNum;
            }
            else
            {
                // Multi-page and cross-page seals carry no top-level rectangle or page; page -1
                // marks that, and per-page entries are added to seals later.
                m_MergeSealSignAttrObject.sealimage = null;
                m_MergeSealSignAttrObject.rect = null;
                m_MergeSealSignAttrObject.page = -1;
            }

            return true;
        }

        /// <summary>
        /// Appends one page entry to a multi-page attribute. It returns false without adding
        /// anything unless InitSealSignAttrInfo set the type to MultiPage, or if the field has no
        /// valid rectangle.
        /// </summary>
        private bool AddMergeSealSignAttrItemWithBatchSealItem(int PageNum, string image, PDSignatureField signField, bool bSetImage)
        {
            if (m_MergeSealSignAttrObject.type != SignatureMergeSealConst.MergerSealType.MultiPage.ToInt())
            {
                return false;
            }

            int[] rect = getSignFieldRect(signField);
            if (rect == null)
            {
                log.Error("AddMergeSealSignAttrItem getLastSignFieldRect Fail");
                return false;
            }

            // Only a call with bSetImage true replaces the shared top-level image hash; each page
            // entry below keeps an empty sealimage, because every page uses that one image.
            if (bSetImage)
            {/*设置一张印章图片作为后面所有页面无章位置需要盖的就是这一张印章，
				SignatureCreator对象单次生成印章位置需要自己维护一个印章图片成员*/
                string imgHash = "";
                imgHash = getSignFieldImageHash(signField, image);
                if (imgHash == null || imgHash.Length <= 0)
                {
                    log.Error("AddMergeSealSignAttrItemWithBatchSealItem  getSignFieldImageHash Fail");
                    imgHash = "";
                    return false;
                }
                m_MergeSealSignAttrObject.sealimage = imgHash;
            }
            SignatureMergeSealConst.MergeSealSignAttrItem sealItem = new SignatureMergeSealConst.MergeSealSignAttrItem();
            sealItem.page = PageNum;
            sealItem.rect = new List<int>();
            sealItem.rect.Add(rect[0]);
            sealItem.rect.Add(rect[1]);
            sealItem.rect.Add(rect[2]);
            sealItem.rect.Add(rect[3]);
            sealItem.sealimage = "";
            m_MergeSealSignAttrObject.seals.Add(sealItem);
            return true;
        }

        /// <summary>
        /// Appends one page entry to a cross-page attribute. Unlike the batch case, each entry
        /// stores its own image hash because every page shows a different piece.
        /// </summary>
        private bool AddMergeSealSignAttrItemByAcrossPageSeal(int PageNum, string image, PDSignatureField signField, PDImageXObject pdImage)
        {
            if (m_MergeSealSignAttrObject.type != SignatureMergeSealConst.MergerSealType.CrossPage.ToInt())
            {
                return false;
            }

            int[] rect = getSignFieldRect(signField);
            if (rect == null)
            {
                log.Error("AddMergeSealSignAttrItem getLastSignFieldRect Fail");
                return false;
            }
            string fieldImageHash = "";
            // When the piece's image object is available its bitmap is hashed; otherwise the
            // rendered signature field is used.
            if (pdImage != null)
            {
                fieldImageHash = getPDImageXObjectImageHash(pdImage, image);
            }
            else
            {
                fieldImageHash = getSignFieldImageHash(signField, image);
            }

            // An empty hash stops the call before any entry is added.
            if (fieldImageHash == null || fieldImageHash.Length <= 0)
            {
                log.Error("AddMergeSealSignAttrItem  getPDImageXObjectImageHash Fail");
                return false;
            }
            if (fieldImageHash == null || fieldImageHash.Length <= 0)
            {
                log.Error("AddMergeSealSignAttrItem  getPDImageXObjectImageHash Fail");
                fieldImageHash = "";
            }
            SignatureMergeSealConst.MergeSealSignAttrItem sealItem = new SignatureMergeSealConst.MergeSealSignAttrItem();
            sealItem.page = PageNum;
            sealItem.rect = new List<int>();
            sealItem.rect.Add(rect[0]);
            sealItem.rect.Add(rect[1]);
            sealItem.rect.Add(rect[2]);
            sealItem.rect.Add(rect[3]);
            sealItem.sealimage = fieldImageHash;
            m_MergeSealSignAttrObject.seals.Add(sealItem);
            return true;
        }

        /// <summary>
        /// Adds the current page's piece from the arguments, then one entry per stored cross-page
        /// piece on other pages. For example, with PageNum 2 and stored pieces on pages 1, 2 and 3,
        /// the list gains entries for pages 2, 1 and 3. The stored piece on page 2 is skipped so
        /// the current page appears once.
        /// </summary>
        void AddMergerSealInfosByAcrossPageSeal(int PageNum, string image, int xPos, int yPos, int width, int height)
        {
            SignatureMergeSealConst.MergerSealInfoItem item = new SignatureMergeSealConst.MergerSealInfoItem();
            item.posX = xPos;
            item.posY = yPos;
            item.imageWidth = width;
            item.imageHeight = height;
            item.page = PageNum;
            item.image = image;
            item.fieldName = "";
            item.imageRefIndex = -1;
            // The seals list is created on first use, so repeated calls keep appending to the same
            // list.
            if (m_MergesSealInfoObject.seals == null)
            {
                m_MergesSealInfoObject.seals = new List<SignatureMergeSealConst.MergerSealInfoItem>();
            }

            m_MergesSealInfoObject.seals.Add(item);

            int m_CrossPageSeallistsCount = m_CrossPageSeallists.Count;
            CrossPageSealItem sealItem = null;
            SignatureMergeSealConst.MergerSealInfoItem item2 = null;
            int j = 0;
            for (int i = 0; i < m_CrossPageSeallistsCount; i++)
            {
                item2 = new SignatureMergeSealConst.MergerSealInfoItem();
                sealItem = m_CrossPageSeallists[i];
                j = sealItem.m_pageNum;
                if (j != PageNum)
                {
                    item2.posX = sealItem.m_xPos;
                    item2.posY = sealItem.m_yPos;
                    item2.imageWidth = sealItem.m_width;
                    item2.imageHeight = sealItem.m_height;
                    item2.page = j;
                    // A piece without its own bytes is written as a reference index with an empty
                    // image; one with bytes embeds them as Base64 and sets the index to -1, so
                    // each entry uses exactly one of the two.
                    if (null == sealItem.m_QxImage)
                    {
                        int nImageRefIndex = sealItem.m_imageRefIndex;
                        item2.imageRefIndex = nImageRefIndex;
                        item2.image = "";
                    }
                    else
                    {
                        item2.image = Convert.ToBase64String(sealItem.m_QxImage);
                        item2.imageRefIndex = -1;
                    }

                    item2.fieldName = "";
                    m_MergesSealInfoObject.seals.Add(item2);
                }
            }
        }

        /// <summary>
        /// Copies every stored batch piece into m_MergesSealInfoObject.seals with its own position
        /// and page. The image goes only into the shared top-level field. Unlike the cross-page
        /// variant, no separate entry is made from the position arguments, and pieces are not
        /// filtered by page.
        /// </summary>
        void AddMergerSealInfosByBatchSeal(int PageNum, string image, int xPos, int yPos, int width, int height)
        {
            if (m_MergesSealInfoObject.seals == null)
            {
                m_MergesSealInfoObject.seals = new List<SignatureMergeSealConst.MergerSealInfoItem>();
            }
            SignatureMergeSealConst.MergerSealInfoItem item = null;

            m_MergesSealInfoObject.image = image;//成员变量的赋值可以放个别位置，不需要在循环处赋值
            CrossPageSealItem sealItem = null;
            int j = 0;

            for (int i = 0; i < m_BathPageSeallists.Count; i++)
            {
                item = new SignatureMergeSealConst.MergerSealInfoItem();
                sealItem = m_BathPageSeallists[i];
                j = sealItem.m_pageNum;
                item.posX = sealItem.m_xPos;
                item.posY = sealItem.m_yPos;
                item.imageWidth = sealItem.m_width;
                item.imageHeight = sealItem.m_height;
                item.page = j;
                item.image = "";//批量印章，每个页面的文档只提供唯一的印章对象，保证单文件中印章只有一份，
                item.fieldName = "";
                m_MergesSealInfoObject.seals.Add(item);
            }
        }

        /// <summary>
        /// 获取证书
        /// </summary>
        /// <param name="issuersName">证书发布者标识符，多个发布者使用|分割，为空则不按发布者筛选</param>
        /// <param name="flags">签名证书选择对话框设置标识，==0时不显示选择界面</param>
        /// <param name="isMultiCA">是否从当前用户证书库中选择证书</param>
        /// <returns></returns>
        private string GetCerts(string issuersName, int flags, bool isMultiCA)
        {
            // A flags value of 0 asks the native selector for no dialog; any other value uses its
            // default UI.
            string UIFlag = flags == 0 ? "no" : "default";
            string querystring = null;

            // Without isMultiCA the query selects any signing certificate from a device; with it
            // the query reads the current user's "my" store.
            if (!isMultiCA)        // 个人签名				
            {
                querystring = "{ \"UIFlag\":\"" + UIFlag + "\", \"Type\":\"signature\", \"Method\":\"device\", \"Value\":\"any\" }";

            }
            else
            {
                querystring = "{ \"UIFlag\":\"" + UIFlag + "\", \"Type\":\"signature\", \"Method\":\"store\", \"Value\":{ \"Type\":\"current user\", \"Value\":\"my\" } }";
            }

            String validateCondition = "InValidity='True' && CheckPrivKey='True'";

            // Each issuer is matched against both issuer CN and issuer O, and all alternatives are
            // joined with ||. For example "A|B" gives
            // (IssuerCN~'A'||IssuerO~'A'||IssuerCN~'B'||IssuerO~'B') ahead of the validity and
            // private-key conditions.
            if (!string.IsNullOrEmpty(issuersName))
            {
                string[] issuersList = issuersName.Split('|');
                string condition = "";
                
                // j counts down so that only the last issuer, where j reaches 0, is written
                // without a trailing ||.
                int j = issuersList.Length;
                foreach (String issuer in issuersList)
                {
                    j--;
                    if (j != 0)
                    {
                        condition = condition + "IssuerCN~'" + issuer + "'||";
                        condition = condition + "IssuerO~'" + issuer + "'||";
                    }
                    else
                    {
                        condition = condition + "IssuerCN~'" + issuer + "'||";
                        condition = condition + "IssuerO~'" + issuer + "'";
                    }
                }
           
                validateCondition = "(" + condition + ")&&" + validateCondition;
            }

            byte[] bStr1 = System.Text.Encoding.UTF8.GetBytes(querystring);
            byte[] bStr2 = System.Text.Encoding.UTF8.GetBytes(validateCondition);

            // The allowed certificate types are configured only while m_setAllowCertType is false.
            if (!m_setAllowCertType)
            {
                Config.SetAllowCertType();
            }
            m_signCertPtr = IntPtr.Zero;
            // 选择证书
            int ret = WeltanoPKISelectCert(bStr1, bStr2, out m_signCertPtr);
            // Only a return of 1 from the selector is success; any other code is turned into the
            // error message below.
            if (ret == 1)
            {
                IntPtr ptrCertEncode;
                int encodeLen = 0;
                // The encode call is tried only for a non-zero handle; a zero handle or a failed
                // encode both fall through to the error below.
                if (m_signCertPtr != IntPtr.Zero)
                    //取编码： 1表示成功，3表示编码格式 
                    if (1 == WeltanoPKICertGetCertEncode(m_signCertPtr, 3, out ptrCertEncode, out encodeLen))
                    {
                        //取出证书字符串
                        m_signCertEncode = Marshal.PtrToStringAnsi(ptrCertEncode, encodeLen);
                        log.Info("SignatureCreator,GetCerts，获取到证书" + m_signCertEncode);

                        return m_signCertEncode;
                    }

                log.Error("SignatureCreator,GetCerts，失败,issuersName:" + issuersName);
                m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to Select Cert");
            }
            else
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ret);
            }

            // Null means no certificate was obtained, and m_errorMsg explains why.
            return null;
        }

        /// <summary>
        /// Refreshes m_signCertEncode from the handle stored in m_signCertPtr by an earlier
        /// selection, using the same encoding format code 3 as GetCerts; false leaves the previous
        /// text in place.
        /// </summary>
        private bool GetCertEncodeFromHandle()
        {
            try
            {
                IntPtr ptrCertEncode = IntPtr.Zero;
                int encodeLen = 0;
                if (1 == WeltanoPKICertGetCertEncode(m_signCertPtr, 3, out ptrCertEncode, out encodeLen))
                {
                    m_signCertEncode = Marshal.PtrToStringAnsi(ptrCertEncode, encodeLen);
                    log.Info("SignatureCreator,GetCertEncodeFromHandle,signCertEncode" + m_signCertEncode);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                m_errorMsg = ex.Message;
                log.Error("SignatureCreator,GetCertEncodeFromHandle" + m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a native certificate handle from m_signCertEncode and attaches its key pair,
        /// unlocked with m_signCertPwd when one is set. A null or invalid Base64 value throws and
        /// is caught, returning IntPtr.Zero. On success the caller owns the returned handle; on
        /// every failure after creation the handle is freed here.
        /// </summary>
        private IntPtr GetCertHandleFromEncode()
        {
            try
            {
                byte[] certDer = System.Convert.FromBase64String(m_signCertEncode);
                if (certDer == null || certDer.Length == 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to get bytes from cert base64 codes");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                //分配临时内存块
                IntPtr source = Marshal.AllocHGlobal(certDer.Length);
                if (source == IntPtr.Zero)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to alloc global memory");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                //本地内存中的数据复制到分配的内存中
                Marshal.Copy(certDer, 0, source, certDer.Length);
                //返回组合好的证书指针
                IntPtr certHandle = WeltanoPKICertNewCert(source, certDer.Length);
                //释放临时内存块
                Marshal.FreeHGlobal(source);
                // The native certificate has been created from the buffer, so the temporary
                // unmanaged copy can be released right after the call.
                source = IntPtr.Zero; //句柄置为空
                if (certHandle == IntPtr.Zero)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertNewCert,certHandle");
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }

                //证书密码作为字节数组bpin存在    
                byte[] bpin = null;
                // An empty password sends null as the PIN; a non-empty one that cannot be encoded
                // stops the method.
                if (!string.IsNullOrEmpty(m_signCertPwd))
                {
                    bpin = Utils.Utf8Encode(m_signCertPwd);
                    if (bpin == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("Utf8Encode m_signCertPwd fail");
                        log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                        return IntPtr.Zero;
                    }
                }

                //从组合好的证书指针和证书密码中获取组合后的keypair指针
                IntPtr keyPair = WeltanoPKICertGetCertKeyPair(certHandle, 0x10000000, 2,
                                                            string.IsNullOrEmpty(m_signCertPwd) ? null : bpin);
                // Without a key pair the certificate cannot sign, so the new handle is freed
                // before returning zero.
                if (keyPair == IntPtr.Zero)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertGetCertKeyPair");
                    WeltanoPKICertFreeCert(certHandle);
                    certHandle = IntPtr.Zero;
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                //给组合好的证书指针添加keypair指针
                int ret = WeltanoPKICertSetCertKeyPair(certHandle, keyPair);
                //释放keypair指针
                WeltanoPKICryptoFreeKeypair(keyPair);
                // The key pair is released before this check, so both the success and the failure
                // path free it exactly once; on failure the certificate handle is freed as well.
                if (ret != 1)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to WeltanoPKICertSetCertKeyPair");
                    WeltanoPKICertFreeCert(certHandle);
                    certHandle = IntPtr.Zero;
                    log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                    return IntPtr.Zero;
                }
                log.Info("SignatureCreator,GetCertHandleFromEncode 获取 certHandle成功");
                //返回证书指针
                return certHandle;
            }
            catch (Exception ex)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
                log.Error("SignatureCreator,GetCertHandleFromEncode" + m_errorMsg);
                return IntPtr.Zero;
            }
        }
        //获取证书链
        private X509Certificate2[] GetCertChain(X509Certificate2 cert)
        {
            // Falls back to an array holding only the given certificate whenever the chain cannot
            // be built or an exception occurs.
            X509Certificate2[] ret = new X509Certificate2[1];
            ret[0] = cert;
            try
            {
                //证书链构建引擎
                X509Chain certChain = new X509Chain(false);
                //证书撤销标识 ： 只检查最后的证书，不检查证书链	
                certChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                // 证书检查证书是否被吊销。 NoCheck表示在构建链时指定不检查 	
                certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // revcation flag
                // Default verification flags, with no revocation lookup, so building the chain
                // needs no revocation check.
                certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                //如果构建证书链失败
                if (!certChain.Build(cert))
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("Failed to build cert chain");
                    return ret;
                }
                //从证书链中获取证书元素
                X509ChainElementCollection chainElements = certChain.ChainElements;
                // X509Chain lists elements from the given certificate up toward the root, so index
                // 0 of the result is the certificate itself.
                int chainElementsLen = chainElements.Count;
                //根据证书链中的证书数生成数组
                X509Certificate2[] certChainCerts = new X509Certificate2[chainElementsLen];
                //遍历证书链的所有证书
                for (int i = 0; i < chainElementsLen; i++)
                {
                    //从证书链中逐个从X509Chain里拿证书
                    X509ChainElement chainElement = chainElements[i];
                    //放到数组中   		
                    certChainCerts[i] = chainElement.Certificate;
                }
                return certChainCerts;
            }
            catch (Exception ex)
            {
                // The exception text is kept in m_errorMsg and the single-certificate fallback is
                // returned instead of throwing.
                m_errorMsg = FormatErrorMsg.ErrorMsg(ex.Message);
            }
            return ret;
        }

    }

}
