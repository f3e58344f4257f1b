/*
 * Builds the forwarder's library classes the way a host composes them, over a temporary folder for
 * each instance, so tests can create storage, senders and a manager and then inspect what they
 * wrote. A single configuration, encryption object and RSA key pair are shared by everything
 * created here. Packages made by CreatePackage or by a manager are later opened with the same key
 * through Decrypt. ReadSentPackages walks the folders under SentDir. WaitUntil polls for
 * background work to finish, and Dispose frees the key and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evvovik.IO;
using Evvovik.Json;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Lifecycle;
using Evvovik.LoggingForwarderService.Policy;
using Evvovik.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace Evvovik.LoggingForwarderService.Tests
{
    /// <summary>
    /// The library's classes over the stubs, composed as a host composes them, in a temporary folder.
    /// </summary>
    public sealed class TestServices : IDisposable
    {
        public readonly ILogger Logger = NullLogger.Instance;
        public readonly FileSystem FileSystem = new FileSystem();
        public readonly JsonUtility Json = new JsonUtility();
        public readonly DateTimeProvider Clock = new DateTimeProvider();
        public readonly ThreadingUtility Threading = new ThreadingUtility();
        public readonly PeriodicTaskFactory PeriodicTasks = new PeriodicTaskFactory();
        public readonly LfsLifecycle Lifecycle = new LfsLifecycle();
        /// <summary>
        /// One key pair serves both sides: it is handed to the manager and to CreatePackage, and
        /// Decrypt uses it again to unwrap package keys, so packages made with another key could
        /// not be read back here.
        /// </summary>
        public readonly RSA Rsa = RSA.Create(2048);
        public readonly PackageStorageConfiguration Config;
        public readonly LogsEncryption Encryption;

        public string DirPath => Config.DirPath;
        /// <summary>
        /// ReadSentPackages scans only this subfolder of DirPath.
        /// </summary>
        public string SentDir => Path.Combine(DirPath, "filesystem_package_sender");
        public string StorageDir => Path.Combine(DirPath, "package_storage");

        public TestServices(string dirPath = null)
        {
            // Without an argument each instance gets its own GUID-named folder, so tests never see
            // each other's files. Passing an earlier instance's DirPath lets a second instance
            // open the same storage.
            Config = new PackageStorageConfiguration { DirPath = dirPath ?? Path.Combine(Path.GetTempPath(), "lfs-tests-" + Guid.NewGuid().ToString("N")) };
            Encryption = new LogsEncryption(FileSystem, Json, new ZipUtility(), Clock, new AesFactory(), Config);
        }

        public PackageStorage CreateStorage()
        {
            // The watching factory is given the "*.json" pattern.
            return new PackageStorage(new WatchingLogDirectoryFactory(Logger, FileSystem, Threading, "*.json"), FileSystem, Json, Clock, Config);
        }

        public FileSystemLogPackageSender CreateFileSystemSender()
        {
            return new FileSystemLogPackageSender(Logger, FileSystem, Json, Clock, Config);
        }

        public LogSender CreateSender(ILogPackageSender packageSender = null, ILogSenderPolicy policy = null, LfsLifecycle lifecycle = null, IPackageStorage storage = null)
        {
            // Every argument left null is replaced by a freshly built component, except lifecycle,
            // which falls back to the shared Lifecycle.
            return new LogSender(Logger, packageSender ?? CreateFileSystemSender(), storage ?? CreateStorage(), Threading, PeriodicTasks,
                policy ?? new BackOffLogSenderPolicy(TimeSpan.FromHours(1), TimeSpan.FromHours(1)), Clock, lifecycle ?? Lifecycle);
        }

        public LoggingForwarderManager CreateManager(ILogSender sender = null, int recommendedLogCount = 100, TimeSpan? maxWait = null)
        {
            // Only recommendedLogCount varies per test; the other queue arguments are fixed.
            var queue = new LogQueueFactory(Logger, new ConcurrentLogCollectionFactory(Logger, Clock, Threading)).Create(1024 * 1024, recommendedLogCount, 1000);
            // When maxWait is omitted, it defaults to one hour.
            return new LoggingForwarderManager(Logger, queue, sender ?? CreateSender(), Encryption, PeriodicTasks, Clock, maxWait ?? TimeSpan.FromHours(1),
                Rsa, new MinimumLogLevelLogPolicy(LogLevel.Information), Lifecycle, Threading);
        }

        public static LogEntry Entry(string text, string level = "Information")
        {
            return Entry(Encoding.UTF8.GetBytes(text), level);
        }

        public static LogEntry Entry(byte[] content, string level = "Information")
        {
            var headers = new Dictionary<string, List<string>>();
            // A null level adds no X-LFS-LogLevel header, so tests can build entries that carry no
            // level at all.
            if (level != null)
            {
                headers["X-LFS-LogLevel"] = new List<string> { level };
            }

            return new LogEntry(new BytesPayload("text/plain", content), headers);
        }

        public static string Text(ILogEntry entry)
        {
            // StreamReader decodes as UTF-8 by default, which matches how the text overload of
            // Entry encodes strings.
            using (var reader = new StreamReader(entry.Payload.GetContent()))
            {
                return reader.ReadToEnd();
            }
        }

        public IEncryptedLogPackage CreatePackage(string apiKey, params string[] texts)
        {
            // Each text becomes an entry at the default Information level.
            return Encryption.CreatePackage(Rsa, apiKey, texts.Select(t => (ILogEntry)Entry(t)).ToList());
        }

        public List<string> Decrypt(IEncryptedLogPackage package)
        {
            // ToList runs inside the using block so that every entry is read before the
            // deserialized logs are disposed.
            using (var logs = Encryption.DeserializeLogs(Rsa, package.EncryptionKey, package.EncryptionIV, package.Logs))
            {
                return logs.Select(Text).ToList();
            }
        }

        /// <summary>Reads back what FileSystemLogPackageSender wrote: each package with its API key and decrypted texts.</summary>
        public List<(EncryptedLogPackage Package, List<string> Texts)> ReadSentPackages()
        {
            var result = new List<(EncryptedLogPackage, List<string>)>();
            // If SentDir does not exist, the result is an empty list rather than an exception.
            // Each subfolder is read as one package.
            foreach (var dir in Directory.Exists(SentDir) ? Directory.GetDirectories(SentDir) : new string[0])
            {
                var package = ReadPackage(dir);
                result.Add((package, Decrypt(package)));
            }

            return result;
        }

        /// <summary>Reads the package.json that FileSystemLogPackageSender wrote into the folder.</summary>
        public EncryptedLogPackage ReadPackage(string dir)
        {
            var settings = new JsonSerializerSettings();
            // The converter is given the package's own folder, so payloads are resolved relative
            // to that folder.
            settings.Converters.Add(new PayloadConverter(FileSystem, Clock, dir, 1024));
            using (var stream = FileSystem.Open(Path.Combine(dir, "package.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Json.Deserialize<EncryptedLogPackage>(stream, settings);
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Checks every 50 ms for up to 20 seconds. For example, a condition that turns true
            // after 120 ms is first seen on the third or fourth check.
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!Holds(condition))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Timed out waiting until " + what);
                }

                Thread.Sleep(50);
            }
        }

        private static bool Holds(Func<bool> condition)
        {
            try
            {
                // A throwing condition counts as not yet met, so polling continues instead of
                // failing the test.
                return condition();
            }
            catch (Exception)
            {
                return false; // e.g. a file that is still being written
            }
        }

        public void Dispose()
        {
            // The key is disposed before the folder is deleted, so a failed delete cannot leave it
            // undisposed.
            Rsa.Dispose();
            try
            {
                // If the folder was never created, the DirectoryNotFoundException is an
                // IOException and is ignored. Other exception types still propagate.
                Directory.Delete(DirPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
