/*
 * Merges seal placements from an external seal service into a PDF signature and builds the data
 * that describes such a merge. AddMergeSealIncrementInfo decodes a Base64 JSON description into
 * m_MergesSealInfoObject, loads the document, fills the shared batch or cross-page list and its
 * flag, and calls SealPosition with the first seal; the flags and lists are reset afterwards.
 * InitSealSignAttrInfo must run before the AddMergeSealSignAttrItem methods, which check the type
 * it sets and append to the seals list it creates. addMergeSealSignAttr turns such an attribute
 * object into an ASN.1 signed attribute through native PKI calls. Given the old /ByteRange, the
 * ProcessMergeSea methods rewrite it in place and, in sign mode, serialize m_MergesSealInfoObject.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.interactive.form;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.graphics.form;
using javax.imageio;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;

namespace TalmeVio
{
    public partial class SignatureCreator : ISignatureCreator, IObjectSafety
    {
        /// <summary>
        /// One logger is shared by every SignatureCreator instance, and all messages in this class
        /// go to this named logger.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger("TalmeVio.Logging");

        /// <summary>
        /// One seal placement used while merging cross-page or multi-page seals. Lists of these are
        /// filled from the merge JSON and read back when that JSON is written out again.
        /// </summary>
        private class CrossPageSealItem
        {
            /// <summary>
            /// Raw image bytes of this piece. It is null when the image is given by m_imageRefIndex
            /// instead.
            /// </summary>
            public byte[] m_QxImage;
            public int m_xPos;
            public int m_yPos;
            public int m_width;
            public int m_height;
            public PDAppearanceDictionary m_ap_ref;
            public PDFormXObject m_innerForm;
            public COSName m_innerFormName;
            public PDImageXObject m_pdImage;
            /// <summary>
            /// -1 means no image reference. When m_QxImage is null,
            /// AddMergerSealInfosByAcrossPageSeal copies this value unchanged into the output JSON.
            /// </summary>
            public int m_imageRefIndex = -1;
            /// <summary>
            /// Page the seal lies on. It is compared with the current page so that the seal already
            /// recorded for that page is not listed twice.
            /// </summary>
            public int m_pageNum = -1;
        }

        /// <summary>
        /// Has the same fields as CrossPageSealItem, but holds the image as a string and adds an
        /// image SHA-256 hex string that starts empty.
        /// </summary>
        private class DisposableSealItem
        {
            public string m_QxImage;
            public int m_xPos;
            public int m_yPos;
            public int m_width;
            public int m_height;
            public PDAppearanceDictionary m_ap_ref;
            public PDFormXObject m_innerForm;
            public COSName m_innerFormName;
            public PDImageXObject m_pdImage;
            public int m_imageRefIndex = -1;
            public int m_pageNum = -1;
            public string m_imageHexSha256 = "";
        }

        public enum CrossPageType
        {
            Right = 1,
        }

        /// <summary>
        /// Sequential layout keeps the field order, pointer then length, so that PtrToStructure can
        /// read the blob returned by the native ASN.1 encoder.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public IntPtr data;
            public int dataLength;
        }


        private enum PdfFileStatus
        {
            NotLoaded = 1,
            Loaded = 2,
            LoadedFailed = 3,
            Signed = 4,
            editing=5,
        }

        /// <summary>
        /// Overwrites the numbers of an existing /ByteRange array in the file in place. The array
        /// is found by reading 80 bytes from offset oldByteRange[2] and searching that text for
        /// "/ByteRange" and then "[", so both tokens must lie within that window. Otherwise the
        /// method returns false. It also returns false when either array does not have four
        /// entries, or when any exception is thrown.
        /// </summary>
        private bool ModifyByteRange(int[] oldByteRange, int[] newByteRange, string savePath)
        {
            if (oldByteRange.Length != 4 || newByteRange.Length != 4)
            {
                return false;
            }

            FileStream buff = null;
            try
            {
                // The file is opened read-write so that existing bytes are patched in place and
                // nothing is appended.
                buff = new FileStream(savePath, FileMode.Open, FileAccess.ReadWrite);
                var buffLen = buff.Length;
                int DATA_LEN = 80;
                int startPos = oldByteRange[2];
                buff.Seek(startPos, SeekOrigin.Begin);
                byte[] tempData = new byte[100];
                buff.Read(tempData, 0, DATA_LEN);
                // The character index found in this text is used directly as a byte offset further
                // down.
                string temp = System.Text.Encoding.UTF8.GetString(tempData);
                int segStart = temp.IndexOf("/ByteRange");
                if (segStart == -1)
                {
                    buff.Close();
                    return false;
                }
                int bracketPos = temp.IndexOf("[", segStart);
                if (bracketPos == -1)
                {
                    buff.Close();
                    return false;
                }
                // Writing starts just past "[". For example, with startPos 9000 and "[" at index
                // 12, the first byte is written at offset 9013.
                buff.Seek(startPos + bracketPos + 1, SeekOrigin.Begin);

                // The first number is always written as a literal 0, whatever newByteRange[0]
                // holds. The other three numbers come from newByteRange, and the closing "]" is
                // part of the string.
                string byteRangeStr = "0 " + newByteRange[1] + " " + newByteRange[2] + " " + newByteRange[3] + "]";
                byte[] byteRangeData = System.Text.Encoding.UTF8.GetBytes(byteRangeStr);
                //ByteRange[]长度暂定35，小于此长度则不足部分补空格
                int BYTE_RANGE_MAX_LEN = 35;
                // Exactly 35 bytes are written. For example, "0 1200 9494 6]" is 14 bytes and is
                // followed by 21 spaces, which overwrite whatever remains of the old array's
                // digits and bracket.
                for (int i = 0; i < BYTE_RANGE_MAX_LEN; i++)
                {
                    if (i >= byteRangeData.Length)
                    {
                        buff.WriteByte(0x20);
                    }
                    else
                    {
                        buff.WriteByte(byteRangeData[i]);
                    }
                }
                buff.Flush();
                buff.Close();
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                if (buff != null)
                {
                    buff.Close();
                }
            }

            return true;
        }


        /// <summary>
        ///     增量模式增加印章云合并章信息 （合成服务端使用 | 仅支持末次签署 | 必须传入印章云制定印章）
        ///     PDF Base64参数 增加 印章云合并章信息 ，一次生成最终合并签章pdf文档，此模式不支持简版丢弃增量（如果服务端要使用简版，则应使用file模式）
        /// </summary>
        /// <param name="file">印章云制定印章后位流文档base64/file    </param>
        /// <param name="bPath">是否为文件</param>
        /// <param name="saveFile">保存路径为文件时 指定输出文件路径 </param>
        /// <param name="info">增量信息  印章云给的啥就是啥就行 然后base64编码</param>
        /// <returns>bool(成功标识)</returns>
        public bool AddMergeSealIncrementInfo(string file, bool bPath, string saveFile, string info)
        {
            // Any exception below ends in the outer catch, which prefixes the last error message
            // and returns false. This includes reading seals[0] when the seals list is empty and a
            // null certEncode.
            try
            {
                byte[] rawInfo = null;
                string orgInfo = "";
                if (file == null || file.Length <=0 )
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，合成文档数据为空");
                    return false;
                }

                try
                {
                    // Invalid Base64 throws and is caught below. It produces the same format error
                    // as a null result.
                    rawInfo = Convert.FromBase64String(info);
                    if (rawInfo == null)
                    {
                        m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息格式不正确");
                        log.Error(m_errorMsg);
                        return false;
                    }

                    orgInfo = System.Text.Encoding.UTF8.GetString(rawInfo);
                }
                catch (Exception e)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息格式不正确");
                    log.Error(m_errorMsg);
                    return false;
                }

                // The parsed object is kept in a shared field, from which the later ByteRange and
                // JSON steps read their values. A JSON literal null returns false without setting
                // m_errorMsg.
                m_MergesSealInfoObject = JsonConvert.DeserializeObject<SignatureMergeSealConst.MergerSealInfo>(orgInfo);
                if (m_MergesSealInfoObject == null)
                {
                    return false;
                }

                if (m_MergesSealInfoObject.certEncode.Length <= 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(1)");
                    return false;
                }

                if (m_MergesSealInfoObject.signValue.Length <= 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(3)");
                    return false;
                }

                // Four entries are required because generate mode later copies byteRange[0] and
                // byteRange[1] from this list when it rewrites the signature's range.
                if (m_MergesSealInfoObject.byteRange.Count != 4)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败，签章信息内容错误(4)");
                    return false;
                }

                //待合并印章json解析完成  SetSignPDF /SetSignPDFBase64   不传signed值 
                if (bPath == true)
                {
                    SetSignPDF(file, "");
                }
                else
                {
                    SetSignPDFBase64(file, "");
                }

                m_bUseMergeSealModel = 2;
                m_signCertEncode = m_MergesSealInfoObject.certEncode;

                int ret = -1;
                // Exactly one of the three branches runs. An unknown type leaves ret at -1, so the
                // call is reported as a failure.
                if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.MultiPage)
                {
                    log.Info("多页签章，合并");
                    try
                    {
                        // Each batch item keeps only its page and rectangle, with no image. The
                        // one image shared by all pages is the top-level image passed to
                        // SealPosition.
                        m_BathPageSeallists = new List<CrossPageSealItem>();
                        SignatureCreator.CrossPageSealItem temp = null;
                        SignatureMergeSealConst.MergerSealInfoItem mergetemp = null;
                        for (int i = 0; i < m_MergesSealInfoObject.seals.Count; i++)
                        {
                            mergetemp = m_MergesSealInfoObject.seals[i];
                            temp = new SignatureCreator.CrossPageSealItem();
                            temp.m_width = mergetemp.imageWidth;
                            temp.m_height = mergetemp.imageHeight;
                            temp.m_xPos = mergetemp.posX;
                            temp.m_yPos = mergetemp.posY;
                            temp.m_QxImage = null;
                            temp.m_pageNum = mergetemp.page;

                            m_BathPageSeallists.Add(temp);
                        }
                        // InitSealSignAttrInfo reads this flag to choose the MultiPage type. The
                        // finally block clears the flag and the list even when SealPosition
                        // throws.
                        m_bUseBatchSealAllPageSeal = true;
                        // Only the first seal's page, position and size are passed here; the
                        // remaining placements travel through m_BathPageSeallists.
                        ret = SealPosition(saveFile, m_MergesSealInfoObject.seals[0].page,
                                                m_MergesSealInfoObject.seals[0].posX,
                                                m_MergesSealInfoObject.seals[0].posY,
                                                m_MergesSealInfoObject.seals[0].imageWidth,
                                                m_MergesSealInfoObject.seals[0].imageHeight, "", m_MergesSealInfoObject.image);
                        m_bUseBatchSealAllPageSeal = false;
                        log.Info("合并多页签章，BatchSealAllPageSeal执行结束");
                    }
                    finally
                    {
                        m_bUseBatchSealAllPageSeal = false;
                        m_BathPageSeallists.Clear();
                    }
                }
                else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.CrossPage)
                {
                    try
                    {
                        log.Info("骑缝签章，合并");
                        m_CrossPageSeallists = new List<CrossPageSealItem>();
                        SignatureCreator.CrossPageSealItem temp = null;
                        SignatureMergeSealConst.MergerSealInfoItem mergetemp = null;
                        for (int i = 0; i < m_MergesSealInfoObject.seals.Count; i++)
                        {
                            mergetemp = m_MergesSealInfoObject.seals[i];
                            temp = new SignatureCreator.CrossPageSealItem();
                            temp.m_width = mergetemp.imageWidth;
                            temp.m_height = mergetemp.imageHeight;
                            temp.m_xPos = mergetemp.posX;
                            temp.m_yPos = mergetemp.posY;
                            // Each seal carries either its own Base64 image or an index that
                            // refers to an image. This is the same choice that
                            // AddMergerSealInfosByAcrossPageSeal makes when it writes the seals
                            // out.
                            if (mergetemp.image != null && mergetemp.image != "")
                            {
                                temp.m_QxImage = Convert.FromBase64String(mergetemp.image);
                            }
                            else
                            {
                                temp.m_imageRefIndex = mergetemp.imageRefIndex;
                            }

                            temp.m_pageNum = mergetemp.page;

                            m_CrossPageSeallists.Add(temp);
                        }
                        // InitSealSignAttrInfo checks the batch flag before this one. Only the
                        // cross-page flag is set on this path.
                        m_bCrossAllPageSeal = true;

                        // The image argument is the first seal's own image, which is empty when
                        // that seal uses an image reference.
                        ret = SealPosition(saveFile, m_MergesSealInfoObject.seals[0].page,
                                            m_MergesSealInfoObject.seals[0].posX,
                                            m_MergesSealInfoObject.seals[0].posY,
                                            m_MergesSealInfoObject.seals[0].imageWidth,
                                            m_MergesSealInfoObject.seals[0].imageHeight, "", m_MergesSealInfoObject.seals[0].image);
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
                else if (m_MergesSealInfoObject.type == (int)SignatureMergeSealConst.MergerSealType.Normal)
                {
                    // A normal merge uses the top-level position, size and field name instead of a
                    // seals list.
                    ret = SealPosition(saveFile, m_MergesSealInfoObject.page,
                                        m_MergesSealInfoObject.posX,
                                        m_MergesSealInfoObject.posY,
                                        m_MergesSealInfoObject.imageWidth,
                                        m_MergesSealInfoObject.imageHeight, m_MergesSealInfoObject.fieldName, m_MergesSealInfoObject.image);
                }

                // SealPosition reports success with 0; any other value fails the merge.
                if (ret != 0)
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败");
                    log.Error(m_errorMsg);
                    return false;
                }


                return true;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败:" + m_errorMsg);
                log.Error(m_errorMsg);
                return false;
            }
        }


        #region 印章云合并章模型信息相关

        /// <summary>
        /// Validates the merge info and stores it as Base64 of indented UTF-8 JSON in
        /// m_MergeSealJsonInfo. The field is cleared first, so any failure leaves it empty.
        /// byteRange must already hold four values; the sign-mode ProcessMergeSea methods fill it
        /// just before calling this method.
        /// </summary>
        private bool CreateMergerSealInfo_SealPostion()
        {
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
                // The whole object is serialized, including the byteRange just set by the caller
                // and the seals list.
                string retObj = JsonConvert.SerializeObject(m_MergesSealInfoObject, Formatting.Indented);
                if (retObj == null || retObj.Length <= 0)
                {
                    return false;
                }
                byte[] jsonInfo = Encoding.UTF8.GetBytes(retObj);
                m_MergeSealJsonInfo = Convert.ToBase64String(jsonInfo);
                if (m_MergeSealJsonInfo == null || m_MergeSealJsonInfo == "")
                {
                    m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败,Base64编码失败");
                    log.Error(m_errorMsg);
                    m_MergeSealJsonInfo = "";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_errorMsg = FormatErrorMsg.ErrorMsg("合并签章信息失败:" + m_errorMsg);
                log.Error(m_errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Adjusts the /ByteRange of the signature in the saved file to suit the current merge
        /// mode. Outside both modes the file is left unchanged and the method returns true.
        /// </summary>
        private bool ProcessMergeSeaIfNeedWithFile(int[] oldByteRange, string pdfFile)
        {
            if (IsMergeSealSignModel())
            {
                FileStream buff = null;
                buff = new FileStream(pdfFile, FileMode.Open, FileAccess.ReadWrite);
                var buffLen = buff.Length;
                buff.Close();

                // Example: oldByteRange {0, 1000, 9000, 500} ends at 9500, so the new range is {0,
                // L, 9494, 6}, where L is the length of m_MergeSealFileByte.
                int endByteRangePos = oldByteRange[2] + oldByteRange[3];
                int[] byteRange = new int[4];
                int addLen = m_MergeSealFileByte.Length;
                byteRange[0] = 0;
                byteRange[1] = addLen;
                byteRange[2] = endByteRangePos - 6;
                byteRange[3] = 6;

                // The type chosen during signing is copied here, so the serialized info matches
                // the signed attribute.
                m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                // The new list replaces any earlier range. It must be filled before
                // CreateMergerSealInfo_SealPostion runs, because that method requires four
                // entries.
                m_MergesSealInfoObject.byteRange = new List<int>();
                m_MergesSealInfoObject.byteRange.Add(byteRange[0]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[1]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[2]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[3]);

                // The file is patched before the JSON is built. If the patch fails,
                // m_MergeSealJsonInfo keeps its previous value.
                bool bOk = ModifyByteRange(oldByteRange, byteRange, pdfFile);
                if (!bOk)
                {
                    return false;
                }

                bOk = CreateMergerSealInfo_SealPostion();
                if (!bOk)
                {
                    return false;
                }
                return true;
            }
            else if (IsMergeSealGenerateModel())
            {
                // Generate mode keeps the first two range values from the incoming merge JSON and
                // recomputes only the last pair from this signature. For example, incoming {0,
                // 4000, ...} and old {0, 1000, 9000, 500} give {0, 4000, 9494, 6}.
                int[] changeByteRange = new int[4];
                changeByteRange[0] = m_MergesSealInfoObject.byteRange[0];
                changeByteRange[1] = m_MergesSealInfoObject.byteRange[1];
                int endByteRangePos = oldByteRange[2] + oldByteRange[3];
                changeByteRange[2] = endByteRangePos - 6;
                changeByteRange[3] = 6;

                bool bOk = ModifyByteRange(oldByteRange, changeByteRange, pdfFile);
                if (!bOk)
                {
                    return false;
                }
                return true;
            }

            return true;
        }

        /// <summary>
        /// Performs the same computation as the file version on an in-memory document. The array is
        /// passed by ref, so ModifyByteRangeWithBytes may hand back a different array.
        /// </summary>
        private bool ProcessMergeSeaIfNeedWithBytes(int[] oldByteRange, ref byte[] pdfFileByte)
        {
            if (IsMergeSealSignModel())
            {
                int endByteRangePos = oldByteRange[2] + oldByteRange[3];
                int[] byteRange = new int[4];
                int addLen = m_MergeSealFileByte.Length;
                byteRange[0] = 0;
                byteRange[1] = addLen;
                byteRange[2] = endByteRangePos - 6;
                byteRange[3] = 6;

                m_MergesSealInfoObject.type = m_MergeSealSignAttrObject.type;
                m_MergesSealInfoObject.byteRange = new List<int>();
                m_MergesSealInfoObject.byteRange.Add(byteRange[0]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[1]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[2]);
                m_MergesSealInfoObject.byteRange.Add(byteRange[3]);

                bool bOk = ModifyByteRangeWithBytes(oldByteRange, byteRange, ref pdfFileByte);
                if (!bOk)
                {
                    return false;
                }

                bOk = CreateMergerSealInfo_SealPostion();
                if (!bOk)
                {
                    return false;
                }
                return true;
            }
            else if (IsMergeSealGenerateModel())
            {
                int[] changeByteRange = new int[4];
                changeByteRange[0] = m_MergesSealInfoObject.byteRange[0];
                changeByteRange[1] = m_MergesSealInfoObject.byteRange[1];
                int endByteRangePos = oldByteRange[2] + oldByteRange[3];
                changeByteRange[2] = endByteRangePos - 6;
                changeByteRange[3] = 6;

                bool bOk = ModifyByteRangeWithBytes(oldByteRange, changeByteRange, ref pdfFileByte);
                if (!bOk)
                {
                    return false;
                }
                return true;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Encodes a list of byte strings as an ASN.1 SET OF through the native PKI library. Each
        /// item is marshalled to native memory by Utils.ToIntPtrArray, with lengths from
        /// Utils.ToLengthArray. The method returns null on any result other than NRET_OK. The
        /// finally block passes every item pointer and the output pointer to the native free call
        /// on both paths.
        /// </summary>
        internal static byte[] BaseEncodeSetOf(byte[][] items)
        {
            int err = 0;

            IntPtr data = IntPtr.Zero;
            int dataLen;
            int items_len = items.Length;

            var dataArray = Utils.ToIntPtrArray(items);

            try
            {
                err = WeltanoPKIEncodeSetOf(
                        dataArray,
                        Utils.ToLengthArray(items),
                        items_len,
                        out data,
                        out dataLen);

                if (err != (int)PKIConstants.NRET.NRET_OK)
                {
                    // On failure the output pointer is reset, so the finally block passes a zero
                    // pointer to the free call instead of the value left by the native call.
                    data = IntPtr.Zero;
                    return null;
                }

                // The bytes are copied into managed memory before the finally block releases the
                // native buffer.
                return Utils.GetByteArray(data, dataLen);
            }
            finally
            {
                // blobFree
                for (int i = 0; i < items_len; i++)
                {
                    WeltanoPKICryptoFreeMemory(dataArray[i]);
                }
                WeltanoPKICryptoFreeMemory(data);
            }
        }


        /// <summary>
        /// Encodes a native ASN.1 value of the given type and returns a managed copy of the result.
        /// The native result is read as a DataBlob and freed after copying, even when the copy
        /// throws.
        /// </summary>
        internal static byte[] base_weltano_asn1_mem_encode(int type, IntPtr value)
        {
            IntPtr blob = weltano_asn1_mem_encode(type, value);
            DataBlob temp = (DataBlob)System.Runtime.InteropServices.Marshal.PtrToStructure(blob, typeof(DataBlob));

            try
            {
                return Utils.GetByteArray(temp.data, temp.dataLength);
            }
            finally
            {
                weltano_data_blob_free(blob);
            }

        }

        /// <summary>
        /// Wraps the raw bytes as a native ASN.1 string value, encodes it with type code 9 and
        /// frees the value. The single encoded element is then wrapped in a SET OF. Returns null
        /// when the inner encoding is null or empty.
        /// </summary>
        internal static byte[] DoEncodeSetOf(byte[] json)
        {
            IntPtr pString = weltano_asn1_string_new(json, json.Length);
            int type = 9;
            byte[] cretValue = base_weltano_asn1_mem_encode(type, pString);
            // The value can be freed right after encoding because the encoded bytes were already
            // copied into cretValue.
            weltano_asn1_value_free(type, pString);
            if (cretValue == null || cretValue.Length <= 0)
            {
                return null;
            }

            // A one-element jagged array is built because BaseEncodeSetOf takes a list of encoded
            // elements.
            byte[][] bval = new Byte[1][];
            bval[0] = new Byte[cretValue.Length];
            Array.Copy(cretValue, 0, bval[0], 0, cretValue.Length);
            return BaseEncodeSetOf(bval);
        }


        #region C#专用方法

        /// <summary>
        ///     C# 获取签章域的坐标
        /// </summary>
        /// <param name="signField"></param>
        /// <returns></returns>
        private static int[] getSignFieldRect(org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signField)
        {
            // Reads the four /Rect entries of the field's dictionary as ints. Returns null when
            // the array does not hold exactly four entries or when reading it throws.
            try
            {

                COSDictionary dict = ((org.apache.pdfbox.pdmodel.interactive.form.PDField)signField).getCOSObject();
                COSArray arrayRect = dict.getCOSArray(org.apache.pdfbox.cos.COSName.RECT);

                int[] rect = new int[4];
                if (arrayRect.size() != 4)
                {
                    return null;
                }

                rect[0] = arrayRect.getInt(0);
                rect[1] = arrayRect.getInt(1);
                rect[2] = arrayRect.getInt(2);
                rect[3] = arrayRect.getInt(3);

                return rect;

            }
            catch (Exception e)
            {
                return null;
            }

        }

        /// <summary>
        /// Combines a field image hash with text derived from a Base64 image. The native image
        /// processor turns the image into a byte stream, and that stream is read as UTF-8. If the
        /// field hash is non-empty and does not occur in that text, the result is
        /// "fieldHash|retHash"; for example, "A1" and "B2" give "A1|B2". Otherwise the derived text
        /// alone is returned. Returns "" when processing yields null. Invalid Base64 throws to the
        /// caller.
        /// </summary>
        private static string coreProcessImageHash(string filedImageHash, string image)
        {
            byte[] imageData = Convert.FromBase64String(image);
            if (imageData == null)
            {
                return "";
            }

            byte[] retData = ImageCVProcess.Get().DoWeltanoCVPDFUtilGetImageBitmapARGBStream(imageData);

            if (retData == null)
            {
                return "";
            }

            System.Text.UTF8Encoding u8E = new System.Text.UTF8Encoding();
            string retHash = u8E.GetString(retData);
            if (filedImageHash != "")
            {
                if (retHash.IndexOf(filedImageHash) == -1)
                {
                    return filedImageHash + "|" + retHash;
                }
                else
                {
                    return retHash;
                }
            }
            else
            {
                return retHash;
            }
        }

        /// <summary>
        /// Hashes the field's current appearance image with SM3 through Utils. The hash stays empty
        /// when there is no image or no bitmap stream, and the result is then merged with the image
        /// argument by coreProcessImageHash.
        /// </summary>
        public static string getSignFieldImageHash(org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signField, string image)
        {
            string filedImageHash = "";
            java.awt.image.RenderedImage desImg = Utils.GetSignFieldImage(signField);
            if (desImg != null)
            {
                byte[] filedImageStream = Utils.getBitmapStream(desImg);
                if (filedImageStream != null)
                {
                    filedImageHash = Utils.SM3HashData(filedImageStream);
                }
            }
            return coreProcessImageHash(filedImageHash, image);
        }

        /// <summary>
        /// Works like getSignFieldImageHash, but takes the bitmap from the given image XObject
        /// instead of from a field's appearance.
        /// </summary>
        public static string getPDImageXObjectImageHash(org.apache.pdfbox.pdmodel.graphics.image.PDImageXObject imageObj, string image)
        {
            string filedImageHash = "";
            byte[] filedImageStream = Utils.getBitmapStream(imageObj.getImage());
            if (filedImageStream != null)
            {
                filedImageHash = Utils.SM3HashData(filedImageStream);
            }
            return coreProcessImageHash(filedImageHash, image);
        }

        /// <summary>
        /// Serializes the attribute object as indented JSON. Returns "" on a null or empty result
        /// or on any exception, so callers only need to test for empty.
        /// </summary>
        private static string getMergeSealSignAttrJson(PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {
            try
            {
                string retObj = JsonConvert.SerializeObject(signSealAtt, Formatting.Indented);
                if (retObj == null || retObj.Length <= 0)
                {
                    return "";
                }
                return retObj;
            }
            catch (Exception e)
            {

                return "";
            }
        }

        /// <summary>
        ///     增加 合并印章自定义属性信息 （ASN.1  无符类类型  OCT字符串）
        /// </summary>
        /// <param name="hSignedData"></param>
        /// <param name="doc"></param>
        /// <param name="signSealAtt"></param>
        public static bool addMergeSealSignAttr(IntPtr hSignedData, PDDocument doc, SignatureMergeSealConst.MergeSealSignAttr signSealAtt)
        {
            // Serializes signSealAtt to JSON and encodes its UTF-8 bytes as an ASN.1 string inside
            // a SET OF. The result is added to the native signed-data handle as a signed attribute
            // under a fixed object identifier, with 0 as the second argument. Returns false at the
            // first failed step or on any exception.
            try
            {
                string orgInfo = getMergeSealSignAttrJson(doc, signSealAtt);
                if (orgInfo == null || orgInfo.Length <= 0)
                {
                    return false;
                }
                //原始字符串
                byte[] utf8Bytes = Utils.Utf8Encode(orgInfo);
                if (utf8Bytes == null || utf8Bytes.Length <= 0)
                {
                    return false;
                }

                //编码字符串
                byte[] encodeSet = DoEncodeSetOf(utf8Bytes);
                if (encodeSet == null || encodeSet.Length <= 0)
                {
                    return false;
                }

                //自定义扩展ID
                string orgID = "1.3.6.1.4.1.18760.1004.2";
                // The identifier is passed to the native call as UTF-8 text, not in encoded form.
                byte[] orgIDBytes = Utils.Utf8Encode(orgID);
                if (orgIDBytes == null || orgIDBytes.Length <= 0)
                {
                    return false;
                }

                int addRet = WeltanoPKIMsgSignedDataAddSignedAttribute(hSignedData, 0, orgIDBytes, encodeSet, encodeSet.Length);
                if (addRet != (int)PKIConstants.NRET.NRET_OK)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        ///     初始化印章云合并模型信息
        /// </summary>
        /// <param name="PageNum"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        private bool InitSealSignAttrInfo(int PageNum, string image)
        {
            // Each call creates a fresh object, which replaces the attributes built during any
            // earlier signing.
            m_MergeSealSignAttrObject = new SignatureMergeSealConst.MergeSealSignAttr();

            m_MergeSealSignAttrObject.version = 1;

            SignatureMergeSealConst.MergerSealType tType = SignatureMergeSealConst.MergerSealType.Normal;
            // The batch flag is checked first, so MultiPage wins when both flags are set.
            if (m_bUseBatchSealAllPageSeal)
            {
                tType = SignatureMergeSealConst.MergerSealType.MultiPage;
            }
            else if (m_bCrossAllPageSeal)
            {
                tType = SignatureMergeSealConst.MergerSealType.CrossPage;
            }

            m_MergeSealSignAttrObject.type = (int)tType;
            //防止合成后 seals==null 统一初始化为[]
            m_MergeSealSignAttrObject.seals = new List<SignatureMergeSealConst.MergeSealSignAttrItem>();

            // A normal seal describes the last signature field directly: its rectangle, image hash
            // and page.
            if (m_MergeSealSignAttrObject.type == (int)SignatureMergeSealConst.MergerSealType.Normal)
            {
                // m_doc must already contain the new signature field, because the last field in
                // the document is taken as this seal's field.
                PDSignatureField signField = Utils.getDocumentLastSignField(m_doc);
                if (signField == null)
                {

                    log.Error("InitSealSignAttrInfo  getDocumentLastSignField Fail");
                    return false;
                }

                //处理印章图片
                string filedImageHash = getSignFieldImageHash(signField, image);
                if (filedImageHash == null || filedImageHash.Length <= 0)
                {
                    log.Error("InitSealSignAttrInfo  getPDImageXObjectImageHash Fail");
                    filedImageHash = "";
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
                m_MergeSealSignAttrObject.sealimage = filedImageHash;
                m_MergeSealSignAttrObject.page = PageNum;
            }
            else
            {
                // For multi-page and cross-page seals, the top-level image and rectangle stay null
                // and the page is -1. Per-page data goes into seals through the
                // AddMergeSealSignAttrItem methods.
                m_MergeSealSignAttrObject.sealimage = null;
                m_MergeSealSignAttrObject.rect = null;
                m_MergeSealSignAttrObject.page = -1;
            }
            return true;
        }

        /// <summary>
        ///     增加 合并印章自定义属性信息 单个签署域
        /// </summary>
        /// <param name="PageNum"></param>
        /// <param name="image"></param>
        /// <param name="signField"></param>
        /// <param name="bSetImage"></param>
        /// <returns></returns>
        private bool AddMergeSealSignAttrItemWithBatchSealItem(int PageNum, string image, org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signField, bool bSetImage)
        {
            // The call is rejected unless InitSealSignAttrInfo chose MultiPage, which also
            // guarantees that seals is an existing list.
            if (m_MergeSealSignAttrObject.type != (int)SignatureMergeSealConst.MergerSealType.MultiPage)
            {
                return false;
            }
            //获取坐标数据
            int[] rect = getSignFieldRect(signField);
            if (rect == null)
            {
                log.Error("AddMergeSealSignAttrItem getLastSignFieldRect Fail");
                return false;
            }

            //处理印章图片
            if (bSetImage)
            {
                string filedImageHash = "";
                filedImageHash = getSignFieldImageHash(signField, image);
                if (filedImageHash == null || filedImageHash.Length <= 0)
                {
                    log.Error("AddMergeSealSignAttrItemWithBatchSealItem  getSignFieldImageHash Fail");
                    filedImageHash = "";
                    return false;
                }
                m_MergeSealSignAttrObject.sealimage = filedImageHash;
            }

            SignatureMergeSealConst.MergeSealSignAttrItem item = new SignatureMergeSealConst.MergeSealSignAttrItem();
            item.page = PageNum;
            item.rect = new List<int>();
            item.rect.Add(rect[0]);
            item.rect.Add(rect[1]);
            item.rect.Add(rect[2]);
            item.rect.Add(rect[3]);
            item.sealimage = "";

            m_MergeSealSignAttrObject.seals.Add(item);
            return true;
        }

        /// <summary>
        ///     增加 合并印章自定义属性信息 骑缝章
        /// </summary>
        /// <param name="PageNum"></param>
        /// <param name="image"></param>
        /// <param name="signField"></param>
        /// <param name="pdImage"></param>
        /// <returns></returns>
        private bool AddMergeSealSignAttrItemByAcrossPageSeal(int PageNum, string image, org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField signField, org.apache.pdfbox.pdmodel.graphics.image.PDImageXObject pdImage)
        {
            // Only CrossPage is accepted, and unlike the batch case each piece stores its own
            // image hash in its item.
            if (m_MergeSealSignAttrObject.type != (int)SignatureMergeSealConst.MergerSealType.CrossPage)
            {
                return false;
            }
            //获取坐标数据
            int[] rect = getSignFieldRect(signField);
            if (rect == null)
            {
                log.Error("AddMergeSealSignAttrItem getLastSignFieldRect Fail");
                return false;
            }

            //处理印章图片
            string filedImageHash = "";
            // A given PDImageXObject is hashed directly; otherwise the field's appearance image is
            // used.
            if (pdImage != null)
            {
                filedImageHash = getPDImageXObjectImageHash(pdImage, image);
            }
            else
            {
                filedImageHash = getSignFieldImageHash(signField, image);
            }
            if (filedImageHash == null || filedImageHash.Length <= 0)
            {
                log.Error("AddMergeSealSignAttrItem  getPDImageXObjectImageHash Fail");
                return false;
            }

            SignatureMergeSealConst.MergeSealSignAttrItem item = new SignatureMergeSealConst.MergeSealSignAttrItem();
            item.page = PageNum;
            item.rect = new List<int>();
            item.rect.Add(rect[0]);
            item.rect.Add(rect[1]);
            item.rect.Add(rect[2]);
            item.rect.Add(rect[3]);
            item.sealimage = filedImageHash;

            m_MergeSealSignAttrObject.seals.Add(item);

            return true;
        }

        /// <summary>
        ///     增加 合并印章信息 骑缝章
        /// </summary>
        /// <param name="PageNum"></param>
        /// <param name="image"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void AddMergerSealInfosByAcrossPageSeal(int PageNum, string image, int xPos, int yPos, int width, int height)
        {
            //处理当前签署域
            SignatureMergeSealConst.MergerSealInfoItem temp = new SignatureMergeSealConst.MergerSealInfoItem();
            // Records the current seal with its Base64 image and no image reference, creating the
            // seals list if needed. It then appends every cross-page item that is not on PageNum.
            // Example: with current page 1 and list pages 1, 2 and 3, seals gains the current
            // entry followed by the entries for pages 2 and 3.
            temp.posX = xPos;
            temp.posY = yPos;
            temp.imageWidth = width;
            temp.imageHeight = height;
            temp.page = PageNum;
            temp.image = image;
            temp.fieldName = "";
            temp.imageRefIndex = -1;
            if (m_MergesSealInfoObject.seals == null)
            {
                m_MergesSealInfoObject.seals = new List<SignatureMergeSealConst.MergerSealInfoItem>();
            }
            m_MergesSealInfoObject.seals.Add(temp);

            int crossCount = m_CrossPageSeallists.Count;
            //骑缝章处理
            SignatureCreator.CrossPageSealItem crossTemp = null;
            SignatureMergeSealConst.MergerSealInfoItem mergetemp = null;
            int pageNum = 0;
            for (int i = 0; i < crossCount; i++)
            {
                mergetemp = new SignatureMergeSealConst.MergerSealInfoItem();
                crossTemp = m_CrossPageSeallists[i];
                pageNum = crossTemp.m_pageNum;
                // Every list item on the current page is skipped, because that page's seal was
                // already added above with its image.
                if (pageNum == PageNum)
                {
                    continue;
                }

                mergetemp.posX = crossTemp.m_xPos;
                mergetemp.posY = crossTemp.m_yPos;
                mergetemp.imageWidth = crossTemp.m_width;
                mergetemp.imageHeight = crossTemp.m_height;
                mergetemp.page = pageNum;

                // Mirrors the loading in AddMergeSealIncrementInfo: an item without image bytes is
                // recorded by imageRefIndex with an empty image string.
                if (crossTemp.m_QxImage == null)
                {
                    int imageRefIndex = crossTemp.m_imageRefIndex;
                    mergetemp.imageRefIndex = imageRefIndex;
                    mergetemp.image = "";
                }
                else
                {
                    mergetemp.image = Convert.ToBase64String(crossTemp.m_QxImage);
                    mergetemp.imageRefIndex = -1;
                }

                mergetemp.fieldName = "";
                m_MergesSealInfoObject.seals.Add(mergetemp);
            }
        }

        /// <summary>
        ///     批量印章 独立为一个章节
        /// </summary>
        /// <param name="PageNum"></param>
        /// <param name="image"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void AddMergerSealInfosByBatchSeal(int PageNum, string image, int xPos, int yPos, int width, int height)
        {
            //处理当前签署域
            if (m_MergesSealInfoObject.seals == null)
            {
                m_MergesSealInfoObject.seals = new List<SignatureMergeSealConst.MergerSealInfoItem>();
            }

            // The single image is stored once at top level, and each batch item gets an empty
            // image. This matches the MultiPage branch of AddMergeSealIncrementInfo, which reads
            // back the top-level image and the per-item positions.
            SignatureMergeSealConst.MergerSealInfoItem mergetemp = null;
            m_MergesSealInfoObject.image = image;
            SignatureCreator.CrossPageSealItem crossTemp = null;
            int pageNum = 0;
            // Unlike the cross-page case, no entry is added separately for the current seal. Every
            // page, including the current one, comes from m_BathPageSeallists in list order.
            for (int i = 0; i < m_BathPageSeallists.Count; i++)
            {
                mergetemp = new SignatureMergeSealConst.MergerSealInfoItem();
                crossTemp = m_BathPageSeallists[i];
                pageNum = crossTemp.m_pageNum;

                mergetemp.posX = crossTemp.m_xPos;
                mergetemp.posY = crossTemp.m_yPos;
                mergetemp.imageWidth = crossTemp.m_width;
                mergetemp.imageHeight = crossTemp.m_height;
                mergetemp.page = pageNum;
                mergetemp.image = "";
                mergetemp.fieldName = "";
                m_MergesSealInfoObject.seals.Add(mergetemp);
            }
        }

        #endregion

    }
}
