/*
 * Log policy that reads a log entry's X-LFS-LogLevel header and passes the entry only when its
 * level is at least the configured minimum; a missing or invalid header yields a Bad Request
 * error, and a lower level yields a skip.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Evvovik.LoggingForwarderService.Policy
{
    public class MinimumLogLevelLogPolicy : ILogPolicy
    {
        private readonly LogLevel _minLogLevel;
        public string Name { get; }

        public MinimumLogLevelLogPolicy(LogLevel minLogLevel)
        {
            _minLogLevel = minLogLevel;
            Name = "LogLevel:" + Enum.GetName(typeof(LogLevel), minLogLevel);
        }

        public ILogPolicyResult Check(ILogEntry log)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // Only the first value of the header is used; a missing header gives null.
            var logLevelString = log.Headers.GetValueOrDefault("X-LFS-LogLevel")?.FirstOrDefault();

            if (logLevelString is null)
            {
                return LogPolicyResult.Error("X-LFS-LogLevel header is missing.", HttpStatusCode.BadRequest);
            }

            // Enum.TryParse is case-sensitive here, so "warning" fails while "Warning" parses;
            // None is rejected as a level.
            if (Enum.TryParse(logLevelString, out LogLevel logLevel) == false || logLevel == LogLevel.None)
            {
                return LogPolicyResult.Error($"Log level {logLevelString} found in X-LFS-LogLevel header is not a valid value.", HttpStatusCode.BadRequest);
            }

            // For example, with minimum Warning an Error entry passes and an Information entry is
            // skipped.
            if (logLevel < _minLogLevel)
            {
                return LogPolicyResult.Skip($"The log level {logLevelString} found in X-LFS-LogLevel header is not high enough.");
            }

            return LogPolicyResult.Success;
        }
    }
}
