/*
 * Contract for listing HTML templates under a path, optionally from blob storage or the cache.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IHtmlTemplateManager
    {
        List<HtmlTemplate> GetTemplates(bool preferBlobStorage, string path, bool includeSubfolders, bool useCache);
    }
}
