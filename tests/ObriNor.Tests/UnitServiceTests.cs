using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObriNor.Model;
using ObriNor.Model.Services;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class UnitServiceTests
    {
        private readonly ServerFixture _server;

        public UnitServiceTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task ChangedPlayerIsReturnedWhenThePodRegisters()
        {
            _server.LogIn();
            var pod = TestPod.NewDeviceID();
            // A newly made device ID registers with no player. After UpdateAssociatedPlayer links
            // player 703, registering again returns that player.
            Assert.Null((await UnitService.RegisterDevice(pod, "2.10")).Player);

            Assert.True(await UnitService.UpdateAssociatedPlayer(703, pod));

            var response = await UnitService.RegisterDevice(pod, "2.10");
            Assert.True(response.IsValidUnit);
            Assert.Equal(703, response.Player.PlayerID);
        }

        [Fact]
        public async Task RenamedPodReadsBackItsNameAndAnUnknownPodHasNone()
        {
            _server.LogIn();
            var pod = TestPod.NewDeviceID();
            await UnitService.RegisterDevice(pod, "2.10");

            Assert.True(await UnitService.SaveFriendlyNames(pod, "42"));

            // The name reads back for this pod and appears in GetFriendlyNames. A device ID the
            // server has not seen gives null, not an empty result.
            Assert.Equal("42", (await UnitService.RequestFriendlyName(pod)).FriendlyName);
            Assert.Contains("42", await UnitService.GetFriendlyNames());
            Assert.Null(await UnitService.RequestFriendlyName(TestPod.NewDeviceID()));
        }

        [Fact]
        public async Task LatestFirmwareVersionAndFirmwareAreFetched()
        {
            _server.LogIn();
            // The version from FirmwareManager matches the one inside the GetLatestFirmware
            // object, whose content field is base64 that decodes to non-empty bytes.
            Assert.Equal("2.14", await FirmwareManager.Instance.GetCurrentVersion());

            var firmware = (JObject)await UnitService.GetLatestFirmware();
            Assert.Equal("2.14", (string)firmware["version"]);
            Assert.NotEmpty(Convert.FromBase64String((string)firmware["content"]));
        }

        [Fact]
        public async Task TokenTheServerDidNotIssueGetsNothing()
        {
            ApplicationStateManager.Instance.Token = "forged";
            try
            {
                // Only RegisterDevice throws on the bad token; the other calls return an empty
                // list, null or false instead.
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => UnitService.RegisterDevice(ServerFixture.KnownPod, "2.10"));
                Assert.Empty(await new PlayerService().GetPlayers(7));
                Assert.Null(await UnitService.GetSettings(ServerFixture.KnownPod));
                Assert.Null(await UnitService.RequestFriendlyName(ServerFixture.KnownPod));
                Assert.Null(await UnitService.GetDeviceHistory(new List<string> { ServerFixture.KnownPod }));
                Assert.False(await UnitService.UpdateAssociatedPlayer(702, ServerFixture.KnownPod));
                Assert.Null(await UnitService.GetLatestFirmwareVersion());
                Assert.Null(await UnitService.GetLatestFirmware());
            }
            finally
            {
                _server.LogIn();
            }
        }

        [Fact]
        public async Task RestrictedPodAndAnotherAccountsPodAreRefused()
        {
            _server.LogIn();

            // One ID is refused with PodLevelException. The other registers without an exception
            // but comes back invalid and with no player.
            await Assert.ThrowsAsync<PodLevelException>(() => UnitService.RegisterDevice("BADC0FFEE0DDF00D12345678", "2.10"));

            var response = await UnitService.RegisterDevice("F0F0F0F0F0F0F0F0F0F0F0F0", "2.10");
            Assert.False(response.IsValidUnit);
            Assert.Null(response.Player);
        }
    }
}
