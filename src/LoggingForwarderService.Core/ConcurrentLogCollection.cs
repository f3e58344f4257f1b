/*
 * Holds log entries in a bounded first-in-first-out queue behind one lock and keeps a running
 * total of their payload sizes. Enqueue appends an entry. Once the count exceeds the maximum, it
 * drops the oldest entries, counts them, and hands them to a background task for disposal. Dropped
 * counts are reported as one critical log message at most every 30 seconds. Dequeue takes every
 * entry at once and resets the size total to zero.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService.Collections
{
    public class ConcurrentLogCollection : IConcurrentLogCollection
    {
        private readonly ILogger _logger;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IThreadingUtility _threadingUtility;
        private readonly int _maxNumberOfLogs;
        private readonly object _lock;
        private readonly Queue<ILogEntry> _logs;
        /// <summary>
        /// Dropped entries not yet reported; updated with Interlocked because the reporting step
        /// reads and resets it outside the lock.
        /// </summary>
        private int _numberOfLogsThrownAwaySinceLastLog;
        /// <summary>
        /// Earliest time the next drop report may be written; the default minimum value lets the
        /// first report through at once.
        /// </summary>
        private DateTime _nextLoggingDateUtc;

        public int Count
        {
            get
            {
                return _logs.Count;
            }
        }

        public long PayloadSize { get; private set; }

        public ConcurrentLogCollection(ILogger logger, IDateTimeProvider dateTimeProvider, IThreadingUtility threadingUtility, int maxNumberOfLogs)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (dateTimeProvider == null)
                throw new ArgumentNullException(nameof(dateTimeProvider));

            if (threadingUtility == null)
                throw new ArgumentNullException(nameof(threadingUtility));

            if (maxNumberOfLogs < 1)
                throw new ArgumentException("The maximum number of logs must be bigger than 0.", nameof(maxNumberOfLogs));

            _logger = logger;
            _dateTimeProvider = dateTimeProvider;
            _threadingUtility = threadingUtility;
            _maxNumberOfLogs = maxNumberOfLogs;
            _lock = new object();
            _logs = new Queue<ILogEntry>();
        }

        public void Enqueue(ILogEntry log)
        {
            List <ILogEntry> deletedLogEntries = null;

            lock (_lock)
            {
                _logs.Enqueue(log);
                // Size is added before trimming, so after the loop the total again equals the sum
                // over the entries still queued.
                PayloadSize += log.Payload.Size;

                // Oldest entries go first; e.g. with a maximum of 3 and 3 queued, adding one drops
                // exactly one entry.
                while (_logs.Count > _maxNumberOfLogs)
                {
                    ILogEntry entry = _logs.Dequeue();
                    PayloadSize -= entry.Payload.Size;
                    System.Threading.Interlocked.Increment(ref _numberOfLogsThrownAwaySinceLastLog);

                    if (deletedLogEntries == null)
                        deletedLogEntries = new List<ILogEntry>();

                    deletedLogEntries.Add(entry);
                }
            }

            // Reporting runs outside the lock, so writing the log message does not hold up other
            // enqueuing threads.
            DateTime now = _dateTimeProvider.GetCurrentUtc();

            if (now >= _nextLoggingDateUtc)
            {
                int numberOfLogsThrownAwaySinceLastLog = System.Threading.Interlocked.Exchange(ref _numberOfLogsThrownAwaySinceLastLog, 0);

                if (numberOfLogsThrownAwaySinceLastLog > 0)
                {
                    _logger.LogCritical("A log collection reached its limit of {Limit}. {number} log(s) entries has/have been thrown away.", _maxNumberOfLogs, numberOfLogsThrownAwaySinceLastLog);
                    // The deadline only moves when something was reported, so the first drop after
                    // a quiet spell is reported immediately.
                    _nextLoggingDateUtc = now.AddSeconds(30);
                }
            }

            if (deletedLogEntries != null)
            {
                // Dropped entries are disposed on a separate task after leaving the queue, so
                // Enqueue returns without waiting for disposal.
                _threadingUtility.StartTask(() =>
                {
                    deletedLogEntries.ForEach(e => e.Dispose());
                }, System.Threading.CancellationToken.None);
            }
        }

        public List<ILogEntry> Dequeue()
        {
            List<ILogEntry> logEntries;

            lock (_lock)
            {
                // Copying in queue order and then clearing, both under the lock, hands each entry
                // to exactly one Dequeue caller.
                logEntries = new List<ILogEntry>(_logs);
                _logs.Clear();
                PayloadSize = 0;
            }

            return logEntries;
        }
    }
}
