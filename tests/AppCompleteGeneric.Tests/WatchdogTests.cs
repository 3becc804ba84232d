/*
 * Runs one long test of the server's watchdog work on slot A0, using a local HttpListener that
 * records each request (path, content type and body) and answers every one with "othernode". In
 * order, the test checks these things: the usage and persistence-error lines in the log, a new
 * mapper after the slot's server mode changes, a Slack post when the model evolves, and periodic
 * jobs being skipped when the load balancer names another node. Later steps build on the evolved
 * model and the settings from earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Eco.DataRepresentation;
using EcoSpaceGenericx;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class WatchdogTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _heard = new List<string>();
        /// <summary>
        /// Random.Next excludes its upper bound, so the port lies between 30000 and 39999.
        /// </summary>
        private readonly string _listenerUrl = "http://127.0.0.1:" + new Random().Next(30000, 40000) + "/";

        public WatchdogTests()
        {
            _listener.Prefixes.Add(_listenerUrl);
            _listener.Start();
            // The background loop runs until Dispose stops the listener. _heard is locked because
            // the test thread reads it at the same time.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        lock (_heard) _heard.Add(context.Request.Url.AbsolutePath + " " + context.Request.ContentType + " " + reader.ReadToEnd());
                    // The load balancer check reads this body as the name of the node that should
                    // run jobs.
                    var answer = Encoding.UTF8.GetBytes("othernode");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
            _server.Dispose();
        }

        private string Log() => File.ReadAllText(Path.Combine(_server.AppData, "Logs", "AppCompleteGeneric.log"));

        private static object Age(string name, byte[] model)
        {
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => model, "", "");
            es.Active = true;
            // The result is null when no person has that name or when the person's Age was never
            // set.
            var res = es.Ocl.Evaluate("Person.allInstances->select(p|p.Name='" + name + "')->first.Age").GetValue();
            RunningModelEcoSpaceBase.ReturnEcoSpace(es);
            return res;
        }

        [Fact]
        public void SettingsUsageLoadBalancerAndSlackAreWatched()
        {
            _server.StartWithSampleModel(out var api);
            RunningModelEcoSpaceBase.ReturnEcoSpace(ServerFixture.AddPeople(out _));
            var a0 = _server.PersistenceClient("A0_WebApi");
            // AddPeople stored two persons, so the web API fetch sees two.
            Assert.Equal(2, ((FetchResult)WEBAPIProxy.GenericSend(a0, "Fetch", new FetchArgs { ClassName = "Person" }, typeof(FetchResult))).Datablock.List.Count);
            var bad = new Datablock();
            // Object 999 is marked Existing but is not in the database, so the Update fails on the
            // server and the client sees an HttpRequestException.
            var nobody = bad.GetEnsuredObjectContents(new DefaultId(999, 0));
            nobody.ExistenceState = ExistenceState.Existing;
            nobody.SetMember(0, "Nobody");
            Assert.ThrowsAny<HttpRequestException>(() => WEBAPIProxy.GenericSend(a0, "Update", new UpdateArgs { Datablock = bad }, typeof(UpdateAnswer)));

            // The usage line counts the client's fetch; the persistence server's error is logged by the health check.
            ServerFixture.WaitFor(() => Log().Contains("FetchDatablockWithCondition='2'") && Log().Contains("PMP Error operation:Update"), 120);

            // A change of the slot's server mode is noticed, and the slot's mapper is made anew.
            var mapper = Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>();
            ServerFixture.ChangeA0(app => app.ServerMode = ServerMode.Standalone, s => s.ServerMode == ServerMode.Standalone);
            // The instance is compared by reference, which shows that a new mapper object was
            // made.
            ServerFixture.WaitFor(() => !ReferenceEquals(mapper, Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>()));

            // Evolving the model posts a note to Slack.
            _server.ChangeGlobalSettings(gs => gs.SlackWebHookUrlEvolve = _listenerUrl + "slack");
            // Adding an Email attribute after Age makes a model change that the database has to
            // evolve to.
            var evolved = Encoding.UTF8.GetString(ServerFixture.SampleModel).Replace("<Attribute name=\"Age\" type=\"Integer\" />", "<Attribute name=\"Age\" type=\"Integer\" /><Attribute name=\"Email\" type=\"String\" />");
            _server.Api(api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(evolved)) + "\"}", out _);
            // The recorded line has the form "/slack application/json {\"text\":…" and must name
            // EVOLVE A0.
            ServerFixture.WaitFor(() => { lock (_heard) return _heard.Any(h => h.StartsWith("/slack application/json {\"text\":") && h.Contains("EVOLVE A0")); });

            // On a node that the load balancer does not name, the jobs are skipped.
            _server.ChangeGlobalSettings(gs => { gs.NameOfServer = "thisnode"; gs.CheckLoadBalancerBeforeRunningJobs = true; gs.LoadBalancedMDrivenServerUrl = _listenerUrl; });
            // This node is "thisnode" while the listener answers "othernode", so the status
            // reports that jobs run elsewhere.
            ServerFixture.WaitFor(() => AppCompleteGenericCommon.Common.GetLoadBalancerStatus() == "Will NOT run Periodics here, - will run on othernode", 60);
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => Encoding.UTF8.GetBytes(evolved), "", "");
            es.Active = true;
            es.ObjectFactory.CreateNewObject(es.TypeSystem.GetClassifierByName("Person") as Eco.UmlRt.IClass).Properties["Name"].SetValue("Cy");
            es.UpdateDatabase();
            RunningModelEcoSpaceBase.ReturnEcoSpace(es);
            // Eight seconds later Cy still has no Age, and the listener has been asked
            // ReturnNodeNameIfOk; together these are the signs that jobs were skipped here.
            System.Threading.Thread.Sleep(8000);
            Assert.Null(Age("Cy", Encoding.UTF8.GetBytes(evolved)));
            // The background loop may still be adding entries, so the check holds the lock.
            lock (_heard) Assert.Contains(_heard, h => h.StartsWith("/home/ReturnNodeNameIfOk"));
        }
    }
}
