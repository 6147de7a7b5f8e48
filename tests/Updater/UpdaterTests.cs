using ZipFile = System.IO.Compression.ZipFile;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using App.Staging;
using Downgrade;
using DowngradeRestore;
using DowngradeStatePaths;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;
using DorlaTor.Updater.Components;
using UpdaterCommands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Updater;
using UpdaterFiles;
using UpdaterLaunch;
using Xunit;

namespace Tests.Updater;

/// <summary>
/// Runs with the other tests that start programs, one at a time: a script this class writes and
/// runs can't be executed while another test's fork still holds it open for writing.
/// </summary>
[Collection(nameof(Tests.Cli.CliCollection))]
public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-tests").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    // The updater as Program.cs joins it, run elevated as it is installed; the test host is not
    // built as the product, so the built name is the running one (no rebranding), or a test's own.
    private sealed class Runner : UpdateRunner
    {
        private readonly string _product;

        public Runner(UpdaterParams updaterParams, string product = null, IFileListProvider restorer = null)
            : this(new InstallerUpdaterFileProvider(updaterParams), product, restorer) { }

        private Runner(InstallerUpdaterFileProvider provider, string product, IFileListProvider restorer)
            : this(provider, new AgentServiceManager(provider), product, restorer) { }

        private Runner(InstallerUpdaterFileProvider provider, AgentServiceManager manager, string product, IFileListProvider restorer)
            : base(new AppUpdater(provider, manager), new DriverSetupTask(provider), manager, provider, backupRestorer: restorer)
        {
            _product = product ?? DorlaTorProcess.ProductName;
        }

        protected override string GetBuiltProductName() => _product;

        protected override string GetProductName() => _product;

        protected override bool IsElevated() => true;
    }

    // A product of its own per test, so its downgrade folder (machine-wide) is the test's.
    private static string DowngradeProduct(out string folder)
    {
        string product = "UpdaterTest" + Guid.NewGuid().ToString("N");
        folder = DowngradeConstants.EnsureWorkingDirectory(product);
        return product;
    }

    // /backupconfig protects the export with DPAPI, which does not run here; the restore also reads
    // the legacy AES form (key from the hardware id), so the made-up export is written in that form.
    private static string LegacyProtect(string text)
    {
        using var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Hardware.Current.Id), new byte[8], 10, HashAlgorithmName.SHA1, 16);
        aes.IV = new byte[16];
        byte[] data = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
    }

    private string Zip(params string[] entries)
    {
        string path = Path.Combine(_root, Guid.NewGuid() + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }

        return path;
    }

    [Fact]
    public async Task UnzipVerbExtractsThePackageAndLeavesItsParameters()
    {
        var main = typeof(UpdateRunner).Assembly.GetType("Updater.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        string callargs = Path.Combine(DorlaTorProcess.ExeDir, "callargs.json");
        try
        {
            await (Task)main.Invoke(null, new object[] { new[] { "/unzip:" + Zip("bin/core.dll", "app.exe") } })!;

            Assert.Equal((int)ErrorCode.Success, Environment.ExitCode);
            var written = JsonConvert.DeserializeObject<UpdaterParams>(File.ReadAllText(callargs))!;
            Assert.Equal(new[] { @"bin\core.dll", "app.exe" }, written.Files);
            Assert.True(File.Exists(Path.Combine(DorlaTorProcess.GetExtractedUpdateDirectory(), "bin", "core.dll")));
        }
        finally
        {
            Environment.ExitCode = 0;
            File.Delete(callargs);
        }
    }

    [Fact]
    public async Task AnEntryOutsideTheExtractionFolderFailsTheExtraction()
    {
        var provider = new InstallerUpdaterFileProvider(new UpdaterParams { ZipFile = Zip("../escaped.txt") });

        Assert.Null(await new AppUpdater(provider, new AgentServiceManager(provider)).GetUpdaterParamsAsync());
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(DorlaTorProcess.GetExtractedUpdateDirectory())!, "escaped.txt")));
    }

    [Fact]
    public async Task AnUpdateWhoseFilesAreNotSignedIsRefusedAndItsPackageDeleted()
    {
        string package = Zip(Path.GetFileName(DorlaTorProcess.ServiceExePath));
        var runner = new Runner(new UpdaterParams
        {
            CallType = UpdaterCallType.Update, ZipFile = package, NewVersion = "1.0.0.0", InstallationDirectory = _root
        });

        Assert.Equal(ErrorCode.UpdateFailed, await runner.GetUpdateInfoAsync());
        Assert.False(File.Exists(package));
    }

    [Fact]
    public async Task TheUiRefusingTheUninstallStopsIt()
    {
        string ui = Path.Combine(_root, DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension);
        File.WriteAllText(ui, "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(ui, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var runner = new Runner(new UpdaterParams { CallType = UpdaterCallType.BeforeUninstall, InstallationDirectory = _root });

        Assert.Equal(ErrorCode.NotAllowed, await runner.GetUpdateInfoAsync());
    }

    [Fact]
    public void TheLegacyUpdaterHandsACleanupToTheRebrandedUpdaterAsAnUninstall()
    {
        var command = UpdaterLaunchResolver.Resolve("Zenrora.Updater.exe", Path.GetFullPath(LegacyProductName.DefaultInstallDirectory),
            "Rebranded", new[] { "/cleanup" }, true, Path.Combine(_root, "Rebranded.Service.exe"), null);

        Assert.Equal(UpdaterCommandKind.LaunchTarget, command.GetKind());
        Assert.Equal(Path.Combine(_root, "Rebranded.Updater.exe"), command.GetPath());
        Assert.Equal(new[] { "/uninstall" }, command.GetArguments());
    }

    [Fact]
    public void TheBackupCollectsTheMachineStateFiles()
    {
        var paths = new StatePaths(Path.Combine(_root, "shared"), Path.Combine(_root, "service"), Path.Combine(_root, "install"), Path.Combine(_root, "certs"));
        Directory.CreateDirectory(Path.Combine(_root, "service"));
        Directory.CreateDirectory(Path.Combine(_root, "install"));
        File.WriteAllText(paths.GetServiceContextPath(), "{\"DeviceId\":\"device-1\",\"TenantId\":\"tenant-1\",\"InstallationId\":\"install-1\"}");
        File.WriteAllText(paths.GetEnvironmentPath(), "{\"name\":\"staging\"}");

        DowngradeExport export = new DowngradeExportService(paths).BuildExport();

        Assert.Equal(1, export.FormatVersion);
        Assert.Equal("device-1", export.Machine.ServiceContext.DeviceId);
        Assert.Equal("tenant-1", export.Machine.ServiceContext.TenantId);
        Assert.Equal("staging", (string)export.Machine.Environment["name"]);
        Assert.Null(export.Machine.GlobalConfigMachineSnapshot);
        Assert.Empty(export.Profiles);
    }

    [Fact]
    public void AnExportInAFolderOthersCanWriteIsNotRestored()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_root, "open")).FullName;
        File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);
        File.WriteAllText(Path.Combine(folder, "export.dat"), "planted");

        var restorer = new ExportRestorer(new StatePaths(_root, _root, _root, _root));

        Assert.Throws<UnauthorizedAccessException>(() => restorer.GetFileList(Path.Combine(folder, "export.dat")));
    }

    [Fact]
    public async Task TheDowngradeReinstallKeepsTheExportTheUninstallRestores()
    {
        string product = DowngradeProduct(out string folder);
        try
        {
            string staged = DowngradeConstants.GetStagedContentZipPath(product);
            File.Copy(Zip(Path.GetFileName(DorlaTorProcess.ServiceExePath)), staged);
            string export = DowngradeConstants.GetExportPath(product);
            File.WriteAllText(export, LegacyProtect(JsonConvert.SerializeObject(new DowngradeExport
            {
                FormatVersion = 1,
                Machine = new MachineSection { ServiceContext = new ServiceContextEntry { DeviceId = "device-42", TenantId = "tenant-7" } }
            })));
            new DowngradeState { ProductName = product, Phase = DowngradePhase.BackupCompleted, ExportPath = export, TargetVersion = "5.1.0" }.Save();
            var updaterParams = new UpdaterParams { CallType = UpdaterCallType.Uninstall, CallTypeSettings = "DOWNGRADE=1 CHAIN_INSTALL=1", ExportPath = export };

            // The re-install's step without a version to go back to (PrepareReinstallAsync, which
            // stops here earlier, at the registry's pending-rename check): its target is the export.
            Assert.Equal(ErrorCode.Ok, new DriverSetupTask(new InstallerUpdaterFileProvider(updaterParams)).PlaceDowngradeExport(export, overwrite: true));
            // The re-install takes the package; the uninstall that resumes restores the export.
            File.Delete(staged);

            var paths = new StatePaths(_root, _root, _root, _root);
            var runner = new Runner(updaterParams, product, new ExportRestorer(paths));

            Assert.Equal(ErrorCode.Success, await runner.GetUpdateInfoAsync());
            Assert.Equal("device-42", (string)JObject.Parse(File.ReadAllText(paths.GetServiceContextPath()))["DeviceId"]);
            Assert.True(DowngradeResult.Read(product).Succeeded);
            Assert.Null(DowngradeState.Read(product));
            Assert.False(File.Exists(export));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task TheRebrandRollbackReinstallsTheStagedBuildAndMarksItRolledBack()
    {
        string product = DowngradeProduct(out string folder);
        try
        {
            // What the rebranding install left: its marker and the staged package and installer.
            File.WriteAllText(DowngradeConstants.GetStagedContentZipPath(product), "package");
            string installer = DowngradeConstants.GetStagedResumeInstallerPath(product);
            File.WriteAllText(installer, $"#!/bin/sh\necho \"$@\" > '{folder}/args'\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            new DowngradeState { ProductName = product, Phase = DowngradePhase.AwaitingBinary, Kind = "rebranding" }.Save();

            var runner = new Runner(new UpdaterParams { CallType = UpdaterCallType.Uninstall }, product);

            Assert.Equal(ErrorCode.Success, await runner.GetUpdateInfoAsync());
            Assert.Equal("/rollback", File.ReadAllText(Path.Combine(folder, "args")).Trim());
            DowngradeState state = DowngradeState.Read(product);
            Assert.Equal(DowngradePhase.RolledBack, state.Phase);
            Assert.Equal("rollback", state.Reason);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ADowngradeTargetMatchesOnMajorAndMinorOnly()
    {
        Assert.True(UpdateRunner.AreVersionsCompatible("5.2.1", "5.2.9"));
        Assert.False(UpdateRunner.AreVersionsCompatible("5.2", "5.3"));
        Assert.True(UpdateRunner.AreVersionsCompatible(null, "5.3"));
    }

    [Fact]
    public async Task ARestoreWithoutASavedDowngradeStateIsRefused()
    {
        string product = DowngradeProduct(out string folder);
        try
        {
            var runner = new Runner(new UpdaterParams { CallType = UpdaterCallType.Uninstall }, product);

            Assert.Equal(ErrorCode.InvalidChecksum, await runner.RestoreDowngradeAsync());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
