/*
 * Configures one instance with four metadata definitions, then turns on approval for each of its
 * site types. As with the communities setup, all work is synchronous and a completed task is
 * returned, so a failure throws from Init itself rather than through the task.
 */
using System.Threading.Tasks;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;

namespace ProjectSpace.BLL.SiteTemplateActions
{
    // Sets up a Projects instance: every project site records its number, dates and status,
    // and a requested project is approved before its site is made.
    public class ProjectsInitialization
    {
        private readonly IInstanceManager _instanceManager;
        private readonly ISiteTypeManager _siteTypeManager;

        public ProjectsInitialization(IInstanceManager instanceManager, ISiteTypeManager siteTypeManager)
        {
            _instanceManager = instanceManager;
            _siteTypeManager = siteTypeManager;
        }

        public Task Init(int instanceId)
        {
            // SortOrder 0 to 3 fixes the field order. Only ProjectNumber is required, and Status
            // lists its choices as a JSON array string.
            _instanceManager.UpdateMedataDefnitions(instanceId, new[]
            {
                new MetadataDefinitionDto { Name = "ProjectNumber", Title = "Project number", Type = "text", Required = true, SortOrder = 0 },
                new MetadataDefinitionDto { Name = "StartDate", Title = "Start date", Type = "datetime", SortOrder = 1 },
                new MetadataDefinitionDto { Name = "EndDate", Title = "End date", Type = "datetime", SortOrder = 2 },
                new MetadataDefinitionDto { Name = "Status", Title = "Status", Type = "select", Options = "[\"Planned\",\"Active\",\"Closed\"]", SortOrder = 3 }
            }, true);
            foreach (var siteType in _siteTypeManager.GetSiteTypesByInstance(instanceId))
            {
                // The update passes a new DTO holding only the existing name and description, plus
                // the approval flag.
                _siteTypeManager.UpdateSiteType(siteType.Id, new SiteTypeDto { Name = siteType.Name, Description = siteType.Description, ApprovalEnabled = true });
            }

            return Task.CompletedTask;
        }
    }
}
