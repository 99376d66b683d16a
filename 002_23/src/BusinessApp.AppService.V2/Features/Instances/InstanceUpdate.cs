namespace BusinessApp.AppService.V2.Features.Instances
{
    // Holds the command type the archive action takes (and ignores).
    public class InstanceUpdate
    {
        public class Command
        {
        }
    }
}
