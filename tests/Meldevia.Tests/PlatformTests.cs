using System.Net;
using System.Net.Http;
using Xunit;

namespace Meldevia.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void FeatureFlagsAnswerWhichTogglesAreActive()
        {
            var response = TestProgram.Send(HttpMethod.Post, "api/meldevia/flags", "bob@contoso.com", "[\"Flag1\",\"Flag2\"]");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("[{\"Name\":\"Flag1\",\"IsActive\":true},{\"Name\":\"Flag2\",\"IsActive\":false}]", response.Read());
        }

        [Fact]
        public void CallsWithoutUserAreRefusedUnlessTheTokenCheckIsDisabled()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/all").StatusCode);
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob").StatusCode);
        }

        [Fact]
        public void TestEndpointsSleepAndFail()
        {
            Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Get, "api/meldevia/test/slow/0", "bob@contoso.com").StatusCode);
            var error = TestProgram.Send(HttpMethod.Post, "api/meldevia/test/error", "bob@contoso.com", "{}");
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Contains("DivideByZeroException", error.Read());
        }
    }
}
