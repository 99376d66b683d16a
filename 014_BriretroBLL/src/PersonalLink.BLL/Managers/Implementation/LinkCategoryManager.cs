/*
 * Builds the category-and-link lists shown for a personal-link view and keeps the stored
 * per-principal link orders in step with them. Corporate categories and user categories are
 * created, updated and deleted directly through the shared unit of work. Each principal's layout
 * is a PL_LinkOrder row per user category and view, whose Order string the link collection utility
 * turns into link ids and back. Reading categories for a view also writes: it can create the
 * Uncategorized category, move links out of deleted categories and rewrite orders, saving each
 * change at once. Orders owned by the default principal act as the admin layout that user layouts
 * are merged against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Briretro.BLL.Managers;
using Briretro.DAL.Rest;
using PersonalLink.BLL.Objects;
using PersonalLink.DTO;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Objects;
using Briretro.DAL.Repository;
using Briretro.BLL.Managers.Contracts;
using PersonalLink.BLL.Managers.Contracts;

namespace PersonalLink.BLL.Managers.Implementation
{
    public class LinkCategoryManager : ILinkCategoryManager
    {
        /// <summary>
        /// Name used to find or create the per-view fallback category; getCategories always lists
        /// that category first.
        /// </summary>
        private const string uncategorizedCategoryName = "Uncategorized";

        internal readonly Briretro.BLL.Managers.IPrincipalManager _principalManager;
        internal readonly ILinkCollectionUtility _linkCollectionUtility;
        internal readonly Briretro.BLL.Managers.ILogger _logger;
        /// <summary>
        /// One unit of work serves every method here. Several read paths call SaveChanges on it
        /// partway through, so pending changes from earlier calls are saved along with theirs.
        /// </summary>
        internal readonly IUnitOfWork _unitOfWork;

        public LinkCategoryManager(IPrincipalManager principalManager, ILinkCollectionUtility linkCollectionUtility, ILogger logger, IUnitOfWork unitOfWork)
        {
            _principalManager = principalManager;
            _linkCollectionUtility = linkCollectionUtility;
            _logger = logger;
            _unitOfWork = unitOfWork;
        }

        public List<CategoryDto> GetCorporateCategories()
        {
            // Links and their viewers are loaded with each category so the projection below reads
            // them without separate queries per link.
            return _unitOfWork.GetRepository<PL_Category>().Query(c => c.PL_Link, c => c.PL_Link.Select(l => l.PL_LinkViewer))
                .Select(c => new CategoryDto
                {
                    Id = c.CategoryID,
                    Name = c.Name,
                    IsSystemCategory = c.IsSystemCategory,
                    Links = c.PL_Link.Select(l => new LinkDto
                    {
                        Id = l.LinkID,
                        CorporateCategoryID = l.CategoryID.Value,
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
                            Type = t.Principal.Type
                        }).ToList(),
                        BackgroundColor = l.BackgroundColor,
                        FontColor = l.FontColor,
                        IconName = l.IconName,
                        IsRound = l.IsRound,
                        UseIcon = l.UseIcon,
                        IsSystemLink = l.IsSystemLink
                    }).ToList()
                }).ToList();
        }

        /// <summary>
        /// A view id that GetByKey does not find gives a null view, which getCategories
        /// dereferences, so this call throws; only the user path catches that.
        /// </summary>
        public List<CategoryDto> GetCategoriesForAdmin(Guid viewId)
        {
            var view = _unitOfWork.GetRepository<PL_View>().GetByKey(viewId);

            return GetCategoriesForAdmin(view);
        }

        public List<CategoryDto> GetCategoriesForAdmin(PL_View view)
        {
            // The admin sees and edits the default principal's orders, so that principal's id
            // stands in as the viewer.
            var adminId = _principalManager.DefaultPrincipalId;

            return getCategories(view, false, adminId);
        }

        public List<CategoryDto> GetCategoriesForUser(Guid viewId)
        {
            var view = _unitOfWork.GetRepository<PL_View>().GetByKey(viewId);

            return GetCategoriesForUser(view);
        }
        public List<CategoryDto> GetCategoriesForUser(PL_View view)
        {
            try
            {
                var currentPrincipal = _principalManager.GetCurrentPrincipal();
                // A user who has never saved an order in this view is shown the default
                // principal's layout. For example, with no PL_LinkOrder row for this user and
                // view, viewerId becomes DefaultPrincipalId; after the user's first SetLinkOrder,
                // their own orders are used.
                var viewerId = _unitOfWork.GetRepository<PL_LinkOrder>().Query().Any(lo => lo.ViewID == view.ViewID && lo.PrincipalID == currentPrincipal.PrincipalID) ? currentPrincipal.PrincipalID : _principalManager.DefaultPrincipalId;

                return getCategories(view, true, viewerId);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing view, is logged and turned into an empty list
                // rather than thrown to the caller.
                _logger.Error(ex.Message, ex);
                return new List<CategoryDto>();
            }
        }

        /// <summary>
        /// Returns null when no user category has this key; only Id and Name are filled.
        /// </summary>
        public CategoryDto GetUserCategory(int categoryId)
        {
            CategoryDto category = null;
            var dbcategory = _unitOfWork.GetRepository<PL_UserCategory>().GetByKey(categoryId);

            if (dbcategory != null)
            {
                category = new CategoryDto
                {
                    Id = dbcategory.Id,
                    Name = dbcategory.Name
                };
            }
            return category;
        }

        /// <summary>
        /// The Id in the DTO is passed through to the new row. Null is returned when SaveChanges
        /// reports no written rows; otherwise Id and Name are read back from the entity that Add
        /// returned.
        /// </summary>
        public CategoryDto AddUserCategory(Guid viewId, CategoryDto categoryToAdd)
        {
            CategoryDto category = null;
            var userCategory = new PL_UserCategory
            {
                Id = categoryToAdd.Id,
                Name = categoryToAdd.Name,
                ViewId = viewId
            };
            var dbcategory = _unitOfWork.GetRepository<PL_UserCategory>().Add(userCategory);
            var isCategoryAdded = _unitOfWork.SaveChanges() > 0;

            if (isCategoryAdded)
            {
                category = new CategoryDto
                {
                    Id = dbcategory.Id,
                    Name = dbcategory.Name
                };
            }
            return category;
        }

        /// <summary>
        /// A new entity carrying only Id, Name and ViewId is handed to Update. The input DTO is
        /// returned whatever SaveChanges reports.
        /// </summary>
        public CategoryDto UpdateUserCategory(Guid viewId, CategoryDto categoryToUpdate)
        {
            var userCategory = new PL_UserCategory
            {
                Id = categoryToUpdate.Id,
                Name = categoryToUpdate.Name,
                ViewId = viewId
            };
            _unitOfWork.GetRepository<PL_UserCategory>().Update(userCategory);
            _unitOfWork.SaveChanges();

            return categoryToUpdate;
        }

        /// <summary>
        /// Removes every link order in this category, whatever its principal or view. Links of type
        /// System listed in those orders are deleted too, along with their viewers, view links and
        /// deny entries. Links of other types only lose their place in the deleted orders.
        /// </summary>
        public bool DeleteUserCategory(int categoryId)
        {
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();
            var linkRepo = _unitOfWork.GetRepository<PL_Link>();

            foreach (var lo in linkOrderRepo.Query().Where(x => x.UserCategoryId == categoryId).ToList())
            {
                if (lo != null)
                {
                    var linkIds = _linkCollectionUtility.GetLinkOrderList(lo.Order);

                    linkRepo.Query().Where(l => linkIds.Contains(l.LinkID) && l.Type == PersonalLinkType.System).ToList().ForEach(link =>
                    {
                        foreach (var viewer in link.PL_LinkViewer.ToList())
                        {
                            _unitOfWork.GetRepository<PL_LinkViewer>().Delete(viewer);
                        }
                        // Viewers and deny entries are deleted as rows, while the view association
                        // is only cleared, which detaches the link from every view before it is
                        // removed.
                        link.PL_View.Clear();
                        foreach (var dl in link.PL_ViewLinkDenied.ToList())
                        {
                            _unitOfWork.GetRepository<PL_ViewLinkDenied>().Delete(dl);
                        }
                        linkRepo.Delete(link);
                    });

                    linkOrderRepo.Delete(lo);
                }
            }

            // The remaining link orders are cleared from the category before it is deleted by key.
            // If GetByKey returns null here, as GetUserCategory allows for, the call throws before
            // anything is saved.
            _unitOfWork.GetRepository<PL_UserCategory>().GetByKey(categoryId).PL_LinkOrder.Clear();
            _unitOfWork.GetRepository<PL_UserCategory>().Delete(categoryId);
            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Returns null when the key is not found; only Id and Name are mapped.
        /// </summary>
        public CategoryDto GetCorporateCategory(int categoryId)
        {
            CategoryDto category = null;
            var dbcategory = _unitOfWork.GetRepository<PL_Category>().GetByKey(categoryId);

            if (dbcategory != null)
            {
                category = new CategoryDto
                {
                    Id = dbcategory.CategoryID,
                    Name = dbcategory.Name
                };
            }
            return category;
        }

        /// <summary>
        /// IsSystemCategory is not copied, so a category added here keeps the entity's default for
        /// that flag. Null is returned when nothing was saved.
        /// </summary>
        public CategoryDto AddCorporateCategory(CategoryDto categoryToAdd)
        {
            CategoryDto category = null;
            var corporateCategory = new PL_Category
            {
                CategoryID = categoryToAdd.Id,
                Name = categoryToAdd.Name
            };

            var dbcategory = _unitOfWork.GetRepository<PL_Category>().Add(corporateCategory);

            var isCategoryAdded = _unitOfWork.SaveChanges() > 0;

            if (isCategoryAdded)
            {
                category = new CategoryDto
                {
                    Id = dbcategory.CategoryID,
                    Name = dbcategory.Name
                };
            }

            return category;
        }

        /// <summary>
        /// Unlike the add path, IsSystemCategory is taken from the DTO here. The input DTO is
        /// returned unchanged.
        /// </summary>
        public CategoryDto UpdateCorporateCategory(CategoryDto categoryToUpdate)
        {
            var corporateCategory = new PL_Category
            {
                CategoryID = categoryToUpdate.Id,
                Name = categoryToUpdate.Name,
                IsSystemCategory = categoryToUpdate.IsSystemCategory
            };
            _unitOfWork.GetRepository<PL_Category>().Update(corporateCategory);
            _unitOfWork.SaveChanges();

            return categoryToUpdate;
        }

        /// <summary>
        /// For each link in the category, the code deletes its viewers, strips its id from link
        /// orders and detaches it from views and deny lists. Only then does it delete the link and
        /// finally the category. One SaveChanges writes all of it, and the result is true when any
        /// row changed.
        /// </summary>
        public bool DeleteCorporateCategory(int categoryId)
        {
            var corporateCategoryRepo = _unitOfWork.GetRepository<PL_Category>();
            var linkRepo = _unitOfWork.GetRepository<PL_Link>();
            var linkViewerRepo = _unitOfWork.GetRepository<PL_LinkViewer>();
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();

            linkRepo.Query().Where(x => x.CategoryID == categoryId).ToList().ForEach(l =>
            {
                foreach (var viewer in l.PL_LinkViewer.ToList())
                {
                    linkViewerRepo.Delete(viewer);
                }

                // The text match only narrows the search. An order holding link 15 also contains
                // the text of link 5, so UpdateLinkOrderString decides what really changes, and
                // the comparison below skips orders it leaves as they were.
                linkOrderRepo.Query().Where(x => x.Order.Contains(l.LinkID.ToString())).ToList().ForEach(lco =>
                {
                    var updatedOrder = _linkCollectionUtility.UpdateLinkOrderString(lco.Order, LinkOrderOperation.Delete, l.LinkID);
                    if (lco.Order != updatedOrder)
                    {
                        lco.Order = updatedOrder;
                        linkOrderRepo.Update(lco);
                    }
                });
                l.PL_View.Clear();
                l.PL_ViewLinkDenied.Clear();
                linkRepo.Delete(l);
            });

            // The category row is deleted by key after its links, so no link is left pointing at
            // it within the same save.
            corporateCategoryRepo.Delete(categoryId);

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Saves the posted order of each category for either the default principal (admin) or the
        /// current user. Categories not in the list keep their stored orders. The result is false
        /// when no order string changed.
        /// </summary>
        public bool SetLinkOrder(Guid viewId, List<CategoryDto> categories, bool isAdmin)
        {
            var currentPrincipal = _principalManager.GetCurrentPrincipal();
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();
            var linkDenyRepo = _unitOfWork.GetRepository<PL_ViewLinkDenied>();
            var editorPrincipalId = isAdmin ? _principalManager.DefaultPrincipalId : currentPrincipal.PrincipalID;
            var deniedLinksIds = new List<int>();

            // Only a user's own deny entries matter; for the admin the list stays empty, so the
            // admin's stored order becomes exactly the posted ids.
            if (!isAdmin)
            {
                deniedLinksIds = linkDenyRepo.Query()
                     .Where(dl => dl.PrincipalID == editorPrincipalId && dl.ViewID == viewId)
                     .Select(dl => dl.LinkID)
                     .ToList();
            }

            foreach (var category in categories)
            {
                // SingleOrDefault throws if more than one order exists for the same principal,
                // category and view.
                var linkOrder = linkOrderRepo.Query()
                    .SingleOrDefault(lo => lo.PrincipalID == editorPrincipalId
                        && lo.UserCategoryId == category.Id
                        && lo.ViewID == viewId);
                if (linkOrder == null)
                {
                    linkOrder = new PL_LinkOrder
                    {
                        UserCategoryId = category.Id,
                        PrincipalID = editorPrincipalId,
                        ViewID = viewId
                    };
                }

                var existLinkIds = _linkCollectionUtility.GetLinkOrderList(linkOrder.Order);
                var sortingLinks = category.Links.Select(l => l.Id).ToList();

                // Denied links are absent from the posted list, so those already stored for this
                // category are kept at the front. Example: stored [3,7,9], denied [7], posted
                // [9,3] gives [7,9,3]. Links that were denied elsewhere stay dropped, because only
                // stored ids are intersected.
                var merged = existLinkIds.Intersect(deniedLinksIds).Concat(sortingLinks).ToArray();
                var newOrder = _linkCollectionUtility.GetLinkOrderString(merged);

                // Unchanged strings are not written, so reposting the same layout saves nothing.
                if (linkOrder.Order != newOrder)
                {
                    linkOrder.Order = newOrder;
                    linkOrderRepo.AddOrUpdate(linkOrder);
                }
            }

            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Personal links are included only when the view allows them; corporate and system links
        /// always are. Before any links are filled in, the code ensures the Uncategorized category
        /// exists and moves the viewer's personal links out of deleted categories. It also collects
        /// the view-wide id sets that each category needs.
        /// </summary>
        private List<CategoryDto> getCategories(PL_View view, bool excludeOtherUsersLinks, int viewerId)
        {
            var linkTypes = new List<PersonalLinkType> { PersonalLinkType.Corporate, PersonalLinkType.System };
            if (view.AllowPersonalLinks)
            {
                linkTypes.Add(PersonalLinkType.Personal);
            }

            var uncategorizedCategory = getOrAddDefaultCategory(_unitOfWork, view);
            // Categories are read after getOrAddDefaultCategory has saved, so a newly created
            // Uncategorized category is already among them.
            var categories = _unitOfWork.GetRepository<PL_UserCategory>().Query()
                .Where(c => c.ViewId == view.ViewID)
                .Select(uc => new CategoryDto
                {
                    Id = uc.Id,
                    Name = uc.Name
                }).ToList();

            cleanupDeletedCategories(_unitOfWork, viewerId, view, uncategorizedCategory.Id, categories.Select(x => x.Id).ToList());
            var viewInfo = initViewInfo(_unitOfWork, view, viewerId);

            // The sort key is false only for Uncategorized, and false orders before true, so it
            // comes first. OrderBy is stable, so the remaining categories keep the query's order.
            var sortedCategories = categories.OrderBy(lu => !(lu.Id == uncategorizedCategory.Id)).ToList();
            sortedCategories.ForEach(cat =>
            {
                processCategory(_unitOfWork, view, viewerId, cat, linkTypes, excludeOtherUsersLinks, viewInfo);
            });

            return sortedCategories;
        }

        /// <summary>
        /// Gathers the per-view id sets that every category merge uses. These are the viewer's
        /// personal links across all views and the viewer's denied links in this view. They also
        /// include corporate links that appear in none of the default principal's orders for the
        /// view, and every id across all of the viewer's orders for the view.
        /// </summary>
        private ViewInfo initViewInfo(IUnitOfWork uow, PL_View view, int viewerId)
        {
            var linkDenyRepo = uow.GetRepository<PL_ViewLinkDenied>();
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();

            var viewInfo = new ViewInfo();
            viewInfo.PersonalLinkIds = linkRepo.Query().Where(l => l.PrincipalID == viewerId && l.Type == PersonalLinkType.Personal).Select(l => l.LinkID).ToList();
            viewInfo.DeniedLinkIds = linkDenyRepo.Query()
                 .Where(dl => dl.PrincipalID == viewerId && dl.ViewID == view.ViewID)
                 .Select(dl => dl.LinkID).ToArray();
            var corpLinks = linkRepo.Query().Where(l => l.Type == PersonalLinkType.Corporate).Select(l => l.LinkID).ToList();

            var allOrders = linkOrderRepo.Query().Where(lo => (lo.PrincipalID == _principalManager.DefaultPrincipalId || lo.PrincipalID == viewerId)
                    && lo.ViewID == view.ViewID).ToList();

            var allAdminLinkIds = new List<int>();
            allOrders.Where(x => x.PrincipalID == _principalManager.DefaultPrincipalId).ToList().ForEach(lo =>
            {
                var order = _linkCollectionUtility.GetLinkOrderList(lo.Order);
                allAdminLinkIds.AddRange(order);
            });

            // A corporate link the admin has not placed in any category of this view counts as not
            // assigned, and mergeLinks removes it from sortable user layouts.
            viewInfo.NotAssignedCorpLinkIds = corpLinks.Except(allAdminLinkIds).ToList();

            viewInfo.AllUsersLinks = allOrders.Where(x => x.PrincipalID == viewerId).SelectMany(lo =>
            {
                var order = _linkCollectionUtility.GetLinkOrderList(lo.Order);
                return order;
            }).ToList();

            return viewInfo;
        }

        /// <summary>
        /// Fills cat.Links from the viewer's order merged with the admin order, then writes the
        /// cleaned order back. When the viewer is the default principal, both orders are the same
        /// row. A missing order becomes a new, unsaved row with an empty Order.
        /// </summary>
        private void processCategory(IUnitOfWork uow, PL_View view, int viewerId, CategoryDto cat, List<PersonalLinkType> linkTypes, bool excludeOtherUsersLinks, ViewInfo viewInfo)
        {
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();

            var linkOrder = linkOrderRepo.Query()
                    .SingleOrDefault(lo => lo.PrincipalID == viewerId && lo.UserCategoryId == cat.Id && lo.ViewID == view.ViewID);

            if (linkOrder == null)
            {
                linkOrder = new PL_LinkOrder();
                linkOrder.UserCategoryId = cat.Id;
                linkOrder.PrincipalID = viewerId;
                linkOrder.ViewID = view.ViewID;
            }
            PL_LinkOrder adminLinkOrder = linkOrder;

            if (viewerId != _principalManager.DefaultPrincipalId)
            {
                var editorLinkOrder = linkOrderRepo.Query()
                    .SingleOrDefault(lo => lo.PrincipalID == _principalManager.DefaultPrincipalId
                        && lo.UserCategoryId == cat.Id
                        && lo.ViewID == view.ViewID);

                if (editorLinkOrder == null)
                {
                    editorLinkOrder = new PL_LinkOrder();
                    editorLinkOrder.UserCategoryId = cat.Id;
                    editorLinkOrder.PrincipalID = _principalManager.DefaultPrincipalId;
                    editorLinkOrder.ViewID = view.ViewID;
                }
                adminLinkOrder = editorLinkOrder;
            }

            var nonFilteredLinkIds = mergeLinks(view.AllowUserSortPredefLinks, viewInfo, adminLinkOrder.Order, linkOrder.Order);
            var filteredLinkIds = excludeDeniedLinks(view.AllowUserDeletePredefLinks, viewInfo.DeniedLinkIds, nonFilteredLinkIds);

            // Only ids in the merged list whose link type is allowed are kept. Sorting happens in
            // memory by position in the list: for ids [9,3,5] read back as 3,5,9, the result is
            // 9,3,5. Ids with no matching link are dropped.
            cat.Links = linkRepo.Query(l => l.PL_LinkViewer)
                .Where(l => filteredLinkIds.Contains(l.LinkID) && linkTypes.Contains(l.Type)).ToList()
                .OrderBy(l => Array.IndexOf(filteredLinkIds, l.LinkID))
                .Select(link =>
            {
                var dto = mapLinkToDto(link);
                // CorporateCategoryID is the link's own corporate category, which can be null,
                // while UserCategoryID is the category being built.
                dto.CorporateCategoryID = link.CategoryID;
                dto.UserCategoryID = cat.Id;
                return dto;
            }).ToList();

            // The order is written before the visibility filter below, so links hidden from the
            // current principal keep their stored place instead of being pruned.
            updateOrder(uow, cat.Links.Select(l => l.Id).ToArray(), viewInfo.DeniedLinkIds, nonFilteredLinkIds, linkOrder);

            if (excludeOtherUsersLinks)
            {
                cat.Links = cat.Links.Where(catLink => _linkCollectionUtility.IsLinkVisibleForCurrentPrincipal(catLink)).ToList();
            }
        }

        /// <summary>
        /// Keeps from the merged ids only those that were shown or are denied, and saves at once if
        /// the string changed. Example: merged [4,8,6], shown [4], denied [6] gives filtered-out
        /// [8] and order [4,6]. Except also drops repeated ids. Personal links in a view that
        /// disallows them are neither shown nor, unless denied, kept.
        /// </summary>
        private void updateOrder(IUnitOfWork uow, int[] linkIds, int[] deniedLinkIds, int[] nonFilteredLinkIds, PL_LinkOrder userOrder)
        {
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();

            var filteredOutLinks = nonFilteredLinkIds.Except(linkIds.Concat(deniedLinkIds)).ToArray();
            var updatedLinkOrder = _linkCollectionUtility.GetLinkOrderString(nonFilteredLinkIds.Except(filteredOutLinks).ToArray());

            if (userOrder.Order != updatedLinkOrder)
            {
                userOrder.Order = updatedLinkOrder;
                linkOrderRepo.AddOrUpdate(userOrder);
                uow.SaveChanges();
            }
        }       

        /// <summary>
        /// Deny entries hide links only when the view lets users delete predefined links; otherwise
        /// every merged id is passed on. Except also removes duplicates.
        /// </summary>
        private int[] excludeDeniedLinks(bool allowUserDeletePredefLinks, int[] deniedLinkIds, int[] filteredLinkIds)
        {
            if (allowUserDeletePredefLinks)
            {
                filteredLinkIds = filteredLinkIds.Except(deniedLinkIds).ToArray();
            }
            return filteredLinkIds;
        }

        /// <summary>
        /// With user sorting allowed, the user's order leads. Admin links found in none of the
        /// viewer's orders for the view are then appended, and corporate links the admin never
        /// placed are removed. Example: admin [1,2,3], user [3,1] gives [3,1,2]. Otherwise the
        /// admin order leads, followed by the user's own personal links. Example: admin [1,2], user
        /// [2,50,1], personal [50] gives [1,2,50].
        /// </summary>
        private int[] mergeLinks(bool allowUserSortPredefLinks, ViewInfo viewInfo, string adminOrder, string userOrder)
        {
            var adminLinkIds = _linkCollectionUtility.GetLinkOrderList(adminOrder);
            var userLinkIds = _linkCollectionUtility.GetLinkOrderList(userOrder);

            int[] nonFilteredLinkIds;
            if (allowUserSortPredefLinks)
            {
                // AllUsersLinks spans every category, so a link the user moved into another
                // category is not added back here.
                var newLinkIds = adminLinkIds.Except(viewInfo.AllUsersLinks).ToList();
                nonFilteredLinkIds = userLinkIds.ToArray();
                if (newLinkIds.Any())
                {
                    nonFilteredLinkIds = nonFilteredLinkIds.Concat(newLinkIds).ToArray();
                }

                nonFilteredLinkIds = nonFilteredLinkIds.Except(viewInfo.NotAssignedCorpLinkIds).ToArray();
            }
            else
            {
                nonFilteredLinkIds = adminLinkIds.Concat(userLinkIds.Intersect(viewInfo.PersonalLinkIds)).ToArray();
            }
            return nonFilteredLinkIds;
        }

        /// <summary>
        /// Finds the viewer's orders in this view whose category no longer exists and appends their
        /// personal links to the Uncategorized order. Other links in those orders are not moved.
        /// The change is saved at once.
        /// </summary>
        private void cleanupDeletedCategories(IUnitOfWork uow, int viewerId, PL_View view, int uncategorizedCategoryId, List<int> userCategoryIds)
        {
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();

            var linkOrders = linkOrderRepo.Query().Where(lo => lo.PrincipalID == viewerId && lo.ViewID == view.ViewID).ToList();
            var deletedCategoriesIds = linkOrders.Select(lo => lo.UserCategoryId).Except(userCategoryIds).ToList();

            if (deletedCategoriesIds.Any())
            {
                var orphinedLinkOrders = linkOrders.Where(lo => deletedCategoriesIds.Contains(lo.UserCategoryId)).ToList();
                var usersPersonalLinksIds = linkRepo.Query().Where(l => l.PrincipalID == viewerId && l.Type == PersonalLinkType.Personal).Select(l => l.LinkID).ToList();

                var uncategorizedCategoryOrder = linkOrderRepo.Query().SingleOrDefault(lo => lo.PrincipalID == viewerId && lo.UserCategoryId == uncategorizedCategoryId)
                    ?? new PL_LinkOrder { UserCategoryId = uncategorizedCategoryId, PrincipalID = viewerId, ViewID = view.ViewID };
                orphinedLinkOrders.ForEach(lo =>
                {
                    var linkIds = _linkCollectionUtility.GetLinkOrderList(lo.Order).Intersect(usersPersonalLinksIds).ToArray();
                    uncategorizedCategoryOrder.Order = _linkCollectionUtility.UpdateLinkOrderString(uncategorizedCategoryOrder.Order, LinkOrderOperation.Add, linkIds);
                });
                linkOrderRepo.AddOrUpdate(uncategorizedCategoryOrder);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Category ids are left unset for the caller to fill. Viewer mapping reads each viewer's
        /// Principal, so the link's PL_LinkViewer collection must be loadable.
        /// </summary>
        private LinkDto mapLinkToDto(PL_Link dblink)
        {
            LinkDto link = new LinkDto
            {
                Id = dblink.LinkID,
                Name = dblink.Name,
                Type = dblink.Type,
                Url = dblink.Url,
                Description = dblink.Description,
                ImageUrl = dblink.ImageUrl,
                OpenInNewWindow = dblink.OpenInNewWindow,
                PrincipalID = dblink.PrincipalID,
                LinkViewers = dblink.PL_LinkViewer.Select(t => new PrincipalDto
                {
                    PrincipalID = t.PrincipalID,
                    DisplayName = t.Principal.DisplayName,
                    GroupId = t.Principal.GroupId,
                    LoginName = t.Principal.LoginName,
                    Type = t.Principal.Type
                }).ToList(),
                BackgroundColor = dblink.BackgroundColor,
                FontColor = dblink.FontColor,
                IconName = dblink.IconName,
                IsRound = dblink.IsRound,
                UseIcon = dblink.UseIcon,
                IsSystemLink = dblink.IsSystemLink
            };
            return link;
        }

        /// <summary>
        /// Looks up the view's Uncategorized category by name and creates and saves it when absent.
        /// SingleOrDefault throws if the view already holds two categories with that name.
        /// </summary>
        private Briretro.DAL.EF.DAL.PL_UserCategory getOrAddDefaultCategory(IUnitOfWork uow, PL_View view)
        {
            var defaultCategory = uow.GetRepository<PL_UserCategory>().Query()
                    .SingleOrDefault(uc => uc.Name == uncategorizedCategoryName && uc.ViewId == view.ViewID);
            if (defaultCategory == null)
            {
                defaultCategory = uow.GetRepository<PL_UserCategory>().Add(new PL_UserCategory { Name = uncategorizedCategoryName, ViewId = view.ViewID });
                uow.SaveChanges();
            }

            return defaultCategory;
        }
    }
}
