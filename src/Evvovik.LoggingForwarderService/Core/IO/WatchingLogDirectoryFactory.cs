/*
 * Builds watching log directories and root directories that share one logger, file system,
 * threading utility and file search pattern. Create gives every directory its own new
 * BlockingCollection, so each directory has a separate queue and consumer task. CreateRoot passes
 * this factory to the root, so the subdirectories it discovers are created with the same settings.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Evvovik.IO;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService.IO
{
    public class WatchingLogDirectoryFactory : IWatchingLogDirectoryFactory
    {
        private readonly ILogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IThreadingUtility _threadingUtility;
        private readonly string _fileSearchPattern;

        public WatchingLogDirectoryFactory(ILogger logger,
                                           IFileSystem fileSystem,
                                           IThreadingUtility threadingUtility,
                                           string fileSearchPattern)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (threadingUtility == null) throw new ArgumentNullException(nameof(threadingUtility));

            _logger = logger;
            _fileSystem = fileSystem;
            _threadingUtility = threadingUtility;
            _fileSearchPattern = fileSearchPattern;
        }


        public IWatchingLogDirectory Create(string dirPath)
        {
            if (dirPath == null) throw new ArgumentNullException(nameof(dirPath));

            // A new collection for each call keeps one directory's queued events from being
            // processed by another directory's consumer.
            return new WatchingLogDirectory(_logger, _fileSystem, _threadingUtility, () => new BlockingCollection<Action>(), dirPath, _fileSearchPattern);
        }


        public IWatchingRootLogDirectory CreateRoot(string dirPath)
        {
            if (dirPath == null) throw new ArgumentNullException(nameof(dirPath));

            // Passing this factory lets the root call Create for each subdirectory it finds.
            return new WatchingRootLogDirectory(_logger, this, _fileSystem, dirPath);
        }
    }
}
