using System;
using System.IO;

namespace ObriNor.Model.Services
{
    public static class FileService
    {
        /// <summary>
        /// Deletes the zips an earlier run left in UnitService.ZipLocation. A zip that cannot be
        /// deleted is left for the next start.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var zip in Directory.GetFiles(UnitService.ZipLocation, "*.zip"))
            {
                try { File.Delete(zip); } catch (Exception) { }
            }
        }
    }
}
