/*
 * Converts between a link order string and a list of link ids, and checks whether a link is
 * visible to the current principal.
 */
using System.Collections.Generic;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ILinkCollectionUtility
    {
        string UpdateLinkOrderString(string order, LinkOrderOperation operation, params int[] linkIds);
        List<int> GetLinkOrderList(string order);
        string GetLinkOrderString(int[] linkIds);
        bool IsLinkVisibleForCurrentPrincipal(LinkDto link);
    }
}
