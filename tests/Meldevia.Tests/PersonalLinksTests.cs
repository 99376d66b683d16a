/*
 * Each test writes its own views and audiences straight into the database through
 * MeldeviaContainer, then acts through ILinkManager and ILinkCategoryManager, with As switching
 * the acting login around every call. Admin acts in admin mode: SetOrder and Seen pass login ==
 * Admin, so Admin edits and reads the predefined order while other users edit and read their own.
 * Seen flattens the visible categories into "Name: link, link" strings, so a whole view can be
 * checked with one array assertion, and Order reads a user's stored link order row directly. The
 * final test checks the order-string utility that turns those rows into id lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;
using Xunit;

namespace Meldevia.Tests
{
    // The personal link managers from the program's container, each call as the user named; principals are database rows,
    // the signed-in user is found through Graph (the cloud stand-in on 18050, as for PrincipalsTests).
    public class PersonalLinksTests : IDisposable
    {
        /// <summary>
        /// Comparing a login with Admin also decides admin mode in SetOrder and Seen.
        /// </summary>
        private const string Admin = "admin@contoso.com", Anna = "anna@contoso.com", Bob = "bob@contoso.com", Carl = "carl@contoso.com";
        private readonly CloudStandInServer _cloud = new CloudStandInServer();
        /// <summary>
        /// Principal ids of Anna and Bob, used as audience members and viewers and for reading
        /// Anna's stored order.
        /// </summary>
        private readonly int _anna, _bob;

        public PersonalLinksTests()
        {
            TestProgram.Start();
            _cloud.Start(18050, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "directory.json"));
            // Removes what is cached under "Principal", so principal lookups in this test start
            // with no cached entries.
            Ioc.Resolve<ICacheManager>().RemoveAll("Principal");
            // User finds or creates each row, so rows left by earlier tests are reused rather than
            // duplicated.
            User(Admin);
            _anna = User(Anna);
            _bob = User(Bob);
            User(Carl);
        }

        public void Dispose()
        {
            _cloud.Stop();
        }

        /// <summary>
        /// Resolved again on every access instead of held in a field.
        /// </summary>
        private static ILinkManager Links => Ioc.Resolve<ILinkManager>();

        private static ILinkCategoryManager Categories => Ioc.Resolve<ILinkCategoryManager>();

        /// <summary>
        /// The login goes into the logical call context under the principal header, which flows
        /// into the manager call; finally clears it even if call throws, so no later call runs as
        /// this user. A nested As would clear the outer login on return, which is why calls are
        /// kept flat.
        /// </summary>
        private static T As<T>(string login, Func<T> call)
        {
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, login);
            try
            {
                return call();
            }
            finally
            {
                CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, null);
            }
        }

        /// <summary>
        /// The Url is the name without spaces, e.g. "Sales portal" gives .../Salesportal; each
        /// viewer id becomes a PrincipalDto with only PrincipalID set, and no viewers give an empty
        /// list.
        /// </summary>
        private static LinkDto Link(string name, int userCategoryId, PersonalLinkType type = PersonalLinkType.Corporate, params int[] viewers)
        {
            return new LinkDto
            {
                Name = name, Url = "https://contoso.sharepoint.com/" + name.Replace(" ", ""), Type = type, UserCategoryID = userCategoryId,
                LinkViewers = viewers.Select(v => new PrincipalDto { PrincipalID = v }).ToList()
            };
        }

        private static CategoryDto Category(Guid view, string name) => As(Admin, () => Categories.AddUserCategory(view, new CategoryDto { Name = name }));

        /// <summary>
        /// Always a corporate link, added by Admin with the admin flag set; the view's flags decide
        /// whether users may re-sort or hide such links.
        /// </summary>
        private static LinkDto Predefined(Guid view, string name, CategoryDto category, params int[] viewers)
        {
            return As(Admin, () => Links.AddLinkToCategory(view, Link(name, category.Id, PersonalLinkType.Corporate, viewers), true));
        }

        /// <summary>
        /// Sends one category holding the links in the wanted order; the result is false when
        /// nothing needed saving, as the denied-link test shows.
        /// </summary>
        private static bool SetOrder(string login, Guid view, CategoryDto category, params LinkDto[] links)
        {
            return As(login, () => Categories.SetLinkOrder(view, new List<CategoryDto> { new CategoryDto { Id = category.Id, Links = links.ToList() } }, login == Admin));
        }

        // Each category of the view as "Name: link, link" as the user sees it (the admin: as the predefined order stands).
        private static string[] Seen(string login, Guid view)
        {
            // An empty category still gives "Name: " with a trailing space, since joining no names
            // yields an empty string.
            var categories = As(login, () => login == Admin ? Categories.GetCategoriesForAdmin(view) : Categories.GetCategoriesForUser(view));
            return categories.Select(c => c.Name + ": " + string.Join(", ", c.Links.Select(l => l.Name))).ToArray();
        }

        [Fact]
        public void LinksAreAddedOrderedMovedAndRemovedAndEachUserSeesTheirOwn()
        {
            var view = View(personalLinks: true, userSorting: true, userRemoving: true);
            var readers = Audience("Link readers", _anna);
            var tools = Category(view, "Tools");
            var news = Category(view, "News");
            var wiki = Predefined(view, "Wiki", tools);
            var sales = Predefined(view, "Sales portal", tools, readers);
            var mail = Predefined(view, "Mail", tools);
            // Uncategorized is listed first although only Tools and News were added; Admin sees
            // links in the order they were added.
            Assert.Equal(new[] { "Uncategorized: ", "Tools: Wiki, Sales portal, Mail", "News: " }, Seen(Admin, view));

            // Admin's new Tools order is Mail, Wiki, Sales portal; Wiki then moves to News,
            // leaving Mail and Sales portal.
            Assert.True(SetOrder(Admin, view, tools, mail, wiki, sales));
            wiki.UserCategoryID = news.Id;
            As(Admin, () => Links.UpdateLink(view, wiki, true));

            // Sales portal has the readers audience, which holds only Anna, so Bob never sees it.
            Assert.Equal(new[] { "Uncategorized: ", "Tools: Mail, Sales portal", "News: Wiki" }, Seen(Anna, view));
            Assert.Equal(new[] { "Uncategorized: ", "Tools: Mail", "News: Wiki" }, Seen(Bob, view));

            var uncategorized = As(Anna, () => Categories.GetCategoriesForUser(view)).First();
            // Added without admin mode, the link belongs to the caller, so its PrincipalID is
            // Anna's.
            var mine = As(Anna, () => Links.AddLinkToCategory(view, Link("My page", uncategorized.Id, PersonalLinkType.Personal), false));
            Assert.Equal(_anna, mine.PrincipalID);
            // Anna's own order changes only what she sees; Bob still gets the admin order.
            Assert.True(SetOrder(Anna, view, tools, sales, mail));
            Assert.Equal(new[] { "Uncategorized: My page", "Tools: Sales portal, Mail", "News: Wiki" }, Seen(Anna, view));
            Assert.Equal(new[] { "Uncategorized: ", "Tools: Mail", "News: Wiki" }, Seen(Bob, view));

            Assert.True(As(Anna, () => Links.AddToDeniedList(view, mail)));
            Assert.True(As(Admin, () => Links.DeleteLink(sales.Id)));
            Assert.True(As(Admin, () => Categories.DeleteUserCategory(news.Id)));

            // Anna no longer sees Mail, which she put on the denied list; Sales portal is deleted
            // and News is gone together with its category.
            Assert.Equal(new[] { "Uncategorized: My page", "Tools: " }, Seen(Anna, view));
            Assert.Equal(new[] { "Uncategorized: ", "Tools: Mail" }, Seen(Bob, view));
            Assert.Null(Links.GetLink(sales.Id));
            // Wiki is hidden once News is deleted, yet its row remains.
            Assert.Equal("Wiki", Links.GetLink(wiki.Id).Name);   // a corporate link outlives its category
        }

        [Fact]
        public void ALinkMovesToACategoryThatHasNoOrderYet()
        {
            var view = View(personalLinks: true, userSorting: true, userRemoving: true);
            var tools = Category(view, "Tools");
            var wiki = Predefined(view, "Wiki", tools);
            wiki.UserCategoryID = Category(view, "News").Id;
            As(Admin, () => Links.UpdateLink(view, wiki, true));

            // Nothing had been placed in News before, so it has no link order yet, and Wiki must
            // still appear there.
            Assert.Equal(new[] { "Uncategorized: ", "Tools: ", "News: Wiki" }, Seen(Admin, view));
        }

        [Fact]
        public void CorporateLinksWithTheirAudienceAreAssignedToViewsAndGoWithTheirCategory()
        {
            var view = View(personalLinks: false, userSorting: true, userRemoving: true);
            var readers = Audience("Corporate readers", _anna);
            var category = As(Admin, () => Categories.AddCorporateCategory(new CategoryDto { Name = "HR links" }));
            // The update renames the category and sets IsSystemCategory; both are checked below.
            As(Admin, () => Categories.UpdateCorporateCategory(new CategoryDto { Id = category.Id, Name = "HR and payroll", IsSystemCategory = true }));
            var payroll = As(Admin, () => Links.AddCorporateLink(new LinkDto
            {
                Name = "Payroll", Url = "https://contoso.sharepoint.com/payroll", Type = PersonalLinkType.Corporate, CorporateCategoryID = category.Id,
                LinkViewers = new List<PrincipalDto> { new PrincipalDto { LoginName = Bob, Type = PrincipalType.User }, new PrincipalDto { PrincipalID = readers } }
            }));

            Assert.Equal("HR and payroll", Categories.GetCorporateCategory(category.Id).Name);
            Assert.Equal(new[] { _bob, readers }.OrderBy(id => id), Links.GetLinkViewers(payroll.Id).Select(v => v.PrincipalID).OrderBy(id => id));
            var corporate = Categories.GetCorporateCategories().Single(c => c.Id == category.Id);
            Assert.True(corporate.IsSystemCategory);
            Assert.Equal(2, corporate.Links.Single().LinkViewers.Count);
            Assert.Contains(Links.GetAllLinks(), l => l.Id == payroll.Id && l.LinkViewers.Count == 2);

            var shortcuts = Category(view, "Shortcuts");
            // Places the corporate link in the view's Shortcuts category; it reaches Anna through
            // the audience and Bob directly, while Carl has neither.
            Assert.True(As(Admin, () => Links.AssignCorpLinksToView(shortcuts.Id, new KeyValuePair<Guid, List<LinkDto>>(view, new List<LinkDto> { payroll }))));
            Assert.Equal(new[] { "Uncategorized: ", "Shortcuts: Payroll" }, Seen(Anna, view));
            Assert.Equal(new[] { "Uncategorized: ", "Shortcuts: Payroll" }, Seen(Bob, view));
            Assert.Equal(new[] { "Uncategorized: ", "Shortcuts: " }, Seen(Carl, view));

            // Unassigning removes the link from the view; it is assigned again below to test
            // deleting its category.
            Assert.True(As(Admin, () => Links.UnAssignCorpLinksFromView(new KeyValuePair<Guid, List<LinkDto>>(view, new List<LinkDto> { payroll }))));
            Assert.Equal(new[] { "Uncategorized: ", "Shortcuts: " }, Seen(Admin, view));

            Assert.True(As(Admin, () => Links.AssignCorpLinksToView(shortcuts.Id, new KeyValuePair<Guid, List<LinkDto>>(view, new List<LinkDto> { payroll }))));
            // Deleting a corporate category also deletes its links, which takes them out of the
            // view.
            Assert.True(As(Admin, () => Categories.DeleteCorporateCategory(category.Id)));
            Assert.Null(Links.GetLink(payroll.Id));
            Assert.Null(Categories.GetCorporateCategory(category.Id));
            Assert.Equal(new[] { "Uncategorized: ", "Shortcuts: " }, Seen(Admin, view));
        }

        [Fact]
        public void SmartWordsInALinkAreFilledForTheUserWhoSavesIt()
        {
            var view = View(personalLinks: true, userSorting: true, userRemoving: true);
            var tools = Category(view, "Tools");
            // Name and Url hold bracketed smart words that are filled for the user who saves the
            // link, so Anna's save gives Sales values.
            var link = Link("[DepartmentName] site", tools.Id, PersonalLinkType.Personal);
            link.Url = "[departmenturl]/SitePages/Home.aspx";

            var saved = As(Anna, () => Links.AddLinkToCategory(view, link, false));
            Assert.Equal("Sales site", saved.Name);
            Assert.Equal("https://contoso.sharepoint.com/sites/sales/SitePages/Home.aspx", saved.Url);

            var stored = Links.GetLink(saved.Id);
            // The stored row keeps the raw smart word; only the returned link is filled.
            Assert.Equal("[departmenturl]/SitePages/Home.aspx", stored.Url);
            stored.UserCategoryID = tools.Id;
            // Saved again by Carl, the same stored Url is filled with Carl's values instead of
            // Anna's.
            Assert.Equal("https://contoso.sharepoint.com/sites/hr/SitePages/Home.aspx", As(Carl, () => Links.UpdateLink(view, stored, false)).Url);
        }

        [Fact]
        public void TheUncategorizedCategoryIsAddedOnceAndListedFirst()
        {
            var view = View(personalLinks: true, userSorting: true, userRemoving: true);
            Category(view, "Tools");

            Assert.Equal(new[] { "Uncategorized: ", "Tools: " }, Seen(Admin, view));
            Assert.Equal(new[] { "Uncategorized: ", "Tools: " }, Seen(Anna, view));
            using (var db = new MeldeviaContainer())
            {
                // Reading the view as Admin and then as Anna must not create a second
                // Uncategorized row.
                Assert.Equal(1, db.PL_UserCategory.Count(c => c.ViewId == view && c.Name == "Uncategorized"));
            }
        }

        [Fact]
        public void UsersSortPredefinedLinksOnlyWhereTheViewAllowsIt()
        {
            var sorting = View(personalLinks: true, userSorting: true, userRemoving: false);
            var fixedOrder = View(personalLinks: true, userSorting: false, userRemoving: false);
            foreach (var view in new[] { sorting, fixedOrder })
            {
                var tools = Category(view, "Tools");
                var a = Predefined(view, "A", tools);
                var b = Predefined(view, "B", tools);
                // Anna puts her own link first in a stored order, and C is added by Admin only
                // after that order exists.
                var mine = As(Anna, () => Links.AddLinkToCategory(view, Link("Mine", tools.Id, PersonalLinkType.Personal), false));
                Assert.True(SetOrder(Anna, view, tools, mine, b, a));
                Predefined(view, "C", tools);
            }

            Assert.Equal("Tools: Mine, B, A, C", Seen(Anna, sorting).Last());       // the user's order, new predefined links after it
            Assert.Equal("Tools: A, B, C, Mine", Seen(Anna, fixedOrder).Last());    // the predefined order, own links after it
            // Bob has neither a stored order nor a personal link, so he sees just the predefined
            // order.
            Assert.Equal("Tools: A, B, C", Seen(Bob, fixedOrder).Last());
        }

        [Fact]
        public void DeniedLinksAreHiddenWhereUsersMayRemovePredefinedLinksAndKeptThroughSorting()
        {
            var removing = View(personalLinks: false, userSorting: true, userRemoving: true);
            var keeping = View(personalLinks: false, userSorting: true, userRemoving: false);
            foreach (var view in new[] { removing, keeping })
            {
                var tools = Category(view, "Tools");
                var a = Predefined(view, "A", tools);
                var b = Predefined(view, "B", tools);
                // Anna first stores A, B so that her order row exists before the denial.
                Assert.True(SetOrder(Anna, view, tools, a, b));
                Assert.True(As(Anna, () => Links.AddToDeniedList(view, a)));
                Assert.False(SetOrder(Anna, view, tools, b));   // the denied link stays in the user's order: nothing to save
                // Order example: with link ids 41 and 42 the stored string stays "41,42", because
                // the save that left A out was not made.
                Assert.Equal(a.Id + "," + b.Id, Order(_anna, view, tools.Id));
            }

            // Only the view that allows removing predefined links hides A for Anna; Bob never
            // denied it.
            Assert.Equal("Tools: B", Seen(Anna, removing).Last());
            Assert.Equal("Tools: A, B", Seen(Anna, keeping).Last());
            Assert.Equal("Tools: A, B", Seen(Bob, removing).Last());
        }

        [Fact]
        public void DeletingACategoryDeletesItsSystemLinksAndKeepsCorporateOnes()
        {
            var view = View(personalLinks: false, userSorting: true, userRemoving: true);
            var tools = Category(view, "Tools");
            // A System link added in admin mode, also put on the denied list before its category
            // is deleted.
            var system = As(Admin, () => Links.AddLinkToCategory(view, Link("Search", tools.Id, PersonalLinkType.System), true));
            var corporate = Predefined(view, "Wiki", tools);
            As(Admin, () => Links.AddToDeniedList(view, system));

            Assert.True(As(Admin, () => Categories.DeleteUserCategory(tools.Id)));

            // The System link goes with its category, while the corporate link survives; only
            // Uncategorized is left in the view.
            Assert.Null(Links.GetLink(system.Id));
            Assert.NotNull(Links.GetLink(corporate.Id));
            Assert.Null(Categories.GetUserCategory(tools.Id));
            Assert.Equal(new[] { "Uncategorized: " }, Seen(Admin, view));
        }

        [Fact]
        public void ALinkOrderIsTheLinkIdsOnceEachInTheirOrder()
        {
            var utility = Ioc.Resolve<ILinkCollectionUtility>();

            // Add keeps the first appearance of each id: starting from null, 3, 7, 3 gives "3,7".
            Assert.Equal("3,7", utility.UpdateLinkOrderString(null, LinkOrderOperation.Add, 3, 7, 3));
            // 7 is already present and is skipped; 12 is appended.
            Assert.Equal("3,7,12", utility.UpdateLinkOrderString("3,7", LinkOrderOperation.Add, 7, 12));
            // Delete removes every given id, so 3 and 12 go and "7" remains.
            Assert.Equal("7", utility.UpdateLinkOrderString("3,7,12", LinkOrderOperation.Delete, 3, 12));
            // Parsing trims spaces and skips the empty entry after the trailing comma.
            Assert.Equal(new[] { 12, 3 }, utility.GetLinkOrderList(" 12, 3,"));
            Assert.Empty(utility.GetLinkOrderList(""));
        }

        /// <summary>
        /// Adds a view row with the three permission flags; a new Guid keeps each test's views
        /// apart.
        /// </summary>
        private static Guid View(bool personalLinks, bool userSorting, bool userRemoving)
        {
            using (var db = new MeldeviaContainer())
            {
                var view = db.PL_View.Add(new PL_View { ViewID = Guid.NewGuid(), AllowPersonalLinks = personalLinks, AllowUserSortPredefLinks = userSorting, AllowUserDeletePredefLinks = userRemoving });
                db.SaveChanges();
                return view.ViewID;
            }
        }

        /// <summary>
        /// Single throws if the user has no stored order, or more than one, for the view and
        /// category.
        /// </summary>
        private static string Order(int principalId, Guid view, int categoryId)
        {
            using (var db = new MeldeviaContainer())
            {
                return db.PL_LinkOrder.Single(o => o.PrincipalID == principalId && o.ViewID == view && o.UserCategoryId == categoryId).Order;
            }
        }

        /// <summary>
        /// Looks for a User-type principal with this login and adds one if there is none; the id is
        /// read after SaveChanges, when a new row has its key.
        /// </summary>
        private static int User(string login)
        {
            using (var db = new MeldeviaContainer())
            {
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login && p.Type == PrincipalType.User)
                    ?? db.Principal.Add(new Principal { LoginName = login, DisplayName = login, Type = PrincipalType.User, LanguageTag = "en-us" });
                db.SaveChanges();
                return user.PrincipalID;
            }
        }

        /// <summary>
        /// Adds a CustomAudience principal with a new GroupId and links each given principal,
        /// loaded by id, as a member; its id is read after SaveChanges.
        /// </summary>
        private static int Audience(string name, params int[] memberIds)
        {
            using (var db = new MeldeviaContainer())
            {
                var audience = db.Principal.Add(new Principal { GroupId = Guid.NewGuid(), DisplayName = name, Type = PrincipalType.CustomAudience });
                foreach (var id in memberIds)
                {
                    audience.Members.Add(db.Principal.Find(id));
                }

                db.SaveChanges();
                return audience.PrincipalID;
            }
        }
    }
}
