/*
 * Runs the server as a separate process with the realtime model and checks through SignalR hubs
 * and direct SQLite reads. A server-side job subscribes to sensor events, and a changed reading
 * pushes an event to a subscribed client and makes a ticket that runs a viewmodel. A sensor
 * already seen gets neither, and the state hub's all-is-well signals come more than 4.5 seconds
 * apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class RealtimeTests
    {
        [Fact]
        public void JobsSubscribeAndTriggerThroughTheHubsAndEventsMakeTickets()
        {
            var root = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            using var server = ServerProcess.Start(root);
            var model = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "RealtimeModel.xml")));
            ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + model + "\"}", "application/json");
            ServerFixture.WaitFor(() => server.Client.GetStringAsync("api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0").GetAwaiter().GetResult().Contains("DatabaseUpdated")
                && ServerProcess.Sql(root, "select count(*) from sqlite_master where name = 'A0_Sensor'").Equals(1L), 60);
            // A waits for its event; nobody subscribes to C's, since C is seen already. A ticket naming no viewmodel holds up no other.
            ServerProcess.Sql(root, "insert into A0_Sensor (SensorID, Name, Seen) values (1, 'A', null), (2, 'C', 1); "
                + "insert into A0_SysAsyncTicket (SysAsyncTicketID, ViewModel, RootId) values (3, 'NoSuchVm', '0!9'); update A0_ECO_ID set BOLD_ID = 3");

            var events = new List<string>();
            var push = new HubConnectionBuilder().WithUrl(server.Url + "RealtimeEventPushHub").Build();
            // Each event is stored as guid|cookie|data, under a lock because hub handlers run on
            // other threads.
            push.On<string, string, string>("ReceiveEvent", (guid, cookie, data) => { lock (events) events.Add(guid + "|" + cookie + "|" + data); });
            push.StartAsync().Wait();
            // Subscribes this client to sensor-A with the cookie "mine", which comes back in the
            // event.
            push.InvokeAsync("SubscribeToEvent", "sensor-A", "mine").Wait();
            var signals = new List<DateTime>();
            var state = new HubConnectionBuilder().WithUrl(server.Url + "RealtimeStateHub").Build();
            state.On<string, int>("AllIsWellLatestVersionId", (guid, version) => { lock (signals) signals.Add(DateTime.Now); });
            state.StartAsync().Wait();

            // Returns null until the Subscriber job has run once.
            string subscribed() => ServerProcess.Sql(root, "select LastExecution from admin_ServerSideViewModel where Name = 'Subscriber'") as string;
            ServerFixture.WaitFor(() => subscribed() != null, 120);
            // The job's subscription reaches the hub after its run is recorded; the next run comes when it has.
            var first = subscribed();
            // Waits for a later run than the first recorded one.
            ServerFixture.WaitFor(() => subscribed() != first);
            // Sets a reading on every sensor, including C.
            ServerProcess.Sql(root, "update A0_Sensor set Reading = 5");
            ServerFixture.WaitFor(() => { lock (events) return events.Contains("sensor-A|mine|A triggered"); });
            // The ticket's viewmodel runs on A, then the ticket is done.
            ServerFixture.WaitFor(() => "CountSeen".Equals(ServerProcess.Sql(root, "select ViewModel from A0_SysAsyncTicket where RootId like '%!1' and Done is not null")));
            Assert.Equal(1L, ServerProcess.Sql(root, "select Seen from A0_Sensor where Name = 'A'"));
            // The readings are cleared again, and no ticket is made for sensor 2, C.
            ServerFixture.WaitFor(() => ServerProcess.Sql(root, "select count(*) from A0_Sensor where Reading is not null").Equals(0L));
            Assert.Equal(0L, ServerProcess.Sql(root, "select count(*) from A0_SysAsyncTicket where RootId like '%!2'"));
            lock (events) Assert.DoesNotContain(events, e => e.StartsWith("sensor-C"));

            // Waits at most 60 seconds for three signals, then requires each gap between them to
            // exceed 4.5 seconds.
            ServerFixture.WaitFor(() => { lock (signals) return signals.Count >= 3; }, 60);
            lock (signals)
                for (int i = 1; i < signals.Count; i++)
                    Assert.True((signals[i] - signals[i - 1]).TotalSeconds > 4.5, "All-is-well signals " + (signals[i] - signals[i - 1]).TotalSeconds + " s apart");
            push.DisposeAsync().AsTask().Wait();
            state.DisposeAsync().AsTask().Wait();
        }
    }
}
