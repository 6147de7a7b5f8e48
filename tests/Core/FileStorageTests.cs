using DorlaTor.Core.Storage;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Core;

public class FileStorageTests
{
    public class StoredState
    {
        public string DeviceId { get; set; } = "none";
        public List<int> Attempts { get; set; } = new List<int>();
    }

    [Fact]
    public void SavedItemLoadsBackFromTheFileNamedAfterItsType()
    {
        string directory = Path.Combine(Path.GetTempPath(), "filestorage-" + Guid.NewGuid().ToString("N"), "S-1-5-21");
        try
        {
            var storage = FileStorage<StoredState>.ForDirectory(directory);
            Assert.Equal(Path.Combine(directory, "StoredState.json"), storage.OutputFilePath);
            Assert.Equal("none", storage.Load().DeviceId);

            storage.Save(new StoredState { DeviceId = "dev-42", Attempts = { 1, 3 } });
            StoredState loaded = FileStorage<StoredState>.ForFile(storage.OutputFilePath).Load();

            Assert.Equal("dev-42", loaded.DeviceId);
            Assert.Equal(new[] { 1, 3 }, loaded.Attempts);
            Assert.False(storage.IsFullyEncrypted(storage.OutputFilePath));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(directory), true);
        }
    }

    [Fact]
    public void ACorruptFileThrowsAJsonException()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "{\"DeviceId\": ");
            Assert.ThrowsAny<JsonException>(() => FileStorage<StoredState>.ForFile(file).Load());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
