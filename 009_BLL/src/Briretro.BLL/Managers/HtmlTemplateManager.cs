/*
 * Lists the HTML templates in the program's template folder, reading each one from disk or, when
 * asked, from a blob with the same relative path in public blob storage. Results can be cached
 * under a key built from the three lookup arguments. Files are returned sorted by full path, each
 * with its file name, its path relative to the template root using forward slashes, and its text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    // Templates ship with the program in its folder "MeldeviaTemplates"; a copy stored in blob storage under
    // "MeldeviaTemplates/{path}" is preferred when asked for.
    public class HtmlTemplateManager : IHtmlTemplateManager
    {
        private readonly IFileStorageManager _fileStorageManager;
        private readonly ICacheManager _cacheManager;

        public HtmlTemplateManager(IFileStorageManager fileStorageManager, ICacheManager cacheManager)
        {
            _fileStorageManager = fileStorageManager;
            _cacheManager = cacheManager;
        }

        public List<HtmlTemplate> GetTemplates(bool preferBlobStorage, string path, bool includeSubfolders, bool useCache)
        {
            if (useCache)
            {
                // The key holds all three arguments, e.g. HtmlTemplates_True_mails_False, so each
                // combination is cached separately for a medium absolute and sliding duration.
                return _cacheManager.ExecuteCached(() => ReadTemplates(preferBlobStorage, path, includeSubfolders),
                    CacheDuration.Medium, CacheDuration.Medium, $"HtmlTemplates_{preferBlobStorage}_{path}_{includeSubfolders}");
            }

            return ReadTemplates(preferBlobStorage, path, includeSubfolders);
        }

        private List<HtmlTemplate> ReadTemplates(bool preferBlobStorage, string path, bool includeSubfolders)
        {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeldeviaTemplates");
            // The path is switched to forward slashes and stripped of leading slashes so that
            // Path.Combine treats it as relative; "/mails" and "mails" give the same folder.
            var folder = Path.Combine(root, (path ?? string.Empty).Replace('\\', '/').TrimStart('/'));
            // A missing folder gives an empty list, not an error.
            if (!Directory.Exists(folder))
            {
                return new List<HtmlTemplate>();
            }

            return Directory.GetFiles(folder, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(f => f)
                .Select(file =>
                {
                    // Cutting root.Length characters leaves the part below the root; e.g.
                    // ...\MeldeviaTemplates\mails\a.html becomes mails/a.html.
                    var relative = file.Substring(root.Length).Replace('\\', '/').TrimStart('/');
                    // Templates live in the public container, so the shared storage manager is
                    // switched to non-secure before each lookup, and the flag stays false
                    // afterwards.
                    _fileStorageManager.Secure = false;
                    // Without preferBlobStorage no storage call is made; with it, a blob at
                    // MeldeviaTemplates/{relative} replaces the disk content and is decoded as
                    // UTF-8.
                    var stored = preferBlobStorage ? _fileStorageManager.GetFile("MeldeviaTemplates/" + relative) : null;
                    return new HtmlTemplate
                    {
                        Name = Path.GetFileName(file),
                        Path = relative,
                        Content = stored != null ? System.Text.Encoding.UTF8.GetString(stored.Content) : File.ReadAllText(file)
                    };
                })
                .ToList();
        }
    }
}
