using DorlaTor.Core.Misc;
using Xunit;

namespace Tests.Core;

public class TenantDirectoryHelperTests
{
    [Fact]
    public void MigrationToTheHashedFolderKeepsTheFilesOfSubfolders()
    {
        string parent = Path.Combine(Path.GetTempPath(), "tenantdir-" + Guid.NewGuid().ToString("N"));
        string old = Path.Combine(parent, "tenant-7");
        Directory.CreateDirectory(Path.Combine(old, "certs"));
        File.WriteAllText(Path.Combine(old, "config.json"), "{}");
        File.WriteAllText(Path.Combine(old, "certs", "device.pem"), "pem");
        try
        {
            string migrated = TenantDirectoryHelper.MigrateToHashedDirectory(old, "tenant-7");

            Assert.Equal(Path.Combine(parent, TenantDirectoryHelper.GetHashedTenantId("tenant-7")), migrated);
            Assert.True(File.Exists(Path.Combine(migrated, "config.json")));
            Assert.Equal("pem", File.ReadAllText(Path.Combine(migrated, "certs", "device.pem")));
            Assert.False(Directory.Exists(old));
        }
        finally
        {
            Directory.Delete(parent, true);
        }
    }
}
