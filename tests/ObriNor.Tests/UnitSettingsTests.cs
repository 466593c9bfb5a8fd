/*
 * Checks that UnitSettings writes Settings.dat in a fixed binary layout, reads it back as hex
 * strings, and rejects values of the wrong length without touching the saved file.
 */
using System;
using System.IO;
using ObriNor.Model;
using Xunit;

namespace ObriNor.Tests
{
    public class UnitSettingsTests
    {
        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void SavedSettingsReadBackInTheFixedLayout()
        {
            var pod = NewFolder();
            var settings = new UnitSettings { BleAddress = "0a1b2c3d4e5f", BlePassword = "", BleName = "414243444546", HRAddress = null, Settings = "01020304" };

            Assert.True(settings.SaveSettings(pod));

            var bytes = File.ReadAllBytes(Path.Combine(pod, "Settings.dat"));
            // 28 bytes: four six-byte fields from twelve-digit hex strings and four bytes of
            // Settings. The empty BlePassword is written as six zero bytes.
            Assert.Equal(28, bytes.Length);
            Assert.Equal(new byte[6], new ArraySegment<byte>(bytes, 6, 6));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new ArraySegment<byte>(bytes, 24, 4));

            var read = UnitSettings.ReadSettings(pod);
            // Hex comes back upper-case, and the empty and null fields come back as twelve zeros,
            // so the read copy is not Equal to the saved one.
            Assert.Equal("0A1B2C3D4E5F", read.BleAddress);
            Assert.Equal("000000000000", read.BlePassword);
            Assert.Equal("414243444546", read.BleName);
            Assert.Equal("000000000000", read.HRAddress);
            Assert.Equal("01020304", read.Settings);
            Assert.False(settings.Equals(read));
            Assert.Equal(new UnitSettings().GetHashCode(), new UnitSettings().GetHashCode());
        }

        [Fact]
        public void WrongLengthValueIsRefusedAndMissingFileReadsAsNone()
        {
            var pod = NewFolder();
            Assert.True(new UnitSettings { BleAddress = "0A1B2C3D4E5F", Settings = "01020304" }.SaveSettings(pod));
            var settings = new UnitSettings { BleAddress = "0A1B2C3D4E", Settings = "01020304" };

            // A ten-digit address and an empty Settings both throw ArgumentException, and the file
            // from the first save still reads back unchanged.
            Assert.Throws<ArgumentException>(() => settings.SaveSettings(pod));
            Assert.Throws<ArgumentException>(() => new UnitSettings { Settings = "" }.SaveSettings(pod));
            Assert.Equal("0A1B2C3D4E5F", UnitSettings.ReadSettings(pod).BleAddress);
            Assert.Throws<ArgumentNullException>(() => UnitSettings.SaveSettings("", settings));

            UnitSettings.ClearExisting(pod);
            // After ClearExisting, a read finds no file and returns null.
            Assert.Null(UnitSettings.ReadSettings(pod));
        }
    }
}
