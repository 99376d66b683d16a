/*
 * Contract for the site types of an instance and their settings. It covers creating, updating and
 * deleting a type and checking whether the type is ready for site creation. It manages the type's
 * metadata definitions, both its own and those linked from instance definitions by id, in two
 * views (GetMetadata and GetMetadataDesignForm), together with their sort order. It also handles
 * the type's repository settings and whether a prefix may be used for the type.
 */
using System.Collections.Generic;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface ISiteTypeManager
    {
        IEnumerable<BA_SiteType> GetSiteTypesByInstance(int instanceId);
        BA_SiteType GetById(int siteTypeId);
        bool IsSitetypeReadyForCreation(int siteTypeId);
        BA_SiteType CreateSiteType(int instanceId, string name);
        BA_SiteType UpdateSiteType(int siteTypeId, SiteTypeDto siteType);
        void DeleteSiteType(int instanceId, int siteTypeId);
        IEnumerable<MetadataDefinitionDto> GetMetadata(int siteTypeId);
        IEnumerable<MetadataDefinitionDto> GetMetadataDesignForm(int siteTypeId);
        void CreateMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition);
        void UpdateMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition);
        void SortMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition);
        void DeleteMetadata(int siteTypeId, int metadataDefinitionId);
        void AddInstanceMetadataDefinition(int siteTypeId, int instanceMetadataDefinitionId);
        void RemoveInstanceMetadataDefinition(int siteTypeId, int instanceMetadataDefinitionId);
        RepositorySettingsDto GetSitetypeRepositorySettings(int instanceId, int siteTypeId);
        void SaveSitetypeRepositorySettings(int instanceId, int siteTypeId, RepositorySettingsDto settings);
        bool IsPrefixValidForSitetype(int siteTypeId, string prefix);
    }
}
