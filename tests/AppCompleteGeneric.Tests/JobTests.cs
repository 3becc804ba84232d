/*
 * Tests the server-side jobs of the sample model in slot A0. It covers the OCL page that inspects
 * a job's selection, running a job by hand on one object, and the timer running jobs on its own,
 * including after the watcher rereads the admin data and the jobs are refreshed. Each test starts
 * a fixture with the sample model, adds people and keeps the first person's id. PersonValue reads
 * person data through a borrowed running-model eco space, and the admin eco space is used for job
 * and KPI records.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using EcoSpaceGenericx;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class JobTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpClient _client;
        private readonly string _annId;

        public JobTests()
        {
            _client = _server.StartWithSampleModel(out _);
            RunningModelEcoSpaceBase.ReturnEcoSpace(ServerFixture.AddPeople(out _annId));
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The name and member are spliced into the OCL text, the name between single quotes, so
        /// neither may contain a quote. The space is returned in finally, even when evaluation
        /// throws.
        /// </summary>
        private static object PersonValue(string name, string member)
        {
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => ServerFixture.SampleModel, "", "");
            try
            {
                es.Active = true;
                return es.Ocl.Evaluate("Person.allInstances->select(p|p.Name='" + name + "')->first." + member).GetValue();
            }
            finally { RunningModelEcoSpaceBase.ReturnEcoSpace(es); }
        }

        [Fact]
        public void OclPsWindowEvaluatesWithVariablesAndPreEal()
        {
            var jobs = _server.Get(_client, "/Home/PeriodicActions", out _);
            // Takes the job row's id from the periodic actions page; OclPsFromSS shows that job's
            // selection, HTML-encoded.
            var jobId = Regex.Match(jobs, "ServerSideJobs\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Contains("Person.allInstances-&gt;select(p|p.Age.isNull)", _server.Get(_client, "/Data_A0/OclPsFromSS/" + jobId, out _));

            // The url-encoded form selects persons whose Name equals vName, declared as a String
            // variable and set by the pre-EAL before the query runs. One object matches on page 1,
            // with links to display it and to run the job on it.
            var html = _server.Post(_client, "/Data_A0/OclPS", "ServerSideJobInspected=AgeFixer&OclPS=Person.allInstances-%3Eselect(p%7Cp.Name%3DvName)&Variables=vName%3AString&PreEAL=vName%20%3A%3D%20%27Ann%27&MaxPerPage=10&Page=1", out _);
            Assert.Contains("1 objects, page 1", html);
            Assert.Contains("Data_A0/Display/" + _annId + "?view=MDrAF_Person", html);
            Assert.Contains("Data_A0/ExecuteOneJobManuallyAction/" + _annId + "?view=AgeFixer", html);
        }

        [Fact]
        public void OneJobRunsByHandOnOneObject()
        {
            // Running the job by hand on one person reports one dirty object and sets that
            // person's age to 0.
            var html = _server.Get(_client, "/Data_A0/ExecuteOneJobManuallyAction/" + _annId + "?view=AgeFixer", out _);
            Assert.Contains("ExecuteManually Done, count dirty:1", html);
            Assert.Equal(0, Convert.ToInt32(PersonValue("Ann", "Age")));
        }

        [Fact]
        public void TheTimerRunsTheJobsOfTheRunningModel()
        {
            // The person added without an age gets one only from the timer running the job.
            ServerFixture.WaitFor(() => PersonValue("Bo", "Age") != null, 120);
            Assert.Equal(0, Convert.ToInt32(PersonValue("Bo", "Age")));
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            // The run also leaves a KPI value of 1 and a last execution time on the job record.
            Assert.Contains(es.Extents.AllInstances<KPIValue>(), k => k.Name == "AgesFixed" && k.Value == 1);
            Assert.NotNull(es.Extents.AllInstances<ServerSideViewModel>().Single(j => j.Name == "AgeFixer").LastExecution);
            AppCompleteAdminEcoSpace.BorrowedReturn(es);

            // After the watcher has read the admin data again, the jobs are refreshed from the model screen; they go on running.
            var fixedAt = DateTime.Now;
            ServerFixture.WaitFor(() => WatchStartedSince(fixedAt), 120);
            // The watcher's own save of its lap does not write the job's record of its run back.
            es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            // The job's touched count stays at least 1, which shows the watcher's save did not
            // write the job's run record back.
            Assert.True(es.Extents.AllInstances<ServerSideViewModel>().Single(j => j.Name == "AgeFixer").LastThouchedCount >= 1);
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            var model = _server.Get(_client, "/Home/ModelInfo", out _);
            var app = Regex.Match(model, "AdminViewModel/Applications\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            // Posts the refresh action url-encoded as the page's form would; the redirect back to
            // ModelInfo shows it was accepted.
            var form = "viewModelName=AdminViewModel&path=AdminViewModel%2FApplications&objectId=" + app + "&returnUrl=%2FHome%2FModelInfo&actionName=RefreshServerSideJobs";
            _server.Post(_client, "/Home/ViewModelAction", form, out var response);
            Assert.Equal("/Home/ModelInfo", response.Headers.Location.OriginalString);
            // A new person without an age is added after the refresh, and the wait shows that jobs
            // still run afterwards.
            var space = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => ServerFixture.SampleModel, "", "");
            space.Active = true;
            space.ObjectFactory.CreateNewObject(space.TypeSystem.GetClassifierByName("Person") as Eco.UmlRt.IClass).Properties["Name"].SetValue("Cy");
            space.UpdateDatabase();
            RunningModelEcoSpaceBase.ReturnEcoSpace(space);
            ServerFixture.WaitFor(() => PersonValue("Cy", "Age") != null, 120);
        }

        /// <summary>
        /// Locks the timings dictionary while reading it, then looks for a Watch_A0 entry with any
        /// lap that started after the given time.
        /// </summary>
        private static bool WatchStartedSince(DateTime time)
        {
            lock (admin.LogUsage.Timings)
                return admin.LogUsage.Timings.TryGetValue("Watch_A0", out var watch) && watch.List.Any(w => w.Start > time);
        }
    }
}
