/*
 * Contract for saving and reading stored files; the write-only Secure flag chooses the secure or
 * the public store for later calls.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IFileStorageManager
    {
        bool Secure { set; }
        StorageFile SaveFile(string path, string content, string contentType = null);
        StorageFile SaveFile(string path, byte[] content, string contentType = null);
        StorageFile GetFile(string path);
    }
}
