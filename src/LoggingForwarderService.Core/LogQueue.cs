/*
 * Groups incoming log entries by API key, giving each key its own bounded collection that is
 * created on first use. Enqueue adds an entry and raises NewApiKey the first time a key is stored.
 * It raises BatchSizeReached whenever that key's collection holds enough entries or enough payload
 * bytes. Dequeue drains one key's collection. Keys are trimmed and compared case-insensitively, so
 * " Abc" and "abc" share one collection. Both events are raised synchronously on the enqueuing
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Evvovik.LoggingForwarderService.Collections
{
    public class LogQueue : ILogQueue
    {
        private readonly ILogger _logger;
        private readonly IConcurrentLogCollectionFactory _logCollectionFactory;
        private readonly int _recommendedPayloadSize;
        private readonly int _recommendedLogCount;
        private readonly int _maxNumberOfLogsPerApiKey;
        /// <summary>
        /// Nothing here removes a collection, so every key seen keeps its entry for the life of the
        /// queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, IConcurrentLogCollection> _logsByApiKey;

        public event EventHandler<LogQueueEventArgs> BatchSizeReached;
        public event EventHandler<LogQueueEventArgs> NewApiKey;

        public LogQueue(ILogger logger, IConcurrentLogCollectionFactory logCollectionFactory, int recommendedPayloadSize, int recommendedLogCount, int maxNumberOfLogsPerApiKey)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (logCollectionFactory == null)
                throw new ArgumentNullException(nameof(logCollectionFactory));

            if (recommendedPayloadSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(recommendedPayloadSize), "Recommended payload size cannot be less than 1.");

            if (recommendedLogCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(recommendedLogCount), "Recommended log count cannot be less than 1.");

            if (maxNumberOfLogsPerApiKey <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxNumberOfLogsPerApiKey), "Maximum number of logs per api key cannot be less than 1.");

            _logsByApiKey = new ConcurrentDictionary<string, IConcurrentLogCollection>(StringComparer.OrdinalIgnoreCase);
            _logger = logger;
            _logCollectionFactory = logCollectionFactory;
            _recommendedPayloadSize = recommendedPayloadSize;
            _recommendedLogCount = recommendedLogCount;
            _maxNumberOfLogsPerApiKey = maxNumberOfLogsPerApiKey;
        }

        public void Enqueue(string apiKey, ILogEntry log)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Api key cannot be null or empty.", nameof(apiKey));

            if (log == null)
                throw new ArgumentNullException(nameof(log));

            bool isNewApiKey = false;
            // Trimming before lookup stops leading or trailing spaces from creating separate
            // collections.
            apiKey = apiKey.Trim();

            // The delegate runs only when the key is absent at lookup; it sets the local flag so
            // the event below is raised after the entry has been stored.
            var concurrentLogCollection = _logsByApiKey.GetOrAdd(apiKey, key =>
            {
                isNewApiKey = true;
                return _logCollectionFactory.Create(_maxNumberOfLogsPerApiKey);
            });

            concurrentLogCollection.Enqueue(log);
            _logger.LogDebug("Log enqueued: {@Log}", log);

            // The event comes after the first entry has been enqueued into the new collection.
            if (isNewApiKey)
            {
                _logger.LogTrace("Log queue for API key {ClientId} created.", apiKey);
                NewApiKey?.Invoke(this, new LogQueueEventArgs(apiKey));
            }

            // Either limit triggers the event; e.g. with a recommended count of 100 and size of
            // 1,000,000, either 100 tiny entries or one 1,000,000-byte entry fires it. It fires
            // again on each later enqueue while either total stays at or above its limit.
            if (concurrentLogCollection.Count >= _recommendedLogCount || concurrentLogCollection.PayloadSize >= _recommendedPayloadSize)
            {
                _logger.LogTrace("Batch size reached for API key {ClientId}. Log count: {LogCount}, Payload size: {PayloadSize}", apiKey, concurrentLogCollection.Count, concurrentLogCollection.PayloadSize);
                BatchSizeReached?.Invoke(this, new LogQueueEventArgs(apiKey));
            }
        }

        public List<ILogEntry> Dequeue(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Api key cannot be null or empty.", nameof(apiKey));

            apiKey = apiKey.Trim();

            // An unknown key yields a new empty list rather than null, and no collection is
            // created for it.
            if (!_logsByApiKey.TryGetValue(apiKey, out IConcurrentLogCollection collection))
            {
                return new List<ILogEntry>();
            }

            // Takes everything queued for the key at this moment; entries added afterwards wait
            // for the next call.
            var entries = collection.Dequeue();

            if (entries.Count > 0)
                _logger.LogDebug("{LogCount} log entries dequeued.", entries.Count);

            return entries;
        }
    }
}
