/*
 * Signs a freshly saved one-page PDF through SignatureCreator and checks the result with openssl,
 * outside the library. SignPdf builds the input, lets the caller set up the certificate, and signs
 * at a fixed position. Extract then writes two temp files: the last signature's DER CMS and the
 * bytes its ByteRange covers. openssl cms -verify checks these against the test CA. One test binds
 * the SM2 device key by selecting it; the other hands in a native callback that signs with
 * openssl. AllowedCertTypeTests checks what SelectCert returns under several allowed certificate
 * types.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace TalmeVio.Tests
{
    // Choosing a certificate and signing with it: SM2 signatures of a device key and of the caller's callback.
    public class NativeSigningTests
    {
        /// <summary>
        /// A fresh GUID in every name lets parallel tests and repeated calls never collide on the
        /// same temp file.
        /// </summary>
        static string Temp(string name) => Path.Combine(Path.GetTempPath(), "talmevio-" + Guid.NewGuid().ToString("N") + "-" + name);

        // Signs a one-page PDF with text at a position; prepare sets the creator's certificate.
        static string SignPdf(Action<SignatureCreator> prepare)
        {
            // Reads TestEnvironment.Instance and throws away the string, so the shared environment
            // is reached before any file or device is used.
            TestEnvironment.Instance.ToString();
            string pdf = Temp("in.pdf"), output = Temp("out.pdf");
            var doc = new org.apache.pdfbox.pdmodel.PDDocument();
            doc.addPage(new org.apache.pdfbox.pdmodel.PDPage());
            doc.save(pdf);
            var creator = new SignatureCreator();
            // The background text font must be set before SignPosition draws, otherwise the
            // creator has no font file for the appearance.
            creator.SetBackGroundTextFontPath("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            // The caller's setup runs after the font and before the PDF is attached, so it only
            // has to select and bind a certificate.
            prepare(creator);
            creator.SetSignPDF(pdf, "");
            creator.SignPosition(output, 1, 100, 100, 200, 80, "sig1", "TalmeVio");
            // Passing the creator's error message as the assertion text shows why no output was
            // written when signing fails.
            Assert.True(File.Exists(output), creator.GetErrorMsg());
            return output;
        }

        // Picks the SM2 certificate from the devices (issuer filter "TalmeVio") and binds its key.
        static string SignPdfWithTheSm2Device() => SignPdf(creator =>
        {
            // The selection is scoped by using, so only the SM2 device is visible while the
            // certificate is selected and bound, and the previous selection returns afterwards.
            using (TestEnvironment.Select(TestEnvironment.Sm2CN))
            {
                string cert = creator.SelectCert("TalmeVio", 0);
                // SelectCert must return exactly the base64 DER of the environment's SM2
                // certificate, not just some certificate that matches.
                Assert.Equal(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.Sm2Cert)), cert);
                // Binding uses sm3 as the digest and the device PIN; a false result fails with the
                // creator's message.
                Assert.True(creator.SetSignCert(cert, "sm3", TestEnvironment.Pin), creator.GetErrorMsg());
            }
        });

        // The CMS of the file's last signature and the bytes it signs, as files for openssl.
        static void Extract(string pdf, out string cms, out string content)
        {
            // copied by cp: under Mono the signing code still holds the file open (sharing violation)
            string copy = Temp("copy.pdf");
            TestEnvironment.Run("cp", "\"" + pdf + "\" \"" + copy + "\"");
            byte[] d = File.ReadAllBytes(copy);
            // Takes the last /ByteRange in the file, which belongs to the most recently added
            // signature.
            var m = System.Text.RegularExpressions.Regex.Matches(Encoding.ASCII.GetString(d), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)");
            var g = m[m.Count - 1].Groups;
            int a = int.Parse(g[1].Value), b = int.Parse(g[2].Value), c = int.Parse(g[3].Value), e = int.Parse(g[4].Value);
            var signedBytes = new MemoryStream();
            // The two ranges together are exactly the bytes the signature covers; the gap between
            // them holds the hex Contents.
            signedBytes.Write(d, a, b);
            signedBytes.Write(d, c, e);
            // The first range ends at the '<' of the Contents, so the hex starts one byte later
            // and is two bytes shorter than the gap. Example: a=0, b=1000, c=19000 gives 17998 hex
            // characters starting at offset 1001.
            string hex = Encoding.ASCII.GetString(d, a + b + 1, c - a - b - 2);
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            // Contents is zero-padded, so the real DER length is read from the outer header. Short
            // form: 0x45 gives 0x45+2=71 bytes. Long form: 0x82 gives k=2 and a start of 4.
            int k = der[1] & 0x7f, len = der[1] < 0x80 ? der[1] + 2 : 2 + k;
            // Adds the k big-endian length bytes. With 0x82 0x0A 0x1B the length is 4+0x0A1B=2591.
            for (int i = 0; der[1] >= 0x80 && i < k; i++) len += der[2 + i] << (8 * (k - 1 - i));
            // Cuts off the trailing padding, so openssl reads exactly one DER structure.
            Array.Resize(ref der, len);
            File.WriteAllBytes(cms = Temp("sig.p7"), der);
            File.WriteAllBytes(content = Temp("signed.bin"), signedBytes.ToArray());
        }

        [Fact]
        public void SignPositionWithTheSelectedSm2KeyVerifies()
        {
            Extract(SignPdfWithTheSm2Device(), out string cms, out string content);
            // The verify succeeds only if the CMS signature matches the extracted content and the
            // signer chains to the test CA.
            TestEnvironment.Run("openssl", "cms -verify -binary -inform DER -in \"" + cms + "\" -content \"" + content +
                "\" -CAfile \"" + TestEnvironment.Instance.CaCert + "\" -out /dev/null");
            // Prints the CMS structure, so the algorithm names can be checked in the dump text.
            string dump = TestEnvironment.Run("openssl", "cms -cmsout -print -inform DER -in \"" + cms + "\"");
            Assert.Contains("SM2-with-SM3", dump);
            Assert.Contains("sm3", dump);
        }

        [Fact]
        public void Sm2SignCallbackSignatureVerifiesAsTheDeviceKeysDoes()
        {
            // the callback signs the digest it gets (Z || signed attributes) with the SM2 key, as a token would
            SignHashCallbackDelegate callback = (IntPtr context, IntPtr cert, int algo, IntPtr param, byte[] hash, int hashLen, out IntPtr sig, out int sigLen) =>
            {
                // The callback writes the hash to a temp file and signs it with openssl pkeyutl
                // using the SM2 key file, not a device.
                string digest = Temp("digest.bin"), value = Temp("value.bin");
                File.WriteAllBytes(digest, hash);
                TestEnvironment.Run("openssl", "pkeyutl -sign -inkey \"" + TestEnvironment.Instance.Sm2Key + "\" -in \"" + digest + "\" -out \"" + value + "\"");
                byte[] bytes = File.ReadAllBytes(value);
                // The signature goes back through sig as an unmanaged buffer, with its length in
                // sigLen.
                sig = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, sig, bytes.Length);
                sigLen = bytes.Length;
                // Returns 1 only when algo is 25, and 0 for any other value.
                return algo == 25 ? 1 : 0;
            };
            string output = SignPdf(creator =>
            {
                // The callback is registered before SetSignCert, with a zero context pointer.
                creator.SetSignCallBack(Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
                // Binds only the SM2 certificate, with an empty PIN; the private-key work is left
                // to the callback.
                Assert.True(creator.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.Sm2Cert)), "sm3", ""), creator.GetErrorMsg());
            });
            // Keeps the delegate reachable until signing is over, so the function pointer from
            // GetFunctionPointerForDelegate still points at live code.
            GC.KeepAlive(callback);
            Extract(output, out string cms, out string content);
            TestEnvironment.Run("openssl", "cms -verify -binary -inform DER -in \"" + cms + "\" -content \"" + content +
                "\" -CAfile \"" + TestEnvironment.Instance.CaCert + "\" -out /dev/null");
        }
    }

    // The allowed certificate type is process-wide: alone, with the AppSupportCertType tests.
    [Collection("AppSupportCertType")]
    public class AllowedCertTypeTests
    {
        [Fact]
        public void SelectCertKeepsToTheAllowedCertType()
        {
            TestEnvironment.Instance.ToString();
            string rsa = Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.RsaCert));
            string sm2 = Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.Sm2Cert));
            using (TestEnvironment.Select(null))
            {
                var creator = new SignatureCreator();
                // With SM2 allowed and an empty issuer filter, the SM2 certificate must be the one
                // selected.
                creator.SetAllowCertType("SM2");
                Assert.Equal(sm2, creator.SelectCert("", 0));
                // Under this value neither certificate qualifies, so SelectCert returns null and
                // the error message names the missing match.
                creator.SetAllowCertType("Nobody's CA|EC");
                Assert.Null(creator.SelectCert("", 0));
                Assert.Contains("no matching certificate", creator.GetErrorMsg());
                creator.SetAllowCertType("ANY");
                // With ANY and an empty filter, the first certificate returned is the RSA one.
                Assert.Equal(rsa, creator.SelectCert("", 0));
                // Even under ANY, an issuer filter that no certificate matches gives null.
                Assert.Null(creator.SelectCert("Nobody", 0));
            }
        }
    }
}
