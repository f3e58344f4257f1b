/*
 * Reads and writes upload-progress rows through the database context and returns them mapped to
 * UploadProgress objects. Every operation finds its row by UniqueId. A lookup returns null when no
 * row matches, and AddOrUpdate inserts or updates within a transaction and stamps LastUpdated.
 * Deleting a missing row does nothing, while aborting sets a flag and returns the updated
 * snapshot. All timestamps come from the date-time provider in UTC.
 */
using Evvovik.LoggingForwarderService.Sql;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="ILoggingForwarderServiceRepository"/>.
  /// </summary>
  public class LoggingForwarderServiceRepository : ILoggingForwarderServiceRepository
  {
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILoggingForwarderServiceDatabaseContext _databaseContext;
    /// <summary>
    /// The same row-to-object mapping is kept twice: as an expression, so Select can be part of the
    /// database query, and compiled into a delegate for mapping a row already loaded in
    /// AbortUpload.
    /// </summary>
    private readonly Expression<Func<Sql.UploadProgress, IUploadProgress>> _uploadProgressSelector;
    private readonly Func<Sql.UploadProgress, IUploadProgress> _uploadProgressSelectorMethod;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggingForwarderServiceRepository"/> class.
    /// </summary>
    /// <param name="databaseContext">The database context.</param>
    /// <param name="dateTimeProvider">The date time provider.</param>
    public LoggingForwarderServiceRepository(IDateTimeProvider dateTimeProvider, ILoggingForwarderServiceDatabaseContext databaseContext)
    {
      if (dateTimeProvider == null)
      {
        throw new ArgumentNullException(nameof(dateTimeProvider));
      }

      if (databaseContext == null)
      {
        throw new ArgumentNullException(nameof(databaseContext));
      }

      _dateTimeProvider = dateTimeProvider;
      _databaseContext = databaseContext;

      _uploadProgressSelector = p => new UploadProgress()
      {
        UniqueId = p.UniqueId,
        EstimatedUploadEnd = p.EstimatedUploadEnd,
        LastUpdated = p.LastUpdated,
        PercentTransferred = p.PercentTransferred,
        TotalBytesToTransfer = p.TotalBytesToTransfer,
        TotalBytesTransferred = p.TotalBytesTransferred,
        UploadStarted = p.UploadStarted,
        AbortRequested = p.AbortRequested
      };

      _uploadProgressSelectorMethod = _uploadProgressSelector.Compile();
    }

    /// <inheritdoc />
    public IUploadProgress TryGetUploadProgress(Guid id)
    {
      // Returns null when no row has the id; the projection runs in the query, so only the mapped
      // fields are read.
      return _databaseContext.UploadProgress.Where(p => p.UniqueId == id).Select(_uploadProgressSelector).FirstOrDefault();
    }

    /// <inheritdoc />
    public void AddOrUpdate(IUploadProgress progress)
    {
      if (progress == null)
      {
        throw new ArgumentNullException(nameof(progress));
      }

      // Rows are matched by UniqueId, so an empty id is refused before any database work.
      if (progress.UniqueId == Guid.Empty)
      {
        throw new ArgumentException("Id cannot be empty.");
      }

      var now = _dateTimeProvider.GetCurrentUtc();

      // The existence check and the save share one transaction; if anything throws before Commit,
      // disposing the transaction rolls it back.
      using (IDbContextTransaction transaction = _databaseContext.BeginTransaction())
      {
        var result = _databaseContext.UploadProgress.FirstOrDefault(p => p.UniqueId == progress.UniqueId);

        // Created, UploadStarted and TotalBytesToTransfer are set only when the row is new; later
        // calls never change them.
        if (result == null)
        {
          result = new Sql.UploadProgress()
          {
            UniqueId = progress.UniqueId,
            Created = now,
            UploadStarted = progress.UploadStarted,
            TotalBytesToTransfer = progress.TotalBytesToTransfer
          };

          _databaseContext.UploadProgress.Add(result);
        }

        // These fields are overwritten on every call with the caller's values, so passing
        // AbortRequested as false clears an earlier abort.
        result.LastUpdated = now;
        result.TotalBytesTransferred = progress.TotalBytesTransferred;
        result.PercentTransferred = progress.PercentTransferred;
        result.EstimatedUploadEnd = progress.EstimatedUploadEnd;
        result.AbortRequested = progress.AbortRequested;

        _databaseContext.SaveChanges();

        transaction.Commit();
      }
    }

    /// <inheritdoc />
    public void DeleteProgress(Guid id)
    {
      var progress = _databaseContext.UploadProgress.FirstOrDefault(p => p.UniqueId == id);

      // An unknown id is a no-op; SaveChanges runs only when a row was removed.
      if (progress != null)
      {
        _databaseContext.UploadProgress.Remove(progress);
        _databaseContext.SaveChanges();
      }
    }

    /// <inheritdoc />
    public IUploadProgress AbortUpload(Guid id)
    {
      var progress = _databaseContext.UploadProgress.FirstOrDefault(p => p.UniqueId == id);

      // Null tells the caller that no upload with this id exists.
      if (progress == null)
      {
        return null;
      }

      // Only the flag and the timestamp change; after saving, the row is mapped through the
      // compiled delegate and returned.
      progress.AbortRequested = true;
      progress.LastUpdated = _dateTimeProvider.GetCurrentUtc();

      _databaseContext.SaveChanges();
      return _uploadProgressSelectorMethod(progress);
    }
  }
}
