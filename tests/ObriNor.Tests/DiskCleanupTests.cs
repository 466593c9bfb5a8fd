/*
 * Builds a temporary pod of six session folders, one of them empty. It runs the disk cleanup with
 * a cutoff DateTime and a byte limit just above one session's size. It then checks which folders
 * stay, which sessions come back and what the cleanup log reports.
 */
using System.IO;
using System.Linq;
using ObriNor.Model;
using ObriNor.Model.Services;
using Xunit;

namespace ObriNor.Tests
{
    public class DiskCleanupTests
    {
        private const string PodID = "C0C0C0C0C0C0C0C0C0C0C0C0";

        [Fact]
        public void SyncedOldSessionsAndEmptyFoldersAreDeletedUpToTheByteLimit()
        {
            var pod = new TestPod();
            var synced = pod.AddSession("Session0001", PodID, 5000, "rdat190101_100000.dat", "rdat190101_110000.dat");
            Directory.CreateDirectory(Path.Combine(pod.Path, "Session0002"));
            pod.AddSession("Session0003", PodID, 5000, "rdat210101_100000.dat", "rdat210101_110000.dat");
            pod.AddSession("Session0004", PodID, 5000, "rdat190104_100000.dat", "rdat190104_110000.dat");
            pod.AddSession("Session0005", PodID, 5000, "rdat190105_100000.dat", "rdat190105_110000.dat");
            pod.AddSession("Session0006", PodID, 5000, "rdat190106_100000.dat", "rdat190106_110000.dat");
            // Every added session has the same files and sizes, so each deleted session frees this
            // many bytes. Removing Session0001 alone falls one byte short of the limit, removing
            // Session0005 as well passes it, and Session0006 is kept.
            var folderSize = Directory.GetFiles(synced).Sum(f => new FileInfo(f).Length);
            var sessions = UnitService.ScanPod(pod.Path, 1).Result.sessions;
            // Session0004 is left out of the upload history and Session0003's data names fall
            // after the cutoff, so both stay; only Session0004 is returned.
            var history = new[] { "Session0001", "Session0003", "Session0005", "Session0006" }.Select(f => new Upload { Folder = f });

            var left = UnitService.RunDiskCleanupUntilThreshold(pod.Path, sessions, history, new System.DateTime(2020, 1, 1), folderSize + 1);

            Assert.Equal(new[] { "Session0003", "Session0004", "Session0006" },
                Directory.GetDirectories(pod.Path).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Session0004" }, left.Select(s => s.SessionFolder));
            Assert.Contains("RESULT: Removed 3 sessions", File.ReadAllText(Path.Combine(pod.Path, ".diskCleanup.log")));
        }
    }
}
