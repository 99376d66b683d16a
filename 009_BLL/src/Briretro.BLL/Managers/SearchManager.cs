/*
 * Runs SharePoint keyword queries and returns the result rows as property dictionaries. Every
 * public method goes through Search, which builds one KeywordQuery, executes it and returns the
 * first result table. SearchAll repeats Search, advancing the start row each time, to collect
 * every page. People queries use the given result source id, or the people source when that id is
 * not valid. GetUsers turns login names into batched account-name queries and maps the matching
 * rows to MeldeviaUser objects in the caller's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;

namespace Briretro.BLL.Managers
{
    // SharePoint search (KQL) over KeywordQuery/SearchExecutor: list items by default, people with the people result source.
    public class SearchManager : ISearchManager
    {
        /// <summary>
        /// The result source used for people queries when no valid source id is given.
        /// </summary>
        public static readonly Guid PeopleSourceId = new Guid("b09a7990-05ea-4af9-81ef-edfab16c4e31");
        /// <summary>
        /// PageSize is the row limit per request when all rows are read; LoginsPerQuery caps how
        /// many account names are joined with OR in one query, e.g. 120 logins run as 50, 50 and
        /// 20.
        /// </summary>
        private const int PageSize = 500, LoginsPerQuery = 50;
        /// <summary>
        /// The managed properties requested for each profile; ToUser maps each one to a
        /// MeldeviaUser field.
        /// </summary>
        private static readonly List<string> UserProperties = new List<string> { "AccountName", "PreferredName", "WorkEmail", "Department", "Location", "WorkPhone", "PictureURL", "Path" };
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public SearchManager(ISharepointContextFactory sharepointContextFactory)
        {
            _sharepointContextFactory = sharepointContextFactory;
        }

        public IEnumerable<IDictionary<string, object>> GetByQuery(string query, List<string> selectProperties, ClientContext ctx, int startRow, int rowLimit)
        {
            // Returns one page only: up to rowLimit rows from startRow, with duplicates trimmed
            // and no source set.
            return Search(ctx, query, null, selectProperties, startRow, rowLimit, true, null).ResultRows;
        }

        public IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> selectProperties, ClientContext ctx, int startRow, int rowLimit, bool trimDuplicates)
        {
            // Unlike GetByQuery, this reads every page from startRow on; rowLimit sets only the
            // page size.
            return SearchAll(ctx, query, null, selectProperties, startRow, rowLimit, trimDuplicates, null);
        }

        public ResultTable GetPersonsByQuery(string query, int startRow, int rowLimit, string resultSourceId, List<string> selectProperties, ClientContext ctx)
        {
            // An empty or malformed resultSourceId falls back to the people source.
            return Search(ctx, query, SourceOrPeople(resultSourceId), selectProperties, startRow, rowLimit, true, null);
        }

        // Every row of the query, sorted ascending by the given managed property (the birthday).
        public IEnumerable<IDictionary<string, object>> GetBirthdays(string query, string sourceId, string sortManagedProperty, List<string> selectProperties, ClientContext ctx)
        {
            // Starts at row 0 with pages of 500 rows and duplicates trimmed.
            return SearchAll(ctx, query, SourceOrPeople(sourceId), selectProperties, 0, PageSize, true, sortManagedProperty);
        }

        // The profiles of the given logins (bare or claims), in the order given; unknown logins are left out.
        public List<MeldeviaUser> GetUsers(string[] loginNames, string spHostUrl)
        {
            var users = new List<MeldeviaUser>();
            // Null and blank entries are dropped before batching; a null array gives an empty
            // list.
            var logins = (loginNames ?? new string[0]).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            // Without a host URL the factory's default context is used; the context is disposed
            // after all batches.
            using (var ctx = string.IsNullOrEmpty(spHostUrl) ? _sharepointContextFactory.GetClientContext() : _sharepointContextFactory.GetClientContext(spHostUrl))
            {
                for (var i = 0; i < logins.Count; i += LoginsPerQuery)
                {
                    var batch = logins.Skip(i).Take(LoginsPerQuery).ToList();
                    // Quotes inside a login are removed so the KQL phrase stays closed; e.g. the
                    // batch [a, b] gives accountname:"a" OR accountname:"b".
                    var query = string.Join(" OR ", batch.Select(l => "accountname:\"" + l.Replace("\"", "") + "\""));
                    var rows = SearchAll(ctx, query, PeopleSourceId, UserProperties, 0, PageSize, true, null);
                    // Rows are matched back login by login in batch order, so the output follows
                    // the input order. A login with no matching row is skipped, and a login
                    // repeated in the batch yields the same profile twice.
                    users.AddRange(batch.Select(l => rows.FirstOrDefault(r => IsAccount(Value(r, "AccountName"), l))).Where(r => r != null).Select(ToUser));
                }
            }

            return users;
        }

        private static bool IsAccount(string accountName, string login)
        {
            // Matches ignoring case, either on the whole account name or on the last
            // pipe-separated segment of the login. E.g. the bare login user1 and the claims login
            // i:0#.f|membership|user1 both match the account i:0#.f|membership|user1.
            return string.Equals(accountName, login, StringComparison.OrdinalIgnoreCase)
                || accountName.EndsWith("|" + login.Split('|').Last(), StringComparison.OrdinalIgnoreCase);
        }

        private static MeldeviaUser ToUser(IDictionary<string, object> row)
        {
            return new MeldeviaUser
            {
                AccountName = Value(row, "AccountName"),
                Name = Value(row, "PreferredName"),
                Email = Value(row, "WorkEmail"),
                Department = Value(row, "Department"),
                Location = Value(row, "Location"),
                Phone = Value(row, "WorkPhone"),
                PictureURL = Value(row, "PictureURL"),
                PublicUrl = Value(row, "Path")
            };
        }

        private static string Value(IDictionary<string, object> row, string key)
        {
            // A missing key and a null value both give an empty string, so IsAccount and ToUser
            // never receive null.
            return row.TryGetValue(key, out var value) ? value?.ToString() ?? "" : "";
        }

        private static Guid SourceOrPeople(string sourceId)
        {
            // E.g. null, "" and "abc" all give PeopleSourceId.
            return Guid.TryParse(sourceId, out var id) ? id : PeopleSourceId;
        }

        // Pages through the results from startRow on, rowLimit rows per query, until all rows are read.
        private static List<IDictionary<string, object>> SearchAll(ClientContext ctx, string query, Guid? sourceId, List<string> selectProperties, int startRow, int rowLimit, bool trimDuplicates, string sortProperty)
        {
            var rows = new List<IDictionary<string, object>>();
            while (true)
            {
                var table = Search(ctx, query, sourceId, selectProperties, startRow, rowLimit, trimDuplicates, sortProperty);
                rows.AddRange(table.ResultRows);
                // The start row advances by the rows actually returned, not by rowLimit, so a
                // short page skips no rows.
                startRow += table.RowCount;
                // The loop stops on an empty page as well as on reaching TotalRows. E.g. with
                // TotalRows 1200 and pages of 500 it makes three requests, with startRow reaching
                // 500, 1000 and then 1200.
                if (table.RowCount == 0 || startRow >= table.TotalRows)
                {
                    return rows;
                }
            }
        }

        private static ResultTable Search(ClientContext ctx, string query, Guid? sourceId, List<string> selectProperties, int startRow, int rowLimit, bool trimDuplicates, string sortProperty)
        {
            var keywordQuery = new KeywordQuery(ctx) { QueryText = query, StartRow = startRow, RowLimit = rowLimit, TrimDuplicates = trimDuplicates };
            // Without a source id the query runs against the default source.
            if (sourceId.HasValue)
            {
                keywordQuery.SourceId = sourceId.Value;
            }

            (selectProperties ?? new List<string>()).ForEach(keywordQuery.SelectProperties.Add);
            // A sort is added only when a property is given, and it is always ascending.
            if (!string.IsNullOrEmpty(sortProperty))
            {
                keywordQuery.SortList.Add(sortProperty, SortDirection.Ascending);
            }

            var results = new SearchExecutor(ctx).ExecuteQuery(keywordQuery);
            // ExecuteQuery only queues the request on the context; results.Value is filled only
            // once ExecuteQueryRetry has sent it.
            ctx.ExecuteQueryRetry();
            // Only the first result table is returned; any other tables in the result are ignored.
            return results.Value[0];
        }
    }
}
