/*
 * Contract that creates a watched directory or a watched root directory for a path.
 */
namespace Evvovik.LoggingForwarderService.IO
{
    public interface IWatchingLogDirectoryFactory
    {
        IWatchingLogDirectory Create(string dirPath);
        IWatchingRootLogDirectory CreateRoot(string dirPath);
    }
}
