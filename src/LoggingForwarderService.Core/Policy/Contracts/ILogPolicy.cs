/*
 * Contract for a named policy that checks a log entry and returns a result.
 */
namespace Evvovik.LoggingForwarderService.Policy
{
    public interface ILogPolicy
    {
        string Name { get; }

        ILogPolicyResult Check(ILogEntry log);
    }
}
