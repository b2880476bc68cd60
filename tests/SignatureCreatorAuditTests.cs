/*
 * Drives SignatureCreator as a COM client would. It encrypts a two-page PDF with iTextSharp,
 * stamps a red 40 x 40 PNG over every page through addImageFromBase64Ex using the user password,
 * then has poppler's pdfimages, opened with that password, list one image per page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TalmeVio.Tests
{
    // Audit of SignatureCreator: jobs run as a COM client runs them that failed before their mends.
    public class SignatureCreatorAuditTests
    {
        static readonly TestEnvironment env = TestEnvironment.Instance;

        // An encrypted PDF is stamped on every page of the range when its password is given.
        [Fact]
        public void AddImageFromBase64ExStampsAnEncryptedPdf()
        {
            var reader = new iTextSharp.text.pdf.PdfReader(SignatureCreatorTests.Pdf(0, false, "One", "Two"));
            var encrypted = new MemoryStream();
            var stamper = new iTextSharp.text.pdf.PdfStamper(reader, encrypted);
            // Permissions are 0 and the encryption is 128-bit standard. Opening the file needs the
            // user password "user" or the owner password "owner".
            stamper.SetEncryption(Encoding.ASCII.GetBytes("user"), Encoding.ASCII.GetBytes("owner"), 0, iTextSharp.text.pdf.PdfWriter.STANDARD_ENCRYPTION_128);
            stamper.Close();
            string png;
            using (var bmp = new Bitmap(40, 40))
            using (var ms = new MemoryStream())
            {
                // The picture is filled red so it is a real, non-empty image.
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                bmp.Save(ms, ImageFormat.Png);
                png = Convert.ToBase64String(ms.ToArray());
            }
            var sc = new SignatureCreator();
            // Start page 1 with end page 0 reaches the last page, as StampAnImageWithoutSigning
            // also shows. The picture goes at (100, 100), size 40 x 40.
            string stamped = sc.addImageFromBase64Ex(Convert.ToBase64String(encrypted.ToArray()), png, 1, 0, 100, 100, 40, 40, "user");
            // A null result means failure, and the creator's error text becomes the assertion
            // message.
            Assert.True(stamped != null, sc.GetErrorMsg());
            string file = Path.Combine(env.Root, Guid.NewGuid().ToString("N") + "-stamped.pdf");
            File.WriteAllBytes(file, Convert.FromBase64String(stamped));
            string list = TestEnvironment.Run("pdfimages", "-upw user -list \"" + file + "\"");
            // Counts rows of the -list table that start with a page number and an image number
            // followed by type "image". Two pages give two rows.
            Assert.Equal(2, Regex.Matches(list, @"^\s*\d+\s+\d+\s+image", RegexOptions.Multiline).Count);
        }
    }
}
