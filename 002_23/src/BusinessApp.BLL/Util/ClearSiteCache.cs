using Briretro.BLL.Managers;

namespace BusinessApp.BLL.Util
{
    public static class ClearSiteCache
    {
        public const string Key = "BusinessApp_Sites";

        // Clears the cached site lists of one instance; instance 0 clears those of every instance.
        public static void ClearGetSitesCache(ICacheManager cacheManager, int instanceId)
        {
            cacheManager.RemoveAll(Key + "_" + (instanceId == 0 ? "" : instanceId + "_"));
        }
    }
}
