/*
 * Builds ConcurrentLogCollection instances that share the logger, clock and threading helper given
 * to the factory. The collections it builds differ only in their maximum entry count.
 */
using System;
using Microsoft.Extensions.Logging;
using Evvovik.Threading;

namespace Evvovik.LoggingForwarderService.Collections
{
    public class ConcurrentLogCollectionFactory : IConcurrentLogCollectionFactory
    {
        private readonly ILogger _logger;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IThreadingUtility _threadingUtility;

        /// <summary>
        /// All three dependencies are required, so a null argument fails when the factory is built
        /// rather than when a collection is first used.
        /// </summary>
        public ConcurrentLogCollectionFactory(ILogger logger, IDateTimeProvider dateTimeProvider, IThreadingUtility threadingUtility)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (dateTimeProvider == null)
                throw new ArgumentNullException(nameof(dateTimeProvider));

            if (threadingUtility == null)
                throw new ArgumentNullException(nameof(threadingUtility));

            _logger = logger;
            _dateTimeProvider = dateTimeProvider;
            _threadingUtility = threadingUtility;
        }

        public IConcurrentLogCollection Create(int maxNumberOfLogsPerApiKey)
        {
            // Checked here as well as in the collection constructor, so a zero or negative value
            // fails with ArgumentOutOfRangeException instead of the constructor's
            // ArgumentException.
            if (maxNumberOfLogsPerApiKey <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxNumberOfLogsPerApiKey), "Maximum number of logs per api key cannot be less than 1.");

            return new ConcurrentLogCollection(_logger, _dateTimeProvider, _threadingUtility, maxNumberOfLogsPerApiKey);
        }
    }
}
