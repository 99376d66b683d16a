/*
 * The filters rewrite Childs in place on the channels they are given, so callers see the pruned
 * trees through their own references as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL
{
    // Filters of channel trees (a node stays when it passes, or as the way to a descendant that passes) and tree helpers.
    public static class ChannelExtensions
    {
        public static List<ChannelDto> FilterChannelsByReadRights(this IEnumerable<ChannelDto> channels)
        {
            return Prune(channels, c => c.CanRead);
        }

        public static List<ChannelDto> FilterChannelsByWriteRights(this IEnumerable<ChannelDto> channels)
        {
            return Prune(channels, c => c.CanWrite);
        }

        public static List<ChannelDto> FilterChannelsByVisibility(this IEnumerable<ChannelDto> channels)
        {
            return Prune(channels, c => c.IsVisible);
        }

        /// <summary>
        /// Depth-first, each parent before its children; a null children list counts as none, and
        /// nothing runs until the result is enumerated.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            foreach (var item in source)
            {
                yield return item;
                foreach (var child in (children(item) ?? Enumerable.Empty<T>()).Traverse(children))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Keeps the first item per key; seen lives in the returned query, so a second enumeration
        /// yields nothing.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(key(item)));
        }

        /// <summary>
        /// Children are pruned before the parent is tested. Example: A without read rights with
        /// child B with read rights keeps A holding only B; A with no passing descendant is
        /// dropped.
        /// </summary>
        internal static List<ChannelDto> Prune(IEnumerable<ChannelDto> channels, Func<ChannelDto, bool> keep)
        {
            var kept = new List<ChannelDto>();
            foreach (var channel in channels)
            {
                // A null Childs becomes an empty list, even on a channel that is then dropped.
                channel.Childs = Prune(channel.Childs ?? new List<ChannelDto>(), keep);
                if (keep(channel) || channel.Childs.Count > 0)
                {
                    kept.Add(channel);
                }
            }

            return kept;
        }
    }
}
