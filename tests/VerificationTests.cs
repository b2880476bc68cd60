/*
 * Each test signs a one-page PDF through SignatureCreator and checks what SignatureVerifier
 * reports at verification levels 1 to 4. A time stamp and revocation data from the local servers
 * are added only when a test asks for them. Signed is the shared path: it binds a certificate,
 * attaches the PDF, sets TSA/CRL/OCSP URLs only for the base URLs it is given, places a red PNG
 * seal and saves the returned bytes. Some tests then alter that output: they change a content
 * byte, re-sign under another SubFilter with openssl, or sign through a hash callback with a
 * certificate no trusted root issued. Every file goes under Env.Root with a new GUID name, so
 * tests never share a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TalmeVio.Tests
{
    // stubs/native part 2 (detached verification, time stamps, revocation), UtilTool.GetRevInfo and the local
    // TSA/CRL/OCSP servers, through SignatureCreator and SignatureVerifier.
    public class VerificationTests
    {
        static TestEnvironment Env => TestEnvironment.Instance;
        static RevocationEnvironment Servers => RevocationEnvironment.Instance;
        static string RsaCertB64 => Convert.ToBase64String(TestEnvironment.Der(Env.RsaCert));

        static string TempFile() => Path.Combine(Env.Root, Guid.NewGuid().ToString("N") + ".pdf");

        static string BlankPdf()
        {
            string[] objs = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
                "<< /Length 20 >>\nstream\n0 0 1 rg 72 72 9 9 re f\nendstream" };
            byte[] pdf = TestEnvironment.PdfOf(objs);
            string path = TempFile();
            File.WriteAllBytes(path, pdf);
            return path;
        }

        // A blank PDF signed with the RSA device key; a time stamp from tsa, revocation info from revocation
        // (server base URLs), when given.
        static string Signed(string tsa, string revocation, Func<SignatureCreator, bool> bind = null)
        {
            SignatureCreator creator = new SignatureCreator();
            // bind replaces the default RSA binding, so a test can use its own certificate and
            // callback; the creator's error message becomes the assertion text.
            Assert.True(bind != null ? bind(creator) : creator.SetSignCert(RsaCertB64, "sha256", TestEnvironment.Pin), creator.GetErrorMsg());
            creator.SetSignPDF(BlankPdf(), "");
            if (tsa != null)
                creator.SetTSAUrl(tsa + "/tsa", "", "", "sha256");
            // The CRL and OCSP URLs plus the include flag make the signer embed revocation data,
            // which hasRevokeInfo later reports.
            if (revocation != null)
            {
                creator.SetCRLUrl(revocation + "/crl", "");
                creator.SetOCSPUrl(revocation + "/ocsp", "");
                creator.SetRevInfoIncludeFlag(true);
            }
            string seal;
            using (Bitmap bmp = new Bitmap(40, 40))
            using (MemoryStream png = new MemoryStream())
            {
                // The seal image is a 40x40 solid red bitmap, passed to SealPosition as base64
                // PNG.
                Graphics.FromImage(bmp).Clear(Color.Red);
                bmp.Save(png, ImageFormat.Png);
                seal = Convert.ToBase64String(png.ToArray());
            }
            // The signature is produced by this call; 0 is the only result the test accepts, and
            // the signed PDF is then read back as base64.
            Assert.True(0 == creator.SealPosition("", 1, 100, 100, 60, 60, "Sig1", seal), creator.GetErrorMsg());
            string signed = TempFile();
            File.WriteAllBytes(signed, Convert.FromBase64String(creator.GetLastSignPDFBase64()));
            return signed;
        }

        static SignatureVerifier Verifier(string pdf)
        {
            SignatureVerifier verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(pdf, "");
            return verifier;
        }

        // Signed and read in a zone half an hour off the hour: the dates are the local time of the moment.
        [Fact]
        public void TimeStampedSignatureWithRevocationInfoVerifiesAtEachLevelAndReportsWhatWasPut() => TestEnvironment.InZone("Asia/Kolkata", () =>
        {
            // The reported dates are formatted to whole seconds and so are cut below the true
            // instant; starting the window one second early keeps a signature made in the same
            // second inside the range.
            DateTime before = DateTime.Now.AddSeconds(-1);
            SignatureVerifier verifier = Verifier(Signed(Servers.Good, Servers.Good));
            for (int level = 1; level <= 4; level++)
                Assert.True(1 == verifier.VerifySignatureByNum(1, level), level + ": " + verifier.GetErrorMsg());
            Assert.Equal(TestEnvironment.RsaCN, verifier.GetSignName());
            Assert.Equal(RsaCertB64, verifier.GetSignCert());
            Assert.InRange(DateTime.Parse(verifier.GetSignDate("yyyy-MM-dd HH:mm:ss")), before, DateTime.Now);
            Assert.Equal("SHA256", verifier.GetHashAlgorithm());
            Assert.True(verifier.hasTimestamp());
            Assert.InRange(DateTime.Parse(verifier.GetTimestampDate("yyyy-MM-dd HH:mm:ss")), before, DateTime.Now);
            Assert.True(verifier.hasRevokeInfo());
            // 1 is the status for a certificate the Good server vouches for; the revocation tests
            // expect 2 from the Revoked server.
            Assert.Equal(1, verifier.GetRevokeStatus());
        });

        // The last signature of pdf signed again by openssl under another /SubFilter (padded to the old name's length).
        static string WithSubFilter(string pdf, string subFilter)
        {
            // Latin-1 maps every byte to exactly one char and back, so string indices are byte
            // offsets and GetBytes restores the file unchanged.
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            byte[] bytes = File.ReadAllBytes(pdf);
            string text = latin1.GetString(bytes);
            const string adbe = "/adbe.pkcs7.detached";
            // The new name is padded with spaces to the old name's 20 characters, so no later
            // offset moves: "/GM.sm2cms.detached" is 19 and gets one space.
            latin1.GetBytes(("/" + subFilter).PadRight(adbe.Length)).CopyTo(bytes, text.LastIndexOf(adbe));
            // /ByteRange [0 b c d] signs bytes 0..b and d bytes from offset c; the gap from b to c
            // is the hex Contents string with its angle brackets.
            GroupCollection range = Regex.Match(text.Substring(text.LastIndexOf("/ByteRange")), @"\[\s*0\s+(\d+)\s+(\d+)\s+(\d+)").Groups;
            int b = int.Parse(range[1].Value), c = int.Parse(range[2].Value), d = int.Parse(range[3].Value);
            string data = TempFile(), cms = TempFile();
            // The data openssl signs is exactly the two signed ranges joined, which is what the
            // verifier hashes.
            File.WriteAllBytes(data, bytes.Take(b).Concat(bytes.Skip(c).Take(d)).ToArray());
            TestEnvironment.Run("openssl", $"cms -sign -binary -md sha256 -outform DER -in \"{data}\" -signer \"{Env.RsaCert}\" -inkey \"{Env.RsaKey}\" -out \"{cms}\"");
            // The hex DER goes in after the '<' at b+1, padded with '0' to c-b-2 digits so the
            // closing '>' at c-1 stays; with b=1000 and c=19000 that is 17998 digits.
            latin1.GetBytes(BitConverter.ToString(File.ReadAllBytes(cms)).Replace("-", "").PadRight(c - b - 2, '0')).CopyTo(bytes, b + 1);
            File.WriteAllBytes(pdf, bytes);
            return pdf;
        }

        [Theory]
        [InlineData("adbe.pkcs7.detached")]
        [InlineData("GM.sm2cms.detached")]
        public void PlainSignatureVerifiesWithoutTimeStampOrRevocationInfo(string subFilter)
        {
            string pdf = Signed(null, null);
            // The adbe case verifies the file as signed; the other case carries a new SubFilter
            // and an openssl-made CMS.
            SignatureVerifier verifier = Verifier(subFilter == "adbe.pkcs7.detached" ? pdf : WithSubFilter(pdf, subFilter));
            Assert.Equal(1, verifier.GetSignaturesCount());
            for (int level = 1; level <= 3; level++)
                Assert.True(1 == verifier.VerifySignatureByNum(1, level), level + ": " + verifier.GetErrorMsg());
            Assert.Equal(1, verifier.fileIntegrityVerfiy);
            Assert.False(verifier.hasTimestamp());
            Assert.False(verifier.hasRevokeInfo());
            // Without embedded revocation data, asking for the revoke status throws instead of
            // returning a code.
            Assert.ThrowsAny<Exception>(() => verifier.GetRevokeStatus());
        }

        [Fact]
        public void ByteChangedInsideTheSignedRangeFailsTheIntegrityCheck()
        {
            string pdf = Signed(null, null);
            byte[] bytes = File.ReadAllBytes(pdf);
            // ASCII indexing gives the byte offset of the page's drawing command; turning its
            // first 9 into 8 changes signed content but not the file's length.
            int at = Encoding.ASCII.GetString(bytes).IndexOf("9 9 re");
            bytes[at] = (byte)'8';
            File.WriteAllBytes(pdf, bytes);
            SignatureVerifier verifier = Verifier(pdf);
            Assert.Equal(0, verifier.VerifySignatureByNum(1, 1));
            Assert.Equal(-1, verifier.fileIntegrityVerfiy);
            Assert.Contains("-43", verifier.GetErrorMsg());
        }

        [Fact]
        public void EmbeddedRevocationInfoOfARevokedCertificateIsReported()
        {
            SignatureVerifier verifier = Verifier(Signed(null, Servers.Revoked));
            // Level 2 still passes with a revoked certificate; only level 3 rejects it, with -22.
            // The status reads 2 both before and after.
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 2));
            Assert.Equal(2, verifier.GetRevokeStatus());
            Assert.Equal(0, verifier.VerifySignatureByNum(1, 3));
            Assert.Contains("-22", verifier.GetErrorMsg());
            Assert.Equal(2, verifier.GetRevokeStatus());
        }

        [Fact]
        public void ASignerThatNoTrustedRootIssuedFailsFromLevelTwo()
        {
            string dir = Path.Combine(Env.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string key = Path.Combine(dir, "k.pem"), cert = Path.Combine(dir, "c.der");
            // The certificate is self-issued and valid for two days, so its chain ends at no
            // trusted root.
            TestEnvironment.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=Stranger -days 2 -keyout \"" + key + "\" -outform DER -out \"" + cert + "\"");
            // the signature value comes from the stranger's key through the hash callback
            SignHashCallbackDelegate callback = (IntPtr context, IntPtr c, int algo, IntPtr param, byte[] hash, int hashLen, out IntPtr sig, out int sigLen) =>
            {
                string digest = Path.Combine(dir, "h.bin"), value = Path.Combine(dir, "s.bin");
                File.WriteAllBytes(digest, hash);
                TestEnvironment.Run("openssl", "pkeyutl -sign -inkey \"" + key + "\" -pkeyopt digest:sha256 -in \"" + digest + "\" -out \"" + value + "\"");
                byte[] bytes = File.ReadAllBytes(value);
                sig = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, sig, bytes.Length);
                sigLen = bytes.Length;
                return 1;
            };
            SignatureVerifier verifier = Verifier(Signed(null, null, creator =>
            {
                // The delegate's function pointer is given to the creator, with a null context,
                // before the certificate is bound.
                creator.SetSignCallBack(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
                return creator.SetSignCert(Convert.ToBase64String(File.ReadAllBytes(cert)), "sha256", "");
            }));
            // Keeps the delegate alive until signing is done, since native code calls it only
            // through the raw pointer.
            GC.KeepAlive(callback);
            // Level 1 checks only the signed bytes and passes; level 2 fails because the chain
            // reaches no trusted root.
            Assert.Equal(1, verifier.VerifySignatureByNum(1, 1));
            Assert.Equal(0, verifier.VerifySignatureByNum(1, 2));
        }

        [Theory]
        [InlineData("crl")]
        [InlineData("ocsp")]
        public void RevocationFetchedOnlineReportsARevokedCertificate(string source)
        {
            string pdf = Signed(null, null);
            // One signed file is checked against both servers, with a new verifier each time so no
            // fetched status carries over.
            foreach (string server in new[] { Servers.Good, Servers.Revoked })
            {
                SignatureVerifier verifier = Verifier(pdf);
                verifier.setOnlineGetRevInfo(1);
                if (source == "crl")
                    verifier.SetCRLUrl(server + "/crl", "");
                else
                    verifier.SetOCSPUrl(server + "/ocsp", "");
                bool revoked = server == Servers.Revoked;
                // A good certificate passes level 3 with status 1; a revoked one fails it with
                // status 2.
                Assert.Equal(revoked ? 0 : 1, verifier.VerifySignatureByNum(1, 3));
                Assert.Equal(revoked ? 2 : 1, verifier.GetRevokeStatus());
            }
        }
    }
}
