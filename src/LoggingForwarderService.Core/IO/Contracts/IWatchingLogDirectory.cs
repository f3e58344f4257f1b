/*
 * Disposable contract for a watched log directory. It exposes its name, path and size, publishes
 * size changes and errors as observables, lists its files, and deletes a file, returning a wait
 * handle.
 */
using System;
using System.Collections.Generic;
using Thinktecture.IO;
using Thinktecture.Threading;

namespace Evvovik.LoggingForwarderService.IO
{
    public interface IWatchingLogDirectory : IDisposable
    {
        string DirectoryName { get; }
        string DirectoryPath { get; }
        long Size { get; }
        IObservable<IWatchingLogDirectory> SizeChanged { get; }
        IObservable<WatchingLogDirectoryError> Errors { get; }

        IList<IFileInfo> GetFiles();
        IWaitHandle DeleteFile(string fileName);
    }
}
