/*
 * Mutable container of device sessions and folder paths, both starting empty.
 */
using System.Collections.Generic;

namespace ObriNor.Model
{
    public class PodData
    {
        public List<DeviceSession> sessions = new List<DeviceSession>();
        public List<string> suspiciousFolders = new List<string>();
    }
}
