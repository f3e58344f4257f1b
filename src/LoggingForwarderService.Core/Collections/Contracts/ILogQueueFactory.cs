/*
 * Contract that builds a log queue from recommended batch limits and a per-key cap.
 */
namespace Evvovik.LoggingForwarderService.Collections
{
    public interface ILogQueueFactory
    {
        ILogQueue Create(int recommendedPayloadSize, int recommendedLogCount, int maxNumberOfLogsPerApiKey);
    }
}
