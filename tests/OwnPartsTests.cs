using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.graphics.image;
using Xunit;

namespace TalmeVio.Tests
{
    // The own parts that jobs rest on: the merge-seal JSON, the seal picture's hash, the signed-data transform.
    public class OwnPartsTests
    {
        static readonly string Lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libweltano.so");

        // Sets a SealSign registry value (Mono keeps the registry for the whole machine) for the length of a test.
        static void WithSealSignValue(string name, string value, Action test)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELTANO\SealSign"))
            {
                object old = key.GetValue(name);
                key.SetValue(name, value);
                try { test(); }
                finally
                {
                    if (old == null) key.DeleteValue(name, false);
                    else key.SetValue(name, old);
                }
            }
        }

        static string MergeInfo(string signValue, string byteRange) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"version\":1,\"type\":1,\"certEncode\":\"MIIB\",\"signValue\":\"" + signValue + "\",\"signDate\":0," +
            "\"byteRange\":[" + byteRange + "],\"seals\":[{\"fieldName\":\"f\",\"page\":1,\"posX\":1,\"posY\":2}]}"));

        [Fact]
        public void MergeSealInfoIsReadByItsWireNames()
        {
            var creator = new SignatureCreator();
            // certEncode and signValue are read, then a byte range that is not four numbers is refused.
            Assert.False(creator.AddMergeSealIncrementInfo("x", false, "", MergeInfo("AAAA", "0,1,2")));
            Assert.EndsWith("(4)", creator.GetErrorMsg());
            Assert.False(creator.AddMergeSealIncrementInfo("x", false, "", MergeInfo("", "0,1,2,3")));
            Assert.EndsWith("(3)", creator.GetErrorMsg());
        }

        [Fact]
        public void SealPictureHashIsTheSameFromThePdfImageAndFromTheImageUtility() => WithSealSignValue("ImageCVProcessPath", Lib, () =>
        {
            byte[] png;
            using (var bmp = new Bitmap(5, 3, PixelFormat.Format32bppArgb))
            {
                for (int x = 0; x < 5; x++)
                    for (int y = 0; y < 3; y++)
                        bmp.SetPixel(x, y, Color.FromArgb(x == 0 ? 0 : 200, 40 * x, 90 * y, 7));
                var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            PDImageXObject image = PDImageXObject.createFromByteArray(new PDDocument(), png, "seal");

            string hash = SignatureCreator.getPDImageXObjectImageHash(image, Convert.ToBase64String(png));

            // One hash: the picture's pixels hashed here equal those the image utility hashed.
            Assert.Matches("^[0-9a-f]{64}$", hash);
        });

        static bool Transform(byte[] data, out byte[] standard)
        {
            Type t = typeof(SignatureCreator).Assembly.GetType("TalmeVio.SignedDataTransform");
            object transform = t.GetMethod("Get").Invoke(null, null);
            IntPtr p = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            var args = new object[] { p, data.Length, IntPtr.Zero, 0 };
            bool ok = (bool)t.GetMethod("DoWeltanoSignedDataTransformToStandardSignedData").Invoke(transform, args);
            Marshal.FreeHGlobal(p);
            standard = null;
            if (ok)
            {
                standard = new byte[(int)args[3]];
                Marshal.Copy((IntPtr)args[2], standard, 0, standard.Length);
                t.GetMethod("DoWeltanoSignedDataTransformFreeMemory").Invoke(transform, new object[] { args[2] });
            }
            return ok;
        }

        [Fact]
        public void SignedDataTransformTurnsBerIntoDer() => WithSealSignValue("SignedDataTransformPath", Lib, () =>
        {
            TestEnvironment env = TestEnvironment.Instance;
            string dir = Path.Combine(env.Root, "transform");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "data.txt"), "signed text");
            // -stream writes indefinite lengths (BER).
            TestEnvironment.Run("openssl", "cms -sign -nodetach -binary -stream -outform DER -in \"" + Path.Combine(dir, "data.txt") +
                "\" -signer \"" + env.RsaCert + "\" -inkey \"" + env.RsaKey + "\" -out \"" + Path.Combine(dir, "ber.p7") + "\"");
            byte[] ber = File.ReadAllBytes(Path.Combine(dir, "ber.p7"));
            Assert.Equal(0x80, ber[1]);

            Assert.True(Transform(ber, out byte[] der));
            File.WriteAllBytes(Path.Combine(dir, "der.p7"), der);
            Assert.NotEqual(0x80, der[1]);
            Assert.DoesNotContain("l=inf", TestEnvironment.Run("openssl", "asn1parse -inform DER -in \"" + Path.Combine(dir, "der.p7") + "\""));
            TestEnvironment.Run("openssl", "cms -verify -binary -inform DER -in \"" + Path.Combine(dir, "der.p7") + "\" -CAfile \"" +
                env.CaCert + "\" -out /dev/null");

            Assert.False(Transform(Encoding.ASCII.GetBytes("no signed data"), out der));
        });
    }
}
