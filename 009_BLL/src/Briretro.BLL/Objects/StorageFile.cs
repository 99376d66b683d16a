/*
 * A stored file's URL together with its raw bytes.
 */
namespace Briretro.BLL.Objects
{
    public class StorageFile
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
    }
}
