using Xunit;

namespace TalmeVio.Tests
{
    public class ErrorMessageTests
    {
    }
}
