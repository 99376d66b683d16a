/*
 * Cache contract storing strings, byte arrays and objects by key, optionally with absolute and
 * sliding expiration. TryGet is restricted to reference types and reports through its bool result
 * whether a value came back.
 */
using System;

namespace Briretro.BLL.Cache
{
    public interface IMeldeviaCache
    {
        bool TryGet<T>(string key, out T value) where T : class;

        void Set(string key, string value);

        void Set(string key, byte[] value);

        byte[] GetBinary(string key);

        string GetString(string key);

        void Set(string key, string value, DateTimeOffset absoluteExpiration, TimeSpan slidingExpiration);

        void Set<T>(string key, T value, DateTimeOffset absoluteExpiration, TimeSpan slidingExpiration) where T : class;

        void Set<T>(string key, T value) where T : class;

        void Set(string key, byte[] value, DateTimeOffset absoluteExpiration, TimeSpan slidingExpiration);

        byte[] GetBinary(string key, int timeOutInSecs);

        T GetObject<T>(string key, int timeOutInSecs);
    }
}
