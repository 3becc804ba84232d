/*
 * Checks the log viewer, the work-timing pages and the memory page as user "viewer", registered on
 * a fresh admin database. The log test creates a server-side view model named NightlyJob and
 * writes one log line for it and one for another job. It then checks that a marker appears, that
 * filtering on NightlyJob hides the other job's line, that the link form shows the same log, and
 * that RunNow queues the job. The other tests check JPEG timeline links and a switch set from the
 * query string.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class ViewerTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpClient _client;

        public ViewerTests()
        {
            _server.CreateAdminDatabase();
            _client = _server.NewClient();
            // Registering signs this client in, so the admin pages below answer it.
            _server.Post(_client, "/Account/Register", "Email=viewer&Password=secret12&ConfirmPassword=secret12", out _);
        }

        public void Dispose() => _server.Dispose();

        [Fact]
        public void LogViewerShowsMarksFiltersByJobAndAsksForRunNow()
        {
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            // Only the Name is set; it is the name that the log filter and RunNow refer to.
            new ServerSideViewModel(es) { Name = "NightlyJob" };
            es.UpdateDatabase();
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            // The "PA-ID:<n>:<job>:" prefix is what ties a log line to a job name.
            AppCompleteGenericCommon.Common.CentralLogging("PA-ID:7:NightlyJob: - nightly line");
            AppCompleteGenericCommon.Common.CentralLogging("PA-ID:8:OtherJob: - other line");

            // DoMarker adds a MARK line, and RowsFromBottom limits how many lines are shown.
            var html = _server.Post(_client, "/Home/Log", "submitButton=DoMarker&RowsFromBottom=50", out var response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("INFO  - MARK:MARK:", html);
            Assert.Contains("other line", html);

            html = _server.Post(_client, "/Home/Log", "FilterOnSSVM=NightlyJob&RowsFromBottom=50", out _);
            Assert.Contains("<h2>Less than 5 minutes ago</h2>", html);
            Assert.Contains("nightly line", html);
            Assert.Contains("MARK:MARK:", html);
            Assert.DoesNotContain("other line", html);
            var linked = _server.Get(_client, "/Home/LogLink?item=Watch%C2%A4NightlyJob", out _);
            // Only the part from the log div onward is compared, so the page around the log may
            // differ.
            Assert.Equal(html.Substring(html.IndexOf("<div class=\"log\">")), linked.Substring(linked.IndexOf("<div class=\"log\">")));

            _server.Post(_client, "/Home/Log", "FilterOnSSVM=NightlyJob&submitButton=RunNow", out _);
            Assert.Equal("NightlyJob", ServerSideViewModel.PeekRunAsapInfo());
            // RunAsapDone takes the queued name off again after PeekRunAsapInfo has shown it.
            ServerSideViewModel.RunAsapDone("NightlyJob");
        }

        [Fact]
        public void WorkInfoListsTimingsWithJpegTimelines()
        {
            // An empty timing scope is enough for ReportJob to appear in WorkInfo.
            using (new Eco.Persistence.PersistenceTiming("ReportJob")) { }
            // Filter terms are split on ';'. "report" matches ReportJob and "Fetch" matches
            // admin_Fetch, while admin_Update is left out.
            var html = _server.Get(_client, "/Home/WorkInfo?Filter=report;Fetch", out _);
            Assert.Contains("/Work/GetWorkImg/ReportJob", html);
            Assert.Contains("/Work/GetWorkImg/admin_Fetch", html);
            Assert.DoesNotContain("/Work/GetWorkImg/admin_Update", html);
            Assert.Contains("/Work/GetWorkImg/admin_Update", _server.Get(_client, "/Home/WorkInfoLink?item=Update", out _));

            var image = _client.GetAsync("/Work/GetWorkImg/ReportJob").GetAwaiter().GetResult();
            Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
            var bytes = image.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // FF D8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { bytes[0], bytes[1] });
        }

        [Fact]
        public void MemoryInfoShowsFiguresAndSetsSwitches()
        {
            // The key is sent twice, and the switch ends up true, so the first value is the one
            // applied.
            var html = _server.Get(_client, "/Home/MemoryInfo?CollectInstantiationStackTrace=true&CollectInstantiationStackTrace=false", out var response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Working set", html);
            Assert.True(Eco.Support.MemoryTracking.CollectInstantiationStackTrace);
            _server.Get(_client, "/Home/MemoryInfo?CollectInstantiationStackTrace=false", out _);
            Assert.False(Eco.Support.MemoryTracking.CollectInstantiationStackTrace);
        }
    }
}
