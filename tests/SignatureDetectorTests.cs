/*
 * Checks that a PDF sealed by UtilToolTests.SealedPdf gives the same signature-field report in
 * three ways: from SignatureDetector reading the path, from SignatureDetector reading the bytes,
 * and from SignatureVerifier. It also checks that an unsigned PDF reports no fields, and that a
 * missing file or bytes that are no PDF give error code -1. The page size and seal box set in the
 * UtilToolTests helpers fix the expected numbers here.
 */
using System;
using System.IO;
using Xunit;

namespace TalmeVio.Tests
{
    public class SignatureDetectorTests
    {
        [Fact]
        public void FieldInfoOfASignedFileFromPathBytesAndVerifier()
        {
            string signed = UtilToolTests.SealedPdf("detect1");
            SignatureDetector detector = new SignatureDetector();
            foreach (ISignatureFieldInfo info in new[] {
                detector.GetSignatureFieldInfo(signed, ""),
                detector.GetSignatureFieldInfoFromBinary(File.ReadAllBytes(signed), ""),
                VerifierInfo(signed) })
            {
                Assert.Equal(0, info.ErrorCode);
                Assert.Equal(1, info.GetSignFieldCount());
                Assert.Equal(VerifierName(signed), info.GetSignFieldName(1));
                // Page 1 was sealed, yet the field reports page 0, so the number counts from zero.
                Assert.Equal(0, info.GetSignFieldPageNum(1));
                // SealedPdf puts an 80×80 seal 100 points down from the top of an 842-point-high
                // page. The expected Y, counted from the page bottom, is therefore 842 - 100 - 80
                // = 662, while X stays at 100.
                Assert.Equal(new[] { 100f, 842f - 100 - 80, 80f, 80f }, new[] { info.GetXPosition(1), info.GetYPosition(1), info.GetWidth(1), info.GetHeight(1) });
                int[] range = info.GetByteRange(1);
                Assert.Equal(4, range.Length);
                // The second byte range runs to the end of the file, so its offset plus its length
                // equals the file size.
                Assert.Equal(new FileInfo(signed).Length, range[2] + range[3]);
            }
        }

        static string VerifierName(string path)
        {
            SignatureVerifier verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(path, "");
            return verifier.GetSignFieldName(1);
        }

        static ISignatureFieldInfo VerifierInfo(string path)
        {
            SignatureVerifier verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(path, "");
            return verifier.GetSignatureFieldInfo();
        }

        [Fact]
        public void UnsignedFileHasNoFieldsAndAMissingFileFails()
        {
            SignatureDetector detector = new SignatureDetector();
            ISignatureFieldInfo unsigned = detector.GetSignatureFieldInfo(UtilToolTests.BlankPdf(), "");
            Assert.Equal(0, unsigned.ErrorCode);
            Assert.Equal(0, unsigned.GetSignFieldCount());

            // TempFile only makes a name and creates nothing, so this path does not exist.
            Assert.Equal(-1, detector.GetSignatureFieldInfo(UtilToolTests.TempFile(".pdf"), "").ErrorCode);
            Assert.Equal(-1, detector.GetSignatureFieldInfoFromBinary(new byte[] { 1, 2, 3 }, "").ErrorCode);
        }
    }
}
