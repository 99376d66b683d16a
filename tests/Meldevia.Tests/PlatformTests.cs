/*
 * Exercises the Meldevia platform endpoints through TestProgram.Send, which sends an in-memory
 * request with an optional user login and JSON body and returns a response whose Read gives the
 * body text. The tests cover feature flag lookups, calls made without a user, timer job listing,
 * updates and due runs, the self-hosted timer job manager, and the test endpoints. Several tests
 * change shared job settings with PUT calls and put them back at the end, so tests that run later
 * find the jobs enabled again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void FeatureFlagsAnswerWhichTogglesAreActive()
        {
            var response = TestProgram.Send(HttpMethod.Post, "api/meldevia/flags", "bob@contoso.com", "[\"Flag1\",\"Flag2\"]");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The expected text fixes the request order and the exact JSON formatting, so a
            // serializer change also breaks this test.
            Assert.Equal("[{\"Name\":\"Flag1\",\"IsActive\":true},{\"Name\":\"Flag2\",\"IsActive\":false}]", response.Read());
        }

        [Fact]
        public void CallsWithoutUserAreRefusedUnlessTheTokenCheckIsDisabled()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/all").StatusCode);
            // A 404 rather than a 401 shows that the run route is not refused for lacking a user,
            // while the listing above is.
            Assert.Equal(HttpStatusCode.NotFound, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/NoSuchJob/run").StatusCode);
        }

        [Fact]
        public void TimerJobsAreListedUpdatedByTimerAdminsAndRunWhenDue()
        {
            const string Route = "api/meldevia/365/timerjob/";
            // Every job name is kept so the loops below can disable the jobs and then re-enable
            // them all.
            var jobs = JArray.Parse(TestProgram.Send(HttpMethod.Get, Route + "all", "bob@contoso.com").Read()).Select(j => (string)j["Name"]).ToList();
            Assert.Contains("MeldeviaLicenseCheck", jobs);
            // An ordinary user may list jobs but not update them; the updates below use the timer
            // admin login.
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Put, Route + "MeldeviaLicenseCheck", "bob@contoso.com", "{\"Enabled\":false}").StatusCode);
            foreach (var job in jobs)
            {
                // Only the licence check stays enabled, with a body of {"Enabled":true,
                // "IntervalInMinutes": 5}; every other job is disabled so the due run below can
                // touch only that job.
                var enabled = job == "MeldeviaLicenseCheck" ? "true, \"IntervalInMinutes\": 5" : "false";
                Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Put, Route + job, "timer@contoso.com", "{\"Enabled\":" + enabled + "}").StatusCode);
            }

            var before = TestProgram.Send(HttpMethod.Get, Route + "all", "bob@contoso.com").Read();
            // A GET on the bare route with no user runs the due jobs.
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, Route).StatusCode);
            var licence = JObject.Parse(TestProgram.Send(HttpMethod.Get, Route + "MeldeviaLicenseCheck", "bob@contoso.com").Read());
            Assert.Equal("Succeeded", (string)licence["Result"]);
            Assert.Equal(5, (int)licence["IntervalInMinutes"]);
            // The run link is built from the host of the in-memory request.
            Assert.Equal("http://127.0.0.1/api/meldevia/365/timerjob/MeldeviaLicenseCheck/run", (string)licence["InvokeJobLink"]);
            var after = JArray.Parse(TestProgram.Send(HttpMethod.Get, Route + "all", "bob@contoso.com").Read());
            // Each disabled job's compact JSON must appear unchanged in the snapshot taken before
            // the run.
            Assert.All(after.Where(j => (string)j["Name"] != "MeldeviaLicenseCheck"), j => Assert.Contains(j.ToString(Formatting.None), before));

            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, Route).StatusCode);
            // The second run falls within the 5 minute interval, so the licence check is not
            // restarted and its Started value stays the same.
            Assert.Equal((string)licence["Started"], (string)JObject.Parse(TestProgram.Send(HttpMethod.Get, Route + "MeldeviaLicenseCheck", "bob@contoso.com").Read())["Started"]);
            // Restores shared state for other tests without checking the answers; the 5 minute
            // interval remains.
            jobs.ForEach(job => TestProgram.Send(HttpMethod.Put, Route + job, "timer@contoso.com", "{\"Enabled\":true}"));
        }

        [Fact]
        public void RunAllRequestsTheRunOfEachDueJobEachTimeAndLetsTheAnswerGo()
        {
            // Run asynchronously, RunAll requests {job}/run on the host of its own request (http://127.0.0.1/ in memory); the listener
            // does not run the job, which stays due: three RunAll calls, three requests at least, though Mono gives two connections a host.
            const string Route = "api/meldevia/365/timerjob/";
            // The current interval is kept so the finally block can restore it.
            var interval = (int)JObject.Parse(TestProgram.Send(HttpMethod.Get, Route + "MeldeviaLicenseCheck", "bob@contoso.com").Read())["IntervalInMinutes"];
            // An interval of 0 makes the licence check due on every call.
            TestProgram.Send(HttpMethod.Put, Route + "MeldeviaLicenseCheck", "timer@contoso.com", "{\"Enabled\":true, \"IntervalInMinutes\": 0}");
            // Swaps in test settings; the value returned is passed back in the finally block to
            // restore them.
            var toggles = TestProgram.Settings(new Dictionary<string, string> { ["ActiveFeatureToggles"] = "Flag1" });
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:80/");
                listener.Start();
                try
                {
                    for (var i = 0; i < 3; i++)
                    {
                        Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, Route).StatusCode);
                    }

                    // Waits up to 10 s for each of three incoming requests, checks that each
                    // targets a run path, and closes each response so the next one can connect.
                    for (var i = 0; i < 3; i++)
                    {
                        var call = listener.GetContextAsync();
                        Assert.True(call.Wait(TimeSpan.FromSeconds(10)));
                        Assert.EndsWith("/run", call.Result.Request.Url.AbsolutePath);
                        call.Result.Response.Close();
                    }
                }
                finally
                {
                    // Runs even when an assertion fails; the job is left enabled, with only its
                    // interval restored.
                    TestProgram.Settings(toggles);
                    TestProgram.Send(HttpMethod.Put, Route + "MeldeviaLicenseCheck", "timer@contoso.com", "{\"IntervalInMinutes\": " + interval + "}");
                }
            }
        }

        [Fact]
        public void TheSelfHostedTimerJobManagerCallsTheTimerJobEndpointEachMinute()
        {
            TestProgram.Start();
            using (var listener = new HttpListener())
            {
                // The listener uses the configured AppUrl, where the manager's call is expected to
                // land.
                listener.Prefixes.Add(ConfigurationManager.AppSettings["AppUrl"]);
                listener.Start();
                // The accept is registered before the manager starts, so an early call is not
                // missed.
                var call = listener.GetContextAsync();
                Ioc.Resolve<IMeldeviaTimerjobMananger>().Start();

                // 90 s leaves room beyond a one-minute tick.
                Assert.True(call.Wait(TimeSpan.FromSeconds(90)));
                Assert.Equal("/api/meldevia/365/timerjob", call.Result.Request.Url.AbsolutePath);
                call.Result.Response.Close();
            }
        }

        [Fact]
        public void TestEndpointsSleepAndFail()
        {
            Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Get, "api/meldevia/test/slow/0", "bob@contoso.com").StatusCode);
            // The 500 answer carries the exception type name in its body.
            var error = TestProgram.Send(HttpMethod.Post, "api/meldevia/test/error", "bob@contoso.com", "{}");
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Contains("DivideByZeroException", error.Read());
        }
    }
}
