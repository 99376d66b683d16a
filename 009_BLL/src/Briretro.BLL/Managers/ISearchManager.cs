/*
 * Contract for SharePoint search. It runs keyword queries for one page or for all pages, returning
 * rows as property dictionaries, runs people queries against a result source, runs birthday
 * queries, and looks up user profiles by login name on a given host.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;

namespace Briretro.BLL.Managers
{
    public interface ISearchManager
    {
        IEnumerable<IDictionary<string, object>> GetByQuery(string query, List<string> selectProperties, ClientContext ctx, int startRow, int rowLimit);
        IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> selectProperties, ClientContext ctx, int startRow, int rowLimit, bool trimDuplicates);
        ResultTable GetPersonsByQuery(string query, int startRow, int rowLimit, string resultSourceId, List<string> selectProperties, ClientContext ctx);
        IEnumerable<IDictionary<string, object>> GetBirthdays(string query, string sourceId, string sortManagedProperty, List<string> selectProperties, ClientContext ctx);
        List<MeldeviaUser> GetUsers(string[] loginNames, string spHostUrl);
    }
}
