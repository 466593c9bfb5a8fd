/*
 * Checks that clearing the file cache deletes zip files from UnitService.ZipLocation and leaves
 * other files there.
 */
using System.IO;
using ObriNor.Model.Services;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class FileServiceTests
    {
        [Fact]
        public void LeftoverZipsAreClearedAtStart()
        {
            var zip = Path.Combine(UnitService.ZipLocation, "leftover.zip");
            var other = Path.Combine(UnitService.ZipLocation, "keep.txt");
            File.WriteAllText(zip, "zip");
            File.WriteAllText(other, "text");

            FileService.ClearCache();

            Assert.False(File.Exists(zip));
            Assert.True(File.Exists(other));
            // The kept file is removed by hand so the folder ends as it began.
            File.Delete(other);
        }
    }
}
