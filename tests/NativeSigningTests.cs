using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TalmeVio.Tests
{
    // stubs/native part 1: errors, certificates, stores and filters, choosing a certificate and signing with it.
    public class NativeSigningTests
    {
        static string ErrorMsg(int code)
        {
            Type t = typeof(IUtilTool).Assembly.GetType("TalmeVio.FormatErrorMsg");
            return (string)t.GetMethod("ErrorMsg", new[] { typeof(int) }).Invoke(null, new object[] { code });
        }

        // CertSelectForm's declarations of the certificate entry points (the dllmap applies to TalmeVio.dll).
        static object Native(string name, params object[] args) =>
            typeof(CertSelectForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

        // The store's certificates by subject CN (the store is closed before they are used).
        static Dictionary<string, IntPtr> StoreCerts()
        {
            TestEnvironment.Instance.ToString();
            var store = (IntPtr)Native("WeltanoPKICertOpenStore", 0, Z("my"));
            var certs = new Dictionary<string, IntPtr>();
            for (int i = 0, n = (int)Native("WeltanoPKICertGetStoreCertCount", store); i < n; i++)
            {
                var cert = (IntPtr)Native("WeltanoPKICertGetStoreCert", store, i);
                certs[Attr(cert, 20)] = cert;
            }
            Native("WeltanoPKICertCloseStore", store);
            return certs;
        }

        static string Attr(IntPtr cert, int id)
        {
            var args = new object[] { cert, id, IntPtr.Zero };
            if ((int)Native("WeltanoPKICertGetCertStringAttribute", args) != 1) return null;
            return Marshal.PtrToStringAnsi((IntPtr)args[2]);
        }

        static int Match(IntPtr cert, string expr) => (int)Native("WeltanoPKICertMatch", cert, Z(expr));

        [Fact]
        public void ErrorMsgReadsTheNativeText()
        {
            Assert.Equal("(WELTANO)the document digest does not match the signature", ErrorMsg(-43));
            Assert.Equal("(WELTANO)调用接口异常(-9999)", ErrorMsg(-9999));
        }

        [Fact]
        public void CertificateAttributesAndKeyUsage()
        {
            var certs = StoreCerts();
            IntPtr rsa = certs[TestEnvironment.RsaCN], enc = certs[TestEnvironment.EncCN];
            Assert.Equal(3, certs.Count);
            Assert.Equal(new[] { "TalmeVio Test CA", "TalmeVio RSA Signer", "CN", "TalmeVio Test", "Signing", "Beijing", "Haidian" },
                Array.ConvertAll(new[] { 13, 16, 17, 18, 19, 39, 40 }, id => Attr(rsa, id)));
            Assert.Null(Attr(enc, 39));
            Assert.Matches("^20[0-9]{12}Z$", Attr(rsa, 31));
            var usage = new object[] { rsa, 6, 0 };
            Assert.Equal(1, (int)Native("WeltanoPKICertGetCertIntegerAttribute", usage));
            Assert.Equal(1 | 2, (int)usage[2]);
            usage[0] = enc;
            Native("WeltanoPKICertGetCertIntegerAttribute", usage);
            Assert.Equal(4, (int)usage[2]);
        }

        [Fact]
        public void FilterExpressions()
        {
            var certs = StoreCerts();
            IntPtr rsa = certs[TestEnvironment.RsaCN], enc = certs[TestEnvironment.EncCN];
            Assert.Equal(1, Match(rsa, "CertType = 'Signature' && InValidity = 'True' && CheckPrivKey = 'True'"));
            Assert.Equal(0, Match(enc, "CertType = 'Signature'"));
            Assert.Equal(0, Match(enc, "CheckPrivKey='True'"));
            Assert.Equal(1, Match(enc, "InValidity='True'"));
            Assert.Equal(1, Match(rsa, "(IssuerCN~'Nobody'||IssuerO~'TalmeVio')&&InValidity='True'"));
            Assert.Equal(0, Match(rsa, "(IssuerCN~'Nobody'||IssuerO~'Nobody')&&InValidity='True'"));
            Assert.Equal(1, Match(rsa, "IssuerCN~''"));
            Assert.True(Match(rsa, "IssuerCN~'x' &&") < 0);
            Assert.True(Match(rsa, "Colour='Blue'") < 0);
        }

        static string Temp(string name) => Path.Combine(Path.GetTempPath(), "talmevio-" + Guid.NewGuid().ToString("N") + "-" + name);

        // Signs a one-page PDF with text at a position; prepare sets the creator's certificate.
        static string SignPdf(Action<SignatureCreator> prepare)
        {
            TestEnvironment.Instance.ToString();
            string pdf = Temp("in.pdf"), output = Temp("out.pdf");
            var doc = new org.apache.pdfbox.pdmodel.PDDocument();
            doc.addPage(new org.apache.pdfbox.pdmodel.PDPage());
            doc.save(pdf);
            var creator = new SignatureCreator();
            creator.SetBackGroundTextFontPath("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            prepare(creator);
            creator.SetSignPDF(pdf, "");
            creator.SignPosition(output, 1, 100, 100, 200, 80, "sig1", "TalmeVio");
            Assert.True(File.Exists(output), creator.GetErrorMsg());
            return output;
        }

        // Picks the named certificate from the devices (issuer filter "TalmeVio") and binds its key.
        static string SignPdf(string cn) => SignPdf(creator =>
        {
            using (TestEnvironment.Select(cn))
            {
                string cert = creator.SelectCert("TalmeVio", 0);
                Assert.Equal(Convert.ToBase64String(TestEnvironment.Der(cn == TestEnvironment.RsaCN ? TestEnvironment.Instance.RsaCert : TestEnvironment.Instance.Sm2Cert)), cert);
                Assert.True(creator.SetSignCert(cert, cn == TestEnvironment.RsaCN ? "sha256" : "sm3", TestEnvironment.Pin), creator.GetErrorMsg());
            }
        });

        // The CMS of the file's last signature and the bytes it signs, as files for openssl.
        static void Extract(string pdf, out string cms, out string content)
        {
            // copied by cp: under Mono the signing code still holds the file open (sharing violation)
            string copy = Temp("copy.pdf");
            TestEnvironment.Run("cp", "\"" + pdf + "\" \"" + copy + "\"");
            byte[] d = File.ReadAllBytes(copy);
            var m = System.Text.RegularExpressions.Regex.Matches(Encoding.ASCII.GetString(d), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)");
            var g = m[m.Count - 1].Groups;
            int a = int.Parse(g[1].Value), b = int.Parse(g[2].Value), c = int.Parse(g[3].Value), e = int.Parse(g[4].Value);
            var signedBytes = new MemoryStream();
            signedBytes.Write(d, a, b);
            signedBytes.Write(d, c, e);
            string hex = Encoding.ASCII.GetString(d, a + b + 1, c - a - b - 2);
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            int k = der[1] & 0x7f, len = der[1] < 0x80 ? der[1] + 2 : 2 + k;
            for (int i = 0; der[1] >= 0x80 && i < k; i++) len += der[2 + i] << (8 * (k - 1 - i));
            Array.Resize(ref der, len);
            File.WriteAllBytes(cms = Temp("sig.p7"), der);
            File.WriteAllBytes(content = Temp("signed.bin"), signedBytes.ToArray());
        }

        [Fact]
        public void SignPositionWithTheSelectedRsaKeyIsValid()
        {
            string output = SignPdf(TestEnvironment.RsaCN);
            string report = TestEnvironment.Run("pdfsig", "\"" + output + "\"");
            Assert.Contains("Signer Certificate Common Name: " + TestEnvironment.RsaCN, report);
            Assert.Contains("Signature Validation: Signature is Valid.", report);
        }

        [Fact]
        public void SignPositionWithTheSelectedSm2KeyVerifies()
        {
            Extract(SignPdf(TestEnvironment.Sm2CN), out string cms, out string content);
            TestEnvironment.Run("openssl", "cms -verify -binary -inform DER -in \"" + cms + "\" -content \"" + content +
                "\" -CAfile \"" + TestEnvironment.Instance.CaCert + "\" -out /dev/null");
            string dump = TestEnvironment.Run("openssl", "cms -cmsout -print -inform DER -in \"" + cms + "\"");
            Assert.Contains("SM2-with-SM3", dump);
            Assert.Contains("sm3", dump);
        }

        [Fact]
        public void SignCallbackSignsTheAttributesHash()
        {
            var key = new X509Certificate2(
                Path.Combine(TestEnvironment.Instance.Root, "devices", TestEnvironment.RsaSerial, "rsa.p12"), TestEnvironment.Pin).GetRSAPrivateKey();
            var calls = new List<string>();
            SignHashCallbackDelegate callback = (IntPtr context, IntPtr cert, int algo, IntPtr param, byte[] hash, int hashLen, out IntPtr sig, out int sigLen) =>
            {
                calls.Add(context + " " + algo + " " + hashLen);
                byte[] value = key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                sig = Marshal.AllocHGlobal(value.Length);
                Marshal.Copy(value, 0, sig, value.Length);
                sigLen = value.Length;
                return 1;
            };
            string output = SignPdf(creator =>
            {
                creator.SetSignCallBack(Marshal.GetFunctionPointerForDelegate(callback), (IntPtr)7);
                Assert.True(creator.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.RsaCert)), "sha256", ""), creator.GetErrorMsg());
            });
            GC.KeepAlive(callback);
            Assert.Equal(new[] { "7 4 32" }, calls);
            Assert.Contains("Signature Validation: Signature is Valid.", TestEnvironment.Run("pdfsig", "\"" + output + "\""));
        }

        [Fact]
        public void Sm2SignCallbackSignatureVerifiesAsTheDeviceKeysDoes()
        {
            // the callback signs the digest it gets (Z || signed attributes) with the SM2 key, as a token would
            SignHashCallbackDelegate callback = (IntPtr context, IntPtr cert, int algo, IntPtr param, byte[] hash, int hashLen, out IntPtr sig, out int sigLen) =>
            {
                string digest = Temp("digest.bin"), value = Temp("value.bin");
                File.WriteAllBytes(digest, hash);
                TestEnvironment.Run("openssl", "pkeyutl -sign -inkey \"" + TestEnvironment.Instance.Sm2Key + "\" -in \"" + digest + "\" -out \"" + value + "\"");
                byte[] bytes = File.ReadAllBytes(value);
                sig = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, sig, bytes.Length);
                sigLen = bytes.Length;
                return algo == 25 ? 1 : 0;
            };
            string output = SignPdf(creator =>
            {
                creator.SetSignCallBack(Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
                Assert.True(creator.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.Sm2Cert)), "sm3", ""), creator.GetErrorMsg());
            });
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
                creator.SetAllowCertType("SM2");
                Assert.Equal(sm2, creator.SelectCert("", 0));
                creator.SetAllowCertType("Nobody's CA|EC");
                Assert.Null(creator.SelectCert("", 0));
                Assert.Contains("no matching certificate", creator.GetErrorMsg());
                creator.SetAllowCertType("ANY");
                Assert.Equal(rsa, creator.SelectCert("", 0));
                Assert.Null(creator.SelectCert("Nobody", 0));
            }
        }
    }
}
