/*
 * Exposes HTTP endpoints that list manual pages from SharePoint search (A to Z, must-read and
 * relevant), report the state of one page (whether it is active, its responsible contacts, its
 * version history), record reads and build a compliance report as CSV. The search lists run paged
 * keyword queries of 500 rows built on queryBuilder. Each result is turned into ManualPage
 * objects, sorted and paired with display templates read from configuration. Must-read and
 * relevant queries are narrowed to the current user's groups, split into chunks of 99 and merged
 * by Path. Most results are cached under keys from getCacheKey, and MarkAsRead removes the
 * CanMarkAsRead entry that a new read makes stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Diagnostics;
using System.Globalization;
using Manual.Managers;
using Manual.Models;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Briretro.BLL.Controllers;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using Briretro.DAL.EF.DAL;
using Briretro.BLL.Objects;
using Manual.Objects;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers.Contracts;

namespace Manual.Controllers
{
	/// <summary>
	/// All collaborators arrive through the constructor and are kept in read-only fields; the
	/// controller keeps no other state between calls.
	/// </summary>
	[RoutePrefix("api/meldevia/manual")]
	public class ManualController : ApiController
	{
		private readonly ICacheManager _cacheManager;
		private readonly ILogger _logger;
		private readonly ProfilePictureManager _profilePictureManager;
		private readonly ManualPagesManager _manualManager;
		private readonly IRightsManager _rightsManager;
		private readonly ISharepointContextFactory _sharepointContextFactory;
		private readonly IUserInfo _userInfo;
		/// <summary>
		/// Prefix of every key built by getCacheKey, module name passed to the logger, and the
		/// module whose cache ClearCache empties.
		/// </summary>
		private readonly string moduleName = "Manual";
		/// <summary>
		/// One hour; lifetime of the A to Z and relevant page lists and of the raw must-read search
		/// rows.
		/// </summary>
		private readonly TimeSpan searchResultCacheTime = new TimeSpan(1, 0, 0);
		private readonly IConfigurationManager _configurationManager;
		private readonly ITranslationManager _translationManager;
		private readonly IPrincipalManager _principalManager;

		public ManualController(ISharepointContextFactory sharepointContextFactory, ICacheManager cacheManager,
			IUserInfo userInfo, IRightsManager rightsManager, ManualPagesManager manualManager, ILogger logger, ProfilePictureManager profilePictureManager, IConfigurationManager configurationManager, ITranslationManager translationManager, IPrincipalManager principalManager)
		{
			_sharepointContextFactory = sharepointContextFactory;
			_cacheManager = cacheManager;
			_userInfo = userInfo;
			_rightsManager = rightsManager;
			_manualManager = manualManager;
			_logger = logger;
			_profilePictureManager = profilePictureManager;
			_configurationManager = configurationManager;
			_translationManager = translationManager;
			_principalManager = principalManager;
		}

		[HttpGet]
		[Route("canmarkasread/{pageListId}/{pageId}/{pageVersion}")]
		public object CanMarkAsRead(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
		{
			// The key is per user because getCacheKey appends the login name, e.g. list L, page 5,
			// version 3_0 and user u give "Manual_canmarkasread:L_5_3_0u"; MarkAsRead builds the
			// same key to drop the entry after a read is recorded.
			var cacheKey = getCacheKey("canmarkasread", pageListId + "_" + pageId + "" + "_" + pageVersion, _userInfo);
			// This check runs with an app-only context, while the other endpoints use the client
			// context from the factory.
			var context = _sharepointContextFactory.GetAppOnlyClientContext();
			return _cacheManager.ExecuteCached(() => _manualManager.CanMarkAsRead(context, pageListId, pageId, webServerRelativeUrl, SPHostUrl), CacheDuration.Intermediate, cacheKey);
		}

		[Route("atoz")]
		public AtoZ GetAtoZPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
		{
			// Commas in selectedProps become underscores, so each site, source, property set and
			// user gets its own one-hour entry.
			var cacheKey = getCacheKey("azpages", siteUrl + "_" + resultSource + "_" + selectedProps.Replace(',', '_'), _userInfo);
			var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();
			return _cacheManager.ExecuteCached(() =>
			{
				AtoZ returnValue = new AtoZ();
				var results = new List<Dictionary<string, object>>();
				// The search starts at row 0 with an empty accumulator and SearchForAToZPages
				// pages through every hit.
				foreach (var searchResult in SearchForAToZPages(0, results, siteUrl, resultSource, additionalProps))
				{
					// A null or empty title becomes an empty string, so the sort below never meets
					// null.
					string ttl = searchResult["Title"] as string;
					//Remove leading and tailing whitespaces
					if (!string.IsNullOrEmpty(ttl))
					{
						ttl = ttl.Trim();
					}
					else
					{
						ttl = "";
					}
					returnValue.ManualPages.Add(new ManualPage(ttl, (string)searchResult["Path"], (string)searchResult["UIVersionStringOWSTEXT"], (string)searchResult["ModifiedOWSDATE"], searchResult));
				}

				//Sort the resulting list
				var unicodeComparer = GetUnicodeComparer();
				
				// Titles compare through GetUnicodeComparer; equal titles put the higher parsed
				// version first, with unparsable versions counted as 0, so "3.0" precedes "2.1".
				// The GroupBy that follows keeps the first row per lower-cased Path in sorted
				// order, so each URL keeps its highest version.
				returnValue.ManualPages =
					returnValue.ManualPages.OrderBy(o => o.Title, unicodeComparer)
						.ThenByDescending(o =>
						{
							float pageVersion;
							return float.TryParse(o.PageVersion, out pageVersion) ? pageVersion : 0;
						}).ToList();

				//Filter the resulting list on distinct URLs
				returnValue.ManualPages =
					returnValue.ManualPages.GroupBy(p => p.Path.ToLower()).Select(p => p.First()).ToList();
				
				// Templates are read on each cache miss, so configuration changes show up once the
				// hour-long entry expires.
				returnValue.DisplayTemplates = GetDisplayTemplates();

				return returnValue;
			}, CacheDuration.Custom(searchResultCacheTime), cacheKey);
		}

		/// <summary>
		/// Builds an ordinal comparer over the digit strings from
		/// GetUnicodeWithDanishCharsSortedCorrect, so "ab" and "AC" become "065066" and "065067"
		/// and sort in that order regardless of case.
		/// </summary>
		private Comparer<string> GetUnicodeComparer()
		{
			//Returned value:
			//If x precedes y then -1; Value lower than x/y return;
			//If x equals y then 0; Value equal x/y returned;
			//If x follows y then 1; Value greater than x/y returned;

			return Comparer<string>.Create((x, y) => string.Compare(GetUnicodeWithDanishCharsSortedCorrect(x), GetUnicodeWithDanishCharsSortedCorrect(y), StringComparison.Ordinal));
		}
		/// <summary>
		/// Each templates element under /Config/Manual/DisplayTemplates yields a DisplayTemplate
		/// with its label and one column per columns child. A missing label or column element
		/// throws inside the try, which logs the error and returns the templates completed before
		/// it.
		/// </summary>
		private List<DisplayTemplate> GetDisplayTemplates()
		{
			var returnValue = new List<DisplayTemplate>();
			try
			{
				var configList = _configurationManager.GetMeldeviaConfiguration(true)
					.XPathSelectElements("/Config/Manual/DisplayTemplates/templates");

				// No configured templates gives an empty list, never null.
				if (configList.Count() == 0)
				{
					return returnValue;
				}

				foreach (var conf in configList)
				{
					var dispTempl = new DisplayTemplate
					{
						label = conf.XPathSelectElement("label").Value.ToString(),
						columns = new List<DisplayTemplateColumn>()
					};

					var cols = conf.XPathSelectElements("columns");
					foreach (var item in cols)
					{
						// Each flag is true only for the exact text "true"; "True" or "1" read as
						// false.
						var dispTempCol = new DisplayTemplateColumn
						{
							name = item.XPathSelectElement("name").Value.ToString(),
							prop = item.XPathSelectElement("prop").Value.ToString(),
							show = item.XPathSelectElement("show").Value.ToString() == "true",
							mandatory = item.XPathSelectElement("mandatory").Value.ToString() == "true",
							canBeHidden = item.XPathSelectElement("canBeHidden").Value.ToString() == "true",
							isPersonField = item.XPathSelectElement("isPersonField").Value.ToString() == "true"
						};

						dispTempl.columns.Add(dispTempCol);
					}

					returnValue.Add(dispTempl);
				}

				return returnValue;
			}
			catch (Exception ex)
			{
				_logger.Error("Cannot read Policies and Procedures display templates configuration", ex);
				return returnValue;
			}
		}
		/// <summary>
		/// Upper-cases the text unless ignoreCase is false, then writes each character code with at
		/// least three digits, so "AB" becomes "065066". When the result starts with "197", every
		/// "197" in it becomes "217", e.g. "197066" turns into "217066", which then sorts after
		/// strings whose first code lies between 198 and 216.
		/// </summary>
		private string GetUnicodeWithDanishCharsSortedCorrect(string text, bool ignoreCase = true)
		{
			if (ignoreCase)
			{
				text = text.ToUpper();
			}
			string returnValue = text.Aggregate("", (current, ch) => current + System.Convert.ToInt32(ch).ToString().PadLeft(3, '0'));
			returnValue = returnValue.StartsWith("197") ? returnValue.Replace("197", "217") : returnValue;
			return returnValue;
		}

		[HttpGet]
		[Route("mustread")]
		public Mustread GetMustReadPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
		{
			// The page list itself is not cached here; SearchForMustReadPages caches the raw
			// search rows per user for an hour, while read status is checked on every call.
			var returnValue = new Mustread();
			var results = new List<Dictionary<string, object>>();
			var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();
			var searchResult = SearchForMustReadPages(0, results, siteUrl, resultSource, additionalProps);
			// A failed search returns an empty Mustread without display templates.
			if (searchResult == null) return returnValue;
			var readPages = _manualManager.GetReadPages();
			foreach (var item in searchResult)
			{
				var uiVersion = item["UIVersionStringOWSTEXT"].ToString();
				// The major version is the part before the first dot, e.g. "3.2" gives 3.
				int majorVersion = Convert.ToInt32(uiVersion.Substring(0, uiVersion.IndexOf('.')));
				// A page counts as read, and is left out, when a read record's PageId occurs
				// case-insensitively in the row's UniqueId and its version is at least the current
				// major; with major 3 a record of version 3 hides the page, one of version 2 keeps
				// it listed.
				if (!readPages.Exists(page => item["UniqueId"].ToString().ToLower().Contains(page.PageId.ToLower()) && !(Convert.ToInt32(page.PageVersion) < majorVersion)))
				{
					// A row missing one of these fields throws here; the error is logged and that
					// row is skipped.
					try
					{
						returnValue.ManualPages.Add(new ManualPage(
							(string)item["Title"],
							(string)item["Path"],
							(string)item["UIVersionStringOWSTEXT"],
							(string)item["ModifiedOWSDATE"],
							item
						));
					}
					catch (Exception ex)
					{
						_logger.Error("MustRead: " + ex.Message, moduleName);
					}
				}
			}

			// Titles sort case-insensitively by the culture of the current principal's language
			// tag.
			System.Globalization.CultureInfo sortCulture = new System.Globalization.CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag);
			StringComparer sortComparer = StringComparer.Create(sortCulture, true);
			returnValue.ManualPages = returnValue.ManualPages.OrderBy(o => o.Title, sortComparer).ToList();


			returnValue.DisplayTemplates = GetDisplayTemplates();
			return returnValue;
		}

		[HttpGet]
		[Route("pageactive/{pageListId}/{pageId}/{pageVersion}")]
		public Pageactive GetPageActive(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
		{
			// The key has no login name, so all users share the cached value.
			var cacheKey = "manualpageactive" + pageListId + pageId + pageVersion;
			Func<Pageactive> getPageActive = () =>
			{
				Pageactive returnValue = new Pageactive();
				try
				{
					using (var context = _sharepointContextFactory.GetClientContext())
					{

						Web web;
						// When SPHostUrl does not contain webServerRelativeUrl the page lives in
						// another web, which is opened; otherwise the context's own web is used.
						if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
						{
							web = context.Site.OpenWeb(webServerRelativeUrl);
						}
						else
						{
							web = context.Web;
						}
						var listItem = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);

						context.Load(listItem, oItem => oItem["W365_ManualValidTo"]);
						context.ExecuteQueryRetry();

						if (listItem["W365_ManualValidTo"] != null)
						{
							DateTime validDate = (DateTime)listItem["W365_ManualValidTo"];

							// The page is inactive only once today is later than the valid-to
							// date; on that date it still counts as active, and an empty date
							// leaves IsNotActive at its default.
							returnValue.IsNotActive = DateTime.Compare(DateTime.Today, validDate) > 0;
						}
					}
					return returnValue;
				}
				catch (Exception)
				{
					// Any failure, such as a malformed list id, yields the default Pageactive
					// instead of an error.
					return returnValue;
				}
			};

			// Only major versions, whose label ends in ".0" once "_" becomes ".", are cached;
			// "2_0" is cached, while "2_1" is read fresh on every call.
			if (!pageVersion.Replace("_", ".").EndsWith(".0"))
			{
				return getPageActive();
			}

			// The entry lives until midnight, so the comparison with DateTime.Today is redone each
			// new day.
			return _cacheManager.ExecuteCached(getPageActive, CacheDuration.Custom(DateTime.Today.AddDays(1) - DateTime.Now), cacheKey);
		}


		[HttpGet]
		[Route("pageresponsible/{pageListId}/{pageId}/{pageVersion}")]
		public Pageresponsible GetPageResponsible(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
		{
			// Shared by all users, since no login name is part of the key.
			var cacheKey = "manualpageresponsible" + pageListId + pageId + pageVersion;
			Func<Pageresponsible> getPageResponsible = () =>
			{
				Pageresponsible returnValue = new Pageresponsible();
				try
				{
					using (var context = _sharepointContextFactory.GetClientContext())
					{
						_logger.Info("Updating item.");
						Stopwatch sw = Stopwatch.StartNew();
						// Without a context nothing is loaded and the default Pageresponsible is
						// returned.
						if (context != null)
						{
							Web web;
							if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
							{
								web = context.Site.OpenWeb(webServerRelativeUrl);
							}
							else
							{
								web = context.Web;
							}
							var listItem = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
							// Both responsible fields and the hide flag are loaded in one round
							// trip.
							context.Load(listItem, oItem => oItem["W365_ManualPrimaryResponsible"], oItem => oItem["W365_HidePageContact"], oItem => oItem["W365_ManualSecondaryResponsible"]);
							context.ExecuteQueryRetry();

							if (listItem["W365_ManualPrimaryResponsible"] != null)
							{
								FieldUserValue userValue = (FieldUserValue)listItem["W365_ManualPrimaryResponsible"];
								// Each contact is resolved from the user field's lookup id through
								// the shared utility, which also gets the profile picture manager.
								returnValue.PrimaryMeldeviaUser = Utilities.GetWizdomuser(userValue.LookupId, context, _profilePictureManager);
							}
							if (listItem["W365_ManualSecondaryResponsible"] != null)
							{
								FieldUserValue userValue = (FieldUserValue)listItem["W365_ManualSecondaryResponsible"];
								returnValue.SecondaryMeldeviaUser = Utilities.GetWizdomuser(userValue.LookupId, context, _profilePictureManager);
							}
							// Contacts are shown unless W365_HidePageContact holds true; an empty
							// value counts as shown.
							returnValue.ShowPageresponsible = listItem["W365_HidePageContact"] == null || !(bool)listItem["W365_HidePageContact"];
						}
						sw.Stop();
						_logger.Info("Timespan for updating the object: " + sw.Elapsed.Milliseconds);
						return returnValue;
					}

				}
				catch (Exception)
				{
					// Rethrows, so unlike GetPageActive errors reach the caller.
					throw;
				}
			};


			//No need to retrieve data for older versions as the contact for these would be wrong
			if (!pageVersion.Replace("_", ".").EndsWith(".0") || pageVersion == "null" || pageVersion == "current")
			{
				return getPageResponsible();
			}

			// Major versions are cached with the Persist duration.
			return _cacheManager.ExecuteCached(getPageResponsible, CacheDuration.Persist, cacheKey);
		}

		[HttpGet]
		[Route("pageversions/{pageListId}/{pageId}/{pageVersion}")]
		public PageVersions GetPageVersions(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
		{
			// Passing null for the user leaves the login name out, so the key is shared by all
			// users.
			var cacheKey = getCacheKey("pageversions", pageListId + pageId + pageVersion, null);

			Func<PageVersions> getPageVersions = () =>
			{
				PageVersions returnValue = new PageVersions();
				try
				{
					using (var context = _sharepointContextFactory.GetClientContext())
					{
						Web web;
						if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
						{
							web = context.Site.OpenWeb(webServerRelativeUrl);
						}
						else
						{
							web = context.Web;
						}
						var file = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId).File;
						// Version history, current version numbers and last change time arrive in
						// one query.
						context.Load(file, f => f.Versions, f => f.MajorVersion, f => f.MinorVersion, f => f.TimeLastModified);
						context.ExecuteQueryRetry();
						var majorVersion = file.MajorVersion;
						// Once set, this flag stops the history loop from overriding
						// MajorVersionId, which happens when the current version is itself a major
						// version.
						bool IsVersionValueSet = false;

						//Current version
						returnValue.Versions.Add(new PageVersion(0, String.Format("{0}.{1}", majorVersion, file.MinorVersion), file.TimeLastModified));

						//Handle if the current version already is a new major version
						if (file.MinorVersion == 0)
						{
							returnValue.MajorVersionId = 0;
							IsVersionValueSet = true;
						}

						//Build History

						for (int VersionCount = file.Versions.Count - 1; VersionCount >= 0; VersionCount--)
						{
							// The loop walks Versions from the last index to the first and appends
							// each after the current version, which has ID 0. Among entries with
							// the file's major number and minor 0, the one at the lowest index is
							// assigned last and wins; for a file at 3.2 with history 2.0, 3.0 and
							// 3.1, MajorVersionId becomes the ID of 3.0.
							var item = file.Versions[VersionCount];
							returnValue.Versions.Add(new PageVersion(item.ID, item.VersionLabel, item.Created));

							//Do the row with the last version prior to the currently editorialized version
							if (!IsVersionValueSet && file.MajorVersion == Int16.Parse(item.VersionLabel.Substring(0, item.VersionLabel.IndexOf('.'))))
							{
								if (Int16.Parse(item.VersionLabel.Substring(item.VersionLabel.IndexOf('.') + 1)) == 0)
								{
									returnValue.MajorVersionId = item.ID;
								}
							}
						}
					}
					return returnValue;
				}
				catch (Exception)
				{
					// Rethrows, so errors reach the caller.
					throw;
				}
			};

			if (!pageVersion.Replace("_", ".").EndsWith(".0"))
			{
				return getPageVersions();
			}

			if (pageVersion == "null" || pageVersion == "current")
			{
				return _cacheManager.ExecuteCached(getPageVersions, CacheDuration.Short, cacheKey);
			}

			// Major versions are cached with the Persist duration.
			return _cacheManager.ExecuteCached(getPageVersions, CacheDuration.Persist, cacheKey);
		}

		[HttpGet]
		[Route("relevantpages")]
		public Relevant GetRelevantPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
		{
			// Per user, site, source and property set, kept for one hour.
			var cacheKey = getCacheKey("relevantpages", siteUrl + "_" + resultSource + "_" + selectedProps.Replace(',', '_'), _userInfo);

			return _cacheManager.ExecuteCached(() =>
			{
				var returnValue = new Relevant();
				var results = new List<Dictionary<string, object>>();
				var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();
				// A failed search gives an empty Relevant, which is cached for the hour like a
				// normal result.
				var searchResult = SearchForRelevantPages(0, results, siteUrl, resultSource, additionalProps);
				if (searchResult == null) return returnValue;
				foreach (var item in searchResult)
				{
					try
					{
						returnValue.ManualPages.Add(new ManualPage(
							(string)item["Title"],
							(string)item["Path"],
							(string)item["UIVersionStringOWSTEXT"],
							(string)item["ModifiedOWSDATE"],
							item
							));
					}
					catch (Exception ex)
					{
						_logger.Error("RelevantPages: " + ex.Message, moduleName);
					}
				}

				// Same culture-aware, case-insensitive title sort as the must-read list.
				System.Globalization.CultureInfo sortCulture = new System.Globalization.CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag);
				StringComparer sortComparer = StringComparer.Create(sortCulture, true);
				returnValue.ManualPages = returnValue.ManualPages.OrderBy(o => o.Title, sortComparer).ToList();

				returnValue.DisplayTemplates = GetDisplayTemplates();
				return returnValue;
			}, CacheDuration.Custom(searchResultCacheTime), cacheKey);
		}

		[HttpPost]
		[Route("markasread")]
		public void MarkAsRead(ManualDto manualdto)
		{
			// Records the read with the client context, then removes the key CanMarkAsRead builds
			// from the same values, so the next check reflects the read.
			ClientContext context = _sharepointContextFactory.GetClientContext();
			_manualManager.MarkPageAsRead(context, manualdto);
			var cacheKey = getCacheKey("canmarkasread", manualdto.PageListId + "_" + manualdto.PageId + "" + "_" + manualdto.PageVersion, _userInfo);
			_cacheManager.Remove(cacheKey);
		}

		[HttpGet]
		[Route("clearcache")]
		public void ClearCache()
		{
			// Delegates to the shared cache controller, scoped to this module's name.
			new CacheController(_cacheManager, _rightsManager, _configurationManager).ClearModuleCache(moduleName);
		}

		/// <summary>
		/// Fetches at most 500 rows from startRow, appends them to resultRows and recurses with
		/// startRow + 500 while TotalRows exceeds the rows requested so far; 1200 hits give queries
		/// at 0, 500 and 1000. Each level opens its own client context, which stays open until the
		/// deeper levels return.
		/// </summary>
		private IEnumerable<IDictionary<string, object>> SearchForAToZPages(int startRow,
			IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
		{
			using (var context = _sharepointContextFactory.GetClientContext())
			{
				var keywordQuery = new KeywordQuery(context);
				string queryText = queryBuilder(siteUrl);
				keywordQuery.QueryText = queryText;
				keywordQuery.RowLimit = 500;
				keywordQuery.StartRow = startRow;
				// Search would otherwise collapse rows it judges duplicates; de-duplication by
				// Path happens afterwards in code.
				keywordQuery.TrimDuplicates = false;

				var propsNeeded = new List<string>() { "Title", "Path", "UIVersionStringOWSTEXT", "ModifiedOWSDATE" };
				foreach (string s in propsNeeded) keywordQuery.SelectProperties.Add(s);
				// Extra properties are added only when not already required, so none is selected
				// twice.
				foreach (string s in additionalProps) if (propsNeeded.IndexOf(s) == -1) keywordQuery.SelectProperties.Add(s);

				Guid guid;
				// A resultSource that is not a GUID, including an empty one, leaves the default
				// result source.
				if (Guid.TryParse(resultSource, out guid)) keywordQuery.SourceId = guid;

				var searchExecutor = new SearchExecutor(context);
				var result = searchExecutor.ExecuteQuery(keywordQuery);
				// The query runs only on ExecuteQueryRetry; result.Value is filled after this
				// call.
				context.ExecuteQueryRetry();

				resultRows = resultRows.Concat(result.Value[0].ResultRows);

				if (result.Value[0].TotalRows > (startRow + 500))
				{
					return SearchForAToZPages(startRow + 500, resultRows, siteUrl, resultSource, additionalProps);
				}
				return resultRows;
			}
		}
		/// <summary>
		/// Builds a keyword query matching either of two content type id prefixes, the trailing *
		/// being a prefix wildcard. A non-empty siteUrl adds a path restriction to siteUrl followed
		/// by "/", so only items below that site match.
		/// </summary>
		private static string queryBuilder(string siteUrl)
		{
			string queryText;
			if (string.IsNullOrEmpty(siteUrl))
			{
				queryText = "(contenttypeid:\"0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089*\" OR \r\n                            contenttypeid:\"0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33*\")";
			}
			else
			{
				queryText =
					$@"path:""{siteUrl}/"" (contenttypeid:""0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089*"" OR
contenttypeid:""0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33*"")";
			}
			return queryText;
		}

		private IEnumerable<IDictionary<string, object>> SearchForMustReadPages(int startRow,
				IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
		{
			try
			{
				// The key joins site, source, property names and login, so raw rows are cached per
				// user for an hour.
				var cacheKey = getCacheKey("mustreadpages", siteUrl + "_" + resultSource + "_" + string.Join("_", additionalProps.ToArray()), _userInfo);

				return _cacheManager.ExecuteCached(() =>
				{
					using (var context = _sharepointContextFactory.GetClientContext())
					{
						var userGroups = _manualManager.GetUserGroups(_userInfo.LoginName).ToList();
						if (userGroups.Count > 99)
						{
							//Max number of wildcard search conditions is 100. 1 is used for user name.
							var groupsAmount = 99;

							List<IDictionary<string, object>> newResult = new List<IDictionary<string, object>>();
							// 250 groups give chunks of 99, 99 and 52, each queried separately;
							// rows from all chunks are merged and de-duplicated by Path, keeping
							// the first.
							for (int index = 0; index < userGroups.Count; index += groupsAmount)
							{
								//Take x sized chunks of the listing of AD groups, starting at index
								var limittedGroupList = userGroups.GetRange(index, Math.Min(groupsAmount, userGroups.Count - index));
								newResult.AddRange(GetPartialResultMustReadPages(startRow, resultRows, siteUrl, limittedGroupList, resultSource, additionalProps));
							}

							return newResult.GroupBy(r => r["Path"]).Select(r => r.First()).ToList();
						}

						// With 99 or fewer groups one query suffices; with none the query carries
						// no group filter.
						resultRows = GetPartialResultMustReadPages(startRow, resultRows, siteUrl, userGroups, resultSource, additionalProps);
						return resultRows;
					}
				}, CacheDuration.Custom(searchResultCacheTime), cacheKey);
			}
			catch (Exception)
			{
				// Any failure, including one inside the cached lambda, returns null, which
				// GetMustReadPages treats as an empty result.
				return null;
			}
		}

		/// <summary>
		/// Same group chunking as SearchForMustReadPages, but uncached here; GetRelevantPages
		/// caches the finished list.
		/// </summary>
		private IEnumerable<IDictionary<string, object>> SearchForRelevantPages(int startRow,
				IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
		{
			try
			{
				using (var context = _sharepointContextFactory.GetClientContext())
				{
					var userGroups = _manualManager.GetUserGroups(_userInfo.LoginName).ToList();
					if (userGroups.Count > 99)
					{
						//Max number of wildcard search conditions is 100. 1 is used for user name.
						var groupsAmount = 99;

						List<IDictionary<string, object>> newResult = new List<IDictionary<string, object>>();
						for (int index = 0; index < userGroups.Count; index += groupsAmount)
						{
							//Take x sized chunks of the listing of AD groups, starting at index
							var limittedGroupList = userGroups.GetRange(index, Math.Min(groupsAmount, userGroups.Count - index));
							newResult.AddRange(GetPartialResultRelevantPages(startRow, resultRows, siteUrl, limittedGroupList, resultSource, additionalProps));
						}

						return newResult.GroupBy(r => r["Path"]).Select(r => r.First()).ToList();
					}

					resultRows = GetPartialResultRelevantPages(startRow, resultRows, siteUrl, userGroups, resultSource, additionalProps);
					return resultRows;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Builds moduleName, "_", key, ":", secondKey and login name, e.g. ("azpages",
		/// "site_src_", user u) gives "Manual_azpages:site_src_u"; a null secondKey or null
		/// userInfo adds nothing.
		/// </summary>
		private string getCacheKey(string key, string secondKey, IUserInfo userInfo)
		{
			var usrLoginName = userInfo != null ? userInfo.LoginName : "";
			return $"{moduleName}_{key}{":"}{(secondKey != null ? secondKey : "")}{usrLoginName}";
		}

		/// <summary>
		/// Declared for members of the two listed roles; the report rows come from the pages
		/// manager.
		/// </summary>
		[HttpPost]
		[MeldeviaRoleMembersOnlyAttribute(MeldeviaRole.MeldeviaAdmin, MeldeviaRole.ManualEditorialProcessor)]
		[Route("compliancereport")]
		public IEnumerable<ComplianceReportPageInfo> ComplianceReport(ComplianceReportCriteria criteria)
		{
			return _manualManager.GetComplianceReport(criteria);
		}

		[HttpPost]
		[MeldeviaRoleMembersOnlyAttribute(MeldeviaRole.MeldeviaAdmin, MeldeviaRole.ManualEditorialProcessor)]
		[Route("compliancecsv")]
		public string ComplianceReportCsv(ComplianceReportCriteria criteria)
		{
			// Writes one row per page with empty user columns, then one row per user who has not
			// read it, repeating the page columns.
			StringBuilder csv = new StringBuilder();

			//Identification for Excel to do delimit of the columns
			csv.AppendLine("sep=,");

			//Heading
			AddHeaderLineToCsv(csv, "Level", "Web", "Page", "Page Url", "Version", "Last modified", "Must read", "Not read", "User", "Account", "Reason", "Version read");

			//Data
			foreach (var page in _manualManager.GetComplianceReport(criteria))
			{
				// The Level column holds the translated word "Page"; the four trailing nulls leave
				// the user columns empty.
				AddLineToCsv(csv, _translationManager.Translate("Page", "en-us", true), page.WebTitle, page.PageName, page.PageUrl, page.PageVersion, page.PageLastModified, page.NeedReadUsersCount, page.NotReadUsers.Count, null, null, null, null);
				foreach (var user in page.NotReadUsers)
				{
					// The reasons are joined with commas into one quoted field.
					AddLineToCsv(csv, _translationManager.Translate("User", "en-us", true), page.WebTitle, page.PageName, page.PageUrl, page.PageVersion, page.PageLastModified, page.NeedReadUsersCount, page.NotReadUsers.Count, user.DisplayName, user.AccountName, string.Join(",", user.Reasons), user.VersionRead);
				}
			}

			return csv.ToString();
		}

		/// <summary>
		/// Every header is translated to en-us and quoted with inner quotes doubled, e.g. Say "x"
		/// is written as "Say ""x""".
		/// </summary>
		private void AddHeaderLineToCsv(StringBuilder csv, params string[] values)
		{
			var sep = "";
			foreach (var value in values)
			{
				csv.AppendFormat("{0}\"{1}\"", sep, _translationManager.Translate(value, "en-us", true).Replace("\"", "\"\""));
				sep = ",";
			}
			csv.AppendLine();
		}
		/// <summary>
		/// Chooses the format by runtime type name: null gives an empty field, strings are quoted
		/// with inner quotes doubled, DateTime is written as yyyy-MM-dd HH:mm, and other values use
		/// default formatting without quotes; ("User", null, 5) becomes "User",,5.
		/// </summary>
		private void AddLineToCsv(StringBuilder csv, params object[] values)
		{
			var sep = "";
			foreach (var value in values)
			{
				switch (value == null ? "null" : value.GetType().Name)
				{
					case "null":
						csv.Append(sep);
						break;
					case "String":
						csv.AppendFormat("{0}\"{1}\"", sep, ((string)value).Replace("\"", "\"\""));
						break;
					case "DateTime":
						csv.AppendFormat("{0}{1:yyyy-MM-dd HH:mm}", sep, value);
						break;
					default:
						csv.AppendFormat("{0}{1}", sep, value);
						break;
				}
				sep = ",";
			}

			csv.AppendLine();

		}

		/// <summary>
		/// Runs the must-read query filtered to the given groups. The base query gets " AND (" plus
		/// one W365ManualMustReadOWSUSER:"group" term per group joined by " OR ", e.g. groups g1
		/// and g2 add AND (W365ManualMustReadOWSUSER:"g1" OR W365ManualMustReadOWSUSER:"g2"). It
		/// pages 500 rows at a time like SearchForAToZPages, and any failure returns null.
		/// </summary>
		private IList<IDictionary<string, object>> GetPartialResultMustReadPages(int startRow,
			IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, List<string> userGroups, string resultSource, List<string> additionalProps)
		{
			try
			{
				using (var context = _sharepointContextFactory.GetClientContext())
				{
					var queryText = queryBuilder(siteUrl);
					var keywordQuery = new KeywordQuery(context);
					keywordQuery.QueryText = queryText;
					keywordQuery.Refiners = "W365ManualMustReadOWSUSER";

					// UniqueId is selected because GetMustReadPages matches read records against
					// it.
					var propsNeeded = new List<string>() { "Title", "Path", "UIVersionStringOWSTEXT", "ModifiedOWSDATE", "W365ManualMustReadOWSUSER", "UniqueId" };
					foreach (string s in propsNeeded) keywordQuery.SelectProperties.Add(s);
					foreach (string s in additionalProps) if (propsNeeded.IndexOf(s) == -1) keywordQuery.SelectProperties.Add(s);

					Guid guid;
					if (Guid.TryParse(resultSource, out guid)) keywordQuery.SourceId = guid;

					keywordQuery.RowLimit = 500;
					keywordQuery.StartRow = startRow;
					keywordQuery.TrimDuplicates = false;

					if (userGroups != null && userGroups.Count > 0)
					{
						queryText += " AND (";
						string orStr = "";
						foreach (var grp in userGroups)
						{
							queryText += orStr + "W365ManualMustReadOWSUSER:" + "\"" + grp + "\"";
							orStr = " OR ";
						}
						queryText += ")";
						// Reassignment is needed because the earlier assignment holds the
						// unfiltered text and strings are immutable.
						keywordQuery.QueryText = queryText;
					}

					var searchExecutor = new SearchExecutor(context);
					var result = searchExecutor.ExecuteQuery(keywordQuery);
					context.ExecuteQueryRetry();
					resultRows = resultRows.Concat(result.Value[0].ResultRows);

					if (result.Value[0].TotalRows > (startRow + 500))
					{
						// The recursive call repeats the same group filter for the next 500 rows.
						return GetPartialResultMustReadPages(startRow + 500, resultRows, siteUrl, userGroups, resultSource, additionalProps).ToList();
					}

					return resultRows.ToList();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Same as GetPartialResultMustReadPages, but filters and refines on
		/// W365ManualRelevantForOWSUSER.
		/// </summary>
		private IList<IDictionary<string, object>> GetPartialResultRelevantPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, List<string> userGroups, string resultSource, List<string> additionalProps)
		{
			try
			{
				using (var context = _sharepointContextFactory.GetClientContext())
				{
					string queryText = queryBuilder(siteUrl);
					var keywordQuery = new KeywordQuery(context);
					keywordQuery.QueryText = queryText;
					keywordQuery.Refiners = "W365ManualRelevantForOWSUSER";

					var propsNeeded = new List<string>() { "Title", "Path", "UIVersionStringOWSTEXT", "ModifiedOWSDATE", "W365ManualRelevantForOWSUSER", "UniqueId" };
					foreach (string s in propsNeeded) keywordQuery.SelectProperties.Add(s);
					foreach (string s in additionalProps) if (propsNeeded.IndexOf(s) == -1) keywordQuery.SelectProperties.Add(s);

					Guid guid;
					if (Guid.TryParse(resultSource, out guid)) keywordQuery.SourceId = guid;

					keywordQuery.RowLimit = 500;
					keywordQuery.StartRow = startRow;
					keywordQuery.TrimDuplicates = false;

					// A null or empty group list leaves the query unfiltered by group.
					if (userGroups != null && userGroups.Count > 0)
					{
						queryText += " AND (";
						string orStr = "";
						foreach (var grp in userGroups)
						{
							queryText += orStr + "W365ManualRelevantForOWSUSER:" + "\"" + grp + "\"";
							orStr = " OR ";
						}
						queryText += ")";
						keywordQuery.QueryText = queryText;
					}

					var searchExecutor = new SearchExecutor(context);
					var result = searchExecutor.ExecuteQuery(keywordQuery);
					context.ExecuteQueryRetry();
					resultRows = resultRows.Concat(result.Value[0].ResultRows);

					if (result.Value[0].TotalRows > (startRow + 500))
					{
						return GetPartialResultRelevantPages(startRow + 500, resultRows, siteUrl, userGroups, resultSource, additionalProps).ToList();
					}

					return resultRows.ToList();
				}
			}
			catch (Exception)
			{
				// Any failure returns null instead of throwing.
				return null;
			}
		}
	}
}
