/*
 * Contract for reading app settings and connection strings by name, plus typed settings such as
 * allowed upload sizes and image types.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string AppUrl { get; }
        string ClientId { get; }
        IEnumerable<int> AllowedOembedSizes { get; }
        IList<int> AllowedFileSizes { get; }
        IEnumerable<string> AllowedImageTypes { get; }
        string GetAppSetting(string key);
        string GetConnectionString(string name);
    }
}
