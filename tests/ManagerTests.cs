/*
 * Drives the log manager and its sending pipeline end to end with the shared TestServices. Covered
 * are the policy filter that decides which entries are accepted, batching per API key, immediate
 * sends, and starting and stopping periodic sending. Also covered are storing failed packages
 * during a back-off and the bounded concurrent entry collection. TestServices reads sent packages
 * back from disk, and a scripted package sender lets a test choose which sends fail. Because sends
 * complete apart from the test's own calls, most checks poll with TestServices.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.Policy;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class ManagerTests
    {
        /// <summary>A package sender of the test's own: answers each call with the next status code, then with OK.</summary>
        internal class ScriptedPackageSender : ILogPackageSender
        {
            /// <summary>
            /// Status codes still to hand out, in the order given; once the queue is empty, every
            /// call gets OK.
            /// </summary>
            private readonly Queue<HttpStatusCode> _answers;
            /// <summary>
            /// One record per SendAsync call, holding the package id and the UTC time; tests use it
            /// to count sends and to measure the gap between them.
            /// </summary>
            public readonly List<(Guid PackageId, DateTime At)> Calls = new List<(Guid, DateTime)>();

            public ScriptedPackageSender(params HttpStatusCode[] answers)
            {
                _answers = new Queue<HttpStatusCode>(answers);
            }

            public Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
            {
                // One lock covers both the record and the dequeue, so concurrent sends each take a
                // distinct answer and are recorded in the order they took it.
                lock (Calls)
                {
                    Calls.Add((package.PackageId, DateTime.UtcNow));
                    // Completes at once; of the package, only its id is read.
                    return Task.FromResult(new LogPackageSenderResult(_answers.Count > 0 ? _answers.Dequeue() : HttpStatusCode.OK));
                }
            }
        }

        [Fact]
        public void Log_BatchesAcceptedEntriesPerApiKey_AndDisposesRefusedOnes()
        {
            using (var services = new TestServices())
            using (var manager = services.CreateManager(recommendedLogCount: 2))
            {
                // Debug is below the default minimum of Information, so this entry is refused and
                // does not count toward key1's batch of 2.
                var refused = TestServices.Entry("hidden", "Debug");

                Assert.True(manager.Log("key1", TestServices.Entry("a")).Successful);
                Assert.True(manager.Log("key2", TestServices.Entry("c", "Error")).Successful);
                var result = manager.Log("key1", refused);
                Assert.True(manager.Log("key1", TestServices.Entry("b", "Warning")).Successful); // the key's batch size is reached

                // A refusal by level is not a client error: the result is unsuccessful yet carries
                // OK, and the refused entry's payload is disposed at once.
                Assert.False(result.Successful);
                Assert.Equal(HttpStatusCode.OK, result.StatusCode);
                Assert.Throws<ObjectDisposedException>(() => refused.Payload.GetContent());

                manager.Start(); // key2's entry goes out on the periodic sending
                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 2, "both packages are sent");

                // Packages are keyed by their ClientId, which is the API key the entries were
                // logged under.
                var texts = services.ReadSentPackages().ToDictionary(p => p.Package.ClientId, p => p.Texts);
                Assert.Equal(new[] { "a", "b" }, texts["key1"]);
                Assert.Equal(new[] { "c" }, texts["key2"]);
            }
        }

        [Fact]
        public void ChangePolicy_AppliesToTheNextEntry()
        {
            using (var services = new TestServices())
            using (var manager = services.CreateManager())
            {
                // A new manager starts with the Information minimum, as the policy's name shows.
                Assert.Equal("LogLevel:Information", manager.LogPolicy);
                Assert.False(manager.Log("key1", TestServices.Entry("x", "Debug")).Successful);

                // The new policy is in force for the very next Log call, with no restart.
                manager.ChangePolicy(new MinimumLogLevelLogPolicy(LogLevel.Debug));

                Assert.Equal("LogLevel:Debug", manager.LogPolicy);
                Assert.True(manager.Log("key1", TestServices.Entry("x", "Debug")).Successful);
            }
        }

        [Fact]
        public void LogAndSend_SendsTheEntryInAPackageOfItsOwn()
        {
            using (var services = new TestServices())
            using (var manager = services.CreateManager())
            {
                manager.Start();

                // LogAndSend hands the package to the started sender, so the sent file is read
                // only after WaitUntil sees it.
                var result = manager.LogAndSend("key1", TestServices.Entry("now"));

                // The result already carries the id of the package made for this one entry; the
                // sent file must hold that id and only that entry.
                Assert.True(result.Success);
                Assert.NotEqual(Guid.Empty, result.PackageId);
                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 1, "the package is sent");
                var sent = services.ReadSentPackages().Single();
                Assert.Equal(result.PackageId, sent.Package.PackageId);
                Assert.Equal(new[] { "now" }, sent.Texts);
            }
        }

        [Fact]
        public void TrySendImmediatelly_ReturnsThePackageId_OrNotSuccessfulWhenTheSendFails()
        {
            using (var services = new TestServices())
            {
                using (var manager = services.CreateManager())
                {
                    // The manager is never started, yet the package is readable right after the
                    // call returns, so TrySendImmediatelly finishes the send before it returns.
                    var result = manager.TrySendImmediatelly("key1", TestServices.Entry("now"), CancellationToken.None);

                    Assert.True(result.Success);
                    var sent = services.ReadSentPackages().Single();
                    Assert.Equal(result.PackageId, sent.Package.PackageId);
                    Assert.Equal(new[] { "now" }, sent.Texts);
                }

                // The scripted sender fails the first send with 500.
                using (var manager = services.CreateManager(services.CreateSender(new ScriptedPackageSender(HttpStatusCode.InternalServerError))))
                {
                    var result = manager.TrySendImmediatelly("key1", TestServices.Entry("now"), CancellationToken.None);

                    // The entry passed the policy, so FilterResult is successful, but the failed
                    // send gives no package id.
                    Assert.False(result.Success);
                    Assert.True(result.FilterResult.Successful);
                    Assert.Equal(Guid.Empty, result.PackageId);
                }
            }
        }

        [Fact]
        public void StartAndStop_StartAndStopThePeriodicSending()
        {
            using (var services = new TestServices())
            using (var manager = services.CreateManager(maxWait: TimeSpan.Zero))
            {
                manager.Start();
                manager.Log("key1", TestServices.Entry("first"));
                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 1, "the first entry is sent");

                manager.Stop();
                manager.Log("key1", TestServices.Entry("second"));
                // In 2.5 s a running sender would have sent the entry; finding one package still
                // shows that Stop halted the periodic sending, and the restart below sends what
                // was held back.
                Thread.Sleep(2500);
                Assert.Single(services.ReadSentPackages());

                manager.Start();
                TestServices.WaitUntil(() => services.ReadSentPackages().Count == 2, "the second entry is sent");
            }
        }

        [Fact]
        public void LogSender_StoresAFailedPackage_AndWaitsForTheBackOffBeforeSendingAgain()
        {
            using (var services = new TestServices())
            {
                var packageSender = new ScriptedPackageSender(HttpStatusCode.InternalServerError);
                var storage = services.CreateStorage();
                // The first error gives the initial 2 s delay, as the policy test shows; the delay
                // is capped at 1 minute.
                var sender = services.CreateSender(packageSender, new BackOffLogSenderPolicy(TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(1)));
                sender.Start();

                sender.Enqueue(services.CreatePackage("key1", "failed"));
                // The first send fails with 500, so the package goes to storage.
                TestServices.WaitUntil(() => storage.GetPackages().Count() == 1, "the failed package is stored");
                sender.Enqueue(services.CreatePackage("key1", "during back-off"));
                // Enqueued during the back-off, this package is stored without a send attempt,
                // which is why Calls still has one entry.
                TestServices.WaitUntil(() => storage.GetPackages().Count() == 2, "the package sent during the back-off is stored");
                Assert.Single(packageSender.Calls);

                Thread.Sleep(2200);
                sender.Enqueue(services.CreatePackage("key1", "after back-off"));
                // Four calls in all: the first failed one, then three successes for the two stored
                // packages and the new one, after which storage is empty.
                TestServices.WaitUntil(() => packageSender.Calls.Count == 4 && !storage.GetPackages().Any(), "all packages are sent");
                // The first retry comes no sooner than the 2 s back-off after the failure.
                Assert.True(packageSender.Calls[1].At - packageSender.Calls[0].At >= TimeSpan.FromSeconds(2));
                sender.Dispose();
            }
        }

        [Fact]
        public void ConcurrentLogCollection_DropsTheOldestEntriesPastItsMaximum()
        {
            using (var services = new TestServices())
            {
                // A collection holding at most two entries.
                var collection = new ConcurrentLogCollectionFactory(services.Logger, services.Clock, services.Threading).Create(2);
                var oldest = TestServices.Entry("1");

                collection.Enqueue(oldest);
                collection.Enqueue(TestServices.Entry("22"));
                collection.Enqueue(TestServices.Entry("333"));

                Assert.Equal(2, collection.Count);
                // PayloadSize sums the byte sizes of what is held: "22" and "333" give 2 + 3 = 5,
                // and the dropped "1" no longer counts.
                Assert.Equal(5, collection.PayloadSize);
                // Dequeue hands back both remaining entries oldest first and empties the
                // collection, so its payload size falls to 0.
                Assert.Equal(new[] { "22", "333" }, collection.Dequeue().Select(TestServices.Text));
                // The test polls here because the dropped entry's disposal need not have happened
                // by this point.
                TestServices.WaitUntil(() => Throws(oldest), "the dropped entry is disposed");
                Assert.Equal(0, collection.PayloadSize);
            }
        }

        /// <summary>
        /// Returns true only when reading the payload throws ObjectDisposedException; any other
        /// exception propagates to the caller.
        /// </summary>
        private static bool Throws(ILogEntry entry)
        {
            try
            {
                entry.Payload.GetContent();
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }
    }
}
