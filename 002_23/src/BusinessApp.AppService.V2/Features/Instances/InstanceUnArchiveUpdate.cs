/*
 * Sets or clears an instance's archive flag. SetArchived looks the instance up, runs the role
 * manager's instance-admin check, saves the flag, then clears the cached site lists of that
 * instance. Update clears the flag, and archiving calls SetArchived with true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Util;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Instances
{
    // Takes an instance out of the archive.
    public class InstanceUnArchiveUpdate
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IRoleManager _roleManager;
        private readonly ICacheManager _cacheManager;

        public InstanceUnArchiveUpdate(IBusinessAppUnitOfWork uow, IRoleManager roleManager, ICacheManager cacheManager)
        {
            _uow = uow;
            _roleManager = roleManager;
            _cacheManager = cacheManager;
        }

        public Task Update(int instanceId)
        {
            return SetArchived(instanceId, false);
        }

        public Task SetArchived(int instanceId, bool archived)
        {
            var instance = _uow.GetRepository<BA_Instance>().Query().FirstOrDefault(i => i.Id == instanceId);
            if (instance == null)
            {
                // A missing instance throws before the admin check, so an unknown id is reported
                // as not found.
                throw new ArgumentException("Instance not found with id: " + instanceId);
            }

            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            instance.IsArchived = archived;
            _uow.SaveChanges();
            // The cache is cleared only after the save, so site lists are rebuilt from the stored
            // flag.
            ClearSiteCache.ClearGetSitesCache(_cacheManager, instanceId);
            // The work is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }
    }
}
