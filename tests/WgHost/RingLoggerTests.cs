using MappedJournal;
using Xunit;

namespace Tests.WgHost;

public class RingLoggerTests
{
    /// <summary>
    /// The tunnel writes into log.bin and WgHost's log pump reads the same file through its own
    /// RingLogger, starting from UnsetIndex and passing the cursor back on every poll.
    /// </summary>
    [Fact]
    public void PumpReadsEachEntryOnceInOrder()
    {
        string path = Path.Combine(Path.GetTempPath(), $"wghost-{Guid.NewGuid():N}.bin");
        try
        {
            var tunnel = new RingLogger(path, "TUN");
            tunnel.Append("first");
            tunnel.Append("second");

            var pump = new RingLogger(path, "GUI");
            uint cursor = RingLogger.UnsetIndex;
            var read = pump.ReadSince(ref cursor);
            Assert.Collection(read, m => Assert.EndsWith(": [TUN] first", m), m => Assert.EndsWith(": [TUN] second", m));

            Assert.Empty(pump.ReadSince(ref cursor));

            tunnel.Append("third");
            Assert.Collection(pump.ReadSince(ref cursor), m => Assert.EndsWith(": [TUN] third", m));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Once the 2048 slots have wrapped, a first read starts at the oldest entry still held.
    /// </summary>
    [Fact]
    public void FirstReadAfterWrapStartsAtOldestEntry()
    {
        string path = Path.Combine(Path.GetTempPath(), $"wghost-{Guid.NewGuid():N}.bin");
        try
        {
            var ring = new RingLogger(path, "TUN");
            for (int i = 0; i < 2050; i++)
                ring.Append(i.ToString());

            uint cursor = RingLogger.UnsetIndex;
            var read = ring.ReadSince(ref cursor);
            Assert.Equal(2048, read.Count);
            Assert.EndsWith("] 2", read[0]);
            Assert.EndsWith("] 2049", read[^1]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
