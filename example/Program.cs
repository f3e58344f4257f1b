/*
 * Feeds standard input into a LoggingForwarderManager, then reads back what was sent. Each line
 * becomes a UTF-8 text payload with its level in the X-LFS-LogLevel header, and the result of Log
 * is printed for it. All services share the data folder from the command line through one
 * PackageStorageConfiguration. When input ends, the program stops the lifecycle and disposes the
 * manager. It then decrypts each package folder that is new since start, using the RSA key the
 * manager was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evvovik;
using Evvovik.IO;
using Evvovik.Json;
using Evvovik.LoggingForwarderService;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.IO;
using Evvovik.LoggingForwarderService.Lifecycle;
using Evvovik.LoggingForwarderService.Policy;
using Evvovik.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

// Forwards the lines "<api-key> <log-level> <message>" of standard input, then prints the packages
// that FileSystemLogPackageSender wrote, decrypted.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <data folder>");
    return 1;
}

var maxWait = TimeSpan.FromSeconds(2);
var logger = NullLogger.Instance;
var fileSystem = new FileSystem();
var json = new JsonUtility();
var clock = new DateTimeProvider();
var threading = new ThreadingUtility();
var periodicTasks = new PeriodicTaskFactory();
var config = new PackageStorageConfiguration { DirPath = Path.GetFullPath(args[0]) };
var sentDir = Path.Combine(config.DirPath, "filesystem_package_sender");
// Package folders from earlier runs are noted here, so only those written by this run are printed
// at the end. A missing folder counts as none.
var earlierPackages = Directory.Exists(sentDir) ? Directory.GetDirectories(sentDir) : new string[0];

var lifecycle = new LfsLifecycle();
var queue = new LogQueueFactory(logger, new ConcurrentLogCollectionFactory(logger, clock, threading)).Create(1024 * 1024, 100, 1000);
var encryption = new LogsEncryption(fileSystem, json, new ZipUtility(), clock, new AesFactory(), config);
// Deletes the LogsEncryption_packages folder with whatever earlier runs left in it. This happens
// before the manager starts, so no package being built there is removed.
encryption.OnAppStart();
var storage = new PackageStorage(new WatchingLogDirectoryFactory(logger, fileSystem, threading, "*.json"), fileSystem, json, clock, config);
var sender = new LogSender(logger, new FileSystemLogPackageSender(logger, fileSystem, json, clock, config), storage, threading, periodicTasks,
    new BackOffLogSenderPolicy(TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(5)), clock, lifecycle);
// One key pair serves both directions. LogsEncryption encrypts each package's AES key and IV with
// the public part, and DeserializeLogs below decrypts them with the private part.
using var rsa = RSA.Create(2048);
var manager = new LoggingForwarderManager(logger, queue, sender, encryption, periodicTasks, clock, maxWait, rsa,
    new MinimumLogLevelLogPolicy(LogLevel.Information), lifecycle, threading);

manager.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    // The split makes at most three parts, so the message keeps its inner spaces. "k1 Warning disk
    // is full" gives k1, Warning and "disk is full"; "k1 Warning" gives two parts and is skipped.
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 3)
    {
        Console.WriteLine($"skipped line, expected <api-key> <log-level> <message>: {line}");
        continue;
    }

    var entry = new LogEntry(new BytesPayload("text/plain", Encoding.UTF8.GetBytes(parts[2])),
        new Dictionary<string, List<string>> { ["X-LFS-LogLevel"] = new List<string> { parts[1] } });
    var result = manager.Log(parts[0], entry);
    Console.WriteLine($"{parts[0]} {parts[1]}: {(result.Successful ? "accepted" : "not accepted")}, {(int)result.StatusCode} {result.StatusCode} {result.Message}");
}

// Let the pending batches go out: the periodic sending hands them over once their wait is over.
Thread.Sleep(maxWait + TimeSpan.FromSeconds(1));
// Waits for every task StopLifecycle returns, before the manager is disposed and the package
// folders are read.
Task.WaitAll(lifecycle.StopLifecycle());
manager.Dispose();

foreach (var dir in Directory.GetDirectories(sentDir).Except(earlierPackages).OrderBy(d => d))
{
    var settings = new JsonSerializerSettings();
    // A Logs payload over 1024 bytes is stored as a separate file named in the JSON, so the
    // converter must look in this package's own folder.
    settings.Converters.Add(new PayloadConverter(fileSystem, clock, dir, 1024));
    EncryptedLogPackage package;
    using (var stream = fileSystem.Open(Path.Combine(dir, "package.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
    {
        package = json.Deserialize<EncryptedLogPackage>(stream, settings);
    }

    // Unpacks the decrypted archive into a new folder under LogsEncryption_packages and returns
    // the entries read from its logs.json.
    using (var logs = encryption.DeserializeLogs(rsa, package.EncryptionKey, package.EncryptionIV, package.Logs))
    {
        Console.WriteLine($"package {package.PackageId} of {package.ClientId}:");
        foreach (var log in logs)
        {
            using (var reader = new StreamReader(log.Payload.GetContent()))
            {
                Console.WriteLine($"  {log.Headers["X-LFS-LogLevel"].First()} {reader.ReadToEnd()}");
            }
        }
    }
}

return 0;
