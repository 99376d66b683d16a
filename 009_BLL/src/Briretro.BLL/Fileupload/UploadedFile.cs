/*
 * Carries an uploaded file's original name, storage path and numeric id, serialized to JSON under
 * camel-case keys.
 */
using Newtonsoft.Json;

namespace Briretro.BLL.Fileupload
{
    public class UploadedFile
    {
        [JsonProperty("originalFilename")]
        public string OriginalFilename { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
