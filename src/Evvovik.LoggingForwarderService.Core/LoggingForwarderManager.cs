/*
 * Coordinates log forwarding: entries that pass the current log policy are queued per API key,
 * packed with the RSA public key into encrypted packages, and handed to the sender. A key's logs
 * are packaged when the queue raises BatchSizeReached for it, or when a once-per-second periodic
 * task finds that its next-sending time has passed. While lifecycle cancellation is requested,
 * that task flushes every key. The queue's NewApiKey event registers the per-key context holding
 * that time. LogAndSend and TrySendImmediatelly bypass the queue and package a single entry at
 * once, while Start and Stop switch the periodic task and the sender under a lock.
 */
using Microsoft.Extensions.Logging;
using Evvovik.LoggingForwarderService.Collections;
using Evvovik.LoggingForwarderService.Lifecycle;
using Evvovik.LoggingForwarderService.Policy;
using Evvovik.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="ILoggingForwarderManager"/>.
  /// </summary>
  public class LoggingForwarderManager : ILoggingForwarderManager
  {
    private readonly ILogger _logger;
    private readonly ILogSender _sender;
    private readonly ILogsEncryption _logsEncryption;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly TimeSpan _maxWaitIntervalBeforeSending;
    private readonly RSA _publicKey;
    private readonly ILogQueue _logQueue;
    /// <summary>
    /// Per-key next-sending time; a concurrent dictionary because the periodic task enumerates it
    /// while queue events may add keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, ApiKeyContext> _contextsByApiKey;
    private readonly object _lock;
    private readonly IPeriodicTask _periodicSending;
    /// <summary>
    /// Not readonly because ChangePolicy replaces it without taking _lock, so a concurrent Log call
    /// may check against either the old or the new policy.
    /// </summary>
    private ILogPolicy _logPolicy;
    private readonly ILfsLifecycle _lifecycle;
    private readonly IThreadingUtility _threadingUtility;
    private bool _isDisposed;
    private bool _isStarted;

    /// <inheritdoc />
    public string LogPolicy => _logPolicy.Name;

    public LoggingForwarderManager(ILogger logger, ILogQueue queue, ILogSender sender, ILogsEncryption logsEncryption, IPeriodicTaskFactory periodicTaskFactory, IDateTimeProvider dateTimeProvider, TimeSpan maxWaitIntervalBeforeSending, RSA publicKey, ILogPolicy logPolicy, ILfsLifecycle lifecycle, IThreadingUtility threadingUtility)
    {
      if (logger == null)
      {
        throw new ArgumentNullException(nameof(logger));
      }

      if (queue == null)
      {
        throw new ArgumentNullException(nameof(queue));
      }

      if (sender == null)
      {
        throw new ArgumentNullException(nameof(sender));
      }

      if (logsEncryption == null)
      {
        throw new ArgumentNullException(nameof(logsEncryption));
      }

      if (periodicTaskFactory == null)
      {
        throw new ArgumentNullException(nameof(periodicTaskFactory));
      }

      if (dateTimeProvider == null)
      {
        throw new ArgumentNullException(nameof(dateTimeProvider));
      }

      if (publicKey == null)
      {
        throw new ArgumentNullException(nameof(publicKey));
      }

      if (logPolicy == null)
      {
        throw new ArgumentNullException(nameof(logPolicy));
      }

      if (lifecycle == null)
      {
        throw new ArgumentNullException(nameof(lifecycle));
      }

      if (threadingUtility == null)
      {
        throw new ArgumentNullException(nameof(threadingUtility));
      }

      _isStarted = false;
      _lock = new object();

      _logger = logger;
      _sender = sender;
      _logsEncryption = logsEncryption;
      _dateTimeProvider = dateTimeProvider;
      _maxWaitIntervalBeforeSending = maxWaitIntervalBeforeSending;
      _publicKey = publicKey;
      _logPolicy = logPolicy;
      _lifecycle = lifecycle;
      _threadingUtility = threadingUtility;
      _contextsByApiKey = new ConcurrentDictionary<string, ApiKeyContext>();
      _logQueue = queue;
      // Subscribed in the constructor, so a full batch is packaged and enqueued to the sender
      // whether or not Start has been called.
      _logQueue.BatchSizeReached += (o, args) => SendLogs(args.ApiKey);
      // A new context starts with NextSendingDateUtc at DateTime.MinValue, so the next periodic
      // tick sends that key's logs at once.
      _logQueue.NewApiKey += (o, args) => _contextsByApiKey.GetOrAdd(args.ApiKey, s => new ApiKeyContext());

      // Fires every second and passes whether lifecycle cancellation is requested as the flush
      // flag, so at shutdown every key is sent regardless of its deadline; the task's own token is
      // not used.
      _periodicSending = periodicTaskFactory.Create(TimeSpan.FromSeconds(1), token => SendLogs(_lifecycle.CancellationToken.IsCancellationRequested));
    }

    /// <inheritdoc />
    public void Start()
    {
      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(LoggingForwarderManager));
      }

      lock (_lock)
      {
        if (!_isStarted)
        {
          _logger.LogInformation("Starting log forwarding.");

          // If either component fails to start, both are stopped again and _isStarted stays false
          // before the exception is rethrown.
          try
          {
            _periodicSending.Start();
            _sender.Start();

            _isStarted = true;
          }
          catch (Exception)
          {
            _periodicSending.Stop();
            _sender.Stop();
            throw;
          }
        }
      }
    }

    /// <inheritdoc />
    public void Stop()
    {
      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(LoggingForwarderManager));
      }

      lock (_lock)
      {
        if (_isStarted)
        {
          _logger.LogInformation("Stopping log forwarding.");

          _periodicSending.Stop();
          _sender.Stop();

          _isStarted = false;
        }
      }
    }

    /// <summary>
    /// Checks every known key and sends those whose deadline has passed, or all of them when flush
    /// is true. Example: with a 30 s maximum wait, a key sent at time T becomes due on the first
    /// tick after T + 30 s. Exceptions are logged rather than thrown, so a failure does not escape
    /// into the periodic task.
    /// </summary>
    private void SendLogs(bool flush)
    {
      try
      {
        var currentTime = _dateTimeProvider.GetCurrentUtc();
        foreach (var context in _contextsByApiKey)
        {
          // Strict comparison: a key whose deadline equals the current time waits one more tick.
          if (flush || context.Value.NextSendingDateUtc < currentTime)
          {
            SendLogs(context.Key);
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(0, ex, "Error during checking whether the maximal waiting time for sending log packages has been reached.");
      }
    }

    /// <summary>
    /// Sends what is queued for one key. An empty dequeue leaves the deadline unchanged.
    /// </summary>
    private void SendLogs(string apiKey)
    {
      try
      {
        var logs = _logQueue.Dequeue(apiKey);

        if (logs.Count > 0)
        {
          // The finally disposes every dequeued entry even when encryption or enqueueing throws;
          // the outer catch then logs the error, and those entries are not put back in the queue.
          try
          {
            var context = _contextsByApiKey.GetOrAdd(apiKey, s => new ApiKeyContext());
            // The deadline is reset on every actual send, whether batch size or time triggered it,
            // so the wait always counts from the last send.
            context.NextSendingDateUtc = _dateTimeProvider.GetCurrentUtc() + _maxWaitIntervalBeforeSending;

            _logger.LogDebug(
              "Handing over {LogCount} log(s) to the sender. Next sending will be at {NextSendingDate}",
              logs.Count, context.NextSendingDateUtc
            );

            var package = _logsEncryption.CreatePackage(_publicKey, apiKey, logs);
            _sender.Enqueue(package);
          }
          finally
          {
            logs.ForEach(l => l.Dispose()); // The encryption process has already created a copy of the content
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(0, ex, "Error during encryption and passing the logs to the sender.");
      }
    }

    /// <inheritdoc />
    public ILogPolicyResult Log(string apiKey, ILogEntry log)
    {
      if (log == null)
      {
        throw new ArgumentNullException(nameof(log));
      }

      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(LoggingForwarderManager));
      }

      var logPolicyResult = _logPolicy.Check(log);

      if (logPolicyResult.Successful)
      {
        _logger.LogDebug("Enqueue log entry: API Key = {ClientId}, Log = {@Log}", apiKey, log);
        _logQueue.Enqueue(apiKey, log);
      }
      else
      {
        // A rejected entry is disposed here because nothing else takes it; an accepted one belongs
        // to the queue until SendLogs disposes it.
        log.Dispose();

        _logger.LogDebug(
          "Log entry has been filtered out by the log policy: Log Policy: {LogPolicy}, API Key = {ClientId}, Log = {@Log}",
          _logPolicy.Name,
          apiKey,
          log
        );
      }

      return logPolicyResult;
    }

    /// <inheritdoc />
    public LogAndSendResult LogAndSend(string apiKey, ILogEntry log)
    {
      if (log == null)
      {
        throw new ArgumentNullException(nameof(log));
      }

      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(LoggingForwarderManager));
      }

      var logPolicyResult = _logPolicy.Check(log);
      // Stays Guid.Empty when the policy rejects the entry.
      var packageId = Guid.Empty;

      if (logPolicyResult.Successful)
      {
        _logger.LogDebug("Logging and sending log entry: API Key = {ClientId}, Log = {@Log}", apiKey, log);
        var package = _logsEncryption.CreatePackage(_publicKey, apiKey, new List<ILogEntry> { log });
        // The entry is no longer needed once the package exists. The package itself goes to the
        // sender and is not disposed here, and a rejected entry is left undisposed by this method.
        log.Dispose();
        _sender.Enqueue(package);
        packageId = package.PackageId;
      }
      else
      {
        _logger.LogDebug(
          "Log entry has been filtered out by the log policy: Log Policy: {LogPolicy}, API Key = {ClientId}, Log = {@Log}",
          _logPolicy.Name,
          apiKey,
          log
        );
      }

      return new LogAndSendResult(logPolicyResult.Successful, logPolicyResult, packageId);
    }

    /// <inheritdoc />
    public LogAndSendResult TrySendImmediatelly(string apiKey, ILogEntry log, CancellationToken cancellationToken)
    {
      if (log == null)
      {
        throw new ArgumentNullException(nameof(log));
      }

      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(LoggingForwarderManager));
      }

      var logPolicyResult = _logPolicy.Check(log);
      var packageId = Guid.Empty;

      if (logPolicyResult.Successful)
      {
        _logger.LogDebug("Logging and sending log entry: API Key = {ClientId}, Log = {@Log}", apiKey, log);
        // Unlike LogAndSend, the package never reaches the sender's queue, so the finally below
        // disposes it whatever the outcome.
        var package = _logsEncryption.CreatePackage(_publicKey, apiKey, new List<ILogEntry>() { log });

        try
        {
          log.Dispose();

          // When the sender reports failure, Success is false and the id stays Guid.Empty even
          // though the policy passed.
          if (!_sender.TrySendImmediatelly(package, cancellationToken))
          {
            return new LogAndSendResult(false, logPolicyResult, packageId);
          }

          packageId = package.PackageId;
        }
        finally
        {
          package?.Dispose();
        }
      }
      else
      {
        _logger.LogDebug(
          "Log entry has been filtered out by the log policy: Log Policy: {LogPolicy}, API Key = {ClientId}, Log = {@Log}",
          _logPolicy.Name,
          apiKey,
          log
        );
      }

      return new LogAndSendResult(logPolicyResult.Successful, logPolicyResult, packageId);
    }

    /// <inheritdoc />
    public void ChangePolicy(ILogPolicy logPolicy)
    {
      if (logPolicy == null)
      {
        throw new ArgumentNullException(nameof(logPolicy));
      }

      _logPolicy = logPolicy;
    }

    /// <inheritdoc />
    public void Dispose()
    {
      // Takes no lock and does not call Stop. Once this has run, Start, Stop, Log, LogAndSend and
      // TrySendImmediatelly throw ObjectDisposedException; a second call does nothing.
      if (!_isDisposed)
      {
        _logger.LogInformation("Stopping logging forwarding manager...");
        _periodicSending.Dispose();

        _sender.Dispose();

        _isStarted = false;
        _isDisposed = true;
      }
    }

    /// <summary>
    /// Mutable holder, so SendLogs can move the deadline in place without replacing the dictionary
    /// entry.
    /// </summary>
    private class ApiKeyContext
    {
      public DateTime NextSendingDateUtc { get; set; }
    }
  }
}
