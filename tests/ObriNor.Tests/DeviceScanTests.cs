using System;
using System.IO;
using System.Threading;
using ObriNor.Properties;
using ObriNor.ViewModel;
using Xunit;

namespace ObriNor.Tests
{
    public class DeviceScanTests
    {
        [Fact]
        public void PodWithoutDescriptorEndsInError()
        {
            var pod = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(pod, "counter.dat"), "1");

            var device = new DeviceViewModel(pod, null);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (device.State != DeviceState.Error && DateTime.UtcNow < deadline)
                Thread.Sleep(20);

            Assert.Equal(DeviceState.Error, device.State);
            Assert.Equal("Error!", device.FriendlyName);
            Assert.Equal(Resources.PodReadError, device.Message);
            Assert.Contains("problem reading the pod", device.Message);
        }
    }
}
