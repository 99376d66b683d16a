/*
 * Manages links: corporate links assigned to or removed from views, links added to a view's
 * category, per-view denials, reads, updates and deletes of single links, listing of all links,
 * and who can view a link.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ILinkManager
    {
        bool AddToDeniedList(Guid viewId, LinkDto link);
        bool AssignCorpLinksToView(int userCategoryId, KeyValuePair<Guid, List<LinkDto>> viewLinksPair);
        bool UnAssignCorpLinksFromView(KeyValuePair<Guid, List<LinkDto>> viewLinksPair);
        LinkDto GetLink(int linkId);
        LinkDto AddCorporateLink(LinkDto linkToAdd);
        LinkDto AddLinkToCategory(Guid viewId, LinkDto linkToAdd, bool isAdmin);
        LinkDto UpdateLink(Guid? viewId, LinkDto linkToUpdate, bool editMode);
        bool DeleteLink(int linkId);
        List<PrincipalDto> GetLinkViewers(int linkId);
        List<LinkDto> GetAllLinks();
    }
}
