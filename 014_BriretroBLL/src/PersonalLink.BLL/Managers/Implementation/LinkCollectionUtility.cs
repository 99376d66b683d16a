using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Implementation
{
    // A link order is the link ids as text, comma separated ("3,7,12"); a link is visible to the principals of its audience.
    public class LinkCollectionUtility : ILinkCollectionUtility
    {
        private readonly IPrincipalManager _principalManager;

        public LinkCollectionUtility(IPrincipalManager principalManager)
        {
            _principalManager = principalManager;
        }

        // Add appends the ids the order does not hold yet; Delete removes every occurrence of the ids.
        public string UpdateLinkOrderString(string order, LinkOrderOperation operation, params int[] linkIds)
        {
            var ids = GetLinkOrderList(order);
            if (operation == LinkOrderOperation.Add)
            {
                ids.AddRange(linkIds.Distinct().Where(id => !ids.Contains(id)).ToList());
            }
            else
            {
                ids.RemoveAll(linkIds.Contains);
            }

            return GetLinkOrderString(ids.ToArray());
        }

        public List<int> GetLinkOrderList(string order)
        {
            return (order ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s.Trim(), out var id) ? id : (int?)null).Where(id => id.HasValue).Select(id => id.Value).ToList();
        }

        public string GetLinkOrderString(int[] linkIds)
        {
            return string.Join(",", linkIds ?? new int[0]);
        }

        // Visible without an audience, or when the audience holds Everybody, the current principal or one of its groups.
        public bool IsLinkVisibleForCurrentPrincipal(LinkDto link)
        {
            if (link.LinkViewers == null || link.LinkViewers.Count == 0)
            {
                return true;
            }

            var audience = new HashSet<int> { _principalManager.DefaultPrincipalId };
            var current = _principalManager.GetCurrentPrincipal();
            if (current != null)
            {
                audience.Add(current.PrincipalID);
                audience.UnionWith(_principalManager.GetUserGroups(current.PrincipalID).Select(g => g.PrincipalID));
            }

            return link.LinkViewers.Any(v => audience.Contains(v.PrincipalID));
        }
    }
}
