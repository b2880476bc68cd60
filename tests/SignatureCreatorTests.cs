/*
 * Exercises SignatureCreator's single-signature calls the way a COM client makes them. A PDF is
 * loaded by path, bytes, Base64 or a caller-owned PDDocument, and a certificate comes from the
 * device store, from DER, from a native handle or through signing callbacks. The tests then sign
 * or seal at a position, in an existing field or at keyword hits, and read back the signed bytes
 * or signature data. Every signed result is checked independently by poppler's pdfsig and by
 * SignatureVerifier, and field rectangles are read with PDFBox. Test PDFs are built in memory by
 * Pdf, and temporary files go under one folder with GUID-prefixed names. The last class holds
 * tests that change process-wide configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.form;
using Xunit;

namespace TalmeVio.Tests
{
    // Issue 9: SignatureCreator's single signatures, called as a COM client calls them.
    public class SignatureCreatorTests
    {
        /// <summary>
        /// The TrueType font given to the background-text calls, so SignPosition and SignField can
        /// draw custom text.
        /// </summary>
        const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        static readonly TestEnvironment env = TestEnvironment.Instance;
        /// <summary>
        /// CreateDirectory also succeeds when the folder already exists, and it returns the
        /// folder's full path for Temp.
        /// </summary>
        static readonly string dir = Directory.CreateDirectory(Path.Combine(env.Root, "creator")).FullName;

        // A small PDF, 595 x 842 pages, Helvetica 14 from (72, 780) with 18 pt lines ('|' breaks a line);
        // optionally every page rotated, and an empty signature field Sig1 at [300 100 500 180] on page 1.
        internal static byte[] Pdf(int rotate, bool field, params string[] pages)
        {
            // Objects are numbered 1 catalog, 2 pages, 3 font, then page i at 4+2i and its content
            // at 5+2i. That makes n the last content object and n+1 the widget. For two pages:
            // pages 4 and 6, contents 5 and 7, n = 7, widget 8.
            int n = 3 + 2 * pages.Length;
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R" + (field ? " /AcroForm << /Fields [" + (n + 1) + " 0 R] >>" : "") + " >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            };
            for (int i = 0; i < pages.Length; i++)
            {
                // Each line becomes "(text) Tj T* ", and T* moves down by the 18 pt leading. So
                // "A|B" gives "BT /F1 14 Tf 72 780 Td 18 TL (A) Tj T* (B) Tj T* ET".
                string text = "BT /F1 14 Tf 72 780 Td 18 TL " + string.Concat(pages[i].Split('|').Select(l => "(" + l + ") Tj T* ")) + "ET";
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate " + rotate + " /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (5 + 2 * i) + " 0 R" + (field && i == 0 ? " /Annots [" + (n + 1) + " 0 R]" : "") + " >>");
                // For ASCII content the string length equals the byte count, which /Length must
                // give.
                objs.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            // /F 4 is the PDF Print flag, and /P ties the widget to page 1, matching that page's
            // /Annots entry.
            if (field) objs.Add("<< /Type /Annot /Subtype /Widget /FT /Sig /T (Sig1) /F 4 /Rect [300 100 500 180] /P 4 0 R >>");
            return TestEnvironment.PdfOf(objs);
        }

        /// <summary>
        /// Two pages, each with two "SIGN" hits on separate lines. KeywordHitsAndSealsAtThem relies
        /// on their exact positions.
        /// </summary>
        static readonly byte[] Doc = Pdf(0, false, "Contract page one|Party A signs here: SIGN|Party B signs here: SIGN", "Page two|SIGN again here|and SIGN at the end");

        // A red ring on transparent ground, PNG, as Base64.
        static string Seal()
        {
            // 90 x 90 pixels holding a ring of diameter 80 inset by 5, drawn with a 6-pixel pen.
            using (var bmp = new Bitmap(90, 90))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                // Clearing to transparent gives the PNG an alpha channel, so only the ring covers
                // the page.
                g.Clear(Color.Transparent);
                g.DrawEllipse(new Pen(Color.Red, 6), 5, 5, 80, 80);
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// The GUID prefix keeps names unique across tests and repeated calls.
        /// </summary>
        static string Temp(string name) => Path.Combine(dir, Guid.NewGuid().ToString("N") + "-" + name);

        static string Write(byte[] pdf)
        {
            string path = Temp("in.pdf");
            File.WriteAllBytes(path, pdf);
            return path;
        }

        // A creator holding the RSA device certificate (chosen by its issuer), with doc loaded.
        static SignatureCreator Creator(byte[] doc)
        {
            var sc = new SignatureCreator();
            // SelectCert must return a certificate, or nothing is bound for signing.
            using (TestEnvironment.Select(TestEnvironment.RsaCN))
                Assert.NotNull(sc.SelectCert("TalmeVio Test CA", 0));
            // The empty password opens an unencrypted document.
            sc.SetSignPDFBytes(doc, "");
            return sc;
        }

        /// <summary>
        /// Signing calls return 0 on success, and the creator's error text becomes the assertion
        /// message on failure.
        /// </summary>
        static void Ok(SignatureCreator sc, int result) => Assert.True(result == 0, sc.GetErrorMsg());

        // Every signature valid by poppler's pdfsig and by SignatureVerifier (certificate path included).
        static void AssertSigned(byte[] pdf, int signatures)
        {
            // Every valid signature adds a "Signature is Valid" line to pdfsig's report, so the
            // count must equal the expected number.
            string report = TestEnvironment.Run("pdfsig", "\"" + Write(pdf) + "\"");
            Assert.Equal(signatures, Regex.Matches(report, "Signature is Valid").Count);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDFBytes(pdf, "");
            Assert.Equal(signatures, verifier.GetSignaturesCount());
            Assert.True(1 == verifier.VerifyAllSignatures(2), verifier.GetErrorMsg());
        }

        // The widget rectangle of a signature field: llx, lly, urx, ury.
        static float[] Rect(byte[] pdf, string field)
        {
            // Loads the bytes with an empty password and searches signature fields by partial
            // name.
            PDDocument doc = PDDocument.load(pdf, "");
            foreach (PDSignatureField f in doc.getSignatureFields())
                if (f.getPartialName() == field)
                {
                    // Only the first widget is read, which is the one the signing calls create.
                    var r = ((org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotation)f.getWidgets().get(0)).getRectangle();
                    return new[] { r.getLowerLeftX(), r.getLowerLeftY(), r.getUpperRightX(), r.getUpperRightY() };
                }
            // Throwing makes a missing field fail the test instead of comparing against nothing.
            throw new InvalidOperationException("no field " + field);
        }

        [Fact]
        public void SealPositionSignsAtTheGivenPlaceFromTheTopLeft()
        {
            SignatureCreator sc = Creator(Doc);
            string saved = Temp("out.pdf");
            sc.SetReason("Approval");
            // Page 1 at x = 300, y = 500 measured from the top-left, size 90 x 90, field "Seal1".
            Ok(sc, sc.SealPosition(saved, 1, 300, 500, 90, 90, "Seal1", Seal()));
            byte[] signedPdf = File.ReadAllBytes(saved);
            AssertSigned(signedPdf, 1);
            // On the 842 pt page, 500 from the top with height 90 gives lly = 842 - (500 + 90) =
            // 252 and ury = 842 - 500 = 342. x runs from 300 to 300 + 90.
            Assert.Equal(new float[] { 300, 842 - 590, 390, 842 - 500 }, Rect(signedPdf, "Seal1"));
            // The document stays loaded as the signed file: a second seal is a second revision.
            Ok(sc, sc.SealPosition(saved + "2", 2, 100, 100, 90, 90, "Seal2", Seal()));
            AssertSigned(File.ReadAllBytes(saved + "2"), 2);
            // The signature data are the bytes appended to the document as it was loaded.
            Assert.Equal(File.ReadAllBytes(saved + "2").Skip(Doc.Length), Convert.FromBase64String(sc.GetSignatureDataBase64()));
            // An invisible seal needs no picture.
            SignatureCreator hidden = Creator(Doc);
            hidden.SetVisible(false);
            // With visibility off, the output path, field name and picture may all be empty. The
            // result stays in memory.
            Ok(hidden, hidden.SealPosition("", 1, 100, 100, 80, 80, "", ""));
            AssertSigned(hidden.GetLastSignBytes(), 1);

            // saved already exists from the first seal, so the call returns -1 with an error
            // message.
            Assert.Equal(-1, sc.SealPosition(saved, 1, 300, 500, 90, 90, "Seal3", Seal()));
            Assert.Contains("保存签名的文件已存在", sc.GetErrorMsg());
            // The failed call clears the signature data from the earlier successful seal.
            Assert.Null(sc.GetSignatureDataBase64());
            // The document has two pages, so page 3 fails with an index-out-of-range message and
            // -1.
            Assert.Equal(-1, sc.SealPosition("", 3, 300, 500, 90, 90, "Seal3", Seal()));
            Assert.Contains("Index was out of range", sc.GetErrorMsg());
            sc.Close();
            // After Close no document is loaded. That is a different failure, -2, with a fixed
            // message naming SealPosition.
            Assert.Equal(-2, sc.SealPosition("", 1, 300, 500, 90, 90, "Seal3", Seal()));
            Assert.Equal("(WELTANO)SealPosition,源文件未加载成功", sc.GetErrorMsg());
        }

        [Fact]
        public void ResultsInMemoryWithoutASavePath()
        {
            SignatureCreator sc = Creator(Doc);
            // Before any signing, every result getter returns null and the error message is set.
            Assert.Null(sc.GetSignatureDataBase64());
            Assert.Contains("还未数字签名或签章", sc.GetErrorMsg());
            Assert.Null(sc.GetLastSignPDFBase64());

            Ok(sc, sc.SealPosition("", 1, 400, 100, 90, 90, "B1", Seal()));
            byte[] signedPdf = sc.GetLastSignBytes();
            // The Base64 getter returns the same bytes as GetLastSignBytes.
            Assert.Equal(Convert.ToBase64String(signedPdf), sc.GetLastSignPDFBase64());
            // The signed output starts with the original bytes unchanged, so the signature is an
            // incremental update.
            Assert.Equal(Doc, signedPdf.Take(Doc.Length));
            Assert.Equal(signedPdf.Skip(Doc.Length), Convert.FromBase64String(sc.GetSignatureDataBase64()));
            AssertSigned(signedPdf, 1);
            // A call refused for an existing output file leaves no result that seems its own.
            Assert.Equal(-1, sc.SignPosition(Write(Doc), 1, 60, 300, 240, 80, "B2", "Again"));
            // The refused call clears both the signed bytes and the signature data from the
            // previous seal.
            Assert.Null(sc.GetLastSignBytes());
            Assert.Null(sc.GetSignatureDataBase64());
            sc.Close();
            // Close leaves no result behind.
            Assert.Null(sc.GetLastSignBytes());
        }

        [Fact]
        public void LoadByPathBytesAndBase64WithAndWithoutPassword()
        {
            byte[] rotated = Pdf(90, false, "Rotated page");
            var sc = new SignatureCreator();
            // A null password is accepted for an unencrypted file.
            sc.SetSignPDF(Write(Doc), null);
            Assert.Equal(2, sc.GetPagesCount());
            // Loading again replaces the document. The counts below are for the one-page rotated
            // PDF.
            sc.SetSignPDFBase64(Convert.ToBase64String(rotated), "");
            Assert.Equal(1, sc.GetPagesCount());
            // The sizes come from the MediaBox as stored, 595 x 842, not swapped by the 90-degree
            // /Rotate.
            Assert.Equal(842f, sc.GetPageHeight(1));
            Assert.Equal(595f, sc.GetPageWidth(1));
            // GetPageRotate accepts 0 here, while GetPageHeight(0) throws and sets the error
            // message shown.
            Assert.Equal(90, sc.GetPageRotate(0));
            Assert.Throws<Exception>(() => sc.GetPageHeight(0));
            Assert.Equal("(WELTANO)获取文档页面的属性页面必须大于0！", sc.GetErrorMsg());

            // An encrypted copy opens with its user password only.
            var reader = new iTextSharp.text.pdf.PdfReader(Doc);
            var encrypted = new MemoryStream();
            var stamper = new iTextSharp.text.pdf.PdfStamper(reader, encrypted);
            stamper.SetEncryption(Encoding.ASCII.GetBytes("user"), Encoding.ASCII.GetBytes("owner"), 0, iTextSharp.text.pdf.PdfWriter.STANDARD_ENCRYPTION_128);
            stamper.Close();
            // A wrong password sets a load-failure message and leaves no document, so the seal
            // below returns -2.
            sc.SetSignPDFBytes(encrypted.ToArray(), "wrong");
            Assert.Contains("文件加载失败", sc.GetErrorMsg());
            Assert.Equal(-2, sc.SealPosition("", 1, 100, 100, 90, 90, "E1", Seal()));
            // The user password opens the encrypted copy and gives access to both pages.
            sc.SetSignPDFBytes(encrypted.ToArray(), "user");
            Assert.Equal(2, sc.GetPagesCount());
            using (TestEnvironment.Select(TestEnvironment.RsaCN))
                sc.SelectCert("", 0);
            Ok(sc, sc.SealPosition("", 1, 100, 100, 90, 90, "E1", Seal()));
            var verifier = new SignatureVerifier();
            // The verifier needs the same user password to read the signed, still-encrypted
            // output.
            verifier.SetVerifyPDFBytes(sc.GetLastSignBytes(), "user");
            Assert.Equal(1, verifier.VerifyAllSignatures(2));

            sc.Close();
            // After Close, page queries throw instead of returning a count.
            Assert.Throws<Exception>(() => sc.GetPagesCount());

            // A document the caller passes in stays the caller's: closing the creator leaves it open.
            PDDocument own = PDDocument.load(Doc, "");
            // Takes the path, the already-open PDDocument and its password.
            sc.SetDocument(Write(Doc), own, "");
            Assert.Equal(2, sc.GetPagesCount());
            sc.Close();
            // Saving after Close proves the caller's document was left open and usable.
            own.save(Temp("own.pdf"));
        }

        [Fact]
        public void CertificateFromDeviceStoreOrCaller()
        {
            var sc = new SignatureCreator();
            // The issuer list is split on '|'. When neither name matches, SelectCert returns null
            // and reports "no matching".
            using (TestEnvironment.Select(null))
                Assert.Null(sc.SelectCert("No Such CA|Other CA", 0));
            Assert.Contains("no matching", sc.GetErrorMsg());
            // The user store holds the encryption certificate too; only signing certificates are offered.
            string fromStore;
            using (TestEnvironment.Select(TestEnvironment.Sm2CN))
                fromStore = sc.SelectCertEx("TalmeVio Test", 0);
            Assert.Equal(TestEnvironment.Sm2CN, new X509Certificate2(Convert.FromBase64String(fromStore)).GetNameInfo(X509NameType.SimpleName, false));

            string rsa = Convert.ToBase64String(TestEnvironment.Der(env.RsaCert));
            // Binds the RSA certificate from Base64 DER with the SHA-512 digest and the device
            // PIN.
            Assert.True(sc.SetSignCert(rsa, "SHA-512", TestEnvironment.Pin));
            sc.SetSignPDFBytes(Doc, "");
            Ok(sc, sc.SealPosition("", 1, 100, 100, 90, 90, "C1", Seal()));
            AssertSigned(sc.GetLastSignBytes(), 1);
            // pdfsig's report names the digest, which proves the chosen SHA-512 was used, not a
            // default.
            Assert.Contains("SHA-512", TestEnvironment.Run("pdfsig", "\"" + Write(sc.GetLastSignBytes()) + "\""));

            // A native certificate handle: the creator takes it over and reads its encoding back.
            byte[] der = TestEnvironment.Der(env.RsaCert);
            IntPtr buf = Marshal.AllocHGlobal(der.Length);
            Marshal.Copy(der, 0, buf, der.Length);
            // Reaches a non-public static method of SignatureCreator by reflection. It takes a
            // pointer and a length and returns a native certificate handle.
            MethodInfo newCert = typeof(SignatureCreator).GetMethod("WeltanoPKICertNewCert", BindingFlags.NonPublic | BindingFlags.Static);
            var handle = (IntPtr)newCert.Invoke(null, new object[] { buf, der.Length });
            // The buffer is freed as soon as the handle exists. The handle then passes to
            // SetSignCertHandle with SHA-256.
            Marshal.FreeHGlobal(buf);
            var byHandle = new SignatureCreator();
            Assert.True(byHandle.SetSignCertHandle(handle, "SHA-256", TestEnvironment.Pin));
            byHandle.SetSignPDFBytes(Doc, "");
            Ok(byHandle, byHandle.SealPosition("", 1, 100, 100, 90, 90, "H1", Seal()));
            AssertSigned(byHandle.GetLastSignBytes(), 1);
        }

        [Fact]
        public void SignPositionDrawsTheChosenBackgroundText()
        {
            SignatureCreator sc = Creator(Doc);
            // The font must be set for custom text. Alignment 1 is used here, and 2 below.
            sc.SetBackGroundTextFontPath(Font);
            sc.SetBackGroundTextHorizontalAlignment(1);
            // SignPosition has the same placement arguments as SealPosition but draws the text
            // instead of a picture.
            Ok(sc, sc.SignPosition("", 1, 60, 300, 240, 80, "T1", "Approved by TalmeVio"));
            byte[] custom = sc.GetLastSignBytes();
            AssertSigned(custom, 1);
            // The field is named Signature1 although "T1" was passed. The rectangle follows the
            // same top-left rule: 842 - (300 + 80) = 462, 842 - 300 = 542, and x runs from 60 to
            // 300.
            Assert.Equal(new float[] { 60, 842 - 380, 300, 842 - 300 }, Rect(custom, "Signature1"));
            Assert.Contains("Approved by", Text(custom));

            // A blank text draws from the certificate: its name, and the subject parts and the time chosen.
            sc.SetBackGroundCertSubjectOVisible(false);
            sc.SetBackGroundCertSubjectOUVisible(false);
            sc.SetBackGroundTextTimeVisible(false);
            Ok(sc, sc.SignPosition("", 2, 60, 300, 240, 80, "T2", ""));
            // The second output's text begins with the first signature's text, so cutting that
            // length leaves only what T2 drew.
            string drawn = Text(sc.GetLastSignBytes()).Substring(Text(custom).Length);
            // ST stays visible while O, OU and the time are switched off.
            Assert.Contains("ST=Beijing", drawn);
            Assert.DoesNotContain("OU=", drawn);
            Assert.DoesNotContain("O=TalmeVio", drawn);
            AssertSigned(sc.GetLastSignBytes(), 2);

            // Without auto-fit, custom text keeps to the area right of the width share: centred, it
            // lies between 60 + 120 and the box's right edge at 300.
            SignatureCreator narrowed = Creator(Doc);
            narrowed.SetBackGroundTextFontPath(Font);
            narrowed.SetBackGroundAutoFixTextFontSize(false);
            // The share is half of the 240 pt width, so custom text starts at 60 + 120 = 180.
            narrowed.SetBackGroundTextWidthPercentage(0.5f);
            narrowed.SetBackGroundTextHorizontalAlignment(2);
            Ok(narrowed, narrowed.SignPosition("", 1, 60, 300, 240, 80, "T3", "Approved"));
            // pdftotext -bbox gives each word's box as attributes. The regex captures xMin and
            // xMax of the word "Approved".
            Match word = Regex.Match(TestEnvironment.Run("pdftotext", "-bbox \"" + Write(narrowed.GetLastSignBytes()) + "\" -"),
                "xMin=\"([0-9.]+)\"[^>]*xMax=\"([0-9.]+)\"[^>]*>Approved<");
            // The invariant culture makes '.' the decimal point whatever the test machine's
            // locale.
            Assert.InRange(double.Parse(word.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 180, 300);
            Assert.InRange(double.Parse(word.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 180, 300);
        }

        // The text poppler finds in the signature appearances (drawn in the order of the revisions).
        static string Text(byte[] pdf) => Regex.Replace(TestEnvironment.Run("pdftotext", "-raw \"" + Write(pdf) + "\" -"), @"\s+", " ");

        [Fact]
        public void SignAndSealAnExistingEmptyField()
        {
            // This PDF has the empty field Sig1 on page 1.
            SignatureCreator sc = Creator(Pdf(0, true, "A form|Sig1 below"));
            // An unknown field name fails with -1, and the message names the missing field.
            Assert.Equal(-1, sc.SealField("", "NoSuch", Seal()));
            Assert.Equal("(WELTANO)SealField,Signature Field:NoSuch Not Found!", sc.GetErrorMsg());
            Ok(sc, sc.SealField("", "Sig1", Seal()));
            byte[] sealedPdf = sc.GetLastSignBytes();
            AssertSigned(sealedPdf, 1);
            // The seal fills the field's own rectangle, which stays [300 100 500 180].
            Assert.Equal(new float[] { 300, 100, 500, 180 }, Rect(sealedPdf, "Sig1"));

            SignatureCreator signer = Creator(Pdf(0, true, "A form|Sig1 below"));
            signer.SetBackGroundTextFontPath(Font);
            Ok(signer, signer.SignField("", "Sig1", "Signed in the field"));
            AssertSigned(signer.GetLastSignBytes(), 1);
            Assert.Contains("Signed in the field", Text(signer.GetLastSignBytes()));
            // Sig1 is now signed, so a second signature in it is refused.
            Assert.Equal(-1, signer.SignField("", "Sig1", "again"));
        }

        [Fact]
        public void KeywordHitsAndSealsAtThem()
        {
            SignatureCreator sc = Creator(Doc);
            // Returns hits grouped by page, with per-hit coordinates.
            IKeyWordInDoc info = sc.GetKeyWordInfo("SIGN");
            Assert.Equal(new[] { 1, 2 }, info.keywordInPage.Select(p => p.pageNum));
            Assert.Equal(2, info.keywordInPage[1].keywords.Length);
            // "Party B signs here: " in Helvetica 14 is 122.2 pt wide; that line's baseline is at 744.
            Assert.Equal(72 + 122, info.keywordInPage[0].keywords[1].x);
            // y is measured from the top: 842 - 744 = 98.
            Assert.Equal(842 - 744, info.keywordInPage[0].keywords[1].y);
            // A word with no hits gives null and a not-found message.
            Assert.Null(sc.GetKeyWordInfo("ABSENT"));
            Assert.Equal("(WELTANO)没有找到一个符合的关键字位置信息!", sc.GetErrorMsg());

            // The second hit of page 1 only (page 2 has its hits on other lines), a seal centred on its baseline.
            Ok(sc, sc.SealKeyWord("", "SIGN", 1, 1, 2, 60, 60, 10, 0, Seal()));
            byte[] sealedPdf = sc.GetLastSignBytes();
            AssertSigned(sealedPdf, 1);
            // x: the hit at 194 plus offset 10 gives 204, and 204 + 60 = 264. y: 744 minus and
            // plus half of 60 gives 714 to 774.
            Assert.Equal(new float[] { 204, 744 - 30, 264, 744 + 30 }, Rect(sealedPdf, "Signature1"));

            sc.SetBackGroundTextFontPath(Font);
            // Start page 2 and -1 for the end page and the hit: the last page and its last hit,
            // which the existing text then signs.
            Ok(sc, sc.SignKeyWord("", "SIGN", 2, -1, -1, 120, 40, 0, 0, "At the last hit"));
            AssertSigned(sc.GetLastSignBytes(), 2);
            // An absent keyword gives -1 even with valid pages.
            Assert.Equal(-1, sc.SealKeyWord("", "ABSENT", 1, 2, 1, 60, 60, 0, 0, Seal()));
            // End page 3 of a two-page document fails with a page-range message.
            Assert.Equal(-1, sc.SealKeyWord("", "SIGN", 1, 3, 1, 60, 60, 0, 0, Seal()));
            Assert.Equal("(WELTANO)关键字签章，结束页码超出文档总页数。", sc.GetErrorMsg());
            // A negative end page counts from the last: -2 is page 1 of 2.
            Ok(sc, sc.SealKeyWord("", "SIGN", 1, -2, 1, 60, 60, 0, 0, Seal()));
            AssertSigned(sc.GetLastSignBytes(), 3);
        }

        [Fact]
        public void StampAnImageWithoutSigning()
        {
            var sc = new SignatureCreator();
            string path = Write(Doc);
            byte[] png = Convert.FromBase64String(Seal());
            // addImage returns the stamped bytes. Page 2 only, so Images gives {0, 1}.
            byte[] stamped = sc.addImage(path, png, 2, 100, 100, 90, 90);
            Assert.Equal(new[] { 0, 1 }, Images(stamped));
            // addImageFromBase64 writes a file and returns its path.
            string file = sc.addImageFromBase64(path, Seal(), 1, 100, 100, 90, 90);
            Assert.Equal(new[] { 1, 0 }, Images(File.ReadAllBytes(file)));
            // Start 1 with end 0 and a null password stamps every page.
            string all = sc.addImageFromBase64Ex(Convert.ToBase64String(Doc), Seal(), 1, 0, 400, 600, 60, 60, null);
            Assert.Equal(new[] { 1, 1 }, Images(Convert.FromBase64String(all)));

            // Page 0 is refused with a page-setting message and a null result.
            Assert.Null(sc.addImage(path, png, 0, 100, 100, 90, 90));
            Assert.Equal("(WELTANO)页面设置错误", sc.GetErrorMsg());
            // A start page after the end page (2 then 1) is refused.
            Assert.Null(sc.addImageFromBase64Ex(Convert.ToBase64String(Doc), Seal(), 2, 1, 400, 600, 60, 60, ""));
            Assert.Equal("(WELTANO)addImageFromBase64Ex方法,起始或结束页面设置错误", sc.GetErrorMsg());
            // y is from the top: 842 - 800 - 90 = -48, below 0, so the picture would fall off the
            // page and the call is refused.
            Assert.Null(sc.addImage(path, png, 1, 100, 800, 90, 90));
            Assert.Equal("(WELTANO)addImage方法,Y坐标转换计算后小于0", sc.GetErrorMsg());

            // On a page turned a quarter, a picture 90 x 45 is drawn 90 x 45 as the page is seen: 72 ppi both ways.
            byte[] wide;
            using (var bmp = new Bitmap(90, 45))
            using (var ms = new MemoryStream())
            {
                // A 90 x 45 pixel picture, wider than tall, so a width/height swap would show.
                bmp.Save(ms, ImageFormat.Png);
                wide = ms.ToArray();
            }
            byte[] turned = Pdf(90, false, "turned");
            string Ppi(byte[] pdf)
            {
                // In pdfimages -list, the nine columns after "image" are width through ID. The
                // next two are x-ppi and y-ppi.
                Match m = Regex.Match(TestEnvironment.Run("pdfimages", "-list \"" + Write(pdf) + "\""), @"image\s+(?:\S+\s+){9}(\d+)\s+(\d+)");
                return m.Groups[1].Value + " " + m.Groups[2].Value;
            }
            // 90 pixels over 90 pt is 72 ppi each way. Drawn with swapped sides, 90 pixels over 45
            // pt would read 144.
            Assert.Equal("72 72", Ppi(sc.addImage(Write(turned), wide, 1, 100, 100, 90, 45)));
            Assert.Equal("72 72", Ppi(Convert.FromBase64String(sc.addImageFromBase64Ex(Convert.ToBase64String(turned), Convert.ToBase64String(wide), 1, 0, 100, 100, 90, 45, ""))));
        }

        // Images drawn on each page, by poppler.
        static int[] Images(byte[] pdf)
        {
            // Each -list row starts with its page number, and those numbers index the counts.
            string list = TestEnvironment.Run("pdfimages", "-list \"" + Write(pdf) + "\"");
            // Sized for the two-page test documents. A third page would index out of range.
            var counts = new int[2];
            foreach (Match m in Regex.Matches(list, @"^\s*(\d+)\s+\d+\s+image", RegexOptions.Multiline)) counts[int.Parse(m.Groups[1].Value) - 1]++;
            return counts;
        }
            // Runs openssl on input bytes (its file is {0} in args) and returns what it writes to {1}.
        static byte[] OpenSsl(string args, byte[] input)
        {
            // The args string uses {0} for the input file and {1} for the output file, both quoted
            // at format time.
            string inFile = Temp("in.bin"), outFile = Temp("out.bin");
            File.WriteAllBytes(inFile, input);
            TestEnvironment.Run("openssl", string.Format(args, "\"" + inFile + "\"", "\"" + outFile + "\""));
            return File.ReadAllBytes(outFile);
        }

        /// <summary>
        /// Copies the result into unmanaged memory for the native caller and returns 1, the success
        /// value the callbacks pass back.
        /// </summary>
        static int Output(byte[] data, out IntPtr signature, out int signatureLen)
        {
            signature = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, signature, data.Length);
            signatureLen = data.Length;
            return 1;
        }

        [Fact]
        public void CallbacksOfTheCallerSign()
        {
            // Records the context each hash-callback call receives.
            var contexts = new List<IntPtr>();
            // The hash of the signed attributes, signed with the RSA key outside the library.
            SignHashCallbackDelegate onHash = (IntPtr ctx, IntPtr cert, int algo, IntPtr param, byte[] hash, int len, out IntPtr sig, out int sigLen) =>
            {
                contexts.Add(ctx);
                // pkeyutl signs the given SHA-256 hash directly, without hashing again. This
                // matches a callback that receives a digest.
                return Output(OpenSsl("pkeyutl -sign -inkey \"" + env.RsaKey + "\" -pkeyopt digest:sha256 -in {0} -out {1}", hash), out sig, out sigLen);
            };
            SignatureCreator sc = Creator(Doc);
            sc.SetSignCallBack(Marshal.GetFunctionPointerForDelegate(onHash));
            Ok(sc, sc.SealPosition("", 1, 100, 100, 90, 90, "K1", Seal()));
            AssertSigned(sc.GetLastSignBytes(), 1);
            // The first registration gave no context and arrives as IntPtr.Zero. This one passes
            // 77, hence the expected {0, 77}.
            sc.SetSignCallBack(Marshal.GetFunctionPointerForDelegate(onHash), (IntPtr)77);
            Ok(sc, sc.SealPosition("", 1, 200, 100, 90, 90, "K2", Seal()));
            AssertSigned(sc.GetLastSignBytes(), 2);
            Assert.Equal(new[] { IntPtr.Zero, (IntPtr)77 }, contexts);

            // The signed attributes themselves ("P1 original text").
            SignTbsCallbackDelegate onTbs = (IntPtr ctx, IntPtr cert, int algo, IntPtr param, IntPtr tbs, int len, out IntPtr sig, out int sigLen) =>
            {
                var data = new byte[len];
                Marshal.Copy(tbs, data, 0, len);
                // dgst hashes the raw to-be-signed bytes with SHA-256 and then signs, because this
                // callback gets the data, not a digest.
                return Output(OpenSsl("dgst -sha256 -sign \"" + env.RsaKey + "\" -out {1} {0}", data), out sig, out sigLen);
            };
            SignatureCreator tbsSigner = Creator(Doc);
            tbsSigner.SetSignTbsCallBack(Marshal.GetFunctionPointerForDelegate(onTbs));
            Ok(tbsSigner, tbsSigner.SealPosition("", 1, 100, 100, 90, 90, "K3", Seal()));
            AssertSigned(tbsSigner.GetLastSignBytes(), 1);

            // A data callback is kept but signing goes on with the key on the device.
            SignDataCallbackDelegate onData = (IntPtr cert, byte[] tbs, int len, out IntPtr sig, out int sigLen) => throw new InvalidOperationException("not called");
            var dataSigner = new SignatureCreator();
            dataSigner.SetSignDataCallBack(Marshal.GetFunctionPointerForDelegate(onData));
            Assert.True(dataSigner.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(env.RsaCert)), "SHA-256", TestEnvironment.Pin));
            dataSigner.SetSignPDFBytes(Doc, "");
            Ok(dataSigner, dataSigner.SealPosition("", 1, 100, 100, 90, 90, "K4", Seal()));
            AssertSigned(dataSigner.GetLastSignBytes(), 1);
            // Keeps the delegates from being collected while native code holds their function
            // pointers.
            GC.KeepAlive(onHash); GC.KeepAlive(onTbs); GC.KeepAlive(onData);
        }

        [Fact]
        public void GMCallbackSignsTheSM3DigestOfTheDocument()
        {
            var sm2 = new X509Certificate2(TestEnvironment.Der(env.Sm2Cert));
            var digests = new List<byte[]>();
            IntPtr context = IntPtr.Zero;
            // The callback returns the whole SM2 SignedData over the digest it is given.
            SignGMDataWithSM3HashCallbackDelegate onDigest = (IntPtr ctx, byte[] hash, int len, out IntPtr sig, out int sigLen) =>
            {
                context = ctx;
                digests.Add(hash);
                // The callback returns a complete detached SignedData, not a bare signature.
                return Output(Sm2SignedData(sm2, hash), out sig, out sigLen);
            };
            var sc = new SignatureCreator();
            using (TestEnvironment.Select(TestEnvironment.Sm2CN))
                Assert.NotNull(sc.SelectCert("", 0));
            sc.SetSignPDFBytes(Doc, "");
            // Switches the creator to the SM signature path before the callback is registered.
            sc.UseGMSignature();
            sc.SetSignGMDataWithHashSM3CallBack(Marshal.GetFunctionPointerForDelegate(onDigest), (IntPtr)9);
            Ok(sc, sc.SealPosition("", 1, 100, 100, 90, 90, "G1", Seal()));
            Assert.Equal((IntPtr)9, context);
            // Exactly one digest was requested, and it is 32 bytes, the SM3 output size.
            Assert.Equal(32, Assert.Single(digests).Length);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDFBytes(sc.GetLastSignBytes(), "");
            Assert.True(1 == verifier.VerifyAllSignatures(2), verifier.GetErrorMsg());
            // The name check confirms the SM2 certificate in the returned SignedData was taken as
            // the signer.
            Assert.Equal(TestEnvironment.Sm2CN, verifier.GetSignName());
            GC.KeepAlive(onDigest);
        }

        // DER: a tag and the concatenated parts.
        static byte[] D(int tag, params byte[][] parts)
        {
            // Concatenates the parts into the content of one TLV. The tag is a single byte.
            byte[] body = parts.SelectMany(p => p).ToArray();
            var len = new List<byte>();
            // Builds the length big-endian, for example 300 gives 0x01 0x2C.
            for (int n = body.Length; n > 0; n >>= 8) len.Insert(0, (byte)n);
            // Under 128 bytes the length is one byte. Otherwise 0x80 ORed with the byte count
            // comes first, so 300 becomes 82 01 2C.
            byte[] head = body.Length < 128 ? new[] { (byte)tag, (byte)body.Length } : new[] { (byte)tag, (byte)(0x80 | len.Count) }.Concat(len).ToArray();
            return head.Concat(body).ToArray();
        }

        static byte[] Oid(string dotted)
        {
            int[] arcs = dotted.Split('.').Select(int.Parse).ToArray();
            // The first two arcs share one byte as 40 * first + second, so "1.2" becomes 42.
            var body = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (int arc in arcs.Skip(2))
            {
                var b = new List<byte> { (byte)(arc & 0x7f) };
                // Base 128, with the high bit set on every byte but the last. For example, 840 = 6
                // * 128 + 72 gives 0x86 0x48.
                for (int v = arc >> 7; v > 0; v >>= 7) b.Insert(0, (byte)(0x80 | (v & 0x7f)));
                body.AddRange(b);
            }
            return D(0x06, body.ToArray());
        }

        // A detached CMS SignedData (SM3, SM2) with the given content digest, signed by the SM2 key with openssl
        // (its default SM2 signer ID, which the native verifier uses too).
        static byte[] Sm2SignedData(X509Certificate2 cert, byte[] digest)
        {
            byte[] sm3 = D(0x30, Oid("1.2.156.10197.1.401")), data = Oid("1.2.840.113549.1.7.1");
            // The two signed attributes are PKCS #9 content type (data) and message digest (the
            // given digest).
            byte[][] attrs = { D(0x30, Oid("1.2.840.113549.1.9.3"), D(0x31, data)), D(0x30, Oid("1.2.840.113549.1.9.4"), D(0x31, D(0x04, digest))) };
            // CMS signs the attributes DER-encoded as a SET (0x31), while the SignerInfo stores
            // them under the [0] tag below. Signing the [0] form would not verify.
            byte[] signature = OpenSsl("dgst -sm3 -sign \"" + env.Sm2Key + "\" -out {1} {0}", D(0x31, attrs));
            // GetSerialNumber returns the bytes little-endian, so they are reversed for DER.
            byte[] serial = Enumerable.Reverse(cert.GetSerialNumber()).ToArray();
            // A leading zero keeps an INTEGER with its top bit set positive.
            if (serial[0] >= 0x80) serial = new byte[] { 0 }.Concat(serial).ToArray();
            // Version 1 with issuer-and-serial identification, using the issuer name's raw DER.
            byte[] signerInfo = D(0x30, D(0x02, new byte[] { 1 }), D(0x30, cert.IssuerName.RawData, D(0x02, serial)), sm3,
                D(0xA0, attrs), D(0x30, Oid("1.2.156.10197.1.501")), D(0x04, signature));
            // The content info has no content, so the signature stays detached. The signer's
            // certificate goes in the [0] certificates field.
            byte[] signedData = D(0x30, D(0x02, new byte[] { 1 }), D(0x31, sm3), D(0x30, data), D(0xA0, cert.RawData), D(0x31, signerInfo));
            // The outer ContentInfo wraps the SignedData in an explicit [0].
            return D(0x30, Oid("1.2.840.113549.1.7.2"), D(0xA0, signedData));
        }

        [Fact]
        public void TimeStampAndRevocationInfoReachTheSignature()
        {
            string srv = Path.Combine(dir, "servers");
            string ca = "\"" + Path.Combine(env.ProjectDir, "stubs", "servers", "ca.sh") + "\" ";
            // Prepares the stub CA server with the CA certificate and key, then marks the RSA
            // certificate as valid.
            TestEnvironment.Run("bash", ca + "init \"" + srv + "\" \"" + env.CaCert + "\" \"" + env.CaKey + "\"");
            TestEnvironment.Run("bash", ca + "valid \"" + srv + "\" \"" + env.RsaCert + "\"");
            // The start command prints the port the stub listens on.
            string url = "http://127.0.0.1:" + TestEnvironment.Run("bash", ca + "start \"" + srv + "\"").Trim();
            try
            {
                SignatureCreator sc = Creator(Doc);
                sc.SetTSAUrl(url + "/tsa", "", "", "SHA-256");
                sc.SetCRLUrl(url + "/crl", "");
                sc.SetOCSPUrl(url + "/ocsp", "");
                // Asks for the CRL and OCSP answers to be embedded, which hasRevokeInfo then
                // confirms.
                sc.SetRevInfoIncludeFlag(true);
                Ok(sc, sc.SealPosition("", 1, 100, 100, 90, 90, "R1", Seal()));
                byte[] signedPdf = sc.GetLastSignBytes();
                AssertSigned(signedPdf, 1);
                var verifier = new SignatureVerifier();
                verifier.SetVerifyPDFBytes(signedPdf, "");
                Assert.Equal(1, verifier.VerifySignatureByNum(1, 3));
                Assert.True(verifier.hasTimestamp());
                Assert.True(verifier.hasRevokeInfo());

                sc.SetRevInfoIncludeFlag(false);
                // A path the stub does not serve, so the timestamp request fails.
                sc.SetTSAUrl(url + "/none", "", "", "SHA-256");
                Assert.Equal(-1, sc.SealPosition("", 1, 200, 100, 90, 90, "R2", Seal()));
                // The failed timestamp makes the whole signing fail with -14 in the message.
                Assert.Equal("(WELTANO)签名失败(-14)", sc.GetErrorMsg());
            }
            finally
            {
                // Kills the stub by the PID it wrote, even when an assertion failed, so no server
                // outlives the test.
                Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(srv, "server.pid")).Trim())).Kill();
            }
        }
    }

    // Process-wide state, so alone: the allowed certificate types and the devices' PIN retry counts.
    [CollectionDefinition("AppSupportCertType", DisableParallelization = true)]
    public class AppSupportCertTypeCollection { }

    /// <summary>
    /// Shares the collection defined above, so these tests never run alongside other tests.
    /// </summary>
    [Collection("AppSupportCertType")]
    public class SignatureCreatorProcessWideTests
    {
        [Fact]
        public void WrongPinBindsNoKey()
        {
            var sc = new SignatureCreator();
            // A wrong PIN makes SetSignCert return false with a key-pair error.
            Assert.False(sc.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.RsaCert)), "SHA-256", "000000"));
            Assert.Equal("(WELTANO)Failed to WeltanoPKICertGetCertKeyPair", sc.GetErrorMsg());
            // The correct PIN on the same creator then binds, so one failure leaves it usable.
            Assert.True(sc.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.RsaCert)), "SHA-256", TestEnvironment.Pin));
        }

        // AppSupportCertType.ini restricts the certificates SelectCert offers by the process name; the file and
        // what was read from it are removed afterwards.
        [Fact]
        public void IniRestrictsTheCertificateTypesOfThisProcess()
        {
            TestEnvironment env = TestEnvironment.Instance;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELTANO", "KeyX");
            string ini = Path.Combine(folder, "AppSupportCertType.ini");
            // The test refuses to run over an existing file, so the finally block never deletes a
            // real configuration.
            Assert.False(File.Exists(ini), "a real " + ini + " is in the way");
            Directory.CreateDirectory(folder);
            // Reads the cached private static map from TalmeVio.Config by reflection, so it can be
            // cleared afterwards.
            var map = (System.Collections.IDictionary)typeof(SignatureCreator).Assembly.GetType("TalmeVio.Config")
                .GetField("g_AppSupportCertTypeMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            try
            {
                // The current process name maps to SM2. The other.exe entry must not apply to this
                // process.
                File.WriteAllText(ini, "# certificate types per program\n" + Process.GetCurrentProcess().ProcessName + " = SM2\nother.exe = RSA\n");
                string chosen;
                using (TestEnvironment.Select(null))
                    chosen = new SignatureCreator().SelectCert("", 0);
                // With no explicit selection, the SM2 certificate is chosen because SM2 is the
                // only type the ini allows.
                Assert.Equal(TestEnvironment.Sm2CN, new X509Certificate2(Convert.FromBase64String(chosen)).GetNameInfo(X509NameType.SimpleName, false));
            }
            finally
            {
                File.Delete(ini);
                // Clearing the cached map and resetting the allowed type to ANY lets later tests
                // see every certificate type again.
                map.Clear();
                new SignatureCreator().SetAllowCertType("ANY");
            }
        }
    }
}
