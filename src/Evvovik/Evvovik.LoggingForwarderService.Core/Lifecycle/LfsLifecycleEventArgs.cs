/*
 * Collects the tasks that Stopping handlers register during shutdown. AddTask rejects null and
 * locks around the list for concurrent adds; Tasks exposes the list itself, which StopLifecycle
 * copies after all handlers return.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService.Lifecycle
{
    public class LfsLifecycleEventArgs : EventArgs
    {
        private readonly object _lock;
        private readonly List<Task> _tasks;

        public IEnumerable<Task> Tasks => _tasks;

        public LfsLifecycleEventArgs()
        {
            _lock = new object();
            _tasks = new List<Task>();
        }

        public void AddTask(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            lock (_lock)
            {
                _tasks.Add(task);
            }
        }
    }
}
