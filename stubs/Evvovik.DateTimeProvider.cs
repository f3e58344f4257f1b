// Stand-in for the maker's Evvovik.IDateTimeProvider (not to be fetched): the system clock.
using System;

namespace Evvovik
{
    public interface IDateTimeProvider
    {
        DateTime GetCurrentUtc();
        DateTime GetLocalTime();
    }

    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime GetCurrentUtc() => DateTime.UtcNow;

        public DateTime GetLocalTime() => DateTime.Now;
    }
}
