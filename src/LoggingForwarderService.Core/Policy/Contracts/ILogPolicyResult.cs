/*
 * Contract for a policy check outcome: a success flag, a message and an HTTP status code.
 */
using System.Net;

namespace Evvovik.LoggingForwarderService.Policy
{
    public interface ILogPolicyResult
    {
        bool Successful { get; }
        string Message { get; }
        HttpStatusCode StatusCode { get; }
    }
}
