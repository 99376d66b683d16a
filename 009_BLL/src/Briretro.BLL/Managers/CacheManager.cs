using System;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Briretro.BLL.Managers
{
    // In-process cache over MemoryCache; the key is the key parts joined with "_".
    public class CacheManager : ICacheManager
    {
        private static readonly MemoryCache Cache = MemoryCache.Default;

        public T ExecuteCached<T>(Func<T> function, CacheDuration duration, params object[] keyParts)
        {
            return ExecuteCached(function, duration, duration, keyParts);
        }

        // Kept until the absolute duration has passed, or earlier when unused for the sliding duration.
        public T ExecuteCached<T>(Func<T> function, CacheDuration absoluteDuration, CacheDuration slidingDuration, params object[] keyParts)
        {
            // A null part joins as empty, so ("a", null, 3) gives "a__3". Keys can coincide across
            // part lists: ("a_b") and ("a", "b") share one entry.
            var key = string.Join("_", keyParts.Select(p => p?.ToString()));
            // Expires enforces the absolute limit, since the policy only sets a sliding one. The
            // Entry wrapper lets a null result be cached too.
            if (Cache.Get(key) is Entry cached && cached.Expires > DateTimeOffset.UtcNow)
            {
                return (T)cached.Value;
            }

            var value = function();
            Cache.Set(key, new Entry { Value = value, Expires = DateTimeOffset.UtcNow.Add(absoluteDuration.Duration) },
                new CacheItemPolicy { SlidingExpiration = slidingDuration.Duration < absoluteDuration.Duration ? slidingDuration.Duration : absoluteDuration.Duration });
            return value;
        }

        public async Task<T> ExecuteCachedAsync<T>(Func<Task<T>> function, CacheDuration absoluteDuration, CacheDuration slidingDuration, params object[] keyParts)
        {
            var key = string.Join("_", keyParts.Select(p => p?.ToString()));
            if (Cache.Get(key) is Entry cached && cached.Expires > DateTimeOffset.UtcNow)
            {
                return (T)cached.Value;
            }

            var value = await function();
            // If another call filled the key while awaiting, that cached value is returned instead
            // of this one.
            return ExecuteCached(() => value, absoluteDuration, slidingDuration, keyParts);
        }

        // Keeps the value under the key for the duration, in place of what the key held.
        public void AddOrUpdate<T>(string key, T value, TimeSpan duration)
        {
            // Expires both in the entry and in the cache at the same absolute time, with no
            // sliding expiry.
            Cache.Set(key, new Entry { Value = value, Expires = DateTimeOffset.UtcNow.Add(duration) }, DateTimeOffset.UtcNow.Add(duration));
        }

        public void Remove(string key)
        {
            Cache.Remove(key);
        }

        // Removes every key that starts with the pattern (a regular expression).
        public void RemoveAll(string pattern)
        {
            // A regular expression, so characters such as '.' must be escaped to match literally.
            // An empty pattern removes every key.
            var regex = new Regex("^" + pattern);
            // ToList collects the keys first, so removal does not happen while the cache is being
            // enumerated.
            foreach (var key in Cache.Select(e => e.Key).Where(k => regex.IsMatch(k)).ToList())
            {
                Cache.Remove(key);
            }
        }

        private class Entry
        {
            public object Value { get; set; }
            public DateTimeOffset Expires { get; set; }
        }
    }
}
