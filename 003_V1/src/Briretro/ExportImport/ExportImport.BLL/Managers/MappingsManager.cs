/*
 * Reads and writes the mappings through the SQL settings store.
 */
using System;
using Briretro.BLL.Managers;
using ExportImport.BLL.V1.Objects;
using Newtonsoft.Json;

namespace ExportImport.BLL.Managers
{
    // The mappings are kept as one JSON document in the SqlSetting "ExportImport:Mappings"; an update replaces them all.
    public class MappingsManager
    {
        public const string SettingKey = "ExportImport:Mappings";
        private readonly ISqlSettingsManager _sqlSettingsManager;

        public MappingsManager(ISqlSettingsManager sqlSettingsManager)
        {
            _sqlSettingsManager = sqlSettingsManager;
        }

        /// <summary>
        /// A missing setting or empty value gives an empty collection; otherwise the stored JSON is
        /// deserialised, and a stored literal null would yield null.
        /// </summary>
        public MappingCollectionDto GetMappings()
        {
            var json = _sqlSettingsManager.GetSettings(SettingKey)?.Value;
            return string.IsNullOrEmpty(json) ? new MappingCollectionDto() : JsonConvert.DeserializeObject<MappingCollectionDto>(json);
        }

        public void UpdateMappings(MappingCollectionDto dto)
        {
            // Rejects null so a literal null is never stored.
            if (dto == null) throw new ArgumentNullException(nameof(dto));
            _sqlSettingsManager.AddOrUpdateSettings(SettingKey, JsonConvert.SerializeObject(dto));
        }
    }
}
