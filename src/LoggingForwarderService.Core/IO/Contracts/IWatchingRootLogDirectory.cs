/*
 * Disposable contract for a watched root directory. It lists its child directories, gets or
 * creates one by name, and publishes size changes and errors as observables.
 */
using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService.IO
{
    public interface IWatchingRootLogDirectory : IDisposable
    {
        string DirectoryPath { get; }
        IObservable<WatchingRootLogDirectoryError> Errors { get; }
        IObservable<IWatchingLogDirectory> SizeChanged { get; }

        ICollection<IWatchingLogDirectory> GetDirectories();
        IWatchingLogDirectory GetOrCreateDirectory(string dirName);
    }
}
