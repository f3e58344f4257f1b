// Stand-in for the maker's Evvovik.IO.IFileSystem (not to be fetched): the local file system through
// System.IO, handing out the Thinktecture.IO wrappers of this folder.
using System.IO;
using Thinktecture.IO;

namespace Evvovik.IO
{
    public interface IFileSystem
    {
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        bool FileExists(string path);
        void DeleteFile(string path);
        IStream Open(string path, FileMode mode, FileAccess access, FileShare share);
        IDirectoryInfo GetDirectoryInfo(string path);
        IFileInfo GetFileInfo(string path);
        string[] GetDirectories(string path);
        IFileSystemWatcher GetWatcher(string path);
        IFileSystemWatcher GetWatcher(string path, string filter);
    }

    public class FileSystem : IFileSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path) => Directory.Delete(path, true);

        public bool FileExists(string path) => File.Exists(path);

        public void DeleteFile(string path) => File.Delete(path);

        public IStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new StreamAdapter(new FileStream(path, mode, access, share));
        }

        public IDirectoryInfo GetDirectoryInfo(string path) => new DirectoryInfoAdapter(new DirectoryInfo(path));

        public IFileInfo GetFileInfo(string path) => new FileInfoAdapter(new FileInfo(path));

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);

        public IFileSystemWatcher GetWatcher(string path) => new FileSystemWatcherAdapter(new FileSystemWatcher(path));

        public IFileSystemWatcher GetWatcher(string path, string filter)
        {
            return new FileSystemWatcherAdapter(new FileSystemWatcher(path, filter ?? "*"));
        }
    }
}
