/*
 * Contract for loading the Meldevia configuration, with or without the cache, and for reading its
 * version.
 */
using Briretro.BLL.Configuration;

namespace Briretro.BLL.Managers
{
    public interface IConfigurationManager
    {
        MeldeviaConfiguration GetMeldeviaConfiguration(bool useCache);
        string GetCurrentMeldeviaConfigurationVersion();
    }
}
