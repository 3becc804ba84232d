/*
 * Tests model upload and evolution, the service admin web API, and the generated data pages. Each
 * runs against an in-process server started with the sample model in slot A0. The constructor
 * gives _client, a registered admin page client, and _api, a logged-in service admin API client;
 * Dispose stops the server after each test. Some tests borrow the slot's EcoSpace directly to
 * write objects and hand it back to the pool when done.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using EcoSpaceGenericx;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own fixture with an
        /// empty App_Data.
        /// </summary>
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpClient _client;
        private readonly HttpClient _api;

        /// <summary>
        /// StartWithSampleModel returns only after the model is uploaded, the database is updated
        /// and the periodic actions are listed.
        /// </summary>
        public ModelTests() { _client = _server.StartWithSampleModel(out _api); }
        public void Dispose() => _server.Dispose();

        [Fact]
        public void UploadedModelRunsAndEvolves()
        {
            var status = _server.Get(_api, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _);
            Assert.Contains("Current Version 1 DatabaseUpdated uploader:modeler", status);
            Assert.Contains("Database created for A0", status);

            // Adds an Email attribute by text replacement after the Age attribute; if the sample's
            // Age element were written differently, nothing would change and the check below would
            // fail.
            var evolved = Encoding.UTF8.GetString(ServerFixture.SampleModel).Replace("<Attribute name=\"Age\" type=\"Integer\" />", "<Attribute name=\"Age\" type=\"Integer\" /><Attribute name=\"Email\" type=\"String\" />");
            // The check reports the schema change it plans without applying it, and the submit
            // that follows applies it.
            var check = _server.Api(_api, "ServiceAdmin_WebApi/SubmitNewModelOnlyCheck", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(evolved)) + "\"}", out _);
            Assert.Contains("ALTER TABLE A0_Person ADD Email", check);
            _server.Api(_api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(evolved)) + "\"}", out _);
            // The second submission makes model version 2.
            ServerFixture.WaitFor(() => _server.Get(_api, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _).Contains("Current Version 2 DatabaseUpdated"));
            // Waits until the process-wide type system of RunningModelEcoSpace_A0 knows Email, so
            // the running slot has taken the new model.
            ServerFixture.WaitFor(() => ((Eco.UmlRt.IClass)Eco.Handles.EcoSpace.GetTypeSystemServiceFor(typeof(RunningModelEcoSpace_A0)).TypeSystem.GetClassifierByName("Person")).Properties["Email"] != null);
            // The space is borrowed for the current checksum with the evolved model bytes; saving
            // an Email value below shows that the new column exists.
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => Encoding.UTF8.GetBytes(evolved), "", "");
            es.Active = true;
            var p = es.ObjectFactory.CreateNewObject(es.TypeSystem.GetClassifierByName("Person") as Eco.UmlRt.IClass);
            p.Properties["Email"].SetValue("x@y.se");
            es.UpdateDatabase();
            // A borrowed space must go back to the pool, or later borrows for the slot could not
            // reuse it.
            RunningModelEcoSpaceBase.ReturnEcoSpace(es);
        }

        [Fact]
        public void ModelManagementThroughTheWebApi()
        {
            var other = _server.NewClient();
            // A wrong password gives a fail result, and without a login CurrentStatus answers with
            // status 500.
            Assert.Contains("<Result>fail</Result>", _server.Api(other, "ServiceAdmin_WebApi/Login", "{\"User\":\"modeler\",\"Password\":\"wrong\"}", out _));
            Assert.Equal(HttpStatusCode.InternalServerError, other.GetAsync("/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0").GetAwaiter().GetResult().StatusCode);

            var model = _server.Api(_api, "ServiceAdmin_WebApi/DownloadCurrentModel?appSlot=A0", "", out _);
            // The download is a JSON string holding the base64 model, so it is compared with
            // quotes around it.
            Assert.Equal("\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\"", model);
            // With modelid=none the answer equals the current model.
            Assert.Equal(model, _server.Api(_api, "ServiceAdmin_WebApi/DownloadModelWithModelId?appSlot=A0&modelid=none", "", out _));

            var jobs = _server.Api(_api, "ServiceAdmin_WebApi/UpdateServerSideJobs", "{\"AppSlot\":\"A0\",\"Jobs\":[{\"ViewModelName\":\"PersonView\",\"SelectOcl\":\"Person.allInstances\",\"Interval\":60}]}", out _);
            Assert.Contains("Added serverSideViewModel PersonView", jobs);

            // Turns two-factor upload on and forces a new code, so the fixed text "000000x" does
            // not match it.
            _server.ChangeGlobalSettings(gs => { gs.TwoFactorForModelUpload = true; gs.TwoFactorCodeForceNewCode(); });
            var upload = "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\",\"TwoFactorUploadCode\":\"";
            Assert.Contains("requires 2 factor verification for upload", _server.Api(_api, "ServiceAdmin_WebApi/SubmitNewModel", upload + "000000x\"}", out _));
            string code = null;
            // The valid code is read back from GlobalSettings and then sent with the upload.
            _server.ChangeGlobalSettings(gs => code = gs.TwoFactorCode);
            Assert.Contains("<Result>ok</Result>", _server.Api(_api, "ServiceAdmin_WebApi/SubmitNewModel", upload + code + "\"}", out _));
        }

        [Fact]
        public void ClassListsSeekersDisplayAndStatistics()
        {
            // Ann with a car, and Bo, are saved, and the space is handed back at once.
            RunningModelEcoSpaceBase.ReturnEcoSpace(ServerFixture.AddPeople(out _));
            var data = _server.Get(_client, "/Home/Data", out _);
            Assert.Contains("/Data_A0/Seeker/Car", data);
            Assert.Contains("/Data_A0/Seeker/Person", data);
            Assert.Contains("/Data_Admin/Seeker/ASP_User", _server.Get(_client, "/Home/DataAdmin", out _));

            var seeker = _server.Get(_client, "/Data_A0/Seeker/Person", out _);
            // The count of 2 is Ann and Bo.
            Assert.Contains("Person (2)", seeker);
            // Takes the Display link id of the row that is followed by a Name cell beginning with
            // Ann.
            var id = System.Text.RegularExpressions.Regex.Match(seeker, "Display/([^?\"]*)\\?view=MDrAF_Person\">[^<]*</a>\\s*</td>\\s*</tr>\\s*<tr>\\s*<td>Name</td>\\s*<td>\\s*Ann").Groups[1].Value;
            var display = _server.Get(_client, "/Data_A0/Display/" + id + "?view=MDrAF_Person", out _);
            Assert.Contains("value=\"Ann\"", display);
            Assert.Contains("Cars (1)", display);
            Assert.Contains("Cars (1)", _server.Get(_client, "/Data_A0/Display/" + id + "?view=MDrAF_Person_ML_Cars", out _));
            // Only the status is checked for the state buttons view.
            _server.Get(_client, "/Data_A0/Display/" + id + "?view=StateButtons_StateAndTriggers_Person", out var states);
            Assert.Equal(HttpStatusCode.OK, states.StatusCode);
            // The single ASP_User is the modeler registered at start.
            Assert.Contains("ASP_User (1)", _server.Get(_client, "/Data_Admin/Seeker/ASP_User", out _));

            // Ann has one car and Bo has none, which these instance statistics rows reflect.
            Assert.Matches("<td>Cars</td><td>Car</td><td>1</td><td>1</td><td>1</td>", _server.Get(_client, "/Data_A0/InstanceStats/Person", out _));
            Assert.Matches("<td>Owner</td><td>Person</td><td>1</td><td>0</td>", _server.Get(_client, "/Data_A0/InstanceStats/Car", out _));
            Assert.Matches("<td>Ann</td><td>1</td>", _server.Get(_client, "/Data_A0/InstanceStats/Person?membername=Name", out _));
            var file = _client.GetAsync("/Data_A0/ProduceStatsFile").GetAwaiter().GetResult().Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // The stats file is read as UTF-16 (Encoding.Unicode).
            Assert.Contains("<link name=\"Cars\" max=\"1\" avg=\"1\" />", Encoding.Unicode.GetString(file));
        }
    }
}
