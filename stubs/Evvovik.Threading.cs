// Stand-in for the maker's Evvovik.Threading (IThreadingUtility, IPeriodicTaskFactory, IPeriodicTask;
// not to be fetched): tasks and delays of System.Threading.Tasks, and a task that runs an action every
// interval while it is started.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.Threading
{
    public interface IThreadingUtility
    {
        Task StartTask(Action action, CancellationToken token);
        Task StartTask(Func<Task> action, CancellationToken token);
        Task Delay(TimeSpan delay, CancellationToken token);
    }

    public interface IPeriodicTask : IDisposable
    {
        void Start();
        void Stop();
    }

    public interface IPeriodicTaskFactory
    {
        IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action);
    }

    public class ThreadingUtility : IThreadingUtility
    {
        // Long running: the library's loops block their thread for as long as they live.
        public Task StartTask(Action action, CancellationToken token)
        {
            return Task.Factory.StartNew(action, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public Task StartTask(Func<Task> action, CancellationToken token) => Task.Run(action, token);

        public Task Delay(TimeSpan delay, CancellationToken token) => Task.Delay(delay, token);
    }

    public class PeriodicTaskFactory : IPeriodicTaskFactory
    {
        public IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action) => new PeriodicTask(interval, action);
    }

    public class PeriodicTask : IPeriodicTask
    {
        private readonly TimeSpan _interval;
        private readonly Action<CancellationToken> _action;
        private readonly object _lock = new object();
        private CancellationTokenSource _cts;

        public PeriodicTask(TimeSpan interval, Action<CancellationToken> action)
        {
            _interval = interval;
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_cts == null)
                {
                    _cts = new CancellationTokenSource();
                    _ = RunAsync(_cts.Token);
                }
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                using (var timer = new PeriodicTimer(_interval))
                {
                    while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                    {
                        _action(token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                _cts = null;
            }
        }

        public void Dispose() => Stop();
    }
}
