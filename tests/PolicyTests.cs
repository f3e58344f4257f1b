/*
 * Checks the two policies on their own, without a manager. For the minimum-level policy it checks
 * the verdict, status code and message for each kind of X-LFS-LogLevel header. For the back-off
 * policy it checks how the delay grows with each recorded error and returns to its start on Reset.
 */
using System;
using System.Net;
using Evvovik.LoggingForwarderService.Policy;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class PolicyTests
    {
        [Theory]
        [InlineData("Information", true, HttpStatusCode.OK, null)]
        [InlineData("Debug", false, HttpStatusCode.OK, "The log level Debug found in X-LFS-LogLevel header is not high enough.")]
        [InlineData(null, false, HttpStatusCode.BadRequest, "X-LFS-LogLevel header is missing.")]
        [InlineData("Verbose", false, HttpStatusCode.BadRequest, "Log level Verbose found in X-LFS-LogLevel header is not a valid value.")]
        [InlineData("None", false, HttpStatusCode.BadRequest, "Log level None found in X-LFS-LogLevel header is not a valid value.")]
        public void MinimumLogLevelLogPolicy_Check(string level, bool successful, HttpStatusCode statusCode, string message)
        {
            // With a minimum of Information, a lower level is refused with OK. A missing header,
            // or a name that is not a usable LogLevel (None included), gives BadRequest.
            var result = new MinimumLogLevelLogPolicy(LogLevel.Information).Check(TestServices.Entry("x", level));

            Assert.Equal(successful, result.Successful);
            Assert.Equal(statusCode, result.StatusCode);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public void BackOffLogSenderPolicy_GrowsWithConsecutiveErrorsUpToItsCeiling_UntilReset()
        {
            var policy = new BackOffLogSenderPolicy(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));

            // The delay starts at the 1 s initial value and doubles with each further error.
            Assert.Equal(TimeSpan.FromSeconds(1), policy.RecordError());
            Assert.Equal(TimeSpan.FromSeconds(2), policy.RecordError());
            Assert.Equal(TimeSpan.FromSeconds(4), policy.RecordError());
            // Doubling would give 8 s here, but the delay stops at the 5 s ceiling.
            Assert.Equal(TimeSpan.FromSeconds(5), policy.RecordError());

            policy.Reset();
            Assert.Equal(TimeSpan.FromSeconds(1), policy.RecordError());
        }
    }
}
