/*
 * Tracks the files in one directory that match a search pattern, keeps a running total of their
 * sizes, and raises SizeChanged when that total moves and Errors when the watcher fails. The
 * constructor creates the directory if it is missing and starts a background consumer over a
 * blocking queue. It then subscribes to the watcher's Created, Deleted, Changed, Renamed and Error
 * events, takes a snapshot of the existing files, and only after that enables events. Every event
 * handler only enqueues an action, so watcher-driven updates to the file map and the total run one
 * at a time, in arrival order, on the single consumer task. Each tracked file carries a reset
 * event that RemoveFile sets, which lets a DeleteFile caller wait until the watcher has seen the
 * deletion.
 */
using System;
using System.IO;
using System.IO.Enumeration;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Evvovik.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Thinktecture.IO;
using Evvovik.Threading;
using System.Threading;
using System.Reactive;
using Thinktecture;
using Thinktecture.Threading;

namespace Evvovik.LoggingForwarderService.IO
{
    public class WatchingLogDirectory : IWatchingLogDirectory
    {
        private readonly ILogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IThreadingUtility _threadingUtility;
        private readonly string _fileSearchPattern;
        /// <summary>
        /// Maps each tracked file name to its last known size and its deletion event. ReadAllFiles
        /// builds it with an ordinal comparer, so names differing only in case are separate
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, LogFile> _filesByName;
        private readonly Subject<WatchingLogDirectory> _sizeChangedSubject;
        private readonly Subject<WatchingLogDirectoryError> _errorsSubject;
        private readonly List<IDisposable> _subscriptions;
        private readonly IFileSystemWatcher _watcher;
        private readonly IDirectoryInfo _dirInfo;
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Holds the work enqueued by the watcher handlers, which the task started in
        /// StartQueueExecution drains.
        /// </summary>
        private readonly BlockingCollection<Action> _watcherEventQueue;
        /// <summary>
        /// Sum of the sizes of all tracked files. Queued handlers change it through Interlocked;
        /// Size reads it directly.
        /// </summary>
        private long _size;

        public string DirectoryName
        {
            get { return _dirInfo.Name; }
        }


        public string DirectoryPath
        {
            get { return _dirInfo.FullName; }
        }


        public long Size
        {
            get { return _size; }
        }


        public IObservable<WatchingLogDirectoryError> Errors
        {
            get { return _errorsSubject.AsObservable(); }
        }


        public IObservable<IWatchingLogDirectory> SizeChanged
        {
            get { return _sizeChangedSubject.AsObservable(); }
        }


        public WatchingLogDirectory(ILogger logger,
                                    IFileSystem fileSystem,
                                    IThreadingUtility threadingUtility,
                                    Func<BlockingCollection<Action>> collectionFactory,
                                    string dirPath,
                                    string fileSearchPattern)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (threadingUtility == null) throw new ArgumentNullException(nameof(threadingUtility));
            if (dirPath == null) throw new ArgumentNullException(nameof(dirPath));

            _logger = logger;
            _fileSystem = fileSystem;
            _threadingUtility = threadingUtility;
            _fileSearchPattern = fileSearchPattern;
            _sizeChangedSubject = new Subject<WatchingLogDirectory>();
            _errorsSubject = new Subject<WatchingLogDirectoryError>();
            _cts = new CancellationTokenSource();
            // The queue has to exist before StartQueueExecution receives it and before any handler
            // can enqueue into it.
            _watcherEventQueue = collectionFactory.Invoke();
            StartQueueExecution(_watcherEventQueue, _cts.Token);
            _dirInfo = fileSystem.GetDirectoryInfo(dirPath);

