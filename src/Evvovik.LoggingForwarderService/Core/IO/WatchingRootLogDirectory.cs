/*
 * Watches a root folder for its immediate subdirectories, keeps one watching log directory per
 * subdirectory name, and forwards every child's SizeChanged notifications through a single stream.
 * The constructor creates the root if it is missing, starts a watcher limited to directory names,
 * and then enumerates the existing subdirectories. All additions go through GetOrCreateDirectory,
 * so a name already in the map is not created again when both an event and the enumeration report
 * it. When a child is removed, renamed or fails, it is disposed along with its subscriptions. A
 * failed child is recreated if its folder still exists, and a failed root watcher is torn down and
 * rebuilt. Handlers here run directly on the callback threads, not through a queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Evvovik.IO;
using Thinktecture.IO;

namespace Evvovik.LoggingForwarderService.IO
{
    public class WatchingRootLogDirectory : IWatchingRootLogDirectory
    {
        private readonly ILogger _logger;
        private readonly IWatchingLogDirectoryFactory _directoryFactory;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Keyed by subdirectory name relative to DirectoryPath, not by full path.
        /// </summary>
        private readonly ConcurrentDictionary<string, IWatchingLogDirectory> _dirsByName;
        private IFileSystemWatcher _watcher;
        private readonly Subject<WatchingRootLogDirectoryError> _errorsSubject;
        private readonly Subject<IWatchingLogDirectory> _sizeChangedSubject;
        private bool _isDisposed;
        /// <summary>
        /// Guarded by a lock because it is changed from watcher callbacks and child error callbacks
        /// on different threads.
        /// </summary>
        private readonly Dictionary<IWatchingLogDirectory, List<IDisposable>> _subscriptionsByDir;
        /// <summary>
        /// Replaced each time CreateWatcher runs, including when the watcher is rebuilt after an
        /// error.
        /// </summary>
        private List<IDisposable> _subscriptions;

        public string DirectoryPath { get; }

        public IObservable<WatchingRootLogDirectoryError> Errors => _errorsSubject.AsObservable();

        public IObservable<IWatchingLogDirectory> SizeChanged => _sizeChangedSubject.AsObservable();

        public WatchingRootLogDirectory(ILogger logger, IWatchingLogDirectoryFactory directoryFactory, IFileSystem fileSystem, string directoryPath)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (directoryFactory == null) throw new ArgumentNullException(nameof(directoryFactory));
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (directoryPath == null) throw new ArgumentNullException(nameof(directoryPath));


            _logger = logger;
            _directoryFactory = directoryFactory;
            _fileSystem = fileSystem;
            this.DirectoryPath = directoryPath;

            _isDisposed = false;
            _subscriptionsByDir = new Dictionary<IWatchingLogDirectory, List<IDisposable>>();
            _errorsSubject = new Subject<WatchingRootLogDirectoryError>();
            _sizeChangedSubject = new Subject<IWatchingLogDirectory>();

            _dirsByName = new ConcurrentDictionary<string, IWatchingLogDirectory>();
            // The watcher starts before the existing directories are listed. A directory that
            // appears in between is reported by both, and GetOrAdd folds the two reports into one
            // entry.
            CreateWatcher(directoryPath);
            FindDirectories(directoryPath);
        }


        private void CreateWatcher(string directoryPath)
        {
            if (!_fileSystem.DirectoryExists(directoryPath))
            {
                _fileSystem.CreateDirectory(directoryPath);
            }

            _watcher = _fileSystem.GetWatcher(directoryPath);
            _watcher.IncludeSubdirectories = false;
            // Only creation, deletion and renaming of directories raise events here. File activity
            // inside them is handled by each child's own watcher.
            _watcher.NotifyFilter = NotifyFilters.DirectoryName;

            _subscriptions = new List<IDisposable>
            {
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Created += h, h => _watcher.Created -= h).Subscribe(OnDirectoryAdded),
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Deleted += h, h => _watcher.Deleted -= h).Subscribe(OnDirectoryDeleted),
                Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(h => _watcher.Renamed += h, h => _watcher.Renamed -= h).Subscribe(OnDirectoryRenamed),
                Observable.FromEventPattern<ErrorEventHandler, ErrorEventArgs>(h => _watcher.Error += h, h => _watcher.Error -= h).Subscribe(OnWatcherError)
            };

            _watcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// Reports the error and then, unless disposed, replaces the watcher and its subscriptions.
        /// Children already in the map are kept, and subdirectories are not enumerated again.
        /// </summary>
        private void OnWatcherError(EventPattern<ErrorEventArgs> pattern)
        {
            var exception = pattern.EventArgs.GetException();
            _logger.LogError(0, exception, "Log root directory watcher raised an error.");
            _errorsSubject.OnNext(new WatchingRootLogDirectoryError(exception));

            if (!_isDisposed)
            {
                _logger.LogInformation("Recreating watcher.");
                DisposeWatcher();
                CreateWatcher(this.DirectoryPath);
            }
        }


        /// <summary>
        /// OldName and Name are relative to the root, which matches the map keys. The child under
        /// the old name is disposed, and a fresh child under the new name reads its files again
        /// from scratch.
        /// </summary>
        private void OnDirectoryRenamed(EventPattern<RenamedEventArgs> eventPattern)
        {
            if (_dirsByName.TryRemove(eventPattern.EventArgs.OldName, out var oldDir))
            {
                Dispose(oldDir);
            }

            GetOrCreateDirectory(eventPattern.EventArgs.Name);
        }


        private void OnDirectoryDeleted(EventPattern<FileSystemEventArgs> eventPattern)
        {
            if (_dirsByName.TryRemove(eventPattern.EventArgs.Name, out var oldDir))
            {
                Dispose(oldDir);
            }
        }


        /// <summary>
        /// Unsubscribing first detaches the root from the child's streams before the child disposes
        /// its subjects.
        /// </summary>
        private void Dispose(IWatchingLogDirectory oldDir)
        {
            DisposeSubDirectorySubscriptions(oldDir);
            oldDir.Dispose();
        }


        /// <summary>
        /// The entry is removed inside the lock, and the subscriptions are disposed after the lock
        /// is released.
        /// </summary>
        private void DisposeSubDirectorySubscriptions(IWatchingLogDirectory dir)
        {
            List<IDisposable> subscriptions = null;
            lock (_subscriptionsByDir)
            {
                if (_subscriptionsByDir.TryGetValue(dir, out subscriptions))
                {
                    _subscriptionsByDir.Remove(dir);
                }
            }

            if (subscriptions != null)
            {
                foreach (var subscription in subscriptions)
                {
                    subscription.Dispose();
                }
            }
        }


        private void OnDirectoryAdded(EventPattern<FileSystemEventArgs> pattern)
        {
            GetOrCreateDirectory(pattern.EventArgs.Name);
        }


        private void FindDirectories(string directoryPath)
        {
            foreach (var dir in _fileSystem.GetDirectories(directoryPath))
            {
                // GetFileName reduces each listed path to its last segment, which is the key used
                // in the map.
                GetOrCreateDirectory(System.IO.Path.GetFileName(dir));
            }
        }


        /// <summary>
        /// Runs as the value factory of GetOrAdd. It subscribes to the child's streams and records
        /// the subscriptions so Dispose(IWatchingLogDirectory) can release them later.
        /// </summary>
        private IWatchingLogDirectory CreateWatchingLogDirectory(string dirPath)
        {
            var watchingDir = _directoryFactory.Create(dirPath);

            var subs = new List<IDisposable>
            {
                watchingDir.SizeChanged.Subscribe(dir => _sizeChangedSubject.OnNext(dir)),
                watchingDir.Errors.Subscribe(OnLogDirectoryError)
            };

            lock (_subscriptionsByDir)
            {
                _subscriptionsByDir.Add(watchingDir, subs);
            }

            _logger.LogInformation("Watching directory: {Directory}", dirPath);

            return watchingDir;
        }


        /// <summary>
        /// Called from the failing child's queue consumer. For example, if child "app1" reports an
        /// error, it is removed and disposed. Then, if the root is not disposed and
        /// DirectoryPath/app1 still exists, GetOrCreateDirectory("app1") builds a new child that
        /// rescans the folder.
        /// </summary>
        private void OnLogDirectoryError(WatchingLogDirectoryError args)
        {
            if (_dirsByName.TryRemove(args.Directory.DirectoryName, out var logDir))
            {
                Dispose(logDir);
            }

            if (!_isDisposed && _fileSystem.DirectoryExists(args.Directory.DirectoryPath))
            {
                _logger.LogError(0, args.Exception, "Recreating log directory: {DirectoryPath}", args.Directory.DirectoryPath);
                GetOrCreateDirectory(args.Directory.DirectoryName);
            }
        }


        public ICollection<IWatchingLogDirectory> GetDirectories()
        {
            this.CheckDisposed();

            // ConcurrentDictionary.Values returns a snapshot, so directories added or removed
            // later do not appear in it.
            return _dirsByName.Values;
        }


        /// <summary>
        /// Takes a name relative to DirectoryPath and throws after Dispose. A new child is created,
        /// and its folder made if needed, only when the name is not already present.
        /// </summary>
        public IWatchingLogDirectory GetOrCreateDirectory(string dirName)
        {
            if (dirName == null) throw new ArgumentNullException(nameof(dirName));

            this.CheckDisposed();

            return _dirsByName.GetOrAdd(dirName, name => CreateWatchingLogDirectory(System.IO.Path.Combine(this.DirectoryPath, name)));
        }


        private void CheckDisposed()
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(WatchingRootLogDirectory));
        }


        public void Dispose()
        {
            // The flag is set first so that error handlers running during teardown do not rebuild
            // the watcher or recreate children.
            _isDisposed = true;
            DisposeWatcher();
            _errorsSubject.Dispose();
            _sizeChangedSubject.Dispose();
            foreach (var item in _dirsByName.Values)
            {
                try
                {
                    // Each child is disposed on its own, so one failure is logged without stopping
                    // the disposal of the rest.
                    item.Dispose();
                }
                catch (Exception e)
                {
                    _logger.LogError(0, e, "Error during disposing of the logging directories.");
                }
            }
        }


        /// <summary>
        /// Failures while unsubscribing or disposing the watcher are logged rather than thrown, so
        /// the error handler can still go on to create a new watcher.
        /// </summary>
        private void DisposeWatcher()
        {
            try
            {
                foreach (var disposable in _subscriptions)
                {
                    disposable.Dispose();
                }

                _watcher.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError(0, e, "Error during disposing of the watcher");
            }
        }
    }

    /// <summary>
    /// Carries only the root watcher's exception. No directory is attached because the root itself
    /// failed.
    /// </summary>
    public class WatchingRootLogDirectoryError
    {
        public Exception Exception { get; }


        public WatchingRootLogDirectoryError(Exception exception)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));

            this.Exception = exception;
        }
    }
}
