/*
 * A COM-visible helper for a web page. It finds the device that holds a given certificate and
 * reads that device's first seal image, and it reads signature counts, signer certificates and
 * seal images from signed PDFs. It also clears signature fields, converts certificates, downloads
 * and uploads files, makes QR codes and applies merge-seal information to documents one seal after
 * another. Most public methods clear m_errmsg first, catch every exception and signal failure
 * through a return value of null, "", -1, false or ERRCODE_FAILED, leaving the reason for
 * GetErrorMsg. m_cookie and m_mergeSealItems are per-instance state that SetCookie and the
 * merge-seal methods fill before the methods that read them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace TalmeVio
{
    /// <summary>
    /// 网页端用的辅助控件：设备上的印章图片、已签名文档的读取、证书、文件上传下载、二维码、合并盖章信息。
    /// The static revocation helpers of this class are in UtilTool.Revocation.cs.
    /// </summary>
    [Guid("3FB22881-7341-4C68-9E0C-00464D9F797B")]
    [ProgId("Weltano.UtilTool")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class UtilTool : IUtilTool
    {
        // 库生成临时文件的目录（SignatureCreator 也用这两个目录）
        private static readonly string[] TempDirNames = { "{17FE8AF4-8B93-4946-AC73-F441BB334899}", "{EB43C3F0-1D55-4D84-BFD3-E9CA1D77FFB2}" };

        /// <summary>
        /// Set by public methods on failure and read through GetErrorMsg; a method that clears it
        /// first leaves it empty when it succeeds.
        /// </summary>
        private string m_errmsg = "";
        /// <summary>
        /// Sent as the Cookie header by every WebClient from NewWebClient, so SetCookie has to run
        /// before DownloadFile or UploadFile need it.
        /// </summary>
        private string m_cookie;
        /// <summary>
        /// Filled by AddMergeSealItemInfo and read by CreateMergeSealSerializableInfo. It starts
        /// empty, so InitMergeSealInfo is needed only to start over.
        /// </summary>
        private List<SignatureMergeSealConst.MergerSealInfo> m_mergeSealItems = new List<SignatureMergeSealConst.MergerSealInfo>();

        #region 设备印章图片

        public byte[] GetImageFromDevicByCert(string Base64certEncode)
        {
            // A zoom of 1 returns the device's picture bytes unchanged, in whatever format the
            // device stores them.
            return GetImageFromDevicByCert(Base64certEncode, 1.0f);
        }

        /// <summary>
        /// 找到持有该证书的设备，返回设备上第一个印章的图片；zoom 不为 1 时按比例缩放成 PNG。失败返回 null。
        /// </summary>
        public byte[] GetImageFromDevicByCert(string Base64certEncode, float zoom)
        {
            m_errmsg = "";
            byte[] certDer;
            try
            {
                certDer = Convert.FromBase64String(Base64certEncode);
            }
            catch (Exception)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("证书编码不正确");
                return null;
            }
            // A zero or negative zoom is rejected before any device is opened.
            if (zoom <= 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("缩放比例不正确");
                return null;
            }

            byte[] picture = null;
            bool found = false;
            // The device list and each device are freed in finally blocks, including when the loop
            // stops early at the matching device.
            IntPtr devices = PDFAutoSign.WeltanoPKICryptoGetAllDevices(-1, 0);
            if (devices == IntPtr.Zero)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有找到设备");
                return null;
            }
            try
            {
                int count = PDFAutoSign.WeltanoPKICryptoGetDeviceCount(devices);
                // Stops at the first device that holds the certificate. found becomes true even
                // when that device has no picture, which produces a separate message below.
                for (int i = 0; i < count && !found; i++)
                {
                    IntPtr device = PDFAutoSign.WeltanoPKICryptoGetDevice(devices, i);
                    if (device == IntPtr.Zero)
                    {
                        continue;
                    }
                    try
                    {
                        if (DeviceHoldsCert(device, certDer))
                        {
                            found = true;
                            picture = ReadFirstSealPicture(device);
                        }
                    }
                    finally
                    {
                        PDFAutoSign.WeltanoPKICryptoFreeDevice(device);
                    }
                }
            }
            finally
            {
                PDFAutoSign.WeltanoPKICryptoFreeDevices(devices);
            }

            if (!found)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有找到持有该证书的设备");
                return null;
            }
            if (picture == null)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("设备中没有印章图片");
                return null;
            }
            if (zoom == 1.0f)
            {
                return picture;
            }
            // Scaling rounds and keeps at least one pixel: a 200 x 100 picture becomes 100 x 50 at
            // zoom 0.5 and 1 x 1 at zoom 0.001. A scaled result is PNG with an alpha channel.
            using (MemoryStream input = new MemoryStream(picture))
            using (Image image = Image.FromStream(input))
            {
                int width = Math.Max(1, (int)Math.Round(image.Width * zoom));
                int height = Math.Max(1, (int)Math.Round(image.Height * zoom));
                using (Bitmap scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                using (MemoryStream output = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(scaled))
                    {
                        g.DrawImage(image, 0, 0, width, height);
                    }
                    scaled.Save(output, ImageFormat.Png);
                    return output.ToArray();
                }
            }
        }

        public string GetBase64ImgFromDevByCert(string Base64certEncode)
        {
            return GetBase64ImgFromDevByCert(Base64certEncode, 1.0f);
        }

        public string GetBase64ImgFrmDevByCert(string Base64certEncode)
        {
            return GetBase64ImgFromDevByCert(Base64certEncode, 1.0f);
        }

        public string GetBase64ImgFromDevByCert(string Base64certEncode, float zoom)
        {
            byte[] picture = GetImageFromDevicByCert(Base64certEncode, zoom);
            // A failed lookup gives an empty string, with the reason left in m_errmsg.
            return picture == null ? "" : Convert.ToBase64String(picture);
        }

        /// <summary>
        /// Compares every certificate of every keypair on the device with certDer, byte for byte.
        /// Handles are freed in the finally blocks, which also run on the early return of true.
        /// </summary>
        private static bool DeviceHoldsCert(IntPtr device, byte[] certDer)
        {
            int keypairs = PDFAutoSign.WeltanoPKICryptoGetKeypairCount(device);
            for (int k = 0; k < keypairs; k++)
            {
                IntPtr keypair = PDFAutoSign.WeltanoPKICryptoGetKeypair(device, k);
                if (keypair == IntPtr.Zero)
                {
                    continue;
                }
                try
                {
                    int certs = PDFAutoSign.WeltanoPKICryptoGetCertificateCount(keypair);
                    for (int c = 0; c < certs; c++)
                    {
                        IntPtr cert;
                        if (PDFAutoSign.WeltanoPKICryptoGetCertificate(keypair, c, out cert) != 1 || cert == IntPtr.Zero)
                        {
                            continue;
                        }
                        try
                        {
                            IntPtr buf;
                            int len;
                            // flag 3: base64 of the DER
                            if (GetCertEncode(cert, 3, out buf, out len) != 1)
                            {
                                continue;
                            }
                            string encode = Marshal.PtrToStringAnsi(buf, len);
                            FreeCertEncode(buf);
                            // The native base64 text is decoded back to DER so that the comparison
                            // is against the raw bytes the caller gave.
                            if (SameBytes(Convert.FromBase64String(encode), certDer))
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            PDFAutoSign.WeltanoPKICertFreeCert(cert);
                        }
                    }
                }
                finally
                {
                    PDFAutoSign.WeltanoPKICryptoFreeKeypair(keypair);
                }
            }
            return false;
        }

        private static byte[] ReadFirstSealPicture(IntPtr device)
        {
            // Only the seal at index 0 is used: the id that WeltanoSealGetInfor returns selects
            // its picture. A missing handle, no seals or an empty picture all give null.
            IntPtr handle = PDFAutoSign.WeltanoSealCreateHandle(device);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                int sealCount;
                if (PDFAutoSign.WeltanoSealGetCount(handle, out sealCount) != 1 || sealCount <= 0)
                {
                    return null;
                }
                int sealId, nameLen;
                IntPtr name;
                IntPtr picture;
                int pictureLen;
                if (PDFAutoSign.WeltanoSealGetInfor(handle, 0, out sealId, out name, out nameLen) != 1
                    || PDFAutoSign.WeltanoSealGetPicture(handle, sealId, out picture, out pictureLen) != 1
                    || pictureLen <= 0)
                {
                    return null;
                }
                // 图片内存属于印章句柄，释放句柄前复制
                byte[] bytes = new byte[pictureLen];
                Marshal.Copy(picture, bytes, 0, pictureLen);
                return bytes;
            }
            finally
            {
                PDFAutoSign.WeltanoSealFreeHandle(handle);
            }
        }

        /// <summary>
        /// The length check comes first, so arrays of different sizes count as different without a
        /// byte scan.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region 已签名文档

        /// <summary>
        /// 文档中的签名个数，失败返回 -1。
        /// </summary>
        public int GetSignaturesCount(string fileName)
        {
            m_errmsg = "";
            // Close in the finally releases the verifier on success and on failure alike; the same
            // pattern is used by the two methods below.
            SignatureVerifier verifier = new SignatureVerifier();
            try
            {
                verifier.SetVerifyPDF(fileName, "");
                return verifier.GetSignaturesCount();
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return -1;
            }
            finally
            {
                verifier.Close();
            }
        }

        /// <summary>
        /// 第 fieldIndex 个签名（从 1 起，与 SignatureVerifier 的编号相同）的签名证书，Base64；失败返回 ""。
        /// </summary>
        public string GetSignCertBase64Encode(string fileName, int fieldIndex)
        {
            m_errmsg = "";
            SignatureVerifier verifier = new SignatureVerifier();
            try
            {
                verifier.SetVerifyPDF(fileName, "");
                // SignCertOf rejects an index outside 1..count with its own message before
                // anything is verified.
                return SignCertOf(verifier, fieldIndex);
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return "";
            }
            finally
            {
                verifier.Close();
            }
        }

        public string GetSignCertBase64Encode(string fileName, string fieldName)
        {
            m_errmsg = "";
            SignatureVerifier verifier = new SignatureVerifier();
            try
            {
                verifier.SetVerifyPDF(fileName, "");
                int count = verifier.GetSignaturesCount();
                // Names are compared exactly and the first signature with that name wins; no match
                // leaves a not-found message.
                for (int i = 1; i <= count; i++)
                {
                    if (verifier.GetSignFieldName(i) == fieldName)
                    {
                        return SignCertOf(verifier, i);
                    }
                }
                m_errmsg = FormatErrorMsg.ErrorMsg("没有找到签名域：" + fieldName);
                return "";
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return "";
            }
            finally
            {
                verifier.Close();
            }
        }

        private string SignCertOf(SignatureVerifier verifier, int fieldIndex)
        {
            // Example: with 2 signatures, indexes 1 and 2 pass, while 0 and 3 fail with the
            // out-of-range message.
            if (fieldIndex < 1 || fieldIndex > verifier.GetSignaturesCount())
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("签名索引越界");
                return "";
            }
            // 级别 0 只解析签名数据，得到签名证书
            verifier.VerifySignatureByNum(fieldIndex, 0);
            string cert = verifier.GetSignCert();
            if (string.IsNullOrEmpty(cert))
            {
                // An empty certificate means the verifier failed, so its own message is passed on.
                m_errmsg = verifier.GetErrorMsg();
                return "";
            }
            return cert;
        }

        /// <summary>
        /// 签名域外观中的印章图片，Base64；失败返回 ""。
        /// </summary>
        public string GetSignSealBase64(string filePath, string filePassword, string signatureFieldName)
        {
            m_errmsg = "";
            PDDocument doc = null;
            try
            {
                // A null password is treated as an empty one.
                doc = PDDocument.load(new java.io.File(filePath), filePassword ?? "");
                PDSignatureField field = FindSignatureField(doc, signatureFieldName);
                if (field == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("没有找到签名域：" + signatureFieldName);
                    return "";
                }
                java.awt.image.RenderedImage image = Utils.GetSignFieldImage(field);
                java.io.ByteArrayOutputStream png = new java.io.ByteArrayOutputStream();
                // No image, and no PNG writer for the image, both count as the field having no
                // seal picture.
                if (image == null || !javax.imageio.ImageIO.write(image, "png", png))
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("签名域中没有印章图片");
                    return "";
                }
                return Convert.ToBase64String(png.toByteArray());
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return "";
            }
            finally
            {
                // doc stays null when load throws, so the document is closed only if it was
                // opened.
                if (doc != null)
                {
                    doc.close();
                }
            }
        }

        /// <summary>
        /// 清除签名域的签名值和外观，另存为 savePath（空签名域可以再次签名）。
        /// </summary>
        public void ClearSignatureField(string filePath, string savePath, string fieldName)
        {
            m_errmsg = "";
            PDDocument doc = null;
            try
            {
                doc = PDDocument.load(new java.io.File(filePath), "");
                PDSignatureField field = FindSignatureField(doc, fieldName);
                if (field == null)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("没有找到签名域：" + fieldName);
                    return;
                }
                // Only V and each widget's AP entry are removed. The field and its widgets stay in
                // the document, and errors reach only m_errmsg because the method returns nothing.
                field.getCOSObject().setItem(COSName.V, (COSBase)null);
                java.util.List widgets = field.getWidgets();
                for (int i = 0; i < widgets.size(); i++)
                {
                    ((COSDictionary)((PDAnnotationWidget)widgets.get(i)).getCOSObject()).setItem(COSName.AP, (COSBase)null);
                }
                doc.save(savePath);
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
            }
            finally
            {
                if (doc != null)
                {
                    doc.close();
                }
            }
        }

        private static PDSignatureField FindSignatureField(PDDocument doc, string fieldName)
        {
            // Matches on the partial name only, so a field under a parent is found by its own
            // name; the first match is returned.
            java.util.List fields = doc.getSignatureFields();
            for (int i = 0; i < fields.size(); i++)
            {
                PDSignatureField field = (PDSignatureField)fields.get(i);
                if (field.getPartialName() == fieldName)
                {
                    return field;
                }
            }
            return null;
        }

        #endregion

        #region 证书

        /// <summary>
        /// 把 Base64 证书以 DER 写入 savePath。
        /// </summary>
        public long ExportCert(string savePath, string certBase64Encode)
        {
            m_errmsg = "";
            try
            {
                // Loading through X509Certificate2 checks that the input is a certificate before
                // anything is written; RawData is its DER.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64Encode));
                File.WriteAllBytes(savePath, cert.RawData);
                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("导出证书失败：" + e.Message);
                return ErrorCodes.ERRCODE_FAILED;
            }
        }

        /// <summary>
        /// 证书文件（DER、PEM 或 Base64 文本）中的证书，Base64 的 DER；失败返回 ""。
        /// </summary>
        public string GetCertEncode(string fileName)
        {
            m_errmsg = "";
            try
            {
                byte[] data = File.ReadAllBytes(fileName);
                X509Certificate2 cert;
                try
                {
                    // The bytes are first given to X509Certificate2 as they are. The text is
                    // parsed by hand only when that throws.
                    cert = new X509Certificate2(data);
                }
                catch (Exception)
                {
                    string text = Encoding.ASCII.GetString(data);
                    // For PEM, start is just past the newline of the -----BEGIN line and the body
                    // ends before -----END. Text without -----BEGIN is decoded whole, and
                    // Convert.FromBase64String skips the line breaks inside it.
                    int begin = text.IndexOf("-----BEGIN");
                    if (begin >= 0)
                    {
                        int start = text.IndexOf('\n', begin) + 1;
                        text = text.Substring(start, text.IndexOf("-----END", start) - start);
                    }
                    cert = new X509Certificate2(Convert.FromBase64String(text));
                }
                return Convert.ToBase64String(cert.RawData);
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("读取证书失败：" + e.Message);
                return "";
            }
        }

        #endregion

        #region 文件

        /// <summary>
        /// 下载 url 到 path（path 为空时存入临时文件），返回保存的路径；失败返回 ""。
        /// </summary>
        public string DownloadFile(string url, string path)
        {
            m_errmsg = "";
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    // The temporary name takes its extension from the URL: a URL ending in b.pdf
                    // gives a random .pdf file in the library's temp folder.
                    path = GetRandomTempFileName(url);
                }
                using (WebClient client = NewWebClient())
                {
                    client.DownloadFile(url, path);
                }
                return path;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("下载失败：" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// 以 multipart/form-data 上传 path 到 url，返回服务器的应答文本；失败返回 ""。
        /// </summary>
        public string UploadFile(string url, string path)
        {
            m_errmsg = "";
            try
            {
                using (WebClient client = NewWebClient())
                {
                    // The reply bytes are decoded as UTF-8 whatever charset the server declares.
                    return Encoding.UTF8.GetString(client.UploadFile(url, "POST", path));
                }
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("上传失败：" + e.Message);
                return "";
            }
        }

        public void SetCookie(string cookie)
        {
            m_cookie = cookie;
        }

        /// <summary>
        /// A new client is made for each call, so the cookie in effect is whatever SetCookie last
        /// stored.
        /// </summary>
        private WebClient NewWebClient()
        {
            WebClient client = new WebClient();
            if (!string.IsNullOrEmpty(m_cookie))
            {
                client.Headers[HttpRequestHeader.Cookie] = m_cookie;
            }
            return client;
        }

        /// <summary>
        /// 删除库的临时目录（下载、随机文件和签章过程的临时文件）。
        /// </summary>
        public void ClearTempFile()
        {
            // Each directory is tried even if the other one fails; a failure only records its
            // message.
            foreach (string name in TempDirNames)
            {
                string dir = Path.Combine(Path.GetTempPath(), name);
                try
                {
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception e)
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                }
            }
        }

        public bool DeleteFile(string fileName)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    m_errmsg = FormatErrorMsg.ErrorMsg("文件不存在：" + fileName);
                    return false;
                }
                File.Delete(fileName);
                return true;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return false;
            }
        }

        public bool CopyFile(string srcName, string destName, bool overwrite)
        {
            try
            {
                File.Copy(srcName, destName, overwrite);
                return true;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg(e.Message);
                return false;
            }
        }

        /// <summary>
        /// 库临时目录中一个新的随机文件名，扩展名取自 fileName。
        /// </summary>
        public string GetRandomTempFileName(string fileName)
        {
            // Always the second library directory. CreateDirectory does nothing when the directory
            // exists, so names still work after ClearTempFile has removed it.
            string dir = Path.Combine(Path.GetTempPath(), TempDirNames[1]);
            Directory.CreateDirectory(dir);
            string ext = "";
            try
            {
                // Path.GetExtension throws ArgumentException on characters it rejects; in that
                // case the name has no extension.
                ext = Path.GetExtension(fileName ?? "");
            }
            catch (ArgumentException)
            {
            }
            // A GUID in N format (32 hex digits, no dashes) keeps names from colliding.
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
        }

        #endregion

        #region 转换

        /// <summary>
        /// HTML 转 PDF，用 fontName（TrueType 字体文件）写字。
        /// </summary>
        public long Html2Pdf(string htmlFile, string pdfFile, string fontName)
        {
            m_errmsg = "";
            try
            {
                Html2PdfStandIn.Convert(htmlFile, pdfFile, fontName);
                return ErrorCodes.ERRCODE_SUCCEEDED;
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("HTML转换PDF失败：" + e.Message);
                return ErrorCodes.ERRCODE_FAILED;
            }
        }

        /// <summary>
        /// 文本的二维码，PNG 图片的 Base64；失败返回 ""。
        /// </summary>
        public string GenerateTDCodeBase64(string TDCodeString)
        {
            m_errmsg = "";
            try
            {
                using (QRCodeGenerator generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(TDCodeString, QRCodeGenerator.ECCLevel.M))
                {
                    return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(4));
                }
            }
            catch (Exception e)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("生成二维码失败：" + e.Message);
                return "";
            }
        }

        #endregion

        #region 合并盖章信息

        /// <summary>
        /// 合并盖章信息：一个印章的信息是 SignatureCreator.GetMergeSealIncrementInfo 的结果
        /// （MergerSealInfo 的 UTF-8 JSON 的 Base64），多个印章的信息是 MergerSealInfo 数组的 UTF-8 JSON 的 Base64。
        /// </summary>
        public void InitMergeSealInfo()
        {
            // Discards every item added so far; it is the only way to empty the list.
            m_mergeSealItems = new List<SignatureMergeSealConst.MergerSealInfo>();
        }

        /// <summary>
        /// Accepts one seal or an array of seals. On a parse or content error nothing is added and
        /// m_errmsg says why; an empty array adds nothing and still returns true.
        /// </summary>
        public bool AddMergeSealItemInfo(string sealInfo)
        {
            List<SignatureMergeSealConst.MergerSealInfo> items = ParseMergeSealInfo(sealInfo);
            if (items == null)
            {
                return false;
            }
            m_mergeSealItems.AddRange(items);
            return true;
        }

        public string CreateMergeSealSerializableInfo()
        {
            if (m_mergeSealItems.Count == 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有合并盖章信息");
                return "";
            }
            // Always serialized as an array, even for one item, so the result reads back through
            // ParseMergeSealInfo as a list.
            return SerializeMergeSealInfo(m_mergeSealItems);
        }

        public string AppendMergeSealSerializableWithSealItemInfo(string serialData, string ItemInfo)
        {
            // Both arguments accept either format, so appending one item and joining two lists are
            // the same operation.
            return AppendMergeSealSerializableWithSealSerializableInfo(serialData, ItemInfo);
        }

        public string AppendMergeSealSerializableWithSealSerializableInfo(string serialData1, string serialData2)
        {
            List<SignatureMergeSealConst.MergerSealInfo> first = ParseMergeSealInfo(serialData1);
            List<SignatureMergeSealConst.MergerSealInfo> second = ParseMergeSealInfo(serialData2);
            if (first == null || second == null)
            {
                return "";
            }
            // The items of serialData1 come first, then those of serialData2; duplicates are kept.
            first.AddRange(second);
            return SerializeMergeSealInfo(first);
        }

        /// <summary>
        /// 把 sealInfo 中的每个印章依次合并进 mergeFile（bPath 为 true 时是路径，否则是 Base64），返回结果文档的 Base64；失败返回 ""。
        /// </summary>
        public string AppendMergeSealSerializableInfo(string mergeFile, bool bPath, string sealInfo)
        {
            // Works in a temp file that the finally deletes. File.Delete does not throw when the
            // file was never written.
            string savePath = GetRandomTempFileName("merge.pdf");
            try
            {
                if (!AppendMergeSealSerializableInfoUsePath(mergeFile, bPath, sealInfo, savePath))
                {
                    return "";
                }
                return Convert.ToBase64String(File.ReadAllBytes(savePath));
            }
            finally
            {
                File.Delete(savePath);
            }
        }

        public bool AppendMergeSealSerializableInfoUsePath(string mergeFile, bool bPath, string sealInfo, string savePath)
        {
            m_errmsg = "";
            List<SignatureMergeSealConst.MergerSealInfo> items = ParseMergeSealInfo(sealInfo);
            if (items == null)
            {
                return false;
            }
            if (items.Count == 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("没有合并盖章信息");
                return false;
            }
            string current = mergeFile;
            bool currentIsPath = bPath;
            List<string> temps = new List<string>();
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Only the last step writes savePath; earlier steps write temp files that the
                    // finally deletes. With three seals: mergeFile to temp A, A to temp B, B to
                    // savePath.
                    string output = i == items.Count - 1 ? savePath : GetRandomTempFileName("merge.pdf");
                    if (output != savePath)
                    {
                        temps.Add(output);
                    }
                    // Each seal is re-encoded on its own as the single-object Base64 JSON that
                    // AddMergeSealIncrementInfo takes.
                    string info = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items[i])));
                    SignatureCreator creator = new SignatureCreator();
                    if (!creator.AddMergeSealIncrementInfo(current, currentIsPath, output, info))
                    {
                        m_errmsg = creator.GetErrorMsg();
                        return false;
                    }
                    current = output;
                    // After the first step the input is always a file path, whatever bPath said
                    // about mergeFile.
                    currentIsPath = true;
                }
                return true;
            }
            finally
            {
                foreach (string temp in temps)
                {
                    File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// 一个印章（JSON 对象）或多个印章（JSON 数组）的信息；格式不正确时返回 null。
        /// </summary>
        private List<SignatureMergeSealConst.MergerSealInfo> ParseMergeSealInfo(string info)
        {
            try
            {
                // A null or non-Base64 input throws here and is reported as a format error.
                JToken token = JToken.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(info)));
                List<SignatureMergeSealConst.MergerSealInfo> items = token.Type == JTokenType.Array
                    ? token.ToObject<List<SignatureMergeSealConst.MergerSealInfo>>()
                    : new List<SignatureMergeSealConst.MergerSealInfo> { token.ToObject<SignatureMergeSealConst.MergerSealInfo>() };
                foreach (SignatureMergeSealConst.MergerSealInfo item in items)
                {
                    // Each item needs certEncode, signValue and a byteRange of exactly four
                    // numbers; a single bad item rejects the whole input.
                    if (item == null || string.IsNullOrEmpty(item.certEncode) || string.IsNullOrEmpty(item.signValue)
                        || item.byteRange == null || item.byteRange.Count != 4)
                    {
                        m_errmsg = FormatErrorMsg.ErrorMsg("合并签章信息内容错误");
                        return null;
                    }
                }
                return items;
            }
            catch (Exception)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("合并签章信息格式不正确");
                return null;
            }
        }

        private static string SerializeMergeSealInfo(List<SignatureMergeSealConst.MergerSealInfo> items)
        {
            // Indented formatting only adds whitespace, and ParseMergeSealInfo reads the result
            // back the same way.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items, Formatting.Indented)));
        }

        #endregion

        public string GetVersion()
        {
            return typeof(UtilTool).Assembly.GetName().Version.ToString();
        }

        public string GetErrorMsg()
        {
            return m_errmsg;
        }
    }
}
