/*
 * Keeps encrypted log packages in an in-memory queue and uploads them one at a time on a
 * background task. Packages that fail to upload are written to storage, and a backoff from the
 * policy pauses uploads for a while. After each queue item, the consumer refills the queue from
 * storage up to a small cap. A periodic task adds a marker item to an empty queue so the consumer
 * still wakes to reload stored packages. When the lifecycle is stopping or the sender is disposed,
 * pending packages are persisted rather than sent.
 */
namespace Evvovik.LoggingForwarderService
{
	using Microsoft.Extensions.Logging;
	using Evvovik.LoggingForwarderService.Lifecycle;
	using Evvovik.LoggingForwarderService.Policy;
	using Evvovik.Threading;
	using System;
	using System.Collections.Concurrent;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// The queue, the backoff deadline and the in-flight context are shared by the consumer task,
	/// callers of Enqueue, the periodic task and the shutdown task.
	/// </summary>
	public class LogSender : ILogSender, IDisposable
	{
		/// <summary>
		/// Pairs a package with the storage path it was persisted under, so a successful or
		/// rejected upload can delete that file.
		/// </summary>
		private class LogPackageContext : IDisposable
		{
			public IEncryptedLogPackage Package { get; }

			public string RelativeFilePath { get; set; }

			public bool IsPersisted => !string.IsNullOrWhiteSpace(RelativeFilePath);

			public bool IsDisposed { get; private set; }

			public LogPackageContext(IEncryptedLogPackage package, string relativeFilePath = null)
			{
				Package = package;
				RelativeFilePath = relativeFilePath;
			}

