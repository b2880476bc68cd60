using System;
using System.Text;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using Xunit;

namespace TalmeVio.Tests
{
    public class PdfboxStubTests
    {
        // Adds a signature, lets the append-mode save reserve /Contents, and puts cms into it.
        private static byte[] Sign(byte[] pdf, byte[] cms, out int[] range)
        {
            PDDocument doc = pdf == null ? new PDDocument() : PDDocument.load(pdf, "");
            if (pdf == null) doc.addPage(new PDPage());
            var sig = new PDSignature();
            sig.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);
            sig.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);
            doc.addSignature(sig, new SignatureOptions());
            var output = new java.io.ByteArrayOutputStream();
            ExternalSigningSupport ext = doc.saveIncrementalForExternalSigning(output);
            ext.setSignature(cms);
            doc.close();
            byte[] signedPdf = output.toByteArray();
            java.util.List fields = PDDocument.load(signedPdf, "").getSignatureFields();
            range = ((org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField)fields.get(fields.size() - 1)).getSignature().getByteRange();
            return signedPdf;
        }

        [Fact]
        public void SecondIncrementalSignatureKeepsTheFirstRevisionAndItsByteRange()
        {
            byte[] first = Sign(null, new byte[] { 0x30, 0x82, 0x01, 0x02 }, out int[] r1);
            byte[] second = Sign(first, new byte[] { 0x30, 0x82, 0x03, 0x04 }, out int[] r2);

            // The first signature covers all of its revision but its /Contents hole, which holds the CMS in hex.
            Assert.Equal(0, r1[0]);
            Assert.Equal(first.Length, r1[2] + r1[3]);
            Assert.StartsWith("<30820102", Encoding.ASCII.GetString(first, r1[1], 9));
            // The second save only appends: the first revision stays byte for byte, and the new range covers the whole file.
            Assert.Equal(first, new ArraySegment<byte>(second, 0, first.Length));
            Assert.Equal(second.Length, r2[2] + r2[3]);
            Assert.True(r2[1] > first.Length);
            Assert.Equal(2, PDDocument.load(second, "").getSignatureFields().size());
        }
    }
}
