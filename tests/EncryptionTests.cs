/*
 * Checks that an encrypted log package round-trips. Entries go through CreatePackage with the test
 * RSA key and come back from DeserializeLogs with text, headers, MIME type and bytes intact. The
 * small payload comes back in memory and the large one backed by a file. The tests also check the
 * work folder under LogsEncryption_packages: what the deserialized logs and the package leave
 * there, and how disposing clears it. Further tests check that OnAppStart removes folders left by
 * earlier runs, and that a package written by the file-system sender reads back and decrypts to
 * the same entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Built once from a fixed seed, so every test and assertion compares against the same 5000
        /// bytes.
        /// </summary>
        private static readonly byte[] _largeContent = LargeContent();

        private static byte[] LargeContent()
        {
            var content = new byte[5000]; // incompressible, so that the encrypted package is over the inline size too
            new Random(1).NextBytes(content);
            return content;
        }

        private static List<ILogEntry> Entries()
        {
            // The small entry carries the Warning level and a custom header with two values, so
            // the round trip must keep both its level header and a header with several values.
            var small = TestServices.Entry("hello", "Warning");
            small.Headers["X-Other"] = new List<string> { "a", "b" };
            return new List<ILogEntry> { small, TestServices.Entry(_largeContent, "Error") };
        }

        /// <summary>
        /// Expects the order of Entries(). Index 0 comes back in memory as a BytesPayload. Index 1,
        /// the 5000-byte entry, comes back as a FileSystemPayload whose reported size and streamed
        /// bytes match the original.
        /// </summary>
        private static void AssertEntries(List<ILogEntry> logs)
        {
            Assert.Equal(2, logs.Count);
            Assert.IsType<BytesPayload>(logs[0].Payload);
            Assert.Equal("hello", TestServices.Text(logs[0]));
            Assert.Equal(new[] { "Warning" }, logs[0].Headers["X-LFS-LogLevel"]);
            Assert.Equal(new[] { "a", "b" }, logs[0].Headers["X-Other"]);
            Assert.IsType<FileSystemPayload>(logs[1].Payload);
            Assert.Equal("text/plain", logs[1].Payload.MimeType);
            Assert.Equal(_largeContent.Length, logs[1].Payload.Size);
            using (var content = new MemoryStream())
            using (var stream = logs[1].Payload.GetContent())
            {
                stream.CopyTo(content);
                Assert.Equal(_largeContent, content.ToArray());
            }
        }

        [Fact]
        public void CreatePackage_DecryptsToTheSameEntries_AndDisposingRemovesItsFolder()
        {
            using (var services = new TestServices())
            {
                // The folder the encryption uses for its work files; the assertions below count
                // what it holds at each step.
                var workDir = Path.Combine(services.DirPath, "LogsEncryption_packages");
                using (var package = services.Encryption.CreatePackage(services.Rsa, "key1", Entries()))
                {
                    Assert.Equal("key1", package.ClientId);

                    var logs = services.Encryption.DeserializeLogs(services.Rsa, package.EncryptionKey, package.EncryptionIV, package.Logs);
                    AssertEntries(logs);
                    // While the package and the logs are both open, the logs own exactly one
                    // folder here.
                    Assert.Single(Directory.GetDirectories(workDir));

                    // Disposing the logs removes their folder even though the package is still
                    // open.
                    logs.Dispose();
                    Assert.Empty(Directory.GetDirectories(workDir));
                }

                // Once the package is disposed too, no file or folder of any kind is left in the
                // work folder.
                Assert.Empty(Directory.GetFileSystemEntries(workDir));
            }
        }

        [Fact]
        public void OnAppStart_RemovesWhatEarlierRunsLeft()
        {
            using (var services = new TestServices())
            {
                // A leftover of the kind an earlier run could leave: a package folder holding a
                // logs.json.
                var leftover = Path.Combine(services.DirPath, "LogsEncryption_packages", "20260101_000000_x", "logs.json");
                Directory.CreateDirectory(Path.GetDirectoryName(leftover));
                File.WriteAllText(leftover, "[]");

                services.Encryption.OnAppStart();

                Assert.False(Directory.Exists(Path.GetDirectoryName(leftover)));
                // The work folder must still be usable after the clean-up.
                services.Encryption.CreatePackage(services.Rsa, "key1", Entries()).Dispose();
            }
        }

        [Fact]
        public async Task FileSystemLogPackageSender_WritesPackageAndPayloadFile_ThatReadBackAndDecrypt()
        {
            using (var services = new TestServices())
            using (var package = services.Encryption.CreatePackage(services.Rsa, "key1", Entries()))
            {
                // The file-system sender writes the package under SentDir and reports OK.
                var result = await services.CreateFileSystemSender().SendAsync(package, false, CancellationToken.None);

                Assert.Equal(HttpStatusCode.OK, result.StatusCode);
                var dir = Assert.Single(Directory.GetDirectories(services.SentDir));
                var files = Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
                // Two files: package.json and the separate file for the large payload.
                Assert.Equal(2, files.Count);
                Assert.Contains("package.json", files);

                var read = services.ReadPackage(dir);
                Assert.Equal(package.PackageId, read.PackageId);
                Assert.Equal("key1", read.ClientId);
                // Read back from disk, the logs themselves arrive as a file-backed payload and
                // still decrypt with the key and IV stored in the package.
                Assert.IsType<FileSystemPayload>(read.Logs);
                using (var logs = services.Encryption.DeserializeLogs(services.Rsa, read.EncryptionKey, read.EncryptionIV, read.Logs))
                {
                    AssertEntries(logs);
                }
            }
        }
    }
}
