/*
 * Contract for a cache that runs a function and keeps its result under a key built from the given
 * parts, with absolute and sliding lifetimes, plus direct adding, removal and removal by pattern.
 */
using System;
using System.Threading.Tasks;

namespace Briretro.BLL.Managers
{
    public interface ICacheManager
    {
        T ExecuteCached<T>(Func<T> function, CacheDuration duration, params object[] keyParts);
        T ExecuteCached<T>(Func<T> function, CacheDuration absoluteDuration, CacheDuration slidingDuration, params object[] keyParts);
        Task<T> ExecuteCachedAsync<T>(Func<Task<T>> function, CacheDuration absoluteDuration, CacheDuration slidingDuration, params object[] keyParts);
        void AddOrUpdate<T>(string key, T value, TimeSpan duration);
        void Remove(string key);
        void RemoveAll(string pattern);
    }
}
