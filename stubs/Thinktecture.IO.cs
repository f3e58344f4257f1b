// Stand-in for Thinktecture's IO abstractions (Thinktecture.IO.IStream, IFileInfo, IDirectoryInfo,
// IFileSystemWatcher), which no registry here serves: thin wrappers over System.IO, with only the
// members that the library calls.
using System;
using System.IO;
using System.Linq;

namespace Thinktecture.IO
{
    public interface IStream : IDisposable
    {
        long Length { get; }

        void Flush();
        void CopyTo(Stream destination);
    }

    public interface IFileInfo
    {
        string Name { get; }
        long Length { get; }
        bool Exists { get; }
    }

    public interface IDirectoryInfo
    {
        string Name { get; }
        string FullName { get; }
        bool Exists { get; }

        void Create();
        IFileInfo[] GetFiles(string searchPattern);
        IFileInfo[] GetFiles(string searchPattern, SearchOption searchOption);
    }

    public interface IFileSystemWatcher : IDisposable
    {
        bool IncludeSubdirectories { get; set; }
        NotifyFilters NotifyFilter { get; set; }
        bool EnableRaisingEvents { get; set; }

        event FileSystemEventHandler Created;
        event FileSystemEventHandler Deleted;
        event FileSystemEventHandler Changed;
        event RenamedEventHandler Renamed;
        event ErrorEventHandler Error;
    }

    public class StreamAdapter : IStream
    {
        public Stream Implementation { get; }

        public long Length => Implementation.Length;

        public StreamAdapter(Stream stream)
        {
            Implementation = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public void Flush() => Implementation.Flush();

        public void CopyTo(Stream destination) => Implementation.CopyTo(destination);

        public void Dispose() => Implementation.Dispose();
    }

    public class FileInfoAdapter : IFileInfo
    {
        private readonly FileInfo _info;

        public string Name => _info.Name;

        public long Length => _info.Length;
        public bool Exists => _info.Exists;

        public FileInfoAdapter(FileInfo info)
        {
            _info = info ?? throw new ArgumentNullException(nameof(info));
        }
    }

    public class DirectoryInfoAdapter : IDirectoryInfo
    {
        private readonly DirectoryInfo _info;

        public string Name => _info.Name;
        public string FullName => _info.FullName;
        public bool Exists => _info.Exists;

        public DirectoryInfoAdapter(DirectoryInfo info)
        {
            _info = info ?? throw new ArgumentNullException(nameof(info));
        }

        public void Create() => _info.Create();

        public IFileInfo[] GetFiles(string searchPattern) => GetFiles(searchPattern, SearchOption.TopDirectoryOnly);

        public IFileInfo[] GetFiles(string searchPattern, SearchOption searchOption)
        {
            // A null pattern becomes "*" in this stub, while System.IO's DirectoryInfo.GetFiles,
            // to which the adapter forwards, throws ArgumentNullException for a null pattern.
            return _info.GetFiles(searchPattern ?? "*", searchOption).Select(f => (IFileInfo)new FileInfoAdapter(f)).ToArray();
        }
    }

    public class FileSystemWatcherAdapter : IFileSystemWatcher
    {
        private readonly FileSystemWatcher _watcher;

        public bool IncludeSubdirectories
        {
            get => _watcher.IncludeSubdirectories;
            set => _watcher.IncludeSubdirectories = value;
        }

        public NotifyFilters NotifyFilter
        {
            get => _watcher.NotifyFilter;
            set => _watcher.NotifyFilter = value;
        }

        public bool EnableRaisingEvents
        {
            get => _watcher.EnableRaisingEvents;
            set => _watcher.EnableRaisingEvents = value;
        }

        public event FileSystemEventHandler Created
        {
            add => _watcher.Created += value;
            remove => _watcher.Created -= value;
        }

        public event FileSystemEventHandler Deleted
        {
            add => _watcher.Deleted += value;
            remove => _watcher.Deleted -= value;
        }

        public event FileSystemEventHandler Changed
        {
            add => _watcher.Changed += value;
            remove => _watcher.Changed -= value;
        }

        public event RenamedEventHandler Renamed
        {
            add => _watcher.Renamed += value;
            remove => _watcher.Renamed -= value;
        }

        public event ErrorEventHandler Error
        {
            add => _watcher.Error += value;
            remove => _watcher.Error -= value;
        }

        public FileSystemWatcherAdapter(FileSystemWatcher watcher)
        {
            _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        }

        public void Dispose() => _watcher.Dispose();
    }
}
