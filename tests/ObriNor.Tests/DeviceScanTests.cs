using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNor.Model;
using ObriNor.Model.Services;
using ObriNor.Properties;
using ObriNor.ViewModel;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class DeviceScanTests
    {
        private readonly ServerFixture _server;

        public DeviceScanTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// The user's players, as the sync page loads them for its pods.
        /// </summary>
        public static async Task<List<PlayerViewModel>> LoadPlayers()
        {
            var players = await new PlayerService().GetPlayers(ApplicationStateManager.Instance.UserID);
            return players.Select(p => new PlayerViewModel(p)).ToList();
        }

        [Fact]
        public void PodWithoutDescriptorEndsInError()
        {
            var device = new DeviceViewModel(new TestPod().Path, null);

            Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.Error));
            Assert.Equal("Error!", device.FriendlyName);
            Assert.Equal(Resources.PodReadError, device.Message);
            Assert.Contains("problem reading the pod", device.Message);
        }

        [Fact]
        public async Task KnownPodIsScannedToReady()
        {
            _server.LogIn();
            var pod = new TestPod();
            pod.AddSession("Session0001", ServerFixture.KnownPod, 1000, "rdat150301_100000.dat", "rdat150301_110000.dat");
            var odd = pod.AddSession("Session0002", ServerFixture.KnownPod, 1000, "rdat150302_100000.dat", "rdat150302_110000.dat");
            System.IO.File.WriteAllText(System.IO.Path.Combine(odd, "extra.bin"), "?");

            var device = new DeviceViewModel(pod.Path, await LoadPlayers());

            Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.Ready), device.State.ToString());
            Assert.Equal(ServerFixture.KnownPod, device.DeviceUID);
            Assert.Equal("Alex Moore", device.PlayerName);
            Assert.Equal("12", device.FriendlyName);
            var settings = UnitSettings.ReadSettings(pod.Path);
            Assert.Equal("0A1B2C3D4E5F", settings.BleAddress);
            Assert.Equal("01000A00", settings.Settings);
            Assert.Equal("Session0002", _server.Server.GetSuspiciousFolders(ServerFixture.KnownPod));
        }

        [Fact]
        public async Task PodScannedWhileTheServerIsUnreachableEndsInErrorDeviceAccess()
        {
            _server.LogIn();
            var players = await LoadPlayers();
            var pod = new TestPod();
            pod.AddSession("Session0001", ServerFixture.KnownPod, 1000, "rdat150301_100000.dat", "rdat150301_110000.dat");
            var homeServer = ServiceLocations.Instance.UserHomeServer;
            ServiceLocations.Instance.UserHomeServer = string.Format("http://127.0.0.1:{0}/api", ServerFixture.FreePort());
            try
            {
                var device = new DeviceViewModel(pod.Path, players);

                Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.ErrorDeviceAccess), device.State.ToString());
            }
            finally
            {
                ServiceLocations.Instance.UserHomeServer = homeServer;
            }
        }

        [Fact]
        public async Task PodOfAnotherAccountEndsInErrorDeviceAccess()
        {
            _server.LogIn();
            var pod = new TestPod();
            pod.AddSession("Session0001", "F0F0F0F0F0F0F0F0F0F0F0F0", 1000, "rdat150301_100000.dat", "rdat150301_110000.dat");

            var device = new DeviceViewModel(pod.Path, await LoadPlayers());

            Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.ErrorDeviceAccess), device.State.ToString());
            Assert.Null(device.Player);
        }

        [Fact]
        public async Task ScanFindsSessionsWithTheirStartTimesAndSuspiciousFolders()
        {
            var pod = new TestPod();
            pod.AddSession("Session0001", ServerFixture.KnownPod, 100, "rdat150301_100000.dat", "rdat150301_090000.dat");
            pod.AddSession("Ptek0002", ServerFixture.KnownPod, 100, "rdat160101_080000.dat", "rdat160101_070000.dat");
            pod.AddSession("Session0003", ServerFixture.KnownPod, 100, "rdat150303_100000.dat");
            pod.AddSession(".Session0004", ServerFixture.KnownPod, 100, "rdat150304_100000.dat", "rdat150304_110000.dat");
            var odd = pod.AddSession("Session0005", ServerFixture.KnownPod, 100, "rdat150305_100000.dat", "rdat150305_110000.dat");
            System.IO.File.WriteAllText(System.IO.Path.Combine(odd, "extra.bin"), "?");

            var data = await UnitService.ScanPod(pod.Path, 1);

            var sessions = data.sessions.ToDictionary(s => s.SessionFolder);
            Assert.Equal(new[] { "Ptek0002", "Session0001", "Session0005" }, sessions.Keys.OrderBy(k => k));
            Assert.Equal(UnitService.ParseDate("rdat150301_090000.dat"), sessions["Session0001"].StartTimestamp);
            Assert.Equal(UnitService.ParseDate("rdat160101_070000.dat"), sessions["Ptek0002"].StartTimestamp);
            Assert.Equal(ServerFixture.KnownPod, sessions["Ptek0002"].DeviceUID);
            Assert.Equal(new[] { "Session0005" }, data.suspiciousFolders);
        }
    }
}
