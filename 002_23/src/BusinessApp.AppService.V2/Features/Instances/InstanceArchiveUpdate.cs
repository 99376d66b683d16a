using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Instances
{
    // Archives an instance: no sites can be created in it.
    public class InstanceArchiveUpdate
    {
        private readonly InstanceUnArchiveUpdate _update;

        public InstanceArchiveUpdate(InstanceUnArchiveUpdate update)
        {
            _update = update;
        }

        public Task Update(int instanceId)
        {
            return _update.SetArchived(instanceId, true);
        }
    }
}
