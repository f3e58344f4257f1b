/*
 * Contract that builds a log collection from a per-API-key maximum log count.
 */
namespace Evvovik.LoggingForwarderService.Collections
{
    public interface IConcurrentLogCollectionFactory
    {
        IConcurrentLogCollection Create(int maxNumberOfLogsPerApiKey);
    }
}
