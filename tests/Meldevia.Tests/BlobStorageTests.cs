using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Xunit;

namespace Meldevia.Tests
{
    public class BlobStorageTests
    {
        private const string EmailTemplate = "PageRevision/Templates/ViewTemplates/Email.html";

        [Fact]
        public void CopyTemplatesToBlobStoresEachShippedTemplateWhereItCanBeReadBack()
        {
            var response = TestProgram.Send(HttpMethod.Get, "api/meldevia/test/copytemplatestoblob");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(EmailTemplate, response.Read());
            var shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeldeviaTemplates", EmailTemplate));
            var storage = Ioc.Resolve<IFileStorageManager>();
            storage.Secure = false;
            var file = storage.GetFile("MeldeviaTemplates/" + EmailTemplate);
            Assert.Equal(shipped, Encoding.UTF8.GetString(file.Content));
            // A non-secure file's URL is the public blob URL in container meldevia, and a plain
            // WebClient with no credentials can download it.
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/meldevia/MeldeviaTemplates/" + EmailTemplate, file.Url);
            Assert.Equal(shipped, new WebClient().DownloadString(file.Url));
        }

        [Fact]
        public void SecureFilesAreNotPublicAndMissingFilesAreNull()
        {
            TestProgram.Start();
            var storage = Ioc.Resolve<IFileStorageManager>();
            storage.Secure = true;
            var saved = storage.SaveFile("tests/secure.txt", new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2, 3 }, storage.GetFile("tests/secure.txt").Content);
            // A missing file is returned as null, not as an exception.
            Assert.Null(storage.GetFile("tests/absent.txt"));
            // The secure file's URL refuses anonymous download, so WebClient throws.
            Assert.Throws<WebException>(() => new WebClient().DownloadData(saved.Url));
        }

        [Fact]
        public void TemplatesPreferTheCopyInBlobStorageWhenAsked()
        {
            TestProgram.Start();
            var storage = Ioc.Resolve<IFileStorageManager>();
            storage.Secure = false;
            storage.SaveFile("MeldeviaTemplates/" + EmailTemplate, "<html>changed</html>");
            var templates = Ioc.Resolve<IHtmlTemplateManager>();

            // With true as the first argument, the blob copy saved just above wins over the
            // shipped file. With false, the shipped Email.html is read, and it must still differ
            // from the blob copy. The last check also requires exactly one shipped template under
            // PageRevision/.
            Assert.Equal("<html>changed</html>", templates.GetTemplates(true, "PageRevision/Templates/ViewTemplates/", true, false).Single(t => t.Path == EmailTemplate).Content);
            Assert.StartsWith("<html>", templates.GetTemplates(false, "PageRevision/", true, false).Single(t => t.Name == "Email.html").Content);
            Assert.NotEqual("<html>changed</html>", templates.GetTemplates(false, "PageRevision/", true, false).Single().Content);
        }
    }
}
