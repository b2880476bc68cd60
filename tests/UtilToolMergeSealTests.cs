using System;
using Xunit;

namespace TalmeVio.Tests
{
    // UtilTool.AppendMergeSealSerializableInfo on a document given in Base64: info that is no merge-seal info is
    // reported (the info of a signer applied through the path variant is in MultiPageSealTests).
    public class UtilToolMergeSealTests
    {
        [Fact]
        public void BadMergeSealInfoIsReported()
        {
            var util = new UtilTool();
            string source = Convert.ToBase64String(SignatureCreatorTests.Pdf(0, false, "one", "two"));
            Assert.Equal("", util.AppendMergeSealSerializableInfo(source, false, "not merge info"));
            Assert.Equal("(WELTANO)合并签章信息格式不正确", util.GetErrorMsg());
        }
    }
}
