/*
 * Exercises UtilTool's helpers: the seal picture of the device holding a certificate, the count,
 * certificate and seal of a signed PDF, clearing a signature field, certificate export, HTTP
 * download and upload carrying a cookie, temp files, QR codes, HTML-to-PDF and merge-seal info.
 * The class also supplies BlankPdf, SealedPdf and TempFile to SignatureDetectorTests, so changing
 * their page size, seal box or naming changes that class's expected values. Each test makes its
 * own UtilTool. The HTML test needs the DejaVu fonts and the pdfinfo, pdffonts and pdftotext
 * tools.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace TalmeVio.Tests
{
    public class UtilToolTests
    {
        static readonly TestEnvironment Env = TestEnvironment.Instance;
        /// <summary>
        /// These are UtilTool's result codes for success and failure, compared with what ExportCert
        /// and Html2Pdf return.
        /// </summary>
        const long Succeeded = 0x80066600, Failed = 0x80066601; // ErrorCodes

        /// <summary>
        /// Only builds a unique name in the system temp directory and creates nothing, so the path
        /// also serves as a missing file.
        /// </summary>
        internal static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), "utiltool-" + Guid.NewGuid().ToString("N") + ext);

        internal static string B64(string pemFile) => Convert.ToBase64String(TestEnvironment.Der(pemFile));

        /// <summary>
        /// SealedPdf passes a red 60×60 picture, which lets the seal be read back pixel by pixel.
        /// </summary>
        internal static byte[] Png(int width, int height, Color color)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        // A one-page PDF (A4) with a line of text.
        internal static string BlankPdf()
        {
            // The objects refer to one another as 1 to 5 in array order, so the order matters.
            // /Length 44 is exactly the byte count of the content line. The 595×842 MediaBox gives
            // SignatureDetectorTests its 842.
            string[] objs = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length 44 >>\nstream\nBT /F1 24 Tf 72 720 Td (Contract text) Tj ET\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            byte[] pdf = TestEnvironment.PdfOf(objs);
            string path = TempFile(".pdf");
            File.WriteAllBytes(path, pdf);
            return path;
        }

        // Seals the PDF with the RSA device key in a new field; returns the signed file.
        internal static string SealedPdf(string fieldName)
        {
            // The certificate must be set before SetSignPDF and SealPosition. A failure stops the
            // test with the creator's message.
            SignatureCreator creator = new SignatureCreator();
            Assert.True(creator.SetSignCert(B64(Env.RsaCert), "sha256", TestEnvironment.Pin), creator.GetErrorMsg());
            creator.SetSignPDF(BlankPdf(), "");
            string signed = TempFile(".pdf");
            // Puts an 80×80 box at 100,100 on page 1, filled with the 60×60 red picture.
            // SealPosition returns 0 on success.
            Assert.True(0 == creator.SealPosition(signed, 1, 100, 100, 80, 80, fieldName, Convert.ToBase64String(Png(60, 60, Color.Red))), creator.GetErrorMsg());
            return signed;
        }

        // The first seal picture of the RSA device (seals/<id>.png, from the device seals of SealTests).
        static byte[] DeviceSeal()
        {
            // Makes sure the device seals exist before the directory is read.
            SealTests.AddDeviceSeals(Env);
            string dir = Path.Combine(Env.Root, "devices", TestEnvironment.RsaSerial, "seals");
            // The file names are numbers, sorted as numbers so that 2.png comes before 10.png.
            return File.ReadAllBytes(Directory.GetFiles(dir, "*.png").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).First());
        }

        [Fact]
        public void SealPictureComesFromTheDeviceHoldingTheCertificate()
        {
            byte[] seal = DeviceSeal();
            UtilTool util = new UtilTool();
            // Both the Base64 form and the byte form return the stored picture unchanged.
            Assert.Equal(Convert.ToBase64String(seal), util.GetBase64ImgFrmDevByCert(B64(Env.RsaCert)));
            Assert.Equal(seal, util.GetImageFromDevicByCert(B64(Env.RsaCert)));

            using (Image original = Image.FromStream(new MemoryStream(seal)))
            using (Image half = Image.FromStream(new MemoryStream(Convert.FromBase64String(util.GetBase64ImgFromDevByCert(B64(Env.RsaCert), 0.5f)))))
            {
                Assert.Equal(original.Width / 2, half.Width);
                Assert.Equal(original.Height / 2, half.Height);
            }

            // the CA certificate is on no device
            Assert.Equal("", util.GetBase64ImgFrmDevByCert(B64(Env.CaCert)));
            Assert.Contains("没有找到持有该证书的设备", util.GetErrorMsg());
            Assert.Null(util.GetImageFromDevicByCert("not base64!"));
        }

        [Fact]
        public void SignedPdfGivesCountCertificateAndSealAndCanBeCleared()
        {
            string signed = SealedPdf("util1");
            UtilTool util = new UtilTool();
            Assert.Equal(1, util.GetSignaturesCount(signed));
            // The certificate is looked up by 1-based index, then by field name. The name is read
            // from SignatureDetector rather than taken as given.
            Assert.True(B64(Env.RsaCert) == util.GetSignCertBase64Encode(signed, 1), util.GetErrorMsg());
            string name = new SignatureDetector().GetSignatureFieldInfo(signed, "").GetSignFieldName(1);
            Assert.Equal(B64(Env.RsaCert), util.GetSignCertBase64Encode(signed, name));
            // An index or a name that does not exist gives an empty string.
            Assert.Equal("", util.GetSignCertBase64Encode(signed, 2));
            Assert.Equal("", util.GetSignCertBase64Encode(signed, "nosuchfield"));

            // The picture comes back at its own 60-pixel width, not the 80-point box, and its
            // center pixel is still pure red.
            using (var picture = new Bitmap(new MemoryStream(Convert.FromBase64String(util.GetSignSealBase64(signed, "", name)))))
            {
                Assert.Equal(60, picture.Width);
                Assert.Equal(Color.Red.ToArgb(), picture.GetPixel(30, 30).ToArgb());
            }
            Assert.Equal("", util.GetSignSealBase64(signed, "", "nosuchfield"));

            string cleared = TempFile(".pdf");
            // Clearing the only field leaves no signatures, and a file that does not exist counts
            // as -1.
            util.ClearSignatureField(signed, cleared, name);
            Assert.Equal(0, util.GetSignaturesCount(cleared));
            Assert.Equal(-1, util.GetSignaturesCount(TempFile(".pdf")));
        }

        [Fact]
        public void CertificateIsExportedAndReadBack()
        {
            UtilTool util = new UtilTool();
            string der = TempFile(".cer");
            // ExportCert writes the raw DER bytes. GetCertEncode reads that DER file, and it also
            // reads a PEM file such as Env.Sm2Cert.
            Assert.Equal(Succeeded, util.ExportCert(der, B64(Env.RsaCert)));
            Assert.Equal(TestEnvironment.Der(Env.RsaCert), File.ReadAllBytes(der));
            Assert.Equal(B64(Env.RsaCert), util.GetCertEncode(der));
            Assert.Equal(B64(Env.Sm2Cert), util.GetCertEncode(Env.Sm2Cert));

            // Bytes that are no certificate fail to export, and a file holding no certificate
            // reads as an empty string.
            Assert.Equal(Failed, util.ExportCert(TempFile(".cer"), Convert.ToBase64String(new byte[] { 1, 2, 3 })));
            File.WriteAllText(der, "no certificate");
            Assert.Equal("", util.GetCertEncode(der));
        }

        [Fact]
        public void DownloadAndUploadSendTheCookie()
        {
            int port;
            // Binding to port 0 and stopping at once yields a free port, which HttpListener's
            // prefix needs written out.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task server = Task.Run(() =>
            {
                // The server answers exactly three requests: download, upload and /gone.
                // server.Wait below confirms all three arrived.
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    // /gone answers 404, so DownloadFile has a failure to report.
                    if (ctx.Request.Url.AbsolutePath == "/gone") { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                    string cookie = ctx.Request.Headers["Cookie"];
                    byte[] body;
                    if (ctx.Request.HttpMethod == "POST")
                        body = Encoding.UTF8.GetBytes(cookie + "|" + new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    else
                        body = Encoding.UTF8.GetBytes("file for " + cookie);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                UtilTool util = new UtilTool();
                util.SetCookie("session=abc");
                string path = TempFile(".txt");
                Assert.Equal(path, util.DownloadFile(url + "doc.txt", path));
                Assert.Equal("file for session=abc", File.ReadAllText(path));

                // The uploaded file is the one just downloaded, so its text appears after the
                // cookie.
                string answer = util.UploadFile(url + "upload", path);
                Assert.StartsWith("session=abc|", answer);
                Assert.Contains("file for session=abc", answer);
                Assert.Equal("", util.DownloadFile(url + "gone", TempFile(".txt")));
                Assert.NotEqual("", util.GetErrorMsg());
                Assert.True(server.Wait(10000));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void TempFilesAreMadeCopiedDeletedAndCleared()
        {
            UtilTool util = new UtilTool();
            // Each call gives a new name that keeps the given extension. The file written at that
            // name is gone after ClearTempFile.
            string temp = util.GetRandomTempFileName("a.pdf");
            Assert.EndsWith(".pdf", temp);
            Assert.NotEqual(temp, util.GetRandomTempFileName("a.pdf"));
            File.WriteAllText(temp, "one");

            string copy = TempFile(".pdf");
            // Without overwrite, the second copy fails because the target exists; with overwrite
            // it succeeds. The second delete fails because the file is already gone.
            Assert.True(util.CopyFile(temp, copy, false));
            Assert.False(util.CopyFile(temp, copy, false));
            Assert.True(util.CopyFile(temp, copy, true));
            Assert.True(util.DeleteFile(copy));
            Assert.False(util.DeleteFile(copy));

            util.ClearTempFile();
            Assert.False(File.Exists(temp));
        }

        [Fact]
        public void QrCodeIsAPngThatGrowsWithTheText()
        {
            UtilTool util = new UtilTool();
            // The short text and the 300-character text both give square PNGs, and the longer text
            // needs more QR modules, so its PNG is wider.
            using (Image small = Image.FromStream(new MemoryStream(Convert.FromBase64String(util.GenerateTDCodeBase64("TalmeVio")))))
            using (Image large = Image.FromStream(new MemoryStream(Convert.FromBase64String(util.GenerateTDCodeBase64(new string('x', 300))))))
            {
                Assert.Equal(ImageFormat.Png.Guid, small.RawFormat.Guid);
                Assert.Equal(small.Width, small.Height);
                Assert.True(large.Width > small.Width);
            }
            // Different texts give different images.
            Assert.NotEqual(util.GenerateTDCodeBase64("a"), util.GenerateTDCodeBase64("b"));
        }

        [Fact]
        public void Html2PdfWritesThePageText()
        {
            string html = TempFile(".html"), pdf = TempFile(".pdf");
            // The page mixes head, style and script markup with a Chinese paragraph. The font
            // passed in is embedded, and pdffonts lists it as CID TrueType.
            File.WriteAllText(html, "<html><head><title>t</title><style>p{}</style></head><body><p>Hello &amp; welcome</p>" +
                "<script>var hidden=1;</script><div>第二段</div></body></html>");
            UtilTool util = new UtilTool();
            string font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            Assert.Equal(Succeeded, util.Html2Pdf(html, pdf, font));
            // pdfinfo's "Pages:" line gives the page count.
            Assert.Matches(@"Pages:\s+1\n", TestEnvironment.Run("pdfinfo", "\"" + pdf + "\""));
            Assert.Contains("CID TrueType", TestEnvironment.Run("pdffonts", "\"" + pdf + "\""));

            // 60 paragraphs do not fit on one page
            File.WriteAllText(html, string.Concat(Enumerable.Range(1, 60).Select(i => "<p>line " + i + "</p>")));
            Assert.Equal(Succeeded, util.Html2Pdf(html, pdf, font));
            Assert.Matches(@"Pages:\s+2\n", TestEnvironment.Run("pdfinfo", "\"" + pdf + "\""));

            // A second font draws with its own glyphs and widths: in a monospaced one, every word of five is as wide.
            File.WriteAllText(html, "<p>iiiii MMMMM</p>");
            Assert.Equal(Succeeded, util.Html2Pdf(html, pdf, "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf"));
            // pdftotext -bbox lists each word with its xMin and xMax, and their difference is the
            // word's width. The invariant culture makes '.' the decimal point.
            var words = Regex.Matches(TestEnvironment.Run("pdftotext", "-bbox \"" + pdf + "\" -"), "xMin=\"([\\d.]+)\".*xMax=\"([\\d.]+)\"")
                .Cast<Match>().Select(m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
            Assert.Equal(2, words.Count);
            // In the monospaced font, the two five-letter words have the same width to one decimal
            // place.
            Assert.Equal(words[0], words[1], 1);

            // A font file that does not exist makes the conversion fail.
            Assert.Equal(Failed, util.Html2Pdf(html, pdf, "NoSuchFont.ttf"));
        }

        /// <summary>
        /// Builds one merge-seal item as Base64 of its JSON. byteRange gets byteRangeCount entries
        /// 0, 1, …, so a count of 3 gives a three-entry range.
        /// </summary>
        static string Info(string signValue, int byteRangeCount = 4)
        {
            var info = new SignatureMergeSealConst.MergerSealInfo
            {
                version = 1, type = 1, certEncode = "MIIB", signValue = signValue, page = 1,
                byteRange = Enumerable.Range(0, byteRangeCount).ToList(),
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info)));
        }

        /// <summary>
        /// Reverses the encoding for a whole list, turning a serial back into its items.
        /// </summary>
        static List<SignatureMergeSealConst.MergerSealInfo> Items(string serial) =>
            JsonConvert.DeserializeObject<List<SignatureMergeSealConst.MergerSealInfo>>(Encoding.UTF8.GetString(Convert.FromBase64String(serial)));

        [Fact]
        public void MergeSealInfoIsCollectedAndJoined()
        {
            UtilTool util = new UtilTool();
            util.InitMergeSealInfo();
            // With nothing added yet, the serial is an empty string.
            Assert.Equal("", util.CreateMergeSealSerializableInfo());
            Assert.True(util.AddMergeSealItemInfo(Info("AAAA")));
            // An empty signValue, a three-entry byte range and text that is not Base64 are all
            // refused, so only AAAA is kept.
            Assert.False(util.AddMergeSealItemInfo(Info("")));
            Assert.False(util.AddMergeSealItemInfo(Info("BBBB", 3)));
            Assert.False(util.AddMergeSealItemInfo("not base64"));
            string one = util.CreateMergeSealSerializableInfo();
            Assert.Equal(new[] { "AAAA" }, Items(one).Select(i => i.signValue));

            // Appending an item or a whole serial adds to the end in order. A refused item makes
            // the result an empty string.
            string two = util.AppendMergeSealSerializableWithSealItemInfo(one, Info("CCCC"));
            Assert.Equal(new[] { "AAAA", "CCCC" }, Items(two).Select(i => i.signValue));
            Assert.Equal(new[] { "AAAA", "CCCC", "AAAA" }, Items(util.AppendMergeSealSerializableWithSealSerializableInfo(two, one)).Select(i => i.signValue));
            Assert.Equal("", util.AppendMergeSealSerializableWithSealItemInfo(one, Info("")));

            // InitMergeSealInfo empties the collection again.
            util.InitMergeSealInfo();
            Assert.Equal("", util.CreateMergeSealSerializableInfo());
        }

        [Fact]
        public void VersionIsTheAssemblyVersion()
        {
            // GetVersion returns the assembly version as text.
            Assert.Equal(typeof(UtilTool).Assembly.GetName().Version.ToString(), new UtilTool().GetVersion());
        }
    }
}
