/*
 * Contract for SharePoint calls: checking that a site exists, creating a site, and reading and
 * changing group membership. Groups are named per web URL, and members are given by login name.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.BLL.Managers
{
    public interface ISharePointSiteManager
    {
        bool DoesSharePointSiteExist(string url);
        Guid CreateSite(string url, string title, string ownerLoginName, string template, int lcid);
        IEnumerable<string> GetGroupMembers(string webUrl, string group);
        void AddToGroup(string webUrl, string group, string loginName);
        void RemoveFromGroup(string webUrl, string group, string loginName);
    }
}
