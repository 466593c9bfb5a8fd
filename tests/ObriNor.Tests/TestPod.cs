using System;
using System.IO;
using System.Text;

namespace ObriNor.Tests
{
    /// <summary>
    /// A pod as a folder in the temporary folder: counter.dat at its root, and session folders
    /// holding info_NNNN.conf and rdat files whose header names the firmware and device.
    /// </summary>
    public sealed class TestPod
    {
        public const string Firmware = "2.10";

        public TestPod()
        {
            // The pod's path ends in a separator, as a drive's root does.
            Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName
                + System.IO.Path.DirectorySeparatorChar;
            File.WriteAllText(System.IO.Path.Combine(Path, "counter.dat"), "1");
        }

        public string Path { get; }

        /// <summary>
        /// A 24-character device ID that the server has not seen yet.
        /// </summary>
        public static string NewDeviceID()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
        }

        /// <summary>
        /// Adds folder (e.g. Session0001) holding its conf file and one data file of dataSize
        /// bytes for each name given; returns the folder's path.
        /// </summary>
        public string AddSession(string folder, string deviceID, int dataSize, params string[] dataFiles)
        {
            var directory = Directory.CreateDirectory(System.IO.Path.Combine(Path, folder)).FullName;
            var number = folder.Substring(folder.Length - 4);
            File.WriteAllText(System.IO.Path.Combine(directory, "info_" + number + ".conf"), Firmware + "," + deviceID + ",x");

            var random = new Random(folder.GetHashCode());
            foreach (var name in dataFiles)
            {
                var data = new byte[dataSize];
                random.NextBytes(data);
                var header = Encoding.ASCII.GetBytes("x," + Firmware + "," + deviceID + ",0,");
                Array.Copy(header, data, header.Length);
                File.WriteAllBytes(System.IO.Path.Combine(directory, name), data);
            }

            return directory;
        }

        /// <summary>
        /// Waits up to 20 seconds for condition; returns whether it came true.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                System.Threading.Thread.Sleep(20);
            }

            return true;
        }
    }
}
