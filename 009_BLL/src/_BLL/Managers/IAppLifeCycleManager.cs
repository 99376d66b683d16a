namespace Briretro.BLL.Managers
{
    // Which Meldevia application the database belongs to (a database may be merged in from another application).
    public interface IAppLifeCycleManager
    {
        bool DatabaseBelongsToCurrentMeldeviaApplication();
    }
}
