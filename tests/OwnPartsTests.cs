using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.graphics.image;
using Xunit;

namespace TalmeVio.Tests
{
    // The own parts that jobs rest on: the seal picture's hash, the same for the creator and the verifier.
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

        [Fact]
        public void SealPictureHashIsTheSameForTheCreatorAndForTheVerifier() => WithSealSignValue("ImageCVProcessPath", Lib, () =>
        {
            byte[] png;
            using (var bmp = new Bitmap(50, 30, PixelFormat.Format32bppArgb))
            {
                for (int x = 0; x < 50; x++)
                    for (int y = 0; y < 30; y++)
                        bmp.SetPixel(x, y, Color.FromArgb(x < 5 ? 0 : 200, 5 * x, 8 * y, 7));
                var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            string seal = Convert.ToBase64String(png);

            // The creator's hash: one text, so the pixels hashed here equal those the image utility hashed.
            string hash = SignatureCreator.getPDImageXObjectImageHash(PDImageXObject.createFromByteArray(new PDDocument(), png, "seal"), seal);
            Assert.Matches("^[0-9a-f]{64}$", hash);

            // The verifier's: the picture of the field in the sealed and reloaded document.
            var creator = new SignatureCreator();
            Assert.True(creator.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(TestEnvironment.Instance.RsaCert)), "SHA-256", TestEnvironment.Pin));
            creator.SetSignPDFBytes(SignatureCreatorTests.Pdf(0, false, "A page to seal"), "");
            Assert.Equal(0, creator.SealPosition("", 1, 100, 100, 50, 30, "Seal1", seal));
            java.util.List fields = PDDocument.load(creator.GetLastSignBytes(), "").getSignatureFields();
            MethodInfo verifierHash = typeof(SignatureCreator).Assembly.GetType("TalmeVio.Utils").GetMethod("GetSignFieldImageHash");
            Assert.Equal(hash, verifierHash.Invoke(null, new object[] { fields.get(fields.size() - 1) }));
        });
    }
}
