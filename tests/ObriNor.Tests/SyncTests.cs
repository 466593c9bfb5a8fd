using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ObriNor.Model;
using ObriNor.Model.Services;
using ObriNor.ViewModel;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class SyncTests
    {
        private const string FirstFile = "rdat150301_100000.dat";
        private const string SecondFile = "rdat150301_110000.dat";
        private readonly ServerFixture _server;

        public SyncTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A new pod with one session big enough for three chunks, scanned to Ready.
        /// </summary>
        private static async Task<DeviceViewModel> ScanNewPod(string podID, TestPod pod)
        {
            // Two data files of 150000 random bytes each, both headed with podID.
            pod.AddSession("Session0001", podID, 150000, FirstFile, SecondFile);
            var device = new DeviceViewModel(pod.Path, await DeviceScanTests.LoadPlayers());
            Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.Ready), device.State.ToString());
            return device;
        }

        /// <summary>
        /// Queues job as the sync page does and waits for the pod to finish at 100%.
        /// </summary>
        private static void UploadToCompletion(DeviceViewModel device, UploadJob job)
        {
            // This flag is cleared first because ApplicationStateManager is shared by every test
            // in the collection.
            ApplicationStateManager.Instance.IsCancelPending = false;
            device.State = DeviceState.Uploading;
            UploadManager.Instance.AddJobs(new[] { job }.ToList());

            Assert.True(TestPod.WaitUntil(() => device.State == DeviceState.Complete), device.State.ToString());
            Assert.Equal(100, device.Progress);
        }

        [Fact]
        public async Task NewSessionIsCompressedUploadedAndProcessed()
        {
            _server.LogIn();
            var podID = TestPod.NewDeviceID();
            var pod = new TestPod();
            var device = await ScanNewPod(podID, pod);

            // As ForceProcessing and CompressAndUpload do.
            device.State = DeviceState.ReadyForCompression;
            // The pod holds one session, so exactly one job comes back, and its zip holds just the
            // two rdat files, without the conf file.
            var job = Assert.Single(await device.CompressData());
            using (var zip = new ZipArchive(File.OpenRead(job.CompressedFile)))
            {
                Assert.Equal(new[] { FirstFile, SecondFile }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            }

            UploadToCompletion(device, job);
            // IsSyncComplete is polled rather than checked once after the upload. A session time
            // the server never saw throws instead of returning false.
            Assert.True(TestPod.WaitUntil(() => UnitService.IsSyncComplete(podID, (int)job.SessionTime)));
            Assert.Throws<InvalidDataException>(() => UnitService.IsSyncComplete(podID, 12345));

            var rescanned = new DeviceViewModel(pod.Path, await DeviceScanTests.LoadPlayers());
            // A fresh scan of the same folder now finds its only session synced.
            Assert.True(TestPod.WaitUntil(() => rescanned.State == DeviceState.NoNewSessions), rescanned.State.ToString());
        }

        [Fact]
        public async Task ChunksTheServerHoldsAreNotSentAgain()
        {
            _server.LogIn();
            var podID = TestPod.NewDeviceID();

            // An earlier, unfinished upload of the session left three chunks on the server.
            var earlier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            // 2 * MaxChunkSize + 10 zero bytes split into three chunks: two full ones and one of
            // 10 bytes.
            File.WriteAllBytes(earlier, new byte[2 * UnitService.MaxChunkSize + 10]);
            UnitService.SendFiles(new UploadJob
            {
                CompressedFile = earlier,
                DeviceUUID = podID,
                SessionTime = UnitService.ParseDate(FirstFile),
                DeviceFirmware = TestPod.Firmware,
                Folder = "Session0001",
                Parameters = await UnitService.GetProcessingParameters()
            }, UnitService.MaxChunkSize, null);
            var before = (await UnitService.GetDeviceHistory(new[] { podID }.ToList())).Partial.Single().Chunks;

            var device = await ScanNewPod(podID, new TestPod());
            device.State = DeviceState.ReadyForCompression;
            var job = Assert.Single(await device.CompressData());
            // The earlier upload used this pod ID and the session time parsed from FirstFile, and
            // the job lists all three of its chunks.
            Assert.Equal(3, job.ExistingChunks.Count);

            UploadToCompletion(device, job);
            Assert.True(TestPod.WaitUntil(() => UnitService.GetDeviceHistory(new[] { podID }.ToList()).Result.Completed.Any()));
            var after = UnitService.GetDeviceHistory(new[] { podID }.ToList()).Result.Completed.Single().Chunks;
            // The earlier chunks held zeros and the new zip differs, so unchanged CRCs show the
            // first two chunks were kept. The third chunk, once 10 bytes, now holds the rest of
            // the zip.
            Assert.Equal(before.Take(2).Select(c => c.CRC), after.Take(2).Select(c => c.CRC));
            Assert.Equal(job.CompressedSize - 2 * UnitService.MaxChunkSize, after[2].ChunkSize);
        }
    }
}
