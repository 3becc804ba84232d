/*
 * Checks the portal push endpoint and the older service classes against an in-process server with
 * the sample model. A forged signature must leave the settings guid unchanged, while
 * LogUsage.SetNewGSGuid sets it both in GlobalSettings and in App_Data's UniqueIdFile.xml. The old
 * service classes are created and called directly, without HTTP.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class PortalAndOldServiceTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();

        public PortalAndOldServiceTests() { _server.StartWithSampleModel(out _); }
        public void Dispose() => _server.Dispose();

        [Fact]
        public void PortalPushRefusesUnsignedCommandsAndSetsTheGuidBehindTheCheck()
        {
            var answer = _server.Api(_server.NewClient(), "PortalPush", "{\"PortalSettings\":\"<root><setgsguid gsguid='11111111-2222-3333-4444-555555555555'/></root>\",\"PortalSignatureOfSettings\":\"forged\"}", out _);
            Assert.Equal("Settings not correctly signed by portal", answer);
            // Set inside the settings callback, which runs before the assertion.
            Guid before = Guid.Empty;
            _server.ChangeGlobalSettings(gs => before = gs.Guid);
            Assert.NotEqual(Guid.Parse("11111111-2222-3333-4444-555555555555"), before);

            admin.LogUsage.SetNewGSGuid("11111111-2222-3333-4444-555555555555");
            _server.ChangeGlobalSettings(gs => Assert.Equal(Guid.Parse("11111111-2222-3333-4444-555555555555"), gs.Guid));
            // The file's root guid attribute must hold the same value as GlobalSettings.
            Assert.Equal("11111111-2222-3333-4444-555555555555", (string)XDocument.Load(Path.Combine(_server.AppData, "UniqueIdFile.xml")).Root.Attribute("guid"));
        }

        [Fact]
        public void OldServiceInterfacesAnswer()
        {
            Assert.Equal("deprecated use webapi/portalpush", new ServiceAdminTurnkey().PortalPush(new TurnkeyInterfaces.PortalPushConfiguration()));
            // The running A0 type system's checksum must equal what the old checksum service
            // reports.
            var checksum = Eco.Handles.EcoSpace.GetTypeSystemServiceFor(typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0)).TypeSystem.CheckSum;
            Assert.Equal(checksum, new Services.ModelDocAndChecksum().GetChecksum("A0"));
            Assert.Contains("Person:", new Services.ModelDocAndChecksum().GetChecksumData("A0"));
        }
    }
}
