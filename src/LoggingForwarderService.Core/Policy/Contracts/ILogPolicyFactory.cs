/*
 * Contract that looks up a log policy by its name.
 */
namespace Evvovik.LoggingForwarderService.Policy
{
    public interface ILogPolicyFactory
    {
        ILogPolicy Get(string name);
    }
}
