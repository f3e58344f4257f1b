// Stand-in for Thinktecture's threading abstraction (Thinktecture.Threading.IWaitHandle), which no
// registry here serves, and for the Thinktecture extension methods that convert between the
// abstractions and the System types they wrap.
using System;
using System.IO;
using System.Threading;
using Thinktecture.IO;
using Thinktecture.Threading;

namespace Thinktecture.Threading
{
    public interface IWaitHandle
    {
        bool WaitOne(TimeSpan timeout);
    }

    public class WaitHandleAdapter : IWaitHandle
    {
        private readonly WaitHandle _handle;

        public WaitHandleAdapter(WaitHandle handle)
        {
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        public bool WaitOne(TimeSpan timeout) => _handle.WaitOne(timeout);
    }
}

namespace Thinktecture
{
    public static class AbstractionExtensions
    {
        public static Stream ToImplementation(this IStream stream)
        {
            return ((StreamAdapter)stream)?.Implementation;
        }

        public static IWaitHandle ToInterface(this ManualResetEvent handle)
        {
            return handle == null ? null : new WaitHandleAdapter(handle);
        }
    }
}
