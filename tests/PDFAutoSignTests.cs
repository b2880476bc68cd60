/*
 * Runs PDFAutoSign against an extra seal device that a shared fixture creates once for the
 * collection. The SealDevice constructor writes and runs a bash script. It makes an intermediate
 * CA under the test CA and starts that CA's CRL/OCSP server. It then issues a leaf certificate
 * pointing at that server and packages the key, the device settings and a seal picture into the
 * devices folder; it also trusts the intermediate. Dispose removes the device and the trust entry.
 * The tests check, in order, errors before initialization and without a source, then signing at a
 * position or in a field, then the failure when the device has no picture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace TalmeVio.Tests
{
    // PDFAutoSign selects the device certificate issued by a CA named WELTANO; this collection adds one such
    // device to TestEnvironment's devices while it runs alone, and takes it away afterwards.
    [CollectionDefinition("SealDevice", DisableParallelization = true)]
    public class SealDeviceCollection : ICollectionFixture<SealDevice> { }

    // Device TV0003SEAL: an RSA key pair whose certificate ("TalmeVio Seal Keeper", PIN 123456) comes from an
    // intermediate "WELTANO Seal CA" under the test CA, with its CRL distribution point and OCSP responder on a
    // local server of that CA (stubs/servers), and one seal picture. The intermediate is trusted meanwhile.
    public sealed class SealDevice : IDisposable
    {
        /// <summary>
        /// The common name the verifier must report for every signature made with this device.
        /// </summary>
        public const string CN = "TalmeVio Seal Keeper";
        public string Folder { get; }
        /// <summary>
        /// The intermediate's trust file; Dispose deletes it together with the device folder.
        /// </summary>
        readonly string trusted;

        public SealDevice()
        {
            TestEnvironment env = TestEnvironment.Instance;
            Folder = Path.Combine(env.Root, "devices", "TV0003SEAL");
            trusted = Path.Combine(env.Root, "trust", "seal-ca.pem");
            // All of the generated material is built in the seal-device work folder; only the
            // finished files are copied into devices and trust.
            string work = Path.Combine(env.Root, "seal-device"), script = Path.Combine(work, "make.sh");
            Directory.CreateDirectory(Path.Combine(work, "seals"));
            // Stored as seals/1.png and later copied with the device, this 60x60 picture is what
            // the image assertions look for.
            File.WriteAllBytes(Path.Combine(work, "seals", "1.png"), PDFSignTests.SealPicture());
            // The o helper runs openssl and shows its output only on failure. The server port is
            // known only after ca.sh starts, so leaf.cnf is written at that point to put the CRL
            // and OCSP URLs on that port. The leaf is then marked valid with that CA, and the p12
            // carries the chain under PIN 123456.
            File.WriteAllText(script, @"set -euo pipefail
root=$1 ca_sh=$2 owner=$3; cd ""$root/seal-device""
o() { local e; e=$(openssl ""$@"" 2>&1) || { echo ""$e"" >&2; return 1; }; }
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca.key
o req -new -config ""$root/ca/ext.cnf"" -key ca.key -subj '/C=CN/O=WELTANO Seal/CN=WELTANO Seal CA' -out ca.csr
o x509 -req -in ca.csr -CA ""$root/ca/ca.pem"" -CAkey ""$root/ca/ca.key"" -set_serial 3001 -days 1825 -sha256 \
    -extfile ""$root/ca/ext.cnf"" -extensions ca -out ca.pem
bash ""$ca_sh"" init srv ca.pem ca.key >/dev/null
port=$(bash ""$ca_sh"" start srv 0 ""$owner"")
printf '[leaf]\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\ncrlDistributionPoints=URI:http://127.0.0.1:%s/crl\nauthorityInfoAccess=OCSP;URI:http://127.0.0.1:%s/ocsp\n' $port $port > leaf.cnf
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out seal.key
o req -new -config ""$root/ca/ext.cnf"" -key seal.key -subj '/C=CN/O=TalmeVio Test/CN=TalmeVio Seal Keeper' -out seal.csr
o x509 -req -in seal.csr -CA ca.pem -CAkey ca.key -set_serial 3002 -days 1825 -sha256 -extfile leaf.cnf -extensions leaf -out seal.pem
bash ""$ca_sh"" valid srv seal.pem
cat ca.pem ""$root/ca/ca.pem"" > chain.pem
o pkcs12 -export -inkey seal.key -in seal.pem -certfile chain.pem -name seal -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES \
    -macalg sha1 -passout pass:123456 -out seal.p12
printf 'type=5\npin=123456\nretries=6\nlabel=TalmeVio seal key\n' > device.ini
mkdir -p ""$root/devices/TV0003SEAL""; cp -r seal.p12 device.ini seals ""$root/devices/TV0003SEAL/""
cp ca.pem ""$root/trust/seal-ca.pem""
");
            // Arguments follow the script's order: root, the ca.sh path, and this process's id as
            // the owner passed to ca.sh start.
            TestEnvironment.Run("bash", $"\"{script}\" \"{env.Root}\" \"{Path.Combine(env.ProjectDir, "stubs", "servers", "ca.sh")}\" {Process.GetCurrentProcess().Id}");
        }

        public void Dispose()
        {
            // Deleting the device folder recursively takes the certificate and pictures out of the
            // device list for later tests.
            Directory.Delete(Folder, true);
            File.Delete(trusted);
        }
    }

    // Issue 11: PDFAutoSign seals with the picture of the device that holds the certificate it selects.
    [Collection("SealDevice")]
    public class PDFAutoSignTests
    {
        /// <summary>
        /// PathError and ImageError are the exact result codes the tests expect when the source is
        /// missing or the picture is missing.
        /// </summary>
        const long Succeeded = PDFSignTests.Succeeded, Failed = PDFSignTests.Failed, PathError = 0x80066603, ImageError = 0x8006660C;
        readonly SealDevice device;

        public PDFAutoSignTests(SealDevice device)
        {
            this.device = device;
        }

        static SignatureVerifier Verified(string pdf)
        {
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(pdf, "");
            // Signature 1 must verify with result 1, and its signer must be the seal device's
            // certificate.
            Assert.True(1 == verifier.VerifySignatureByNum(1, 3), verifier.GetErrorMsg());
            Assert.Equal(SealDevice.CN, verifier.GetSignName());
            return verifier;
        }

        [Fact]
        public void AutoSignPositionSealsWithTheDevicePicture()
        {
            var auto = new PDFAutoSign();
            // Before AutoSignInitialize and any parameters, the call fails with a message about a
            // missing SetSignParameter2 call.
            Assert.Equal(Failed, auto.AutoSignPosition(0, 1, 100, 100, 120, 120));
            Assert.Equal("(WELTANO)Please Call SetSignParameter2 Method First", auto.GetErrorMsg());

            string dest = PDFSignTests.Temp("auto.pdf");
            Assert.Equal(Succeeded, auto.AutoSignInitialize());
            auto.SetSignParameter("sha256", "", dest, 1, true);
            // An empty source path gives PathError, not the generic failure.
            Assert.Equal(PathError, auto.AutoSignPosition(0, 1, 100, 100, 120, 120));
            Assert.Equal("(WELTANO)No Source File", auto.GetErrorMsg());

            auto.SetSignParameter("sha256", PDFSignTests.Pdf(null), dest, 1, true);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A culture whose dates use periods, so the field-name check below would catch a
            // date-made name.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // dates with periods
            try
            {
                Assert.Equal(Succeeded, auto.AutoSignPosition(0, 1, 100, 100, 120, 120));
            }
            finally
            {
                // Restored in finally, so a failing sign does not leave other tests in the thread
                // on de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            PDFSignTests.AssertValidByPdfsig(dest, 1);
            string text = File.ReadAllText(dest, System.Text.Encoding.ASCII);
            // 842 minus y 100 minus height 120 gives 622; adding 120 to each corner gives 220 and
            // 742.
            Assert.Matches(@"/Rect\s*\[\s*100\s+622\s+220\s+742\s*\]", text);
            // Either key order in the image dictionary is accepted; the width of 60 matches the
            // device's 60x60 picture.
            Assert.Matches(@"/Subtype\s*/Image[^>]*/Width 60\b|/Width 60\b[^>]*/Subtype\s*/Image", text);   // the device's picture
            SignatureVerifier verifier = Verified(dest);
            Assert.DoesNotContain(".", verifier.GetSignFieldName(1));   // a period is a level of the field hierarchy
            // SetSignParameter sets no TSA, and no revocation info is added on this path.
            Assert.False(verifier.hasTimestamp());
            Assert.False(verifier.hasRevokeInfo());
        }

        [Fact]
        public void AutoSignFieldWithTimeStampAndRevocationInfo()
        {
            var auto = new PDFAutoSign();
            string dest = PDFSignTests.Temp("autofield.pdf");
            // The TSA URL points at the revocation test server that reports a good status; the
            // time stamp's digest is sha256.
            auto.SetSignParameter2("sha256", PDFSignTests.Pdf("Approver"), dest, true, RevocationEnvironment.Instance.Good + "/tsa", "", "", "sha256");
            // An unknown field name fails with the generic code, and the message names the field.
            Assert.Equal(Failed, auto.AutoSignField(0, "Nope"));
            Assert.Contains("Nope Not Found", auto.GetErrorMsg());

            Assert.Equal(Succeeded, auto.AutoSignField(0, "Approver"));
            Assert.Contains("Signature Field Name: Approver", PDFSignTests.AssertValidByPdfsig(dest, 1));
            SignatureVerifier verifier = Verified(dest);
            Assert.True(verifier.hasTimestamp());
            Assert.True(verifier.hasRevokeInfo());
            // Revocation status 1 is what the good server's certificate status gives here.
            Assert.Equal(1, verifier.GetRevokeStatus());
        }

        [Fact]
        public void DeviceWithoutASealPictureIsAnImageError()
        {
            string seals = Path.Combine(device.Folder, "seals"), away = seals + ".away";
            // The seal folder is moved away, not deleted, so it can be put back.
            Directory.Move(seals, away);
            try
            {
                var auto = new PDFAutoSign();
                string dest = PDFSignTests.Temp("noimage.pdf");
                auto.SetSignParameter("sha256", PDFSignTests.Pdf(null), dest, 1, true);
                Assert.Equal(ImageError, auto.AutoSignPosition(0, 1, 100, 100, 120, 120));
                Assert.Equal("(WELTANO)Failed To Get Image From Device By Certificate", auto.GetErrorMsg());
                // On an image failure no destination file is left behind.
                Assert.False(File.Exists(dest));
            }
            finally
            {
                // Restored in finally, so the other tests in the collection still find the
                // picture.
                Directory.Move(away, seals);
            }
        }
    }
}