			/// <summary>
			/// Locks on itself, as PersistPackage does, so disposal cannot interleave with
			/// persistence. Repeated calls dispose the package only once.
			/// </summary>
			public void Dispose()
			{
				lock (this)
				{
					if (!IsDisposed)
					{
						IsDisposed = true;
						Package.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Cap on the whole queue size that LoadFromStorage fills up to, not a count of packages
		/// loaded per call.
		/// </summary>
		private const int _NUMBER_OF_PACKAGES_WHEN_LOADING_FROM_STORAGE = 3;

		private readonly ILogger _logger;

		private readonly ILogPackageSender _packageSender;

		private readonly IPackageStorage _storage;

		private readonly IThreadingUtility _threadingUtility;

		private readonly ILogSenderPolicy _policy;

		private readonly IDateTimeProvider _dateTimeProvider;

		private readonly ILfsLifecycle _lifecycle;

		private readonly BlockingCollection<LogPackageContext> _packages;

		/// <summary>
		/// Marker item with no real content: the consumer skips sending it but still runs
		/// LoadFromStorage, and PersistPackage never writes it.
		/// </summary>
		private readonly LogPackageContext _dummyContext;

		private readonly IPeriodicTask _dummyCtxTask;

		/// <summary>
		/// Backoff deadline in UTC. Null means uploads are not paused.
		/// </summary>
		private DateTime? _sendingStoppedUntil;

		private bool _isDisposed;

		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Read by the shutdown task and Dispose to tell whether an upload is still in progress.
		/// </summary>
		private LogPackageContext _currentlyUploadingPackageContext;

		public bool IsEnabled { get; private set; }

		public LogSender(ILogger logger, ILogPackageSender packageSender, IPackageStorage storage, IThreadingUtility threadingUtility, IPeriodicTaskFactory periodicTaskFactory, ILogSenderPolicy policy, IDateTimeProvider dateTimeProvider, ILfsLifecycle lifecycle)
		{
			if (logger == null)
			{
				throw new ArgumentNullException(nameof(logger));
			}
			if (packageSender == null)
			{
				throw new ArgumentNullException(nameof(packageSender));
			}
			if (storage == null)
			{
				throw new ArgumentNullException(nameof(storage));
			}
			if (threadingUtility == null)
			{
				throw new ArgumentNullException(nameof(threadingUtility));
			}
			if (periodicTaskFactory == null)
			{
				throw new ArgumentNullException(nameof(periodicTaskFactory));
			}
			if (policy == null)
			{
				throw new ArgumentNullException(nameof(policy));
			}
			if (dateTimeProvider == null)
			{
				throw new ArgumentNullException(nameof(dateTimeProvider));
			}
			if (lifecycle == null)
			{
				throw new ArgumentNullException(nameof(lifecycle));
			}
			_logger = logger;
			_packageSender = packageSender;
			_storage = storage;
			_threadingUtility = threadingUtility;
			_policy = policy;
			_dateTimeProvider = dateTimeProvider;
			_lifecycle = lifecycle;
			_packages = new BlockingCollection<LogPackageContext>();
			_dummyContext = new LogPackageContext(new EncryptedLogPackage(), string.Empty);
			// Adds the marker only when the queue is empty and the lifecycle is not cancelled, so
			// it never piles up behind real packages.
			_dummyCtxTask = periodicTaskFactory.Create(TimeSpan.FromSeconds(5000), delegate
			{
				if (_packages.Count == 0 && !_lifecycle.CancellationToken.IsCancellationRequested)
				{
					_packages.TryAdd(_dummyContext);
				}
			});
			// Lets lifecycle shutdown wait until the queue drains.
			_lifecycle.Stopping += delegate(object sender, LfsLifecycleEventArgs args)
			{
				args.AddTask(GetTaskForShutdown());
			};
			// Preloads stored packages before Start, so they are sent as soon as the consumer
			// runs.
			LoadFromStorage();
		}

		private Task GetTaskForShutdown()
		{
			return _threadingUtility.StartTask(async delegate
			{
				// Polls once per second until the queue is empty and no upload is in flight. It
				// also ends when Stop or Dispose cancels the current token source.
				while (_packages.Count != 0 || _currentlyUploadingPackageContext != null)
				{
					await _threadingUtility.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
					if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
					{
						break;
					}
				}
			}, CancellationToken.None);
		}

		public void Start()
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException(nameof(LogSender));
			}
			if (!IsEnabled)
			{
				_logger.LogInformation("Starting sending of log packages");
				// Each start gets a new token source, because Stop cancels the previous one and it
				// cannot be reused.
				_cancellationTokenSource = new CancellationTokenSource();
				StartSendingTask(_cancellationTokenSource.Token);
				_dummyCtxTask.Start();
				IsEnabled = true;
			}
		}

		public void Stop()
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException(nameof(LogSender));
			}
			if (IsEnabled)
			{
				_logger.LogInformation("Stopping sending of log packages");
				_cancellationTokenSource.Cancel();
				_dummyCtxTask.Stop();
				IsEnabled = false;
			}
		}

