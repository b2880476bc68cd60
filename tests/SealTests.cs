/*
 * Builds sealed PDFs with an external shell script and the SM2 test key, then checks that
 * SignatureVerifier accepts a GB/T 38540 seal with a timestamp and a GM/T 0031 seal without one.
 * It also checks that the verifier refuses files whose signed bytes or seal fields were edited, or
 * whose seal time falls before the signer's certificate. MakeSealedPdf writes each file under a
 * fresh name, SealOf reads the raw seal back out of /Contents for comparison, and Change edits a
 * file in place. AddDeviceSeals lays out the two devices' seal pictures once per test root.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace TalmeVio.Tests
{
    // SES e-seals (GM/T 0031 format 1, GB/T 38540 format 2) verified through SignatureVerifier, and the seal
    // pictures of the test devices. Sealed PDFs come from tests/ses/make-sealed-pdf.sh (openssl, the SM2 test key).
    public class SealTests
    {
        /// <summary>
        /// AddDeviceSeals draws the SM2 device's blank picture at this size.
        /// </summary>
        internal static readonly Size Sm2SealSize = new Size(30, 20);
        /// <summary>
        /// Serializes AddDeviceSeals, so concurrent callers in the process never build the folders
        /// at the same time.
        /// </summary>
        static readonly object seals = new object();

        // devices/TV0001RSA/seals/1.png (+ 1.name) and devices/TV0002SM2/seals/2.png (no name file).
        internal static void AddDeviceSeals(TestEnvironment env)
        {
            lock (seals)
            {
                string rsa = Path.Combine(env.Root, "devices", TestEnvironment.RsaSerial, "seals");
                string sm2 = Path.Combine(env.Root, "devices", TestEnvironment.Sm2Serial, "seals");
                // The SM2 folder is created last, so if it exists an earlier call already
                // finished. Without this return, a second call would fail, because File.Copy
                // throws when 1.png already exists.
                if (Directory.Exists(sm2)) return;
                Directory.CreateDirectory(rsa);
                File.Copy(Path.Combine(env.ProjectDir, "tests", "ses", "seal.png"), Path.Combine(rsa, "1.png"));
                // Only the RSA device gets a name file. This covers both a named seal and a seal
                // without a name.
                File.WriteAllText(Path.Combine(rsa, "1.name"), "合同专用章\n");
                Directory.CreateDirectory(sm2);
                // The Bitmap is never drawn on, so the PNG is an empty picture of exactly
                // Sm2SealSize.
                using (var bmp = new Bitmap(Sm2SealSize.Width, Sm2SealSize.Height))
                    bmp.Save(Path.Combine(sm2, "2.png"), ImageFormat.Png);
            }
        }

        // A one-page PDF sealed by the SM2 test key; the extra variables go to the script (SEAL_TIME, TSA_KEY, ...).
        static string MakeSealedPdf(int format, params string[] env)
        {
            var e = TestEnvironment.Instance;
            // The GUID's "N" form is 32 hex digits with no hyphens, so tests running in parallel
            // never share an output file.
            string pdf = Path.Combine(e.Root, "sealed-" + Guid.NewGuid().ToString("N") + ".pdf");
            // Each variable gets a trailing space, so {"A=1", "B=2"} becomes "A=1 B=2 ". `env`
            // reads these as assignments placed before the bash command.
            string vars = string.Concat(Array.ConvertAll(env, v => v + " "));
            // The script receives the output path, the SM2 key and certificate, and the format
            // number (1 or 2). Paths are quoted so they can hold spaces.
            TestEnvironment.Run("env", vars + "bash \"" + Path.Combine(e.ProjectDir, "tests", "ses", "make-sealed-pdf.sh") + "\" \""
                + pdf + "\" \"" + e.Sm2Key + "\" \"" + e.Sm2Cert + "\" " + format);
            return pdf;
        }

        // The SES_Signature in the PDF's /Contents.
        static byte[] SealOf(string pdf)
        {
            // ISO-8859-1 maps every byte to exactly one char. String indices are therefore byte
            // offsets, and no byte is altered on reading.
            string text = File.ReadAllText(pdf, System.Text.Encoding.GetEncoding("ISO-8859-1"));
            // 11 is the length of "/Contents <", so a points at the first hex digit of the first
            // /Contents value in the file.
            int a = text.IndexOf("/Contents <") + 11;
            // The reserved /Contents space is padded with '0' digits after the real encoding.
            // Trimming them leaves only the seal's hex.
            string hex = text.Substring(a, text.IndexOf('>', a) - a).TrimEnd('0');
            // Trimming can also eat a zero nibble that belongs to the last byte. For example,
            // "3A10000" trims to "3A1", which is odd in length, and this line restores it to
            // "3A10".
            if (hex.Length % 2 == 1) hex += "0";
            byte[] der = new byte[hex.Length / 2];
            // Two hex digits make each byte, parsed in base 16.
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return der;
        }

        /// <summary>
        /// Asserting that the text is present first means a test cannot pass on a file that Change
        /// left untouched. Every replacement used keeps the same length, so the byte ranges and
        /// offsets in the file stay valid. Any failure then comes from the signed content itself.
        /// </summary>
        static void Change(string pdf, string from, string to)
        {
            var latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
            string text = File.ReadAllText(pdf, latin1);
            Assert.Contains(from, text);
            File.WriteAllText(pdf, text.Replace(from, to), latin1);
        }

        /// <summary>
        /// Runs under Asia/Kolkata (UTC+5:30), so a seal time mishandled by whole hours would land
        /// outside the checked range.
        /// </summary>
        [Fact]
        public void SesSealedPdfVerifiesThroughSignatureVerifier() => TestEnvironment.InZone("Asia/Kolkata", () =>
        {
            var env = TestEnvironment.Instance;
            // The seal time has whole seconds only, so it can truncate below a `before` taken
            // mid-second. Going back one second keeps the range check from failing on that.
            DateTime before = DateTime.Now.AddSeconds(-1);
            // Passing the TSA key and certificate makes the script add a timestamp to the format 2
            // seal.
            string pdf = MakeSealedPdf(2, "TSA_KEY=" + env.TsaKey, "TSA_CERT=" + env.TsaCert);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(pdf, "");

            Assert.Equal(1, verifier.GetSignaturesCount());
            // 1 means the first signature verified.
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 1));
            Assert.Equal(2, verifier.GetSubFilterFormat());
            // The verifier must return exactly the DER found in /Contents, without the zero
            // padding, as Base64.
            Assert.Equal(Convert.ToBase64String(SealOf(pdf)), verifier.GetSESealEncode());
            Assert.Equal("SM3", verifier.GetHashAlgorithm());
            // GetSignCert's Base64 may be wrapped across lines, so CR and LF are removed before
            // comparing it with the certificate file's DER.
            Assert.Equal(Convert.ToBase64String(TestEnvironment.Der(env.Sm2Cert)), verifier.GetSignCert().Replace("\r", "").Replace("\n", ""));
            // The seal's time, in a zone half an hour off the hour, is the local time of the moment sealed.
            Assert.InRange(DateTime.Parse(verifier.GetSignDate("yyyy-MM-dd HH:mm:ss")), before, DateTime.Now);
            Assert.True(verifier.hasTimestamp());
            Assert.True(verifier.IsTimestampValid());
            Assert.NotEmpty(verifier.GetTimestampToken());
            verifier.Close();
        });

        [Fact]
        public void GmT0031SealVerifiesWithoutTimeStamp()
        {
            var verifier = new SignatureVerifier();
            // No TSA variables are given, so this format 1 seal carries no timestamp.
            verifier.SetVerifyPDF(MakeSealedPdf(1), "");
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 1));
            Assert.Equal(1, verifier.GetSubFilterFormat());
            Assert.False(verifier.hasTimestamp());
            verifier.Close();
        }

        [Fact]
        public void ChangedSignedRangeFailsTheIntegrityCheck()
        {
            string pdf = MakeSealedPdf(2);
            // The MediaBox lies inside the signed byte range. Changing one digit keeps the length,
            // so only the digest check can fail.
            Change(pdf, "/MediaBox [0 0 300 300]", "/MediaBox [0 0 300 301]");
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(pdf, "");
            Assert.Equal(0, verifier.VerifySignatureByNum(1, 1));
            verifier.Close();
        }

        [Theory]
        [InlineData("signature", -20)]      // a changed signed field (the property info) breaks the signer's signature
        [InlineData("time", -23)]           // sealed before the signer's certificate was valid
        public void SealThatDoesNotVerifyIsRefused(string fault, int expected)
        {
            // SEAL_TIME is a GeneralizedTime value passed to the script. It dates the seal before
            // the signer's certificate became valid.
            string pdf = fault == "time" ? MakeSealedPdf(2, "SEAL_TIME=20000101000000Z") : MakeSealedPdf(2);
            if (fault == "signature")
                Change(pdf, "160942797465", "160942797466");   // IA5String "ByteRange" -> "BytfRange"
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(pdf, "");
            Assert.Equal(0, verifier.VerifySignatureByNum(1, 1));
            // The verifier's message carries the numeric error code in parentheses, for example
            // "(-20)", which tells the two failures apart.
            Assert.Contains("(" + expected + ")", verifier.GetErrorMsg());
            verifier.Close();
        }
    }
}
