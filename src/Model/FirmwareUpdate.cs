using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ObriNor.Model
{
    /// <summary>
    /// Finds the pods attached in firmware-upgrade (DFU) mode: the USB devices whose compatible IDs
    /// carry the standard DFU interface class. Reads Windows' device list, so it runs on Windows only.
    /// </summary>
    public class FirmwareUpdate
    {
        private const string DFUCompatibleID = @"USB\Class_FE&SubClass_01";

        /// <summary>
        /// The PnP device IDs of the attached DFU devices; empty when there are none.
        /// </summary>
        public List<string> GetDevicePaths()
        {
            var paths = new List<string>();
            using (var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID, CompatibleID FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    var compatibleIDs = device["CompatibleID"] as string[];
                    if (compatibleIDs != null && compatibleIDs.Any(id => id.StartsWith(DFUCompatibleID, StringComparison.OrdinalIgnoreCase)))
                    {
                        paths.Add((string)device["PNPDeviceID"]);
                    }
                }
            }

            return paths;
        }
    }
}
