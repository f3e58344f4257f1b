/*
 * Creates LogQueue instances that share one logger and one collection factory. Every queue it
 * builds creates its per-key collections through that same factory.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Evvovik.LoggingForwarderService.Collections
{
    public class LogQueueFactory : ILogQueueFactory
    {
        private readonly ILogger _logger;
        private readonly IConcurrentLogCollectionFactory _collectionFactory;

        /// <summary>
        /// Both dependencies are required and are passed on to every queue this factory creates.
        /// </summary>
        public LogQueueFactory(ILogger logger, IConcurrentLogCollectionFactory collectionFactory)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (collectionFactory == null)
                throw new ArgumentNullException(nameof(collectionFactory));

            _logger = logger;
            _collectionFactory = collectionFactory;
        }

        public ILogQueue Create(int recommendedPayloadSize, int recommendedLogCount, int maxNumberOfLogsPerApiKey)
        {
            // The same range checks run in the LogQueue constructor, with the same exception type,
            // so a bad value fails before any queue is built.
            if (recommendedPayloadSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(recommendedPayloadSize), "Recommended payload size cannot be less than 1.");

            if (recommendedLogCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(recommendedLogCount), "Recommended log count cannot be less than 1.");

            if (maxNumberOfLogsPerApiKey <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxNumberOfLogsPerApiKey), "Maximum number of logs per api key cannot be less than 1.");

            // The recommended limits decide when BatchSizeReached fires, and the per-key maximum
            // caps each collection the queue creates.
            return new LogQueue(_logger, _collectionFactory, recommendedPayloadSize, recommendedLogCount, maxNumberOfLogsPerApiKey);
        }
    }
}
