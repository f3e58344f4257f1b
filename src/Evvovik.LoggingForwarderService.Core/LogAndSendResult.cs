/*
 * Carries the outcome of sending one entry: a success flag, the policy result (which may not be
 * null) and a package id, which stays Guid.Empty when nothing was sent.
 */
using System;
using Evvovik.LoggingForwarderService.Policy;

namespace Evvovik.LoggingForwarderService
{
  public class LogAndSendResult
  {
    public bool Success { get; set; }
    public ILogPolicyResult FilterResult { get; set; }
    public Guid PackageId { get; set; }

    public LogAndSendResult(bool success, ILogPolicyResult filterResult, Guid packageId)
    {
      if (filterResult == null)
      {
        throw new ArgumentNullException(nameof(filterResult));
      }

      Success = success;
      FilterResult = filterResult;
      PackageId = packageId;
    }
  }
}
