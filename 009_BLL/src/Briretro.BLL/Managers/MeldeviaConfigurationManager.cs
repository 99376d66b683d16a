/*
 * Loads the Meldevia configuration XML that sits beside the assembly and wraps it in a
 * MeldeviaConfiguration, either freshly or through the cache. The version is read from the Version
 * attribute on the root element of the cached copy.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Briretro.BLL.Configuration;

namespace Briretro.BLL.Managers
{
    // The Meldevia configuration shipped with the program (MeldeviaConfiguration.xml beside its assemblies).
    public class MeldeviaConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// The path is resolved once per process from the assembly's location, not from the
        /// process's base directory.
        /// </summary>
        private static readonly string ConfigurationFile = Path.Combine(Path.GetDirectoryName(typeof(MeldeviaConfigurationManager).Assembly.Location), "MeldeviaConfiguration.xml");
        private readonly ICacheManager _cacheManager;

        public MeldeviaConfigurationManager(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }

        public MeldeviaConfiguration GetMeldeviaConfiguration(bool useCache)
        {
            if (useCache)
            {
                // The result is cached under one fixed key for a medium duration, so edits to the
                // file show only after the entry expires.
                return _cacheManager.ExecuteCached(() => Load(), CacheDuration.Medium, "MeldeviaConfiguration");
            }

            return Load();
        }

        public string GetCurrentMeldeviaConfigurationVersion()
        {
            // Gives null when the root has no Version attribute, because casting a null XAttribute
            // to string yields null instead of throwing.
            return (string)GetMeldeviaConfiguration(true).Root.Attribute("Version");
        }

        private static MeldeviaConfiguration Load()
        {
            return new MeldeviaConfiguration(XDocument.Load(ConfigurationFile));
        }
    }
}