            CreateDirectory(_dirInfo);
            _watcher = CreateWatcher(this.DirectoryPath, fileSearchPattern);
            _subscriptions = new List<IDisposable>
            {
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Created += h, h => _watcher.Created -= h).Subscribe(OnFileAdded),
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Deleted += h, h => _watcher.Deleted -= h).Subscribe(OnFileDeleted),
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Changed += h, h => _watcher.Changed -= h).Subscribe(OnFileChanged),
                Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(h => _watcher.Renamed += h, h => _watcher.Renamed -= h).Subscribe(OnFileRenamed),
                Observable.FromEventPattern<ErrorEventHandler, ErrorEventArgs>(h => _watcher.Error += h, h => _watcher.Error -= h).Subscribe(OnError)
            };

            // The snapshot is taken before EnableRaisingEvents, so the starting total and file map
            // are in place before any queued handler adjusts them.
            _filesByName = ReadAllFiles(_dirInfo, fileSearchPattern);
            _watcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// Starts one long-running consumer task. An exception from a single action is logged and
        /// the loop continues. Cancelling the token through Dispose ends the loop through
        /// OperationCanceledException, which is swallowed.
        /// </summary>
        private void StartQueueExecution(BlockingCollection<Action> watcherEventQueue, CancellationToken token)
        {
            _threadingUtility.StartTask(() =>
            {
                try
                {
                    // Blocks until an action is queued or the token is cancelled, and runs the
                    // actions one after another in the order they were added.
                    foreach (var action in watcherEventQueue.GetConsumingEnumerable(token))
                    {
                        try
                        {
                            action.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(0, ex, "Error during handling filesystem watcher event.");
                        }
                    }
                }
                catch (System.OperationCanceledException)
                {
                }
            }, token);
        }


        private IFileSystemWatcher CreateWatcher(string path, string fileSearchPattern)
        {
            var watcher = _fileSystem.GetWatcher(path, fileSearchPattern);
            watcher.IncludeSubdirectories = false;
            // Only file name and size changes raise events, so Changed fires when a log file grows
            // or shrinks, not when only its timestamps change.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
            return watcher;
        }


        private void OnError(EventPattern<ErrorEventArgs> pattern)
        {
            // The error is queued like the file events, so subscribers to Errors see it in order
            // with the size updates that came before it.
            _watcherEventQueue.Add(() =>
            {
                var exception = pattern.EventArgs.GetException();
                _logger.LogError(0, exception, "Log directory watcher raised an error. Path: {DirectoryPath}", this.DirectoryPath);
                _errorsSubject.OnNext(new WatchingLogDirectoryError(this, exception));
            });
        }


        private void OnFileRenamed(EventPattern<RenamedEventArgs> pattern)
        {
            _watcherEventQueue.Add(() =>
            {
                // The new name is counted only if it matches the search pattern, and
                // AddOrUpdateFile is skipped when it does not. The old name is always removed. For
                // example, with pattern "*.log", renaming a.log to a.tmp leaves sizeChanged false,
                // but RemoveFile("a.log") returns true, so the total drops by the size of a.log
                // and the event is raised.
                var sizeChanged = FileSystemName.MatchesSimpleExpression(_fileSearchPattern, pattern.EventArgs.Name) && AddOrUpdateFile(pattern.EventArgs.Name, pattern.EventArgs.FullPath);
                if (RemoveFile(pattern.EventArgs.OldName) || sizeChanged)
                {
                    RaiseSizeChanged();
                }
            });
        }


        private void OnFileDeleted(EventPattern<FileSystemEventArgs> pattern)
        {
            // The name is read here on the watcher's thread and captured by the queued action.
            var fileName = pattern.EventArgs.Name;
            _watcherEventQueue.Add(() =>
            {
                if (RemoveFile(fileName))
                {
                    RaiseSizeChanged();
                }
            });
        }


        private void OnFileAdded(EventPattern<FileSystemEventArgs> pattern)
        {
            var filePath = pattern.EventArgs.FullPath;

            _watcherEventQueue.Add(() =>
            {
                var f = _fileSystem.GetFileInfo(filePath);
                // TryAdd fails when the name is already tracked, for example after an earlier
                // Changed event added it, so the size is not counted twice. A zero-length file is
                // still tracked, but it raises nothing because the total does not change.
                if (f.Exists && _filesByName.TryAdd(f.Name, new LogFile(f.Length)) && (f.Length > 0))
                {
                    Interlocked.Add(ref _size, f.Length);
                    RaiseSizeChanged();
                }
            });
        }


        private void OnFileChanged(EventPattern<FileSystemEventArgs> pattern)
        {
            var args = pattern.EventArgs;

            _watcherEventQueue.Add(()
                                   =>
            {
                // A Changed event for a name that is not yet tracked adds it as a new file, which
                // reports a change.
                if (AddOrUpdateFile(args.Name, args.FullPath))
                {
                    RaiseSizeChanged();
                }
            });
        }


        private void RaiseSizeChanged()
        {
            _sizeChangedSubject.OnNext(this);
        }


        /// <summary>
        /// Subtracts the removed file's last known size from the total and sets its deletion event,
        /// which releases anyone waiting on the handle that DeleteFile returned. It returns false
        /// for an unknown name, so the caller raises no event.
        /// </summary>
        private bool RemoveFile(string name)
        {
            LogFile removedFile = null;
            if (_filesByName.TryRemove(name, out removedFile))
            {
                Interlocked.Add(ref _size, -removedFile.Size);
                removedFile.FileDeleted.Set();
                return true;
            }

            return false;
        }


        /// <summary>
        /// Reads the file's current length and either adds a new entry or applies the difference to
        /// the total. For example, if a file is tracked at 100 bytes and is now 150, sizeDiff is
        /// +50, the total rises by 50, and the method returns true. If the length is unchanged it
        /// returns false. A new entry always returns true, even at length 0.
        /// </summary>
        private bool AddOrUpdateFile(string name, string path)
        {
            var fileInfo = _fileSystem.GetFileInfo(path);

            bool sizeChanged = false;
            _filesByName.AddOrUpdate(name,
                delegate (string s)
                {
                    Interlocked.Add(ref _size, fileInfo.Length);
                    sizeChanged = true;
                    return new LogFile(fileInfo.Length);
                },
                delegate (string s, LogFile currentFile)
                {
                    var sizeDiff = fileInfo.Length - currentFile.Size;
                    Interlocked.Add(ref _size, sizeDiff);
                    sizeChanged = sizeDiff != 0;
                    // The replacement entry keeps the same deletion event, so a handle already
                    // handed out by DeleteFile is still set when the file is later removed.
                    return new LogFile(fileInfo.Length, currentFile.FileDeleted);
                });

            return sizeChanged;
        }


        private void CreateDirectory(IDirectoryInfo dirInfo)
        {
            if (dirInfo == null) throw new ArgumentNullException(nameof(dirInfo));

            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }
        }


        private ConcurrentDictionary<string, LogFile> ReadAllFiles(IDirectoryInfo dirInfo, string fileSearchPattern)
        {
            var result = new ConcurrentDictionary<string, LogFile>(StringComparer.Ordinal);
            foreach (var file in dirInfo.GetFiles(fileSearchPattern))
            {
                result.TryAdd(file.Name, new LogFile(file.Length));
                // This is a plain addition because events are not enabled yet, so no queued
                // handler can touch the total at the same time.
                _size += file.Length;
            }

            return result;
        }


        /// <summary>
        /// Lists the directory from disk on each call, independent of the tracked map.
        /// </summary>
        public IList<IFileInfo> GetFiles()
        {
            return _fileSystem.GetDirectoryInfo(this.DirectoryPath).GetFiles(_fileSearchPattern, SearchOption.TopDirectoryOnly);
        }

        
        /// <summary>
        /// For a tracked file, this deletes it and returns that file's deletion event, which is set
        /// only once the watcher's Deleted or Renamed handling removes the entry. For an untracked
        /// name, it deletes the file if it exists. Both that case and any failure, which is logged,
        /// return a handle that is already signaled.
        /// </summary>
        public IWaitHandle DeleteFile(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            
            try
            {
                if (_filesByName.TryGetValue(fileName, out var logFile))
                {
                    _fileSystem.DeleteFile(System.IO.Path.Combine(this.DirectoryPath, fileName));
                    return logFile.FileDeleted.ToInterface();
                }
                else
                {
                    var path = System.IO.Path.Combine(this.DirectoryPath, fileName);
                    if (_fileSystem.FileExists(path))
                    {
                        _fileSystem.DeleteFile(path);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(0, e, "Error during deletion of persisted log package. Delete the file manually. File name: {FileName}, Directory: {Directory}", fileName, this.DirectoryPath);
            }
            return new ManualResetEvent(true).ToInterface();
        }


        /// <summary>
        /// Event subscriptions are disposed first so the watcher stops feeding the queue, and then
        /// the consumer is cancelled. Actions still queued at that point may not run.
        /// </summary>
        public void Dispose()
        {
            foreach (var sub in _subscriptions)
            {
                sub.Dispose();
            }

            _cts.Cancel();
            _cts.Dispose();
            _watcher.Dispose();
            _errorsSubject.Dispose();
            _sizeChangedSubject.Dispose();
        }

        /// <summary>
        /// Immutable record of a file's size together with the event set when the file is removed
        /// from tracking.
        /// </summary>
        private class LogFile
        {
            public LogFile(long size, ManualResetEvent fileDeleted = null)
            {
                this.Size = size;
                this.FileDeleted = fileDeleted ?? new ManualResetEvent(false);
            }


            public long Size { get; }
            public ManualResetEvent FileDeleted { get; }
        }
    }


    /// <summary>
    /// Pairs the failing directory with its exception, so the root can look up the child by
    /// DirectoryName and recreate it.
    /// </summary>
    public class WatchingLogDirectoryError
    {
        public IWatchingLogDirectory Directory { get; set; }
        public Exception Exception { get; }

        public WatchingLogDirectoryError(IWatchingLogDirectory directory, Exception exception)
        {
            if (directory == null) throw new ArgumentNullException(nameof(directory));
            if (exception == null) throw new ArgumentNullException(nameof(exception));

            this.Directory = directory;
            this.Exception = exception;
        }
    }
}
