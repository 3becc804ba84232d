using System;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Eco.ObjectRepresentation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppCompleteGeneric.Tests
{
    /// <summary>
    /// The server as Program starts it, on a content root of its own whose App_Data starts empty. The
    /// persistence mapper providers are process-wide, so the ones made for an earlier root are dropped.
    /// </summary>
    public class ServerFixture : WebApplicationFactory<Program>
    {
        public ServerFixture() : this(Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"))) { }

        public ServerFixture(string contentRoot)
        {
            ContentRoot = contentRoot;
            Directory.CreateDirectory(ContentRoot);
            Eco.Persistence.PersistenceMapperProvider.ReleaseInstance<AppCompleteGenericPMP>();
            Eco.Persistence.PersistenceMapperProvider.ReleaseInstance<A0_PMP>();
            AppCompleteGenericCommon.Common.MajorEventOccuredTime = DateTime.Now;
            PeriodicActionWatcherAndHealth.ShutdownAdminEcoSpace();
            // The slot's settings are process-wide too; the watcher copies them again from this root's database.
            var slot = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.A0);
            slot.IsInitiated = false;
            slot.CacheInvalidationEnabled = false;
            slot.ServerMode = EcoSpaceGenericx.ServerMode.NONE;
        }

        public string ContentRoot { get; }
        public string AppData => Path.Combine(ContentRoot, "App_Data");

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(ContentRoot);

        public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        public string Get(HttpClient client, string url, out HttpResponseMessage response)
        {
            response = client.GetAsync(url).GetAwaiter().GetResult();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        public string Post(HttpClient client, string url, string form, out HttpResponseMessage response)
        {
            var content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            response = client.PostAsync(url, content).GetAwaiter().GetResult();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>Creates the admin database as the setup page does on first run.</summary>
        public void CreateAdminDatabase() => Get(NewClient(), "/Setup/Index?op=nodatabase", out _);

        public static byte[] SampleModel => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "SampleModel.xml"));

        /// <summary>Posts JSON to the web API and gives the answer's text.</summary>
        public string Api(HttpClient client, string action, string json, out HttpResponseMessage response)
        {
            response = client.PostAsync("/api/" + action, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>A signed-in admin page client and a logged-in web API client, with the sample model uploaded and running;
        /// the slot's application is set up first when a change of it is given.</summary>
        public HttpClient StartWithSampleModel(out HttpClient api, Action<ACApplication> slot = null)
        {
            CreateAdminDatabase();
            var client = NewClient();
            Post(client, "/Account/Register", "Email=modeler&Password=secret12&ConfirmPassword=secret12", out _);
            if (slot != null)
            {
                WaitFor(() => Get(client, "/Home/ModelInfo", out _).Contains("AdminViewModel/Applications"));
                ChangeA0(slot, s => true);
            }
            var apiClient = api = NewClient();
            Api(api, "ServiceAdmin_WebApi/Login", "{\"User\":\"modeler\",\"Password\":\"secret12\"}", out _);
            Api(api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(SampleModel) + "\"}", out _);
            WaitFor(() => Get(apiClient, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _).Contains("DatabaseUpdated") && Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.HasViewModel("PersonView", typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0))
                && EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.A0).IsInitiated
                && Get(client, "/Home/PeriodicActions", out _).Contains("AgeFixer"), 120);
            return client;
        }

        public static string CurrentChecksum()
        {
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            var res = ACApplication.GetFromDatabaseIdentity(es, MDriven.MDrivenServer.DatabaseIdentity.A0).GetCurrentCheckSumstring();
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            return res;
        }

        /// <summary>Ann (30) with a car and Bo (no age) in slot A0; the space they were made in is handed back to the caller.</summary>
        public static Eco.Handles.DefaultEcoSpace AddPeople(out string annId)
        {
            var es = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(CurrentChecksum(), () => SampleModel, "", "");
            es.Active = true;
            var person = es.TypeSystem.GetClassifierByName("Person") as Eco.UmlRt.IClass;
            var ann = es.ObjectFactory.CreateNewObject(person);
            ann.Properties["Name"].SetValue("Ann");
            ann.Properties["Age"].SetValue(30);
            es.ObjectFactory.CreateNewObject(person).Properties["Name"].SetValue("Bo");
            es.ObjectFactory.CreateNewObject(es.TypeSystem.GetClassifierByName("Car") as Eco.UmlRt.IClass).Properties["Owner"].SetValue(ann);
            es.UpdateDatabase();
            annId = ann.ExternalId();
            return es;
        }

        /// <summary>A client on one persistence web API (api/A0_WebApi, ...), logged in as the sample's modeler.</summary>
        public HttpClient PersistenceClient(string controller)
        {
            var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("http://localhost/api/" + controller + "/") });
            var login = (MDriven.WebApi.Client.Login_Result)MDriven.WebApi.Client.WEBAPIProxy.GenericSend(client, "Login", new MDriven.WebApi.Client.Login_Args { User = "modeler", Password = "secret12" }, typeof(MDriven.WebApi.Client.Login_Result));
            Assert.Equal("ok", login.Result);
            return client;
        }

        /// <summary>Changes the A0 application in the admin database and waits until the watcher has handed the settings to the slot.</summary>
        public static void ChangeA0(Action<ACApplication> change, Func<EcoSpaceGenericx.AppSlotSettings, bool> applied)
        {
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            change(ACApplication.GetFromDatabaseIdentity(es, MDriven.MDrivenServer.DatabaseIdentity.A0));
            es.UpdateDatabase();
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            AppCompleteGenericCommon.Common.MajorEventOccuredTime = DateTime.Now;
            WaitFor(() => applied(EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.A0)));
        }

        /// <summary>Waits for the background work, at most the given seconds.</summary>
        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                // The supervisor replaces itself when it has not run for a while; asking for it keeps the timer going between fixtures.
                PeriodicActionSupervisor.Singleton(null);
                Assert.True(DateTime.Now < until, "The background work did not finish in time; see " + string.Join(", ", admin.LogUsage.GettheLogfilesOnTheServer()));
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>Changes the admin database's GlobalSettings and saves them.</summary>
        public void ChangeGlobalSettings(Action<GlobalSettings> change)
        {
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                es.Active = true;
                change(es.Ocl.Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>());
                es.UpdateDatabase();
            }
            finally { AppCompleteAdminEcoSpace.BorrowedReturn(es); }
        }
    }
}
