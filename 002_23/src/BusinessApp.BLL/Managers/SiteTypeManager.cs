/*
 * Manages site types of an instance, their metadata fields and their repository settings through
 * one shared unit of work. All metadata definitions sit in one repository: instance fields are the
 * rows whose InstanceId matches the instance, and a site type's fields are the rows with its
 * SiteTypeId, either copied from an instance field (InstanceDefinitionId points back) or created
 * for the type alone. Creating a site type copies the instance fields, and the design form then
 * offers the instance fields not yet copied. The changing methods check that the current user is
 * an instance admin before they change anything, and nothing is stored until SaveChanges runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Briretro.BLL.Utilities;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    // Site types of an instance: their metadata fields, and the repository settings their SharePoint sites are created with.
    public class SiteTypeManager : ISiteTypeManager
    {
        /// <summary>
        /// The only Type values Validate accepts; the array's Contains compares case-sensitively,
        /// so "Text" or a null Type is rejected.
        /// </summary>
        public static readonly string[] MetadataTypes = { "text", "textarea", "checkbox", "imagepicker", "datetime", "email", "number", "radio", "select", "taxonomy" };

        /// <summary>
        /// Shared by every method; helpers such as AddCopy and Delete only stage changes, so a
        /// SaveChanges must follow them.
        /// </summary>
        private readonly IBusinessAppUnitOfWork _uow;
        /// <summary>
        /// Used here only for the instance admin check before changes.
        /// </summary>
        private readonly IRoleManager _roleManager;

        public SiteTypeManager(IBusinessAppUnitOfWork uow, IRoleManager roleManager)
        {
            _uow = uow;
            _roleManager = roleManager;
        }

        /// <summary>
        /// Materialized and ordered by name; an unknown instance gives an empty list, not an error.
        /// </summary>
        public IEnumerable<BA_SiteType> GetSiteTypesByInstance(int instanceId)
        {
            return _uow.GetRepository<BA_SiteType>().Query().Where(s => s.InstanceId == instanceId).OrderBy(s => s.Name).ToList();
        }

        public BA_SiteType GetById(int siteTypeId)
        {
            // Callers rely on the exception below instead of a null, so any method that goes
            // through GetById throws on an unknown id.
            var siteType = _uow.GetRepository<BA_SiteType>().Query().FirstOrDefault(s => s.Id == siteTypeId);
            if (siteType == null)
            {
                throw new ArgumentException("SiteType not found with id: " + siteTypeId);
            }

            return siteType;
        }

        // Ready when it says where and from which template its sites are made, and has a role.
        public bool IsSitetypeReadyForCreation(int siteTypeId)
        {
            // An unknown id throws from GetById rather than returning false.
            var siteType = GetById(siteTypeId);
            return !string.IsNullOrEmpty(siteType.RepositoryUrl) && !string.IsNullOrEmpty(siteType.Template)
                && _uow.GetRepository<BA_Role>().Query().Any(r => r.SiteTypeId == siteTypeId);
        }

        // A new site type has the instance's metadata fields.
        public BA_SiteType CreateSiteType(int instanceId, string name)
        {
            // Called only for its exception on an unknown instance; the result is discarded, and
            // this check runs before the admin check.
            GetInstance(instanceId);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            // 1033 is the same default SaveSitetypeRepositorySettings stores when it is given an
            // Lcid of 0.
            var siteType = new BA_SiteType { InstanceId = instanceId, Name = name, Lcid = 1033 };
            _uow.GetRepository<BA_SiteType>().Add(siteType);
            // Saved before the copies are made, so siteType.Id holds the stored id the copies use
            // as their SiteTypeId.
            _uow.SaveChanges();
            // Each copy keeps the instance field's SortOrder, so the type starts with the
            // instance's field order.
            foreach (var definition in Definitions().Where(d => d.InstanceId == instanceId).ToList())
            {
                AddCopy(siteType.Id, definition, definition.SortOrder);
            }

            _uow.SaveChanges();
            return siteType;
        }

        /// <summary>
        /// Only Name, Description and ApprovalEnabled are taken from the DTO; its Id and InstanceId
        /// are not used.
        /// </summary>
        public BA_SiteType UpdateSiteType(int siteTypeId, SiteTypeDto siteTypeDto)
        {
            var siteType = GetById(siteTypeId);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(siteType.InstanceId);
            siteType.Name = siteTypeDto.Name;
            siteType.Description = siteTypeDto.Description;
            siteType.ApprovalEnabled = siteTypeDto.ApprovalEnabled;
            _uow.SaveChanges();
            return siteType;
        }

        /// <summary>
        /// Checks run in order: the instance exists, the site type exists and is on that instance,
        /// no site uses it, then the admin check; only then are its roles, their default principals
        /// and its metadata fields deleted, before the site type itself.
        /// </summary>
        public void DeleteSiteType(int instanceId, int siteTypeId)
        {
            GetInstance(instanceId);
            var siteType = GetById(siteTypeId);
            if (siteType.InstanceId != instanceId)
            {
                throw new Exception("Cannot delete a sitetype on a different instance");
            }

            if (_uow.GetRepository<BA_Site>().Query().Any(s => s.SiteTypeId == siteTypeId))
            {
                throw new Exception("Cannot delete a sitetype that is already in use");
            }

            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            foreach (var role in _uow.GetRepository<BA_Role>().Query(r => r.DefaultPrincipals).Where(r => r.SiteTypeId == siteTypeId).ToList())
            {
                // ToList copies the collection first, so deleting does not change the collection
                // being enumerated.
                role.DefaultPrincipals.ToList().ForEach(_uow.GetRepository<BA_RoleDefaultPrincipals>().Delete);
                _uow.GetRepository<BA_Role>().Delete(role);
            }

            Definitions().Where(d => d.SiteTypeId == siteTypeId).ToList().ForEach(_uow.GetRepository<BA_MetadataDefinition>().Delete);
            _uow.GetRepository<BA_SiteType>().Delete(siteType);
            _uow.SaveChanges();
        }

        /// <summary>
        /// The site type's own fields as DTOs, ordered by SortOrder.
        /// </summary>
        public IEnumerable<MetadataDefinitionDto> GetMetadata(int siteTypeId)
        {
            return Mapper.Map<List<MetadataDefinitionDto>>(Definitions().Where(d => d.SiteTypeId == siteTypeId).OrderBy(d => d.SortOrder).ToList());
        }

        // The site type's fields, then the instance's fields it does not have yet (to add with AddInstanceMetadataDefinition).
        public IEnumerable<MetadataDefinitionDto> GetMetadataDesignForm(int siteTypeId)
        {
            var siteType = GetById(siteTypeId);
            var own = GetMetadata(siteTypeId).ToList();
            // ToList runs the query before the in-memory filter against own; for example, with
            // instance fields 5, 6 and 7 and copies pointing at 5 and 7, only field 6 is appended,
            // carrying its instance id, which is the id AddInstanceMetadataDefinition expects.
            var available = Definitions().Where(d => d.InstanceId == siteType.InstanceId).OrderBy(d => d.SortOrder).ToList()
                .Where(d => own.All(o => o.InstanceDefinitionId != d.Id));
            return own.Concat(Mapper.Map<List<MetadataDefinitionDto>>(available)).ToList();
        }

        /// <summary>
        /// Only Name, Title, Type, Required and Options are taken from the DTO (through Copy); the
        /// new field is placed last by NextSortOrder.
        /// </summary>
        public void CreateMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition)
        {
            EnsureAdmin(siteTypeId);
            Validate(metadataDefinition);
            var existing = Definitions().Where(d => d.SiteTypeId == siteTypeId).ToList();
            // The names are compared in memory and ignore case, so "Budget" and "budget" count as
            // the same name.
            if (existing.Any(d => string.Equals(d.Name, metadataDefinition.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("The site type already has a metadata field named " + metadataDefinition.Name);
            }

            var definition = new BA_MetadataDefinition { SiteTypeId = siteTypeId, SortOrder = NextSortOrder(siteTypeId) };
            Copy(metadataDefinition, definition);
            _uow.GetRepository<BA_MetadataDefinition>().Add(definition);
            _uow.SaveChanges();
        }

        /// <summary>
        /// GetDefinition throws when the id belongs to another site type; SortOrder and
        /// InstanceDefinitionId stay as they are.
        /// </summary>
        public void UpdateMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition)
        {
            EnsureAdmin(siteTypeId);
            Validate(metadataDefinition);
            Copy(metadataDefinition, GetDefinition(siteTypeId, metadataDefinition.Id));
            _uow.SaveChanges();
        }

        // Moves the field to position SortOrder (0 is first) and numbers the fields 0, 1, 2...
        public void SortMetadata(int siteTypeId, MetadataDefinitionDto metadataDefinition)
        {
            EnsureAdmin(siteTypeId);
            var moved = GetDefinition(siteTypeId, metadataDefinition.Id);
            var others = Definitions().Where(d => d.SiteTypeId == siteTypeId && d.Id != moved.Id).OrderBy(d => d.SortOrder).ToList();
            // The target position is clamped into range: with fields A, B, C, D and D moved to
            // SortOrder 1, others is [A, B, C], D goes in at 1, giving A=0, D=1, B=2, C=3; -5
            // becomes 0 and 99 puts D last.
            others.Insert(Math.Max(0, Math.Min(metadataDefinition.SortOrder, others.Count)), moved);
            for (int i = 0; i < others.Count; i++)
            {
                others[i].SortOrder = i;
            }

            _uow.SaveChanges();
        }

        /// <summary>
        /// Through Delete, the values that sites hold for the field are removed with it.
        /// </summary>
        public void DeleteMetadata(int siteTypeId, int metadataDefinitionId)
        {
            EnsureAdmin(siteTypeId);
            Delete(GetDefinition(siteTypeId, metadataDefinitionId));
            _uow.SaveChanges();
        }

        public void AddInstanceMetadataDefinition(int siteTypeId, int instanceMetadataDefinitionId)
        {
            var siteType = EnsureAdmin(siteTypeId);
            // The instance field must belong to the same instance as the site type; an id from
            // another instance is reported as not found.
            var definition = Definitions().FirstOrDefault(d => d.Id == instanceMetadataDefinitionId && d.InstanceId == siteType.InstanceId);
            if (definition == null)
            {
                throw new ArgumentException("Instance metadata definition not found with id: " + instanceMetadataDefinitionId);
            }

            // Adding a field that is already copied changes nothing and raises no error.
            if (!Definitions().Any(d => d.SiteTypeId == siteTypeId && d.InstanceDefinitionId == instanceMetadataDefinitionId))
            {
                AddCopy(siteTypeId, definition, NextSortOrder(siteTypeId));
                _uow.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes the site type's copies of the instance field and their site values; when there
        /// is no copy, nothing is deleted and no error is raised.
        /// </summary>
        public void RemoveInstanceMetadataDefinition(int siteTypeId, int instanceMetadataDefinitionId)
        {
            EnsureAdmin(siteTypeId);
            Definitions().Where(d => d.SiteTypeId == siteTypeId && d.InstanceDefinitionId == instanceMetadataDefinitionId).ToList().ForEach(Delete);
            _uow.SaveChanges();
        }

        /// <summary>
        /// Checks only that the site type belongs to the instance; no admin check is made for
        /// reading.
        /// </summary>
        public RepositorySettingsDto GetSitetypeRepositorySettings(int instanceId, int siteTypeId)
        {
            var siteType = GetOnInstance(instanceId, siteTypeId);
            return new RepositorySettingsDto
            {
                RepositoryUrl = siteType.RepositoryUrl, Template = siteType.Template, Lcid = siteType.Lcid, Prefix = siteType.Prefix,
                CreateO365Group = siteType.CreateO365Group, CreateTeam = siteType.CreateTeam, IsPrivate = siteType.IsPrivate
            };
        }

        public void SaveSitetypeRepositorySettings(int instanceId, int siteTypeId, RepositorySettingsDto settings)
        {
            var siteType = GetOnInstance(instanceId, siteTypeId);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            // RepositoryUrl is assigned before the prefix check, so it is set on the entity even
            // when the check then throws.
            siteType.RepositoryUrl = settings.RepositoryUrl;
            if (!IsPrefixValidForSitetype(siteTypeId, settings.Prefix))
            {
                throw new ArgumentException("The prefix is not valid or another site type of the repository uses it: " + settings.Prefix);
            }

            siteType.Template = settings.Template;
            // An Lcid of 0 is stored as 1033.
            siteType.Lcid = settings.Lcid == 0 ? 1033 : settings.Lcid;
            siteType.Prefix = settings.Prefix;
            siteType.CreateO365Group = settings.CreateO365Group;
            // A team is kept only together with an Office 365 group: CreateO365Group false with
            // CreateTeam true stores CreateTeam as false.
            siteType.CreateTeam = settings.CreateO365Group && settings.CreateTeam;
            siteType.IsPrivate = settings.IsPrivate;
            _uow.SaveChanges();
        }

        // A prefix is valid when it is a plain URL part that no other site type of the same repository uses.
        public bool IsPrefixValidForSitetype(int siteTypeId, string prefix)
        {
            // A null or empty prefix is always accepted, even when other site types of the
            // repository have none.
            if (string.IsNullOrEmpty(prefix))
            {
                return true;
            }

            var siteType = GetById(siteTypeId);
            // The prefix must come back unchanged from MakeValidSharePointUrlPart and must be
            // unused by every other site type with the same RepositoryUrl.
            return Utilities.MakeValidSharePointUrlPart(prefix) == prefix
                && !_uow.GetRepository<BA_SiteType>().Query().Any(s => s.Id != siteTypeId && s.RepositoryUrl == siteType.RepositoryUrl && s.Prefix == prefix);
        }

        /// <summary>
        /// Every definition, instance and site type fields alike; each caller adds its own filter.
        /// </summary>
        private IQueryable<BA_MetadataDefinition> Definitions()
        {
            return _uow.GetRepository<BA_MetadataDefinition>().Query();
        }

        /// <summary>
        /// Matches on both ids, so a field id of another site type throws instead of being changed.
        /// </summary>
        private BA_MetadataDefinition GetDefinition(int siteTypeId, int definitionId)
        {
            var definition = Definitions().FirstOrDefault(d => d.Id == definitionId && d.SiteTypeId == siteTypeId);
            if (definition == null)
            {
                throw new ArgumentException("Metadata definition " + definitionId + " not found on site type " + siteTypeId);
            }

            return definition;
        }

        public int NextSortOrder(int siteTypeId)
        {
            // Max plus one, not a count: sort orders 0, 1 and 4 give 5, and a type with no fields
            // gives 0.
            return Definitions().Where(d => d.SiteTypeId == siteTypeId).Select(d => d.SortOrder + 1).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// Only staged; the caller saves. The instance field goes through the mapper and Copy, so
        /// the copy gets the same Title fallback as a hand-made field.
        /// </summary>
        private void AddCopy(int siteTypeId, BA_MetadataDefinition instanceDefinition, int sortOrder)
        {
            var copy = new BA_MetadataDefinition { SiteTypeId = siteTypeId, InstanceDefinitionId = instanceDefinition.Id, SortOrder = sortOrder };
            Copy(Mapper.Map<MetadataDefinitionDto>(instanceDefinition), copy);
            _uow.GetRepository<BA_MetadataDefinition>().Add(copy);
        }

        /// <summary>
        /// An empty Title falls back to Name; Id, SortOrder and InstanceDefinitionId of the DTO are
        /// not copied.
        /// </summary>
        public static void Copy(MetadataDefinitionDto from, BA_MetadataDefinition to)
        {
            to.Name = from.Name;
            to.Title = string.IsNullOrEmpty(from.Title) ? from.Name : from.Title;
            to.Type = from.Type;
            to.Required = from.Required;
            to.Options = from.Options;
        }

        /// <summary>
        /// A name that is null, empty or only whitespace, or a Type outside MetadataTypes, throws.
        /// </summary>
        public static void Validate(MetadataDefinitionDto definition)
        {
            if (string.IsNullOrWhiteSpace(definition.Name) || !MetadataTypes.Contains(definition.Type))
            {
                throw new ArgumentException("A metadata field needs a name and one of the types " + string.Join(", ", MetadataTypes));
            }
        }

        // Deletes the field and the values sites have for it.
        private void Delete(BA_MetadataDefinition definition)
        {
            // Site values are loaded and deleted one by one before the definition; like AddCopy,
            // this only stages the deletions.
            _uow.GetRepository<BA_SiteMetadata>().Query().Where(v => v.MetadataDefinitionId == definition.Id).ToList()
                .ForEach(_uow.GetRepository<BA_SiteMetadata>().Delete);
            _uow.GetRepository<BA_MetadataDefinition>().Delete(definition);
        }

        /// <summary>
        /// Returns the site type so callers can reuse it after the check.
        /// </summary>
        private BA_SiteType EnsureAdmin(int siteTypeId)
        {
            var siteType = GetById(siteTypeId);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(siteType.InstanceId);
            return siteType;
        }

        /// <summary>
        /// Throws when the site type exists but belongs to another instance.
        /// </summary>
        private BA_SiteType GetOnInstance(int instanceId, int siteTypeId)
        {
            var siteType = GetById(siteTypeId);
            if (siteType.InstanceId != instanceId)
            {
                throw new ArgumentException("SiteType " + siteTypeId + " is not on instance " + instanceId);
            }

            return siteType;
        }

        /// <summary>
        /// Throws a plain Exception, unlike the ArgumentException of the other lookups here.
        /// </summary>
        private BA_Instance GetInstance(int instanceId)
        {
            var instance = _uow.GetRepository<BA_Instance>().Query().FirstOrDefault(i => i.Id == instanceId);
            if (instance == null)
            {
                throw new Exception("Instance not found with id: " + instanceId);
            }

            return instance;
        }
    }
}
