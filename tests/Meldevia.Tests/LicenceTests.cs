/*
 * Checks licence handling when no licence is installed. Running the licence-check timer job over
 * HTTP must log a not-licensed message without a job failure, and the licence manager from the
 * container must report no file and a Missing status, and must refuse to store arbitrary text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Xunit;

namespace Meldevia.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void LicenceCheckTimerLogsThatMeldeviaIsNotLicensed()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "logs", "meldevia.log");
            // Only the bytes written after this length are read back, so messages left by earlier
            // runs cannot satisfy the assertions; a missing log counts as length 0.
            var before = File.Exists(log) ? new FileInfo(log).Length : 0;

            var response = TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/MeldeviaLicenseCheck/run");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = before;
                var written = new StreamReader(stream).ReadToEnd();
                Assert.Contains("Meldevia not licensed!", written);
                Assert.DoesNotContain("Timer job MeldeviaLicenseCheck failed", written);
            }
        }

        [Fact]
        public void WithoutALicenceFileTheLicenceIsMissing()
        {
            TestProgram.Start();
            var manager = Ioc.Resolve<MeldeviaLicenseManager>();

            Assert.Null(manager.GetMeldeviaLicenseFile(true));
            Assert.Equal(LicenseStatus.Missing, manager.GetMeldeviaLicenseInformation().LicenseStatus);
            Assert.False(manager.StoreLicense("not a licence"));
        }
    }
}
