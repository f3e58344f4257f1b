/*
 * Contract for listing stored packages, persisting a package under an API key and deleting a
 * stored file by relative path.
 */
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService
{
    public interface IPackageStorage
    {
        IEnumerable<LoadedPackage> GetPackages();
        string Persist(string apiKey, IEncryptedLogPackage package);
        void DeleteFile(string relativeFilePath);
    }
}
