using ConfigurationManager = DorlaTor.Core.ConfigurationManager;
using System.IO;
using System.Text;
using Downgrade;
using DowngradeStatePaths;
using DorlaTor.Core;
using Xunit;

namespace Tests.WebApi
{
    /// <summary>
    /// Changes the process-wide environment, so it runs with the tests that run alone.
    /// </summary>
    [Collection(nameof(Tests.Cli.CliCollection))]
    public class EnvironmentFileTests
    {
        /// <summary>
        /// The environment that the CLI's set-env stores is environment.json beside the executable,
        /// in UTF-16, which the downgrade export carries; the file a restore writes back is read
        /// with its settings.
        /// </summary>
        [Fact]
        public void TheStoredEnvironmentIsTheOneADowngradeExportsAndRestores()
        {
            string root = Directory.CreateTempSubdirectory("environment-tests").FullName;
            var paths = new StatePaths(root, root, DorlaTorProcess.ExeDir, root);
            string environment = DorlaTorProcess.ProductName.ToLowerInvariant() + ".biz";
            try
            {
                ConfigurationManager.UpdateEnvironment(environment);

                Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(paths.GetEnvironmentPath())[..2]);
                var exported = new DowngradeExportService(paths).BuildExport().Machine.Environment;
                Assert.Equal(environment, (string)exported["Environment"]);

                exported["Sdp.Address"] = "sdp.localhost";
                File.WriteAllText(paths.GetEnvironmentPath(), exported.ToString(), Encoding.Unicode);
                Assert.True(ConfigurationManager.TryReloadEnvironmentFromDisk());
                Assert.Equal("sdp.localhost", ConfigurationManager.AppSettings["Sdp.Address"]);
                Assert.Equal("https://api." + environment, ConfigurationManager.AppSettings["WebApi.Host"]);
            }
            finally
            {
                File.Delete(paths.GetEnvironmentPath());
                Directory.Delete(root, true);
            }
        }
    }
}
