/*
 * Holds the outcome of a log policy check and is built only through its factories, because the
 * constructor is private. Success is one shared instance with OK. Skip refuses with a message but
 * still reports OK, and Error refuses with the given status code.
 */
using System.Net;

namespace Evvovik.LoggingForwarderService.Policy
{
    public class LogPolicyResult : ILogPolicyResult
    {
        public static ILogPolicyResult Success { get; } = new LogPolicyResult(true, null, HttpStatusCode.OK);

        public bool Successful { get; }
        public string Message { get; }
        public HttpStatusCode StatusCode { get; }

        private LogPolicyResult(bool successful, string message, HttpStatusCode statusCode)
        {
            Successful = successful;
            Message = message;
            StatusCode = statusCode;
        }

        public static ILogPolicyResult Skip(string message)
        {
            return new LogPolicyResult(false, message, HttpStatusCode.OK);
        }

        public static ILogPolicyResult Error(string message, HttpStatusCode statusCode)
        {
            return new LogPolicyResult(false, message, statusCode);
        }
    }
}
