/*
 * Event data carrying the API key whose queue raised the event; a null key is rejected at
 * construction.
 */
using System;

namespace Evvovik.LoggingForwarderService.Collections
{
    public class LogQueueEventArgs : EventArgs
    {
        public string ApiKey { get; }

        public LogQueueEventArgs(string apiKey)
        {
            if (apiKey == null)
                throw new ArgumentNullException(nameof(apiKey));

            ApiKey = apiKey;
        }
    }
}
