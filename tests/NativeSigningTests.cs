using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace TalmeVio.Tests
{
    // stubs/native part 1: errors, certificates, stores and filters, through the library's own native declarations.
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
    }
}
