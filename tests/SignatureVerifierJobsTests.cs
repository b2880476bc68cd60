/*
 * Drives SignatureVerifier through documents with several signatures, a document shared with a
 * signer, online revocation through a proxy, BER-encoded signatures and misuse. Every input is
 * built while the tests run. Signed files come from SignatureCreator through Sealed, from a shell
 * script for the SES seal, and from openssl for a foreign signer. The TSA and revocation servers
 * come from RevocationEnvironment. Each test makes its own verifier and writes its files under
 * Env.Root, and any shared setting it changes (the proxy, the registry value, the transform
 * switch) is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TalmeVio.Tests
{
    // Weltano.SignatureVerifier's jobs that VerificationTests leave out: a document with several signatures of
    // different kinds, the document before a signature, sharing the loaded document with a signer, online
    // revocation through a proxy, and the caller's mistakes. Run alone: the revocation URLs, the proxy, the transform
    // switch and the registry are process-wide.
    [CollectionDefinition("SignatureVerifierJobs", DisableParallelization = true)]
    public class SignatureVerifierJobsCollection { }

    [Collection("SignatureVerifierJobs")]
    public class SignatureVerifierJobsTests
    {
        static TestEnvironment Env => TestEnvironment.Instance;
        static string B64(string pem) => Convert.ToBase64String(TestEnvironment.Der(pem));
        /// <summary>
        /// A random name keeps each call from overwriting an earlier output.
        /// </summary>
        static string Temp() => Path.Combine(Env.Root, Guid.NewGuid().ToString("N") + ".pdf");

        /// <summary>
        /// Returns a 40×40 solid blue PNG, Base64-encoded, which is the seal picture handed to
        /// SealPosition.
        /// </summary>
        static string Seal()
        {
            using (Bitmap bmp = new Bitmap(40, 40))
            using (MemoryStream png = new MemoryStream())
            {
                Graphics.FromImage(bmp).Clear(Color.Blue);
                bmp.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        /// <summary>
        /// The two empty pages let GetPagesCount on a shared document show that the real file was
        /// read.
        /// </summary>
        static string TwoPagePdf()
        {
            string pdf = Temp();
            var doc = new org.apache.pdfbox.pdmodel.PDDocument();
            doc.addPage(new org.apache.pdfbox.pdmodel.PDPage());
            doc.addPage(new org.apache.pdfbox.pdmodel.PDPage());
            doc.save(pdf);
            return pdf;
        }

        // Seals src (or the document the creator already holds) on page 1 with the RSA or SM2 device key.
        static string Sealed(SignatureCreator creator, string src, bool sm2, string tsa = null)
        {
            // The hash follows the key: SM3 goes with SM2 and SHA-256 with RSA. If the certificate
            // fails to load, the test stops with the creator's message.
            Assert.True(sm2 ? creator.SetSignCert(B64(Env.Sm2Cert), "sm3", TestEnvironment.Pin)
                : creator.SetSignCert(B64(Env.RsaCert), "sha256", TestEnvironment.Pin), creator.GetErrorMsg());
            // A null src means the creator already holds its document, as the one from
            // GetSignatureCreatorForShareDocument does.
            if (src != null)
                creator.SetSignPDF(src, "");
            // A timestamp is added only when a TSA base URL is given, and the server answers under
            // its /tsa path.
            if (tsa != null)
                creator.SetTSAUrl(tsa + "/tsa", "", "", "sha256");
            string output = Temp();
            // Puts a 60×60 box at 100,100 on page 1 with an empty field name. SealPosition returns
            // 0 on success.
            Assert.True(0 == creator.SealPosition(output, 1, 100, 100, 60, 60, "", Seal()), creator.GetErrorMsg());
            return output;
        }

        [Fact]
        public void SeveralSignaturesAreListedInOrderAndEachKeepsItsOwnAttributes()
        {
            string ses = Temp();
            // The script writes an SES-sealed, timestamped PDF signed with the SM2 key, using the
            // test TSA key and certificate. This file holds signature 1.
            TestEnvironment.Run("env", $"TSA_KEY=\"{Env.TsaKey}\" TSA_CERT=\"{Env.TsaCert}\" bash \"" +
                Path.Combine(Env.ProjectDir, "tests", "ses", "make-sealed-pdf.sh") + $"\" \"{ses}\" \"{Env.Sm2Key}\" \"{Env.Sm2Cert}\" 2");
            // Signature 2 is RSA with a timestamp from the Good server, and signature 3 is SM2
            // without one. Each step signs the file the step before wrote.
            string rsa = Sealed(new SignatureCreator(), ses, false, RevocationEnvironment.Instance.Good);
            string all = Sealed(new SignatureCreator(), rsa, true);

            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(all, "");
            Assert.Equal(3, verifier.GetSignaturesCount());
            Assert.Equal("Seal1", verifier.GetSignFieldName(1));
            // Verifying all three at level 1 returns 1. The loop below then reads back each
            // signature's results.
            Assert.Equal(1, verifier.VerifyAllSignatures(1));

            // Verified again (the cached results): each signature's own attributes, not the last one's.
            var expected = new[] {
                new { Format = 2, Hash = "SM3", Cert = Env.Sm2Cert, Tsa = true },
                new { Format = -1, Hash = "SHA256", Cert = Env.RsaCert, Tsa = true },
                new { Format = -1, Hash = "SM3", Cert = Env.Sm2Cert, Tsa = false } };
            // n is 1-based, as the verifier counts signatures, while expected is 0-based, hence n
            // - 1.
            for (int n = 1; n <= 3; n++)
            {
                Assert.Equal(1, verifier.VerifySignatureByNum(n, 1));
                // Only the SES signature reports a sub-filter format (2); the two signatures made
                // by SignatureCreator report -1.
                Assert.Equal(expected[n - 1].Format, verifier.GetSubFilterFormat());
                Assert.Equal(expected[n - 1].Hash, verifier.GetHashAlgorithm());
                // Line breaks are removed from GetSignCert's text, so only the Base64 characters
                // are compared with the one-line B64 of the certificate.
                Assert.Equal(B64(expected[n - 1].Cert), verifier.GetSignCert().Replace("\r", "").Replace("\n", ""));
                Assert.Equal(expected[n - 1].Tsa, verifier.hasTimestamp());
                // Only the first, SES signature carries an SES seal encoding.
                Assert.Equal(n == 1, verifier.GetSESealEncode().Length > 0);
            }
            // Verifying signature 2 at level 3 also checks its timestamp. The timestamp must be
            // valid, its TSA certificate path must be built (1), and its signer must be
            // servers-valid/tsa.pem.
            Assert.Equal(1, verifier.VerifySignatureByNum(2, 3));
            Assert.True(verifier.IsTimestampValid());
            Assert.Equal(1, verifier.tsaCertPathBuild);
            Assert.Equal(B64(Path.Combine(Env.Root, "servers-valid", "tsa.pem")), verifier.GetTimeStampSignCert());
            // 0x30 is the DER SEQUENCE tag, so the token begins as an ASN.1 structure.
            Assert.Equal(0x30, Convert.FromBase64String(verifier.GetTimestampToken())[0]);

            // The document before signature n is the file as it was before it was signed: none before the first.
            Assert.Null(verifier.getPDFbeforeSign(1));
            foreach (var before in new[] { new { N = 2, File = ses }, new { N = 3, File = rsa } })
            {
                byte[] earlier = File.ReadAllBytes(before.File), got = verifier.getPDFbeforeSign(before.N);
                // The returned revision may run up to two bytes past the earlier file, but it must
                // begin with exactly that file's bytes.
                Assert.InRange(got.Length, earlier.Length, earlier.Length + 2);
                Assert.Equal(earlier, got.Take(earlier.Length));
            }
            verifier.Close();
        }

        [Fact]
        public void SharedDocumentIsSignedAgainByTheCreatorItGives()
        {
            string signed = Sealed(new SignatureCreator(), TwoPagePdf(), false);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(signed, "");
            // Not yet loaded: the creator gets the document from the file, not an empty one.
            SignatureCreator creator = verifier.GetSignatureCreatorForShareDocument();
            // Two pages shows the creator holds the two-page file that was signed.
            Assert.Equal(2, creator.GetPagesCount());
            // The creator already holds the document, so src is null, and the SM2 seal goes on top
            // of the RSA one.
            string twice = Sealed(creator, null, true);

            // Loading from bytes replaces the document the verifier held. Both signatures must
            // then pass at level 2, and a new shared creator sees the new file's two pages.
            verifier.SetVerifyPDFBytes(File.ReadAllBytes(twice), "");
            Assert.Equal(2, verifier.GetSignaturesCount());
            Assert.Equal(1, verifier.VerifyAllSignatures(2));
            Assert.Equal(2, verifier.GetSignatureCreatorForShareDocument().GetPagesCount());
        }

        // An HTTP proxy on 127.0.0.1 that sends every request to the servers' port, whatever host it names.
        static int StartProxy(string target, List<string> seen)
        {
            // Port 0 lets the system choose a free port, which the method returns at its end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // One background thread serves connections one at a time, without end. IsBackground
            // keeps the thread from holding the test process open.
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream s = client.GetStream())
                    {
                        var head = new StringBuilder();
                        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                        string[] line = head.ToString().Split(' ');
                        lock (seen) seen.Add(line[0] + " " + line[1]);
                        // "Content-Length:" is 15 characters long, hence Substring(15). When the
                        // header is absent, FirstOrDefault gives 0 and no body is read.
                        int length = head.ToString().Split('\n').Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            .Select(h => int.Parse(h.Substring(15).Trim())).FirstOrDefault();
                        byte[] body = new byte[length];
                        // Read may return fewer bytes than asked for, so the loop runs until the
                        // whole body has arrived.
                        for (int read = 0; read < length; ) read += s.Read(body, read, length - read);
                        var request = (HttpWebRequest)WebRequest.Create(target + new Uri(line[1]).PathAndQuery);
                        request.Method = line[0];
                        // With no proxy set, the forwarded request goes straight to the target.
                        request.Proxy = null;
                        if (length > 0)
                            using (Stream rs = request.GetRequestStream()) rs.Write(body, 0, length);
                        var answer = new MemoryStream();
                        using (WebResponse response = request.GetResponse()) response.GetResponseStream().CopyTo(answer);
                        // The whole answer is buffered first so its length can be sent. The status
                        // is always 200, and Connection: close ends each exchange.
                        byte[] headOut = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(headOut, 0, headOut.Length);
                        answer.WriteTo(s);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void OnlineRevocationGoesThroughTheProxyAndAFailedFetchIsNoOnlineCheck()
        {
            string signed = Sealed(new SignatureCreator(), TwoPagePdf(), false);
            var seen = new List<string>();
            // Every request the proxy receives is answered by the Good revocation server, whatever
            // host it names.
            int proxy = StartProxy(RevocationEnvironment.Instance.Good, seen);
            try
            {
                foreach (bool viaProxy in new[] { false, true })
                {
                    var verifier = new SignatureVerifier();
                    verifier.SetVerifyPDF(signed, "");
                    // Online revocation is turned on and pointed at revocation.test. The .test
                    // name is reserved, so only the proxy can reach a server behind it.
                    verifier.setOnlineGetRevInfo(1);
                    verifier.SetCRLUrl("http://revocation.test/crl", "");
                    verifier.SetOCSPUrl("http://revocation.test/ocsp", "");
                    if (viaProxy)
                        verifier.SetProxyConfig("127.0.0.1", proxy);
                    // Level 3 verification returns 1 both times. Only the proxied run counts as an
                    // online check with status 1; the direct run, whose fetch failed, reports 0
                    // and status -1.
                    Assert.Equal(1, verifier.VerifySignatureByNum(1, 3));
                    Assert.Equal(viaProxy ? 1 : 0, verifier.revokeVerifyOnline);
                    Assert.Equal(viaProxy ? 1 : -1, verifier.GetRevokeStatus());
                }
                // The proxy saw the CRL fetched by GET and the OCSP request sent by POST, each
                // under its full URL.
                Assert.Contains("GET http://revocation.test/crl", seen);
                Assert.Contains("POST http://revocation.test/ocsp", seen);
            }
            finally
            {
                // The proxy setting lives in a static field, so it is cleared for later tests.
                UtilTool.m_proxyConfig = null;
            }
        }

        [Fact]
        public void BerSignatureVerifiesOnlyThroughTheStandardTransformAtTheLevelAsked()
        {
            // The project's DER signature made BER: the outer SEQUENCE with an indefinite length.
            byte[] pdf = File.ReadAllBytes(Sealed(new SignatureCreator(), TwoPagePdf(), false));
            // ISO-8859-1 maps each byte to one char, so indexes into the string are byte offsets
            // into pdf.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // at is the first hex digit after "/Contents <" (11 characters), and end is the
            // closing '>'. LastIndexOf picks the newest signature.
            int at = text.LastIndexOf("/Contents <") + 11, end = text.IndexOf('>', at);
            // 3082 opens a SEQUENCE with a two-byte length, held in the next four hex digits.
            Assert.Equal("3082", text.Substring(at, 4));
            // derHex is the hex length of the whole DER value: 8 digits of tag and length plus two
            // per content byte. For example, a length of 0x05A0 (1440 bytes) gives 8 + 2880 =
            // 2888.
            int derHex = 8 + 2 * Convert.ToInt32(text.Substring(at + 4, 4), 16);
            // The content is kept, the header becomes 3080 (indefinite length), and 0000 closes it
            // as the end-of-contents octets.
            string ber = "3080" + text.Substring(at + 8, derHex - 8) + "0000";
            // Padding with '0' up to the placeholder width keeps every offset, and so the
            // ByteRange, unchanged.
            Encoding.ASCII.GetBytes(ber.PadRight(end - at, '0')).CopyTo(pdf, at);
            string path = Temp();
            File.WriteAllBytes(path, pdf);

            // The byte-array verification (adbe.pkcs7.sha1): a stranger's BER signature over the SHA-1 of the ranges.
            string strangerKey = Temp(), strangerCert = Temp(), hash = Temp(), cms = Temp(), sha1 = Temp();
            TestEnvironment.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=Stranger -days 2 -keyout \"{strangerKey}\" -out \"{strangerCert}\"");
            // Both names are 20 characters long, so the sub-filter changes without moving any
            // byte.
            Encoding.ASCII.GetBytes("/adbe.pkcs7.sha1    ").CopyTo(pdf, text.LastIndexOf("/adbe.pkcs7.detached"));
            // The signed bytes are everything outside the hex string: the bytes before '<' (at -
            // 1) and those after '>' (end + 1). Their SHA-1 digest is the content the stranger
            // signs.
            File.WriteAllBytes(hash, System.Security.Cryptography.SHA1.Create().ComputeHash(pdf.Take(at - 1).Concat(pdf.Skip(end + 1)).ToArray()));
            TestEnvironment.Run("openssl", $"cms -sign -binary -md sha256 -outform DER -in \"{hash}\" -signer \"{strangerCert}\" -inkey \"{strangerKey}\" -out \"{cms}\"");
            // The first 8 hex digits, openssl's 3082 header with its length, are dropped, and the
            // rest is wrapped as BER the same way as above.
            ber = "3080" + BitConverter.ToString(File.ReadAllBytes(cms)).Replace("-", "").Substring(8) + "0000";
            Encoding.ASCII.GetBytes(ber.PadRight(end - at, '0')).CopyTo(pdf, at);
            File.WriteAllBytes(sha1, pdf);

            var verifier = new SignatureVerifier();
            // This registry value names the transform library. The old value is kept so it can be
            // put back.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELTANO\SealSign"))
            {
                object old = key.GetValue("SignedDataTransformPath");
                key.SetValue("SignedDataTransformPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libweltano.so"));
                try
                {
                    verifier.SetVerifyPDF(path, "");
                    // Without the standard transform, the BER signature fails at level 2 with -13
                    // in the message. With the transform on and the file reloaded, it passes and
                    // names the RSA signer.
                    Assert.Equal(0, verifier.VerifySignatureByNum(1, 2));
                    Assert.Contains("(-13)", verifier.GetErrorMsg());
                    verifier.SetUseSignedDataStandardTransform(true);
                    verifier.SetVerifyPDF(path, "");
                    Assert.Equal(1, verifier.VerifySignatureByNum(1, 2));
                    Assert.Equal(TestEnvironment.RsaCN, verifier.GetSignName());
                    verifier.SetVerifyPDF(sha1, "");
                    // The stranger's SHA-1 signature passes at level 1 but not at level 2.
                    Assert.Equal(1, verifier.VerifySignatureByNum(1, 1));
                    Assert.Equal(0, verifier.VerifySignatureByNum(1, 2));
                }
                finally
                {
                    // The switch and the registry value are put back even when an assertion fails.
                    verifier.SetUseSignedDataStandardTransform(false);
                    if (old == null) key.DeleteValue("SignedDataTransformPath", false);
                    else key.SetValue("SignedDataTransformPath", old);
                }
            }
        }

        [Fact]
        public void MistakesAreReportedByGetErrorMsg()
        {
            var verifier = new SignatureVerifier();
            // No document is loaded yet, so the call throws and the reason stays readable through
            // GetErrorMsg.
            Assert.ThrowsAny<Exception>(() => verifier.GetSignaturesCount());
            Assert.Contains("文档不存在", verifier.GetErrorMsg());

            verifier.SetVerifyPDF(Sealed(new SignatureCreator(), TwoPagePdf(), false), "");
            // GetReason throws before any VerifySignatureBy… call. The file has one signature, so
            // asking for field 2 throws as well.
            Assert.Contains("需要在调用VerifySignatureBy", Assert.ThrowsAny<Exception>(() => verifier.GetReason()).Message);
            Assert.Contains("索引溢出", Assert.ThrowsAny<Exception>(() => verifier.GetSignFieldName(2)).Message);
            // An index past the count gives 0 instead of throwing, with the reason in GetErrorMsg.
            // The same holds for index 0 in getPDFbeforeSign and for a timestamp level outside
            // 1-4.
            Assert.Equal(0, verifier.VerifySignatureByNum(2, 1));
            Assert.Contains("验证索引越界", verifier.GetErrorMsg());
            Assert.Null(verifier.getPDFbeforeSign(0));
            Assert.Contains("必须大于0", verifier.GetErrorMsg());
            Assert.False(verifier.SetTimestampVerifyLevel(5));
            Assert.Contains("1-4", verifier.GetErrorMsg());
        }
    }
}
