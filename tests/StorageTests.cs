/*
 * Checks how the log sender and package storage keep packages that could not be sent. Packages
 * queued or handed over while the lifecycle stops are stored and then sent by the next sender. A
 * package whose send is still running at Dispose is stored once, and a stored package that fails
 * again keeps its payload file. The watching root directory finds new folders and follows the size
 * of the files that match its pattern. Test doubles slow down or hold up single steps so each case
 * happens in a known order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Lifecycle;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class StorageTests
    {
        /// <summary>A package sender of the test's own whose first send lasts until the gate opens.</summary>
        private class GatedPackageSender : ILogPackageSender
        {
            /// <summary>
            /// Until set, every SendAsync blocks here; once set it stays open and later sends pass
            /// straight through.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(false);
            public int Calls;

            public Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
            {
                // Counted before the wait, so a test can see that a send has begun while it is
                // still blocked.
                Interlocked.Increment(ref Calls);
                // Ends with OperationCanceledException if the token is cancelled before the gate
                // opens.
                Gate.Wait(cancellationToken);
                return Task.FromResult(new LogPackageSenderResult(HttpStatusCode.OK));
            }
        }

        /// <summary>A storage of the test's own whose Persist takes a while.</summary>
        private class SlowStorage : IPackageStorage
        {
            public PackageStorage Inner;

            public IEnumerable<LoadedPackage> GetPackages() => Inner.GetPackages();

            public string Persist(string apiKey, IEncryptedLogPackage package)
            {
                // Makes each Persist take longer, so a Dispose and the sending thread overlap
                // while storing the same package.
                Thread.Sleep(500);
                return Inner.Persist(apiKey, package);
            }

            public void DeleteFile(string relativeFilePath) => Inner.DeleteFile(relativeFilePath);
        }

        /// <summary>A directory factory of the test's own: asked for its first folder, it makes another and waits.</summary>
        private class FolderMakingFactory : IWatchingLogDirectoryFactory
        {
            public WatchingLogDirectoryFactory Inner;
            public string NewFolder;

            public IWatchingLogDirectory Create(string dirPath)
            {
                // Swapping in null lets only the first Create call see the folder, even if calls
                // come from several threads.
                if (Interlocked.Exchange(ref NewFolder, null) is string newFolder)
                {
                    // The new folder appears while the root is still creating its directories, and
                    // the 1 s sleep keeps the root busy afterwards.
                    Directory.CreateDirectory(newFolder);
                    Thread.Sleep(1000);
                }

                return Inner.Create(dirPath);
            }

            public IWatchingRootLogDirectory CreateRoot(string dirPath) => throw new NotSupportedException();
        }

        [Fact]
        public async Task PackagesNotSentAtTheStop_AreStored_AndSentByTheNextSender()
        {
            using (var services = new TestServices())
            {
                var content = new byte[3000]; // over the inline size: each stored package has a payload file
                new Random(2).NextBytes(content);
                IEncryptedLogPackage NewPackage() => services.Encryption.CreatePackage(services.Rsa, "key1", new List<ILogEntry> { TestServices.Entry(content) });
                var unsent = new List<Guid>();

                var gated = new GatedPackageSender();
                var sender = services.CreateSender(gated);
                sender.Start();
                // This first package sticks in the gated send, so the next ones wait in the queue.
                sender.Enqueue(NewPackage());
                TestServices.WaitUntil(() => gated.Calls == 1, "the first package is being sent");
                for (var i = 0; i < 2; i++)
                {
                    var queued = NewPackage();
                    unsent.Add(queued.PackageId);
                    sender.Enqueue(queued);
                }

                // Stopping begins while the first send is blocked; the two packages below are
                // handed over after it has begun.
                var stopping = services.Lifecycle.StopLifecycle();
                for (var i = 0; i < 2; i++)
                {
                    var handedOverWhileStopping = NewPackage();
                    unsent.Add(handedOverWhileStopping.PackageId);
                    sender.Enqueue(handedOverWhileStopping);
                }

                // Opening the gate lets the first send succeed, so that package is the only one
                // not stored.
                gated.Gate.Set();
                await Task.WhenAll(stopping).WaitAsync(TimeSpan.FromSeconds(20));
                sender.Dispose();
                // Eight files: each of the four unsent packages is stored as a package file plus a
                // payload file.
                Assert.Equal(8, Directory.GetFiles(services.StorageDir, "*", SearchOption.AllDirectories).Length);

                // The shared lifecycle has been stopped, so the next sender gets a fresh one.
                var nextSender = services.CreateSender(lifecycle: new LfsLifecycle());
                nextSender.Start();

                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 4, "the stored packages are sent");
                // The sent ids must be exactly the four unsent ones, compared as sorted lists
                // because the order of sending is not fixed.
                Assert.Equal(unsent.OrderBy(id => id), services.ReadSentPackages().Select(p => p.Package.PackageId).OrderBy(id => id));
                // A stored package's files are deleted only after its send, so the test polls
                // until none are left.
                TestServices.WaitUntil(() => Directory.GetFiles(services.StorageDir, "*", SearchOption.AllDirectories).Length == 0, "the stored files are deleted");
                nextSender.Dispose();
            }
        }

        [Fact]
        public void APackageInFlightAtDispose_IsStoredOnce()
        {
            using (var services = new TestServices())
            {
                var gated = new GatedPackageSender();
                var sender = services.CreateSender(gated, storage: new SlowStorage { Inner = services.CreateStorage() });
                sender.Start();
                sender.Enqueue(services.CreatePackage("key1", "in flight"));
                // The gate is never opened, so the package is still inside the send when Dispose
                // runs.
                TestServices.WaitUntil(() => gated.Calls == 1, "the package is being sent");
                sender.Dispose();
                Thread.Sleep(1000); // the sending thread ends its try

                // Single shows the package was stored once, though the dispose and the ending send
                // both reach storage while the slow Persist makes their work overlap.
                var stored = services.CreateStorage().GetPackages().Single();
                Assert.Equal(new[] { "in flight" }, services.Decrypt(stored.LogPackage));
            }
        }

        [Fact]
        public void AStoredPackageThatFailsAgain_KeepsItsPayloadFile_UntilItIsSent()
        {
            using (var services = new TestServices())
            {
                var storage = services.CreateStorage();
                var text = Convert.ToBase64String(RandomNumberGenerator.GetBytes(3000)); // encrypts to a payload over the inline size
                // The package is disposed right after Persist, so the sender must work from the
                // stored files alone.
                using (var stored = services.CreatePackage("key1", text))
                {
                    storage.Persist("key1", stored);
                }

                // Reuses the scripted sender: the first send fails with 500 and later ones
                // succeed.
                var failing = new ManagerTests.ScriptedPackageSender(HttpStatusCode.InternalServerError);
                var sender = services.CreateSender(failing);
                sender.Start();
                // The stored package is the first thing this sender sends, and that send fails.
                TestServices.WaitUntil(() => failing.Calls.Count == 1, "the stored package fails again");
                sender.Enqueue(services.CreatePackage("key1", "during back-off"));
                // Two stored packages mean the failed one was kept in storage next to the one
                // enqueued during the back-off.
                TestServices.WaitUntil(() => storage.GetPackages().Count() == 2, "the sender is done with the failed package");
                sender.Dispose();

                // The default sender writes to the sent folder, so both stored packages can be
                // read back from there.
                var nextSender = services.CreateSender();
                nextSender.Start();
                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 2, "both stored packages are sent");
                // The 4000-character text coming back whole shows that the payload file survived
                // the failed send.
                Assert.Contains(services.ReadSentPackages(), p => p.Texts.SequenceEqual(new[] { text }));
                TestServices.WaitUntil(() => Directory.GetFiles(services.StorageDir, "*", SearchOption.AllDirectories).Length == 0, "the stored files are deleted");
                nextSender.Dispose();
            }
        }

        [Fact]
        public void WatchingRootLogDirectory_FindsFoldersCreatedAfterTheStart_AndFollowsTheirSize()
        {
            using (var services = new TestServices())
            using (var root = new WatchingLogDirectoryFactory(services.Logger, services.FileSystem, services.Threading, "*.json").CreateRoot(Path.Combine(services.DirPath, "root")))
            {
                var sizeChanges = new List<long>();
                using (root.SizeChanged.Subscribe(d => { lock (sizeChanges) sizeChanges.Add(d.Size); }))
                {
                    // Made after the root started, so it can only be found by watching.
                    Directory.CreateDirectory(Path.Combine(root.DirectoryPath, "key1"));
                    TestServices.WaitUntil(() => root.GetDirectories().Any(d => d.DirectoryName == "key1"), "the new folder is watched");
                    var dir = root.GetDirectories().Single();
                    // Asking for an existing folder by name gives back the same watched instance.
                    Assert.Same(dir, root.GetOrCreateDirectory("key1"));

                    File.WriteAllBytes(Path.Combine(dir.DirectoryPath, "a.json"), new byte[100]);
                    // The 50-byte .bin file does not match the pattern, so the size stays at 100.
                    File.WriteAllBytes(Path.Combine(dir.DirectoryPath, "b.bin"), new byte[50]);
                    TestServices.WaitUntil(() => dir.Size == 100, "the size follows the file");
                    Assert.Equal("a.json", dir.GetFiles().Single().Name);

                    // DeleteFile returns a handle that signals when the delete is done; by then
                    // the size is already 0.
                    Assert.True(dir.DeleteFile("a.json").WaitOne(TimeSpan.FromSeconds(20)));
                    Assert.Equal(0, dir.Size);
                    lock (sizeChanges)
                    {
                        Assert.Contains(100, sizeChanges);
                    }

                    File.WriteAllBytes(Path.Combine(dir.DirectoryPath, "c.tmp"), new byte[30]);
                    // Renaming from a non-matching name to a matching one adds the 30 bytes.
                    File.Move(Path.Combine(dir.DirectoryPath, "c.tmp"), Path.Combine(dir.DirectoryPath, "c.json"));
                    TestServices.WaitUntil(() => { lock (sizeChanges) return sizeChanges.Contains(30); }, "a file renamed into the pattern changes the size");
                    // Renaming to c.json.1 takes the file out of the pattern again, so the size
                    // drops back to 0.
                    File.Move(Path.Combine(dir.DirectoryPath, "c.json"), Path.Combine(dir.DirectoryPath, "c.json.1"));
                    TestServices.WaitUntil(() => dir.Size == 0, "a file renamed out of the pattern leaves the size");
                }
            }

            using (var services = new TestServices())
            {
                var rootPath = Path.Combine(services.DirPath, "root");
                // Second case: key1 exists before the root starts, and the factory makes key2
                // during its first Create call, then waits 1 s.
                Directory.CreateDirectory(Path.Combine(rootPath, "key1"));
                var factory = new FolderMakingFactory { Inner = new WatchingLogDirectoryFactory(services.Logger, services.FileSystem, services.Threading, "*.json"), NewFolder = Path.Combine(rootPath, "key2") };
                using (var root = new WatchingRootLogDirectory(services.Logger, factory, services.FileSystem, rootPath))
                {
                    // The root must end up watching both folders, including the one made while it
                    // was starting.
                    TestServices.WaitUntil(() => root.GetDirectories().Count == 2, "a folder made while the root starts is watched");
                }
            }
        }
    }
}
