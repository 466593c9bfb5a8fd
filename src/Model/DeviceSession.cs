/*
 * Defines the session and request models and keeps unit settings in a binary file named
 * Settings.dat inside a folder the caller gives. UnitSettings holds five hex strings: SaveSettings
 * turns each one into bytes and writes them in a fixed order, ReadSettings reads them back in the
 * same order, and ClearExisting deletes the file. A saved file reads back field for field, but as
 * uppercase hex, and an empty address field comes back as zeros. DeviceSession and SessionRequest
 * only carry data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public class DeviceSession
    {
        public int UserID { get; set; }

        public string DeviceUID { get; set; }

        public string DeviceFirmware { get; set; }

        public long StartTimestamp { get; set; }

        /// <summary>
        /// The getter is private, so other code reads the list only through GetFilePaths.
        /// </summary>
        public string[] Files { private get; set; }

        public long TotalSize { get; set; }

        public string SessionFolder { get; set; }

        public string Snapshot { get; set; }

        public List<UploadChunk> ExistingChunks { get; set; }

        public int FreeDiskSpace { get; set; }

        public int TotalDiskSpace { get; set; }

        public string[] GetFilePaths()
        {
            return Files;
        }
    }

    public sealed class SessionRequest
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("parameters")]
        public object Parameters { get; set; }
    }

    public class UnitSettings
    {
        private static readonly string Filename = "Settings.dat";

        [JsonProperty("bleAddress")]
        public string BleAddress { get; set; }

        [JsonProperty("blePassword")]
        public string BlePassword { get; set; }

        [JsonProperty("bleName")]
        public string BleName { get; set; }

        [JsonProperty("hrAddress")]
        public string HRAddress { get; set; }

        [JsonProperty("settings")]
        public string Settings { get; set; }

        // Overrides for equals

        #region Overides

        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to UnitSettings return false.
            UnitSettings p = obj as UnitSettings;

            if (p == null)
            {
                return false;
            }

            // Each comparison is ordinal and case-sensitive, and two null properties count as
            // equal.
            return (string.Equals(this.BleAddress, p.BleAddress)
                && string.Equals(this.BlePassword, p.BlePassword)
                && string.Equals(this.BleName, p.BleName)
                && string.Equals(this.HRAddress, p.HRAddress)
                && string.Equals(this.Settings, p.Settings));
        }

        /// <summary>
        /// Does the same five comparisons as Equals with a typed argument, but overrides nothing,
        /// so collections and Equals calls never use it.
        /// </summary>
        public bool Equal(UnitSettings other)
        {
            // If parameter is null return false.
            if (other == null)
            {
                return false;
            }

            return (string.Equals(this.BleAddress, other.BleAddress)
                && string.Equals(this.BlePassword, other.BlePassword)
                && string.Equals(this.BleName, other.BleName)
                && string.Equals(this.HRAddress, other.HRAddress)
                && string.Equals(this.Settings, other.Settings));
        }

        /// <summary>
        /// Because + binds tighter than ^, the expression works out as (address + password) ^ (3 +
        /// name) ^ (5 + settings) ^ 7 over the string hashes.
        /// </summary>
        public override int GetHashCode()
        {
            // A null property hashes as an empty one. HRAddress is not included even though Equals
            // compares it, which still gives equal objects equal hashes.
            return (BleAddress ?? string.Empty).GetHashCode() + (BlePassword ?? string.Empty).GetHashCode() ^ 3
                        + (BleName ?? string.Empty).GetHashCode() ^ 5 + (Settings ?? string.Empty).GetHashCode() ^ 7;
        }

        #endregion Overides

        #region METHODS

        /// <summary>
        /// Writes this instance to the folder through the static overload, which can throw.
        /// </summary>
        public bool SaveSettings(string path)
        {
            return SaveSettings(path, this);
        }

        /// <summary>
        /// Removes Settings.dat from the folder if it is there. A failed delete is ignored, so the
        /// file may still exist afterwards.
        /// </summary>
        public static void ClearExisting(string path)
        {
            string filePath = Path.Combine(path, Filename);
            if (File.Exists(filePath))
                try { File.Delete(filePath); } catch (Exception) { }
        }

        /// <summary>
        /// Throws for a null or empty folder, for null settings, and for any field that is not hex
        /// of the right length. Otherwise it replaces Settings.dat and returns true, so it never
        /// returns false.
        /// </summary>
        public static bool SaveSettings(string path, UnitSettings settings)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // The file is a fixed 28-byte layout of four 6-byte fields followed by one 4-byte
            // field, and each value must be exactly twice that many hex digits or ToBytes throws.
            // Every field is converted before the file is opened, so a refused value leaves the
            // existing file as it was.
            byte[][] fields =
            {
                ToBytes(SanitizeData(settings.BleAddress), 6),
                ToBytes(SanitizeData(settings.BlePassword), 6),
                ToBytes(SanitizeData(settings.BleName), 6),
                ToBytes(SanitizeData(settings.HRAddress), 6),
                // Settings is not sanitized, so an empty value makes ToBytes return null and is
                // refused like a value of the wrong length.
                ToBytes(settings.Settings, 4) ?? throw new ArgumentException("Check value")
            };

            // File.Create truncates an existing file. The fields are written with no separators or
            // length prefixes, in the order ReadSettings expects.
            using (FileStream fs = File.Create(Path.Combine(path, Filename)))
            {
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    foreach (byte[] field in fields)
                    {
                        writer.Write(field);
                    }
                    writer.Flush();
                    writer.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a null or empty value into twelve zeros, the hex length of a 6-byte field, so an
        /// unset address, password or name is stored as six zero bytes.
        /// </summary>
        private static string SanitizeData(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty.PadLeft(12, '0');
            }

            return value;
        }

        /// <summary>
        /// Returns null when the folder has no Settings.dat, and otherwise a new instance filled
        /// from the file.
        /// </summary>
        public static UnitSettings ReadSettings(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            string filePath = Path.Combine(path, Filename);

            if (File.Exists(filePath))
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        UnitSettings settings = new UnitSettings();

                        // If the file is shorter than 28 bytes, ReadBytes returns fewer bytes, and
                        // the later fields come back short or empty.
                        byte[] bleAddress = reader.ReadBytes(6);
                        // BitConverter.ToString gives uppercase pairs joined by dashes, such as
                        // "0A-1B". Removing the dashes gives "0A1B", the form SaveSettings accepts
                        // again.
                        settings.BleAddress = BitConverter.ToString(bleAddress, 0).Replace("-", "");
                        settings.BlePassword = BitConverter.ToString(reader.ReadBytes(6), 0).Replace("-", "");
                        settings.BleName = BitConverter.ToString(reader.ReadBytes(6), 0).Replace("-", "");
                        settings.HRAddress = BitConverter.ToString(reader.ReadBytes(6), 0).Replace("-", "");
                        settings.Settings = BitConverter.ToString(reader.ReadBytes(4), 0).Replace("-", "");
                        return settings;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses a hex string into exactly expectedBytes bytes. It returns null for null or empty
        /// input and throws ArgumentException for any other length.
        /// </summary>
        private static byte[] ToBytes(string value, int expectedBytes)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // An odd-length string is refused too, so no digit is dropped.
            int count = value.Length / 2;
            if (value.Length != expectedBytes * 2)
            {
                throw new ArgumentException("Check value");
            }

            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Reads each pair of characters as one base-16 byte, so "A1B2C3D4E5F6" gives A1,
                // B2, C3, D4, E5 and F6. A character that is not a hex digit makes Convert.ToByte
                // throw FormatException.
                bytes[i] = Convert.ToByte(value.Substring(2 * i, 2), 16);
            }

            return bytes;
        }

        #endregion METHODS
    }
}
