/*
 * Packs every file directly inside a folder, but not its subfolders, into a zip held in memory. It
 * returns the stream rewound to the start for the caller to read and dispose.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;

namespace BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Apps
{
    public class AppPackageBuilder
    {
        public MemoryStream BuildZipFileMemoryStream(string path)
        {
            MemoryStream memoryStream = new MemoryStream();

            // leaveOpen is true, so disposing the archive (which writes the zip's central
            // directory) leaves the memory stream open and usable.
            using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    using (Stream zipStream = archive.CreateEntry(Path.GetFileName(file)).Open())
                    using (StreamWriter sw = new StreamWriter(zipStream))
                    {
                        var text = File.ReadAllBytes(file);
                        sw.BaseStream.Write(text, 0, text.Length);
                    }
                }
            }

            memoryStream.Position = 0;
            return memoryStream;
        }   
    }
}
