/*
 * Contract for looking up and administering instances. Archived instances are returned only on
 * request. Role assignments can be re-synced with a report. Instance metadata definitions can be
 * updated, optionally pushed to existing site types, or removed. The principals allowed to create
 * sites can be read and replaced.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface IInstanceManager
    {
        IEnumerable<BA_Instance> GetInstancesByAppName(string appName);
        BA_Instance GetInstanceById(int instanceId, bool includeArchived);
        string ReSyncInstanceRoleAssignments(int instanceId, bool commit);
        IEnumerable<MetadataDefinitionDto> GetMetadataDefinitions(int instanceId);
        void UpdateMedataDefnitions(int instanceId, IEnumerable<MetadataDefinitionDto> metadataDefinitions, bool pushToExistingTypes);
        void RemoveMetadata(int instanceId, int metadataDefinitionId);
        IEnumerable<PrincipalDto> GetSiteCreationPermissions(int instanceId);
        void SaveSiteCreationPermissions(int instanceId, IEnumerable<PrincipalDto> principals);
    }
}
