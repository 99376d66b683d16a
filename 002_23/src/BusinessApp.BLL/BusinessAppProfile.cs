/*
 * Entity-to-DTO maps used through Mapper.Map, among others for metadata definitions in
 * InstanceManager. Members marked Ignore are left unset by the mapping.
 */
using AutoMapper;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL
{
    // The AutoMapper maps of BusinessApp (loaded at the start with every Profile of the library).
    public class BusinessAppProfile : Profile
    {
        public BusinessAppProfile()
        {
            CreateMap<BA_SiteType, NewSiteFormSiteTypeDto>().ForMember(d => d.IsReadyForCreation, o => o.Ignore());
            CreateMap<BA_SiteType, SiteTypeDto>();
            CreateMap<BA_Site, SiteDto>();
            CreateMap<BA_Instance, InstanceDto>();
            CreateMap<BA_Instance, InstanceAdministrationDto>().ForMember(d => d.Administrators, o => o.Ignore());
            // RoleDto.Id becomes the role's RepositoryConfigRoleId, which is the id that role
            // lookups elsewhere match on.
            CreateMap<BA_Role, RoleDto>().ForMember(d => d.Id, o => o.MapFrom(s => s.RepositoryConfigRoleId)).ForMember(d => d.DefaultPrincipals, o => o.Ignore());
            CreateMap<BA_MetadataDefinition, MetadataDefinitionDto>();
        }
    }
}
