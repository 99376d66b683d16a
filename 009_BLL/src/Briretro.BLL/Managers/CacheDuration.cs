/*
 * Named cache lifetimes for the cache manager: five, fifteen and thirty minutes, four hours and
 * thirty days, or any span through Custom. The constructor is private, so these are the only ways
 * to get an instance.
 */
using System;

namespace Briretro.BLL.Managers
{
    public class CacheDuration
    {
        private CacheDuration(TimeSpan duration)
        {
            Duration = duration;
        }

        public TimeSpan Duration { get; }

        public static CacheDuration Short => new CacheDuration(TimeSpan.FromMinutes(5));
        public static CacheDuration Intermediate => new CacheDuration(TimeSpan.FromMinutes(15));
        public static CacheDuration Medium => new CacheDuration(TimeSpan.FromMinutes(30));
        public static CacheDuration Long => new CacheDuration(TimeSpan.FromHours(4));
        public static CacheDuration Persist => new CacheDuration(TimeSpan.FromDays(30));

        public static CacheDuration Custom(TimeSpan duration)
        {
            return new CacheDuration(duration);
        }
    }
}
