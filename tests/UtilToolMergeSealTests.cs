using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TalmeVio.Tests
{
    // UtilTool.AppendMergeSealSerializableInfo: the merge-seal info of a signer applied to a document given and
    // returned in Base64 (the path variant is in MultiPageSealTests).
    public class UtilToolMergeSealTests
    {
        static readonly TestEnvironment env = TestEnvironment.Instance;

        [Fact]
        public void MergeSealInfoIsAppliedToABase64DocumentAndABadInfoIsReported()
        {
            // The merge seal hashes seal pictures with the image utility named in the registry (libweltano.so here).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELTANO\SealSign"))
            {
                object old = key.GetValue("ImageCVProcessPath");
                key.SetValue("ImageCVProcessPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libweltano.so"));
                try
                {
                    byte[] pdf = SignatureCreatorTests.Pdf(0, false, "one", "two");
                    string source = Convert.ToBase64String(pdf);
                    var signer = new SignatureCreator();
                    Assert.True(signer.SetSignCert(UtilToolTests.B64(env.RsaCert), "sha256", TestEnvironment.Pin));
                    signer.SetSignPDFBytes(pdf, "");
                    Assert.True(signer.UseMergeSealModel(source, false), signer.GetErrorMsg());
                    Assert.Equal(0, signer.SealPosition(UtilToolTests.TempFile(".pdf"), 2, 100, 100, 90, 90, "",
                        Convert.ToBase64String(UtilToolTests.Png(60, 60, Color.Red))));

                    var util = new UtilTool();
                    string merged = util.AppendMergeSealSerializableInfo(source, false, signer.GetMergeSealIncrementInfo());
                    Assert.True(merged.Length > 0, util.GetErrorMsg());
                    string output = UtilToolTests.TempFile(".pdf");
                    File.WriteAllBytes(output, Convert.FromBase64String(merged));
                    Assert.Contains("Signature is Valid", TestEnvironment.Run("pdfsig", "\"" + output + "\""));
                    var verifier = new SignatureVerifier();
                    verifier.SetVerifyPDF(output, "");
                    Assert.Equal(1, verifier.GetSignaturesCount());
                    Assert.Equal(1, verifier.VerifyAllSignatures(2));

                    Assert.Equal("", util.AppendMergeSealSerializableInfo(source, false, "not merge info"));
                    Assert.Equal("(WELTANO)合并签章信息格式不正确", util.GetErrorMsg());
                }
                finally
                {
                    if (old == null) key.DeleteValue("ImageCVProcessPath", false);
                    else key.SetValue("ImageCVProcessPath", old);
                }
            }
        }
    }
}