		public void Enqueue(IEncryptedLogPackage package)
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException(nameof(LogSender));
			}
			LogPackageContext logPackageContext = new LogPackageContext(package);
			// Once shutdown has begun, the consumer may no longer drain the queue, so the package
			// goes straight to storage.
			if (_lifecycle.CancellationToken.IsCancellationRequested)
			{
				PersistPackage(logPackageContext);
			}
			else
			{
				_packages.Add(logPackageContext);
			}
		}

		private bool IsSendingStopped()
		{
			if (_lifecycle.CancellationToken.IsCancellationRequested)
			{
				return true;
			}
			if (!_sendingStoppedUntil.HasValue)
			{
				return false;
			}
			// Clears an expired deadline, so later calls return false without comparing times
			// again.
			if (_sendingStoppedUntil.Value <= _dateTimeProvider.GetCurrentUtc())
			{
				_sendingStoppedUntil = null;
				return false;
			}
			return true;
		}

		private void LoadFromStorage()
		{
			try
			{
				// Skips reloading during backoff or shutdown, and when the queue already holds
				// three items, marker included.
				if (IsSendingStopped() || _packages.Count >= _NUMBER_OF_PACKAGES_WHEN_LOADING_FROM_STORAGE)
				{
					return;
				}
				int loadedCount = 0;
				// Example: the queue holds 1 item and storage yields A, B, C. A brings the count
				// to 2 and B to 3, then the loop breaks, so C is not loaded.
				foreach (LoadedPackage item in _storage.GetPackages().Take(_NUMBER_OF_PACKAGES_WHEN_LOADING_FROM_STORAGE))
				{
					// Skips packages already queued under the same path, compared
					// case-insensitively, so a stored file is not queued twice.
					if (!_packages.Any(ctx => StringComparer.OrdinalIgnoreCase.Equals(ctx.RelativeFilePath, item.RelativeFilePath)))
					{
						_packages.Add(new LogPackageContext(item.LogPackage, item.RelativeFilePath));
						loadedCount++;
						if (IsSendingStopped() || _packages.Count >= _NUMBER_OF_PACKAGES_WHEN_LOADING_FROM_STORAGE)
						{
							break;
						}
					}
				}
				if (loadedCount > 0)
				{
					_logger.LogInformation("{Count} package(s) loaded from storage.", loadedCount);
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged, so a storage failure cannot stop the constructor or the
				// consumer loop.
				_logger.LogError(0, "Error during loading persisted packages: Ex: {ex}", ex);
			}
		}

		private void StartSendingTask(CancellationToken token)
		{
			_threadingUtility.StartTask(delegate
			{
				// Blocks until an item arrives. Cancelling the token ends the enumeration by
				// throwing OperationCanceledException inside the task.
				foreach (LogPackageContext ctx in _packages.GetConsumingEnumerable(token))
				{
					if (ctx != _dummyContext)
					{
						SendPackage(ctx, token);
						if (token.IsCancellationRequested)
						{
							break;
						}
					}
					// Runs after every item, including the marker, which is how a queue fed only
					// by storage keeps moving.
					LoadFromStorage();
				}
			}, token);
		}

		/// <summary>
		/// Sends outside the queue, with no progress tracking, persistence or backoff. It returns
		/// true only when the response maps to OK, which includes Created.
		/// </summary>
		public bool TrySendImmediatelly(IEncryptedLogPackage package, CancellationToken token)
		{
			return Send(new LogPackageContext(package), omitProgressTracking: true, token) == HttpStatusCode.OK;
		}

		private void SendPackage(LogPackageContext ctx, CancellationToken token)
		{
			// SeeOther marks "not sent": it is used while uploads are paused and when Send is
			// cancelled.
			HttpStatusCode httpStatusCode = HttpStatusCode.SeeOther;
			_currentlyUploadingPackageContext = ctx;
			try
			{
				bool sendingStopped = IsSendingStopped();
				// During backoff nothing is uploaded, but the package still goes through the
				// failure path below and is persisted.
				httpStatusCode = sendingStopped ? HttpStatusCode.SeeOther : Send(ctx, omitProgressTracking: false, token);
				if (token.IsCancellationRequested)
				{
					// On cancellation, anything not accepted and not rejected with NotFound is
					// kept on disk for a later run.
					if (httpStatusCode != HttpStatusCode.OK && httpStatusCode != HttpStatusCode.NotFound)
					{
						PersistPackage(ctx);
					}
					return;
				}
				if (httpStatusCode == HttpStatusCode.OK)
				{
					_currentlyUploadingPackageContext = null;
					_policy.Reset();
					if (ctx.IsPersisted)
					{
						_storage.DeleteFile(ctx.RelativeFilePath);
					}
					return;
				}
				_currentlyUploadingPackageContext = null;
				// NotFound is treated as final: the package is dropped and any stored copy is
				// deleted instead of being retried.
				if (httpStatusCode != HttpStatusCode.NotFound)
				{
					PersistPackage(ctx);
				}
				else if (ctx.IsPersisted)
				{
					_storage.DeleteFile(ctx.RelativeFilePath);
				}
				// Starts a new backoff only after a real failed attempt. A package skipped during
				// backoff does not extend it.
				if (!sendingStopped)
				{
					TimeSpan waitTime = _policy.RecordError();
					_sendingStoppedUntil = _dateTimeProvider.GetCurrentUtc() + waitTime;
					_logger.LogInformation("Sending logs has been stopped for {WaitTime}, continue at {ContinueAt}", waitTime, _sendingStoppedUntil);
				}
			}
			catch
			{
				if (httpStatusCode != HttpStatusCode.OK && httpStatusCode != HttpStatusCode.NotFound)
				{
					_currentlyUploadingPackageContext = null;
					PersistPackage(ctx);
				}
				throw;
			}
			finally
			{
				// The context is always disposed. A persisted package comes back later as a new
				// context loaded from storage.
				_currentlyUploadingPackageContext = null;
				ctx.Dispose();
			}
		}

		private HttpStatusCode Send(LogPackageContext ctx, bool omitProgressTracking, CancellationToken token)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException(nameof(ctx));
			}
			try
			{
				// Blocks the consumer thread until the upload completes, so packages are sent
				// strictly one at a time.
				LogPackageSenderResult logPackageSenderResult = _packageSender.SendAsync(ctx.Package, omitProgressTracking, token).Result;
				// Created is treated as success by mapping it to OK. The log line still shows the
				// original code.
				HttpStatusCode statusCode = logPackageSenderResult.StatusCode == HttpStatusCode.Created ? HttpStatusCode.OK : logPackageSenderResult.StatusCode;
				_logger.LogInformation("Sending of log package {id} " + ((statusCode == HttpStatusCode.OK) ? "has been successful" : "failed.") + " Status code: {StatusCode}. Exception: {Exception}", ctx.Package.PackageId, logPackageSenderResult.StatusCode, logPackageSenderResult.Exception);
				return statusCode;
			}
			catch (OperationCanceledException exception)
			{
				_logger.LogWarning("Sending logs cancelled. Ex: {ex}", exception);
				// SeeOther and InternalServerError are internal results: callers treat both as
				// failures and persist the package.
				return HttpStatusCode.SeeOther;
			}
			catch (Exception ex)
			{
				_logger.LogError(0, "Error during sending logs. Ex: {ex}", ex);
				return HttpStatusCode.InternalServerError;
			}
		}

		private void PersistPackage(LogPackageContext ctx)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException(nameof(ctx));
			}
			lock (ctx)
			{
				// Guards against writing a package twice, writing the marker, or touching a
				// package that is already disposed.
				if (ctx.IsPersisted || ctx == _dummyContext || ctx.IsDisposed)
				{
					return;
				}
				try
				{
					// Storing the returned path makes IsPersisted true, so later calls skip this
					// package.
					ctx.RelativeFilePath = _storage.Persist(ctx.Package.ClientId, ctx.Package);
				}
				catch (Exception exception)
				{
					// Failures are only logged, so the package may end up neither sent nor stored.
					_logger.LogError(0, exception, "Error during storage of logs.");
				}
			}
		}

		public void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}
			try
			{
				_dummyCtxTask.Dispose();
				_cancellationTokenSource?.Cancel();
				// Enumerating the collection reads a snapshot without removing items. Each item
				// not yet stored is persisted, then disposed.
				foreach (LogPackageContext item in _packages.Where(p => !p.IsPersisted))
				{
					PersistPackage(item);
					item.Dispose();
				}
				PersistCurrentContext();
			}
			finally
			{
				_isDisposed = true;
			}
		}

		private void PersistCurrentContext()
		{
			// Takes the field into a local and clears it first, so the shutdown task stops waiting
			// on this upload.
			LogPackageContext currentlyUploadingPackageContext = _currentlyUploadingPackageContext;
			_currentlyUploadingPackageContext = null;
			if (currentlyUploadingPackageContext != null)
			{
				PersistPackage(currentlyUploadingPackageContext);
				currentlyUploadingPackageContext.Dispose();
			}
		}
	}
}
