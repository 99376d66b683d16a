/*
 * Creates, updates and deletes link records and keeps their per-view ordering strings, viewer rows
 * and denied-link rows in step with them. Every method works through the one injected unit of
 * work: repository calls stage changes, and SaveChanges commits them. Ordering is stored as a
 * string per principal, view and user category, and it is edited only through the link collection
 * utility's Add and Delete operations. When a link is created, it is saved first so that its
 * generated LinkID exists before any order or viewer row refers to it. Admin and edit paths write
 * the default principal's order rows, which are shared. Other paths write the current principal's
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using Briretro.DAL.UnitOfWork;
using Briretro.DAL.Repository;
using Briretro.DAL.EF.DAL;

using PersonalLink.BLL.Managers.Contracts;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.SmartWords;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Implementation
{
    public class LinkManager : ILinkManager
    {
        /// <summary>
        /// The unit of work is shared by every method and by the protected helpers, so changes
        /// staged by one repository are committed by whichever SaveChanges call comes next.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILinkCollectionUtility _linkCollectionUtility;
        private readonly IPrincipalManager _principalManager;
        private readonly ILogger _logger;
        private readonly ISmartWords _smartWords;

        public LinkManager(ISmartWords smartWords, IUnitOfWork unitOfWork, ILinkCollectionUtility linkCollectionUtility,
            IPrincipalManager principalManager, ILogger logger)
        {
            _unitOfWork = unitOfWork;
            _linkCollectionUtility = linkCollectionUtility;
            _principalManager = principalManager;
            _logger = logger;
            _smartWords = smartWords;
        }

        /// <summary>
        /// Records a denial row tying the current principal, the link and the view together. Only
        /// the link's Id is read from the DTO. The method returns true when SaveChanges reports at
        /// least one affected row.
        /// </summary>
        public bool AddToDeniedList(Guid viewId, LinkDto link)
        {
            var deniedRepo = _unitOfWork.GetRepository<PL_ViewLinkDenied>();

            var viewer = _principalManager.GetCurrentPrincipal();
            deniedRepo.Add(new PL_ViewLinkDenied
            {
                PrincipalID = viewer.PrincipalID,
                LinkID = link.Id,
                ViewID = viewId
            });

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Appends every link in the pair to the default principal's order string for this user
        /// category and view. If no row exists yet, a new row is built with an empty Order, so the
        /// first assignment starts from a blank list.
        /// </summary>
        public bool AssignCorpLinksToView(int userCategoryId, KeyValuePair<Guid, List<LinkDto>> viewLinksPair)
        {
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();

            // SingleOrDefault throws if more than one row matches, so there must be at most one
            // order row per category, view and principal.
            var linkOrder = linkOrderRepo.Query().SingleOrDefault(lo => lo.UserCategoryId == userCategoryId
                && lo.ViewID == viewLinksPair.Key && lo.PrincipalID == _principalManager.DefaultPrincipalId);
            if (linkOrder == null)
            {
                linkOrder = new PL_LinkOrder
                {
                    UserCategoryId = userCategoryId,
                    PrincipalID = _principalManager.DefaultPrincipalId,
                    ViewID = viewLinksPair.Key,
                    Order = string.Empty
                };
            }

            linkOrder.Order = _linkCollectionUtility.UpdateLinkOrderString(linkOrder.Order, LinkOrderOperation.Add, viewLinksPair.Value.Select(l => l.Id).ToArray());

            // AddOrUpdate covers both paths above: it inserts the newly built row or updates the
            // row that was loaded.
            linkOrderRepo.AddOrUpdate(linkOrder);

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Removes the given link ids from every default-principal order row of the view, across
        /// all user categories, because the caller does not say which category holds them.
        /// </summary>
        public bool UnAssignCorpLinksFromView(KeyValuePair<Guid, List<LinkDto>> viewLinksPair)
        {
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();

            var unassignedLinks = viewLinksPair.Value.Select(l => l.Id).ToList();
            linkOrderRepo.Query().Where(lo => lo.ViewID == viewLinksPair.Key && lo.PrincipalID == _principalManager.DefaultPrincipalId)
               .ToList()
               .ForEach(uco =>
               {
                   var newOrderList = _linkCollectionUtility.UpdateLinkOrderString(uco.Order, LinkOrderOperation.Delete, unassignedLinks.ToArray());
                   // Only rows whose string actually changed are marked as updated. If none of the
                   // ids appear in any row, nothing is staged, and the method may return false.
                   if (uco.Order != newOrderList)
                   {
                       uco.Order = newOrderList;
                       linkOrderRepo.Update(uco);
                   }
               });

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Returns null when no link has this key. A null CategoryID comes back as 0, which is the
        /// reverse of how the add and update methods store 0 as null.
        /// </summary>
        public LinkDto GetLink(int linkId)
        {
            LinkDto link = null;
            var dbLink = _unitOfWork.GetRepository<PL_Link>().GetByKey(linkId);
            if (dbLink != null)
            {
                link = new LinkDto
                {
                    CorporateCategoryID = dbLink.CategoryID.GetValueOrDefault(),
                    Description = dbLink.Description,
                    Id = dbLink.LinkID,
                    ImageUrl = dbLink.ImageUrl,
                    Name = dbLink.Name,
                    OpenInNewWindow = dbLink.OpenInNewWindow,
                    PrincipalID = dbLink.PrincipalID,
                    Type = dbLink.Type,
                    Url = dbLink.Url,
                    BackgroundColor = dbLink.BackgroundColor,
                    FontColor = dbLink.FontColor,
                    IconName = dbLink.IconName,
                    IsRound = dbLink.IsRound,
                    UseIcon = dbLink.UseIcon,
                };
            }

            return link;
        }

        /// <summary>
        /// Saves a new link owned by the current principal and then syncs its viewer rows. It
        /// returns null without writing anything when there is no current principal. No order row
        /// is touched, unlike AddLinkToCategory.
        /// </summary>
        public LinkDto AddCorporateLink(LinkDto linkToAdd)
        {
            LinkDto addedLink = null;

            var linkViewerRepository = _unitOfWork.GetRepository<PL_LinkViewer>();

            var current = _principalManager.GetCurrentPrincipal();
            if (current == null)
                return null;

            var linkRepository = _unitOfWork.GetRepository<PL_Link>();
            var dbAddedLink = linkRepository.Add(new PL_Link
            {
                CategoryID = linkToAdd.CorporateCategoryID == 0 ? null : linkToAdd.CorporateCategoryID,
                Description = linkToAdd.Description,
                ImageUrl = linkToAdd.ImageUrl,
                Name = linkToAdd.Name,
                OpenInNewWindow = linkToAdd.OpenInNewWindow,
                PrincipalID = current.PrincipalID,
                Type = linkToAdd.Type,
                Url = linkToAdd.Url,
                BackgroundColor = linkToAdd.BackgroundColor,
                FontColor = linkToAdd.FontColor,
                IconName = linkToAdd.IconName,
                IsRound = linkToAdd.IsRound,
                UseIcon = linkToAdd.UseIcon,
            });
            // This first save fills in dbAddedLink.LinkID. The DTO built below and the viewer rows
            // both need that id.
            _unitOfWork.SaveChanges();

            addedLink = new LinkDto
            {
                CorporateCategoryID = dbAddedLink.CategoryID.GetValueOrDefault(),
                Description = dbAddedLink.Description,
                Id = dbAddedLink.LinkID,
                ImageUrl = dbAddedLink.ImageUrl,
                Name = dbAddedLink.Name,
                OpenInNewWindow = dbAddedLink.OpenInNewWindow,
                PrincipalID = dbAddedLink.PrincipalID,
                Type = dbAddedLink.Type,
                Url = dbAddedLink.Url,
                UserCategoryID = linkToAdd.UserCategoryID,
                LinkViewers = linkToAdd.LinkViewers,
                BackgroundColor = dbAddedLink.BackgroundColor,
                FontColor = dbAddedLink.FontColor,
                IconName = dbAddedLink.IconName,
                IsRound = dbAddedLink.IsRound,
                UseIcon = dbAddedLink.UseIcon,
            };

            // update the viewers table of the link
            addedLink = updateLinkViewers(_unitOfWork, addedLink, current);
            // Commits the viewer rows that updateLinkViewers staged.
            _unitOfWork.SaveChanges();

            return addedLink;
        }

        /// <summary>
        /// Adds a link the way AddCorporateLink does. It also puts the new id into the order string
        /// for the given view and user category, and then fills the smart words on the result. The
        /// isAdmin flag chooses whether the shared default principal's ordering or the caller's own
        /// ordering is changed.
        /// </summary>
        public LinkDto AddLinkToCategory(Guid viewId, LinkDto linkToAdd, bool isAdmin)
        {
            LinkDto addedlink = null;

            var current = _principalManager.GetCurrentPrincipal();
            if (current == null)
                return null;

            var dbAddedLink = _unitOfWork.GetRepository<PL_Link>().Add(new PL_Link
            {
                CategoryID = linkToAdd?.CorporateCategoryID == 0 ? null : linkToAdd?.CorporateCategoryID,
                Description = linkToAdd.Description,
                ImageUrl = linkToAdd.ImageUrl,
                Name = linkToAdd.Name,
                OpenInNewWindow = linkToAdd.OpenInNewWindow,
                PrincipalID = current.PrincipalID,
                Type = linkToAdd.Type,
                Url = linkToAdd.Url,
                BackgroundColor = linkToAdd.BackgroundColor,
                FontColor = linkToAdd.FontColor,
                IconName = linkToAdd.IconName,
                IsRound = linkToAdd.IsRound,
                UseIcon = linkToAdd.UseIcon,
            });

            _unitOfWork.SaveChanges();

            // The caller's DTO receives the generated id, because updateLinksOrder reads
            // linkToAdd.Id and linkToAdd.UserCategoryID.
            linkToAdd.Id = dbAddedLink.LinkID;

            // This call commits the order change itself, before the viewer rows are staged.
            updateLinksOrder(_unitOfWork, isAdmin, current, viewId, linkToAdd);

            addedlink = new LinkDto
            {
                CorporateCategoryID = dbAddedLink.CategoryID.GetValueOrDefault(),
                Description = dbAddedLink.Description,
                Id = dbAddedLink.LinkID,
                ImageUrl = dbAddedLink.ImageUrl,
                Name = dbAddedLink.Name,
                OpenInNewWindow = dbAddedLink.OpenInNewWindow,
                PrincipalID = dbAddedLink.PrincipalID,
                Type = dbAddedLink.Type,
                Url = dbAddedLink.Url,
                UserCategoryID = linkToAdd.UserCategoryID,
                LinkViewers = linkToAdd.LinkViewers,
                BackgroundColor = dbAddedLink.BackgroundColor,
                FontColor = dbAddedLink.FontColor,
                IconName = dbAddedLink.IconName,
                IsRound = dbAddedLink.IsRound,
                UseIcon = dbAddedLink.UseIcon,
            };

            // update the viewers table of the link
            addedlink = updateLinkViewers(_unitOfWork, addedlink, current);
            // Commits the viewer rows staged by updateLinkViewers.
            _unitOfWork.SaveChanges();

            addedlink.FillSmartWords(_smartWords);

            return addedlink;
        }

        /// <summary>
        /// Overwrites the stored link with the DTO's values and sets the owner to the current
        /// principal. The Update call gets a new entity, so every mapped column is taken from the
        /// DTO. When the user category has changed, the link's id is moved between order strings.
        /// Viewer rows are then synced, and everything is committed with one SaveChanges.
        /// </summary>
        public LinkDto UpdateLink(Guid? viewId, LinkDto linkToUpdate, bool editMode)
        {
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();

            var current = _principalManager.GetCurrentPrincipal();
            if (current == null)
                return null;

            var linkRepository = _unitOfWork.GetRepository<PL_Link>();
            var updatedLink = linkRepository.Update(
                new PL_Link
                {
                    CategoryID = linkToUpdate.CorporateCategoryID == 0 ? null : linkToUpdate.CorporateCategoryID,
                    Description = linkToUpdate.Description,
                    ImageUrl = linkToUpdate.ImageUrl,
                    LinkID = linkToUpdate.Id,
                    Name = linkToUpdate.Name,
                    OpenInNewWindow = linkToUpdate.OpenInNewWindow,
                    PrincipalID = current.PrincipalID,
                    Type = linkToUpdate.Type,
                    Url = linkToUpdate.Url,
                    BackgroundColor = linkToUpdate.BackgroundColor,
                    FontColor = linkToUpdate.FontColor,
                    IconName = linkToUpdate.IconName,
                    IsRound = linkToUpdate.IsRound,
                    UseIcon = linkToUpdate.UseIcon,
                    IsSystemLink = linkToUpdate.IsSystemLink
                });

            // In edit mode, the default principal's shared ordering is changed; otherwise the
            // current principal's own ordering is.
            var editorPrincipalId = editMode ? _principalManager.DefaultPrincipalId : current.PrincipalID;
            if (updatedLink.Type != PersonalLinkType.Application)
            {
                // Application-type links skip the ordering step entirely. The matching rows are
                // loaded with ToList, so the lambdas below run in memory and can call the utility
                // to parse each order string.
                var relatedLinkOrders = linkOrderRepo.Query().Where(lo => lo.PrincipalID == editorPrincipalId && lo.ViewID == viewId)
                    .ToList();

                var currentOrderList = relatedLinkOrders.SingleOrDefault(lco => lco.UserCategoryId == linkToUpdate.UserCategoryID);
                // Finds the row whose order string already contains this link. SingleOrDefault
                // throws if the id appears in more than one row for this principal and view.
                var savedOrderlist = relatedLinkOrders.SingleOrDefault(lco => _linkCollectionUtility.GetLinkOrderList(lco.Order).Contains(linkToUpdate.Id));

                // Example: link 7 sits in category 3's string, and the DTO now says category 5.
                // Then the two rows differ, 7 is appended to category 5's row (built if missing),
                // and 7 is deleted from category 3's row. If the link is in no row, savedOrderlist
                // is null, and nothing is added.
                if (currentOrderList != savedOrderlist)
                {
                    if (currentOrderList == null)
                        currentOrderList = new PL_LinkOrder { UserCategoryId = linkToUpdate.UserCategoryID, Order = string.Empty, PrincipalID = editorPrincipalId, ViewID = viewId.Value };
                    if (savedOrderlist != null)
                    {
                        currentOrderList.Order = _linkCollectionUtility.UpdateLinkOrderString(currentOrderList.Order, LinkOrderOperation.Add, linkToUpdate.Id);
                        savedOrderlist.Order = _linkCollectionUtility.UpdateLinkOrderString(savedOrderlist.Order, LinkOrderOperation.Delete, linkToUpdate.Id);

                        linkOrderRepo.AddOrUpdate(currentOrderList);
                        linkOrderRepo.Update(savedOrderlist);
                    }
                }
            }

            //// update the viewers table of the link
            var updatedlink = updateLinkViewers(_unitOfWork, linkToUpdate, current);
            _unitOfWork.SaveChanges();

            updatedlink.FillSmartWords(_smartWords);

            return updatedlink;
        }

        /// <summary>
        /// Removes a link and the rows that refer to it: viewers, order-string entries, denials,
        /// user-category links and view links. The link itself is deleted last. The method returns
        /// false when the key is not found.
        /// </summary>
        public bool DeleteLink(int linkId)
        {
            var linkViewerRepo = _unitOfWork.GetRepository<PL_LinkViewer>();
            linkViewerRepo.Query().Where(x => x.LinkID == linkId).ToList().ForEach(linkViewerRepo.Delete);

            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();
            var linkRepo = _unitOfWork.GetRepository<PL_Link>();
            var deniedRepo = _unitOfWork.GetRepository<PL_ViewLinkDenied>();

            var linkToDelete = linkRepo.GetByKey(linkId);
            if (linkToDelete == null)
                return false;
            // Order entries and denials are cleaned only for links that are not CorporateList.
            // Only the default principal's order strings are scanned, across every view and
            // category.
            if (linkToDelete.Type != PersonalLinkType.CorporateList)
            {
                linkOrderRepo.Query().Where(lo => lo.PrincipalID == _principalManager.DefaultPrincipalId)
                   .ToList()
                   .ForEach(lco =>
                   {
                       var newOrderList = _linkCollectionUtility.UpdateLinkOrderString(lco.Order, LinkOrderOperation.Delete, linkId);
                       // A row is updated only when removing the id changed its string.
                       if (lco.Order != newOrderList)
                       {
                           lco.Order = newOrderList;
                           linkOrderRepo.Update(lco);
                       }
                   });

                deniedRepo.Query().Where(dl => dl.LinkID == linkId).ToList().ForEach(dl =>
                {
                    deniedRepo.Delete(dl);
                });
            }

            // remove the link from user categories
            var userCategoryLinksRepo = _unitOfWork.GetRepository<PL_LinkUserCategory>();
            // User-category rows are removed for every link type.
            userCategoryLinksRepo.Query().Where(x => x.LinkID == linkId).ToList().ForEach(userCategoryLinksRepo.Delete);

            // remove the link from the views
            _unitOfWork.SqlQuery("DELETE FROM PL_ViewLink WHERE PL_Link_LinkID=@LinkId", CommandType.Text,
                    new SqlParameter("@LinkId", linkId));

            // The link row comes after all of its dependent rows, and a single SaveChanges commits
            // the staged deletes.
            linkRepo.Delete(linkId);

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Lists the principals who can view the link. The projection reads through the Principal
        /// navigation, so the fields are filled in the same query.
        /// </summary>
        public List<PrincipalDto> GetLinkViewers(int linkId)
        {
            var linkViewerRepository = _unitOfWork.GetRepository<PL_LinkViewer>();
            var viewers = linkViewerRepository.Query().Where(x => x.LinkID == linkId).Select(lv => new PrincipalDto
            {
                PrincipalID = lv.PrincipalID,
                DisplayName = lv.Principal.DisplayName,
                GroupId = lv.Principal.GroupId,
                LoginName = lv.Principal.LoginName,
                Type = lv.Principal.Type,
                Email = lv.Principal.Email
            }).ToList();

            return viewers;
        }

        /// <summary>
        /// Projects every link along with its viewer principals. CorporateCategoryID and
        /// UserCategoryID are not mapped here, so they keep their DTO defaults.
        /// </summary>
        public List<LinkDto> GetAllLinks()
        {
            return _unitOfWork.GetRepository<PL_Link>()
                .Query().Select(l => new LinkDto
                {
                    Id = l.LinkID,
                    Name = l.Name,
                    Type = l.Type,
                    Url = l.Url,
                    Description = l.Description,
                    ImageUrl = l.ImageUrl,
                    OpenInNewWindow = l.OpenInNewWindow,
                    PrincipalID = l.PrincipalID,
                    LinkViewers = l.PL_LinkViewer.Where(x => x.LinkID == l.LinkID).Select(t => new PrincipalDto
                    {
                        PrincipalID = t.PrincipalID,
                        DisplayName = t.Principal.DisplayName,
                        GroupId = t.Principal.GroupId,
                        LoginName = t.Principal.LoginName,
                        Email = t.Principal.Email,
                        Type = t.Principal.Type
                    }).ToList(),
                    BackgroundColor = l.BackgroundColor,
                    FontColor = l.FontColor,
                    IconName = l.IconName,
                    IsRound = l.IsRound,
                    UseIcon = l.UseIcon
                })
                .ToList();
        }

        /// <summary>
        /// Makes the stored viewer rows match link.LinkViewers and returns the link with its viewer
        /// list rebuilt. Changes are only staged, so the caller must call SaveChanges. For
        /// CorporateList links, only the given principal is ensured as a viewer.
        /// </summary>
        protected LinkDto updateLinkViewers(IUnitOfWork uow, LinkDto link, PrincipalDto principal)
        {
            var linkViewerRepo = uow.GetRepository<PL_LinkViewer>();
            if (link.Type != PersonalLinkType.CorporateList)
            {
                var dbViewers = linkViewerRepo.Query().Where(v => v.LinkID == link.Id).ToList();

                var addedViewers = new List<PrincipalDto>();
                var unchangedViewers = new List<PrincipalDto>();
                link.LinkViewers.ForEach(x =>
                {
                    // A viewer with PrincipalID 0 is resolved through EnsurePrincipal first. The
                    // reassigned x does not replace the list element, but it goes into one of the
                    // two local lists, and the result is rebuilt from them.
                    if (x.PrincipalID == 0) x = _principalManager.EnsurePrincipal(x);

                    if (dbViewers.Any(p => p.PrincipalID == x.PrincipalID))
                        unchangedViewers.Add(x);
                    else
                        addedViewers.Add(x);
                });

                // Example: stored viewers {1,2} and desired viewers {2,3}. Then unchanged is {2}
                // and added is {3}, row 1 is deleted, row 3 is added, and the returned list is
                // [3,2] with added viewers first.
                dbViewers.ForEach(v =>
                {
                    if (!unchangedViewers.Exists(t => t.PrincipalID == v.PrincipalID))
                    {
                        linkViewerRepo.Delete(v);
                    }
                });
                addedViewers.ForEach(x =>
                {
                    linkViewerRepo.Add(new PL_LinkViewer
                    {
                        LinkID = link.Id,
                        PrincipalID = x.PrincipalID
                    });
                });
                link.LinkViewers = addedViewers.Concat(unchangedViewers).ToList();
            }
            else if(linkViewerRepo.GetByKey(link.Id, principal.PrincipalID) == null)
            {
                linkViewerRepo.Add(new PL_LinkViewer
                {
                    LinkID = link.Id,
                    PrincipalID = principal.PrincipalID
                });

                link.LinkViewers.Clear();
                link.LinkViewers.Add(principal);
            }
                        
            return link;
        }

        /// <summary>
        /// Appends the link id to one order string, chosen by view, user category and editor. The
        /// row is created with an empty Order when it is missing. Unlike the other helper, this one
        /// commits at once through uow.SaveChanges.
        /// </summary>
        protected void updateLinksOrder(IUnitOfWork uow, bool isAdmin,PrincipalDto  principal, Guid viewId, LinkDto linkToAdd)
        {
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();
            // Admins write the default principal's shared ordering, and everyone else writes their
            // own.
            var editorPrincipalId = isAdmin ? _principalManager.DefaultPrincipalId : principal.PrincipalID;

            // SingleOrDefault throws if duplicate rows exist for the same view, category and
            // principal.
            var linkOrder = linkOrderRepo.Query()
                .SingleOrDefault(lo => lo.ViewID == viewId && lo.UserCategoryId == linkToAdd.UserCategoryID
                    && lo.PrincipalID == editorPrincipalId);

            if (linkOrder == null)
            {
                linkOrder = new PL_LinkOrder
                {
                    UserCategoryId = linkToAdd.UserCategoryID,
                    Order = string.Empty,
                    PrincipalID = editorPrincipalId,
                    ViewID = viewId
                };
            }

            linkOrder.Order = _linkCollectionUtility.UpdateLinkOrderString(linkOrder.Order, LinkOrderOperation.Add, linkToAdd.Id);

            linkOrderRepo.AddOrUpdate(linkOrder);
            uow.SaveChanges();
        }
    }
}
