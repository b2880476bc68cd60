using System;
using System.Reflection;
using Xunit;

namespace TalmeVio.Tests
{
    // stubs/native part 1: errors, certificates, devices, selection, hashing, signed-data creation.
    public class NativeSigningTests
    {
        static string ErrorMsg(int code)
        {
            Type t = typeof(IUtilTool).Assembly.GetType("TalmeVio.FormatErrorMsg");
            return (string)t.GetMethod("ErrorMsg", new[] { typeof(int) }).Invoke(null, new object[] { code });
        }

        [Fact]
        public void ErrorMsgReadsTheNativeText()
        {
            Assert.Equal("(WELTANO)the document digest does not match the signature", ErrorMsg(-43));
            Assert.Equal("(WELTANO)调用接口异常(-9999)", ErrorMsg(-9999));
        }
    }
}
