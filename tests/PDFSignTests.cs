/*
 * Drives PDFSign as a property bag: it sets source, destination, hash, PIN, reason, picture and
 * field names, then calls SignPosition, SignField or Verify. The results are checked through
 * pdfsig output, the raw PDF text and SignatureVerifier. The helpers build a minimal one-page PDF
 * with or without an empty signature field, and a 60x60 seal picture. They also return a PDFSign
 * already bound to the RSA device certificate. The tests also check the fixed error messages for
 * missing inputs and for a missing installed font. A separate collection checks IsVerifyCRL
 * against an embedded revoked status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TalmeVio.Tests
{
    // Issue 11: PDFSign, the property-bag front end over SignatureCreator and SignatureVerifier, driven as a COM
    // client drives it, with the RSA device key of TestEnvironment.
    public class PDFSignTests
    {
        /// <summary>
        /// Result codes for success and failure; the auto-sign tests use the same values.
        /// </summary>
        internal const long Succeeded = 0x80066600, Failed = 0x80066601;
        static TestEnvironment Env => TestEnvironment.Instance;

        /// <summary>
        /// Files go under the environment root, not the system temp folder; the GUID keeps the
        /// names unique.
        /// </summary>
        internal static string Temp(string name) => Path.Combine(Env.Root, Guid.NewGuid().ToString("N") + "-" + name);

        // A one-page A4 PDF; with a field name, an empty signature field of that name at [350 100 500 200].
        internal static string Pdf(string field)
        {
            // The references 2 0 R to 4 0 R point at the list's second to fourth entries, so the
            // order of the list must stay. Without a field, the catalog has no AcroForm and the
            // page has no Annots.
            var objs = new List<string> {
                "<< /Type /Catalog /Pages 2 0 R" + (field == null ? "" : " /AcroForm << /Fields [4 0 R] >>") + " >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842]" + (field == null ? "" : " /Annots [4 0 R]") + " >>" };
            if (field != null)
                objs.Add("<< /Type /Annot /Subtype /Widget /FT /Sig /T (" + field + ") /Rect [350 100 500 200] /F 4 /P 3 0 R >>");
            byte[] pdf = TestEnvironment.PdfOf(objs);
            string path = Temp("in.pdf");
            File.WriteAllBytes(path, pdf);
            return path;
        }

        internal static byte[] SealPicture()
        {
            // A 60x60 bitmap with a red disc. 59 keeps the ellipse inside pixels 0 to 59.
            using (var bmp = new Bitmap(60, 60))
            using (var png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.FillEllipse(Brushes.Red, 0, 0, 59, 59);
                bmp.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        // pdfsig's report on the file's signatures; each must be valid.
        internal static string AssertValidByPdfsig(string pdf, int count)
        {
            string info = TestEnvironment.Run("pdfsig", "\"" + pdf + "\"");
            // The count of "Signature is Valid." lines must equal the expected count, so one
            // invalid or missing signature fails.
            Assert.Equal(count, Regex.Matches(info, "Signature is Valid\\.").Count);
            return info;
        }

        // A PDFSign that signs src into dest with the RSA device certificate it selected.
        static PDFSign Signer(string src, string dest)
        {
            var sign = new PDFSign { HashAlgo = "sha256", DefaultPassword = TestEnvironment.Pin, SrcFileName = src, DestFileName = dest };
            sign.SetAllowCertType("ANY");   // no AppSupportCertType.ini lookup
            // The RSA device is visible only while the certificate is selected; SelectCert must
            // return Succeeded.
            using (TestEnvironment.Select(TestEnvironment.RsaCN))
                Assert.True(Succeeded == sign.SelectCert("TalmeVio", 0), sign.GetErrorMsg());
            return sign;
        }

        [Fact]
        public void SealAtAPositionCarriesReasonAndLocationAndVerifies()
        {
            string dest = Temp("position.pdf");
            PDFSign sign = Signer(Pdf(null), dest);
            sign.Reason = "Approval";
            sign.Location = "Beijing";
            sign.SetImage(SealPicture());
            Assert.Equal(Succeeded, sign.SignPosition(1, 100, 100, 120, 120));
            // After a success the error message is empty, not left over from an earlier call.
            Assert.Equal("", sign.GetErrorMsg());

            AssertValidByPdfsig(dest, 1);
            // x from the left, y from the top edge (the creator's default origin): 842 - 100 - 120 = 622
            Assert.Matches(@"/Rect\s*\[\s*100\s+622\s+220\s+742\s*\]", File.ReadAllText(dest, Encoding.ASCII));
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(dest, "");
            // 3 is passed as the second argument; the result must be 1.
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 3));
            Assert.Equal("Approval", verifier.GetReason());
            Assert.Equal("Beijing", verifier.GetLocation());
            Assert.Equal(TestEnvironment.RsaCN, verifier.GetSignName());
            Assert.False(verifier.hasTimestamp());

            var check = new PDFSign { SrcFileName = dest };
            // Verify takes a field name; the name the creator made is read back from the verifier.
            Assert.Equal(Succeeded, check.Verify(verifier.GetSignFieldName(1)));
            Assert.Equal(Failed, check.Verify("NoSuchField"));
            // An unknown field fails, with this fixed message.
            Assert.Equal("没有匹配的域名", check.GetErrorMsg());
        }

        [Fact]
        public void SignPositionNamesTheFieldAsSetElseWithoutPeriods()
        {
            // NewFieldName names the new field; else the made name holds no period (a level of the field
            // hierarchy), whatever the culture's date format.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // One pass with an explicit name, one with null, so both the set name and the made
                // name are checked.
                foreach (string name in new[] { "Approval", null })
                {
                    string dest = Temp("named.pdf");
                    PDFSign sign = Signer(Pdf(null), dest);
                    sign.NewFieldName = name;
                    sign.SetImage(SealPicture());
                    Assert.Equal(Succeeded, sign.SignPosition(1, 100, 100, 120, 120));
                    var verifier = new SignatureVerifier();
                    verifier.SetVerifyPDF(dest, "");
                    string field = verifier.GetSignFieldName(1);
                    // With no name set, the made name is accepted if it has no period; with a
                    // name, it must match exactly.
                    Assert.True(name == null ? !field.Contains(".") : field == name, field);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SealInAnExistingFieldFromBytesWithATimeStamp()
        {
            string dest = Temp("field.pdf");
            // A null path, replaced on the next line by SrcByteArray, so the source comes from
            // bytes.
            PDFSign sign = Signer(null, dest);
            sign.SrcByteArray = File.ReadAllBytes(Pdf("Approver"));
            sign.TsaURL = RevocationEnvironment.Instance.Good + "/tsa";
            sign.SetImage(SealPicture());

            // The failing call on an unknown field writes no destination, which proves the later
            // success made the file.
            Assert.Equal(Failed, sign.SignField("Nope"));
            Assert.Contains("Nope Not Found", sign.GetErrorMsg());
            Assert.False(File.Exists(dest));

            Assert.Equal(Succeeded, sign.SignField("Approver"));
            Assert.Contains("Signature Field Name: Approver", AssertValidByPdfsig(dest, 1));
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(dest, "");
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 3));
            Assert.True(verifier.hasTimestamp());
            // A fresh PDFSign verifies every signature in the signed bytes.
            Assert.Equal(Succeeded, new PDFSign { SrcByteArray = File.ReadAllBytes(dest) }.VerifyAllFields());
        }

        [Fact]
        public void MissingInputsAreReportedBeforeSigning()
        {
            // No certificate is selected, so this is the first check, before source or
            // destination.
            var sign = new PDFSign { DestFileName = Temp("none.pdf") };
            Assert.Equal(Failed, sign.SignPosition(1, 10, 10, 50, 50));
            Assert.Equal("(WELTANO)没有设置签名证书", sign.GetErrorMsg());

            sign = Signer(null, Temp("none.pdf"));
            Assert.Equal(Failed, sign.SignField("Approver"));
            // Source missing: SignField and SignPosition report the missing source with different
            // messages.
            Assert.Equal("(WELTANO)没有设置签名文件或文件流", sign.GetErrorMsg());
            Assert.Equal(Failed, sign.SignPosition(1, 10, 10, 50, 50));
            Assert.Equal("(WELTANO)没有设置签名文件路径或文件流", sign.GetErrorMsg());

            sign.SrcFileName = Pdf(null);
            // With a source but no destination, the destination message comes up.
            sign.DestFileName = null;
            Assert.Equal(Failed, sign.SignPosition(1, 10, 10, 50, 50));
            Assert.Equal("(WELTANO)没有设置签名后的文件路径", sign.GetErrorMsg());

            var empty = new PDFSign();
            Assert.Equal(Failed, empty.VerifyAllFields());
            // Verifying with no source bytes or path fails with this message.
            Assert.Equal("(WELTANO)Not Set Signature Contents", empty.GetErrorMsg());
        }

        [Fact]
        public void TextSignatureWithoutCustomTextNeedsOnlyTheInstalledFont()
        {
            // No CustomText set: the signature text is empty, and it draws with the font that an installation
            // puts in the common application data folder; without that font, the font is the error.
            string dest = Temp("text.pdf");
            PDFSign sign = Signer(Pdf("Approver"), dest);
            long result = sign.SignField("Approver");
            // The expected outcome depends on whether an installation put the font file in the
            // common application data folder.
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weltano", "fonts", "SourceHanSansSC-Regular.ttf")))
            {
                Assert.True(Succeeded == result, sign.GetErrorMsg());
                AssertValidByPdfsig(dest, 1);
            }
            else
            {
                Assert.Equal(Failed, result);
                // Without the font, the message names the font file and no output is left.
                Assert.Contains("SourceHanSansSC-Regular.ttf 字体文件失败", sign.GetErrorMsg());
                Assert.False(File.Exists(dest));
            }
        }
    }

    // Signing with revocation info goes through UtilTool's static CRL/OCSP URLs, which a signing in parallel
    // sets too: this runs alone.
    [CollectionDefinition("Static revocation URLs", DisableParallelization = true)]
    public class StaticRevocationUrlsCollection { }

    /// <summary>
    /// Shares the collection that runs without parallel tests, so the static URLs stay as set for
    /// the whole test.
    /// </summary>
    [Collection("Static revocation URLs")]
    public class PDFSignRevocationTests
    {
        static TestEnvironment Env => TestEnvironment.Instance;
        const long Succeeded = PDFSignTests.Succeeded, Failed = PDFSignTests.Failed;

        [Fact]
        public void IsVerifyCRLChecksTheEmbeddedRevocationInfo()
        {
            // signed by the creator with the revocation info of a revoked certificate put in
            var creator = new SignatureCreator();
            // Binds the RSA certificate directly from its DER, with the PIN, without selecting a
            // device.
            Assert.True(creator.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(Env.RsaCert)), "sha256", TestEnvironment.Pin));
            creator.SetSignPDF(PDFSignTests.Pdf(null), "");
            // The CRL comes from the server that reports this certificate as revoked.
            creator.SetCRLUrl(RevocationEnvironment.Instance.Revoked + "/crl", "");
            // The fetched revocation info is embedded in the signature.
            creator.SetRevInfoIncludeFlag(true);
            string signed = PDFSignTests.Temp("revoked.pdf");
            // SealPosition reports success as 0, unlike PDFSign's codes.
            Assert.Equal(0, creator.SealPosition(signed, 1, 100, 100, 60, 60, "Sig1", Convert.ToBase64String(PDFSignTests.SealPicture())));

            var check = new PDFSign { SrcFileName = signed };
            // Without IsVerifyCRL the signature still verifies, since the embedded status is not
            // checked.
            Assert.Equal(Succeeded, check.VerifyAllFields());
            check.IsVerifyCRL = true;
            Assert.Equal(Failed, check.VerifyAllFields());
            // The message carries -22 from the revocation check.
            Assert.Contains("-22", check.GetErrorMsg());
            // Verifying a single field by name also returns Failed.
            Assert.Equal(Failed, check.Verify("Signature1"));
        }
    }
}
