using tornevio.library_loader;
using Xunit;

namespace Tests.Base;

public class LibraryLoaderTests
{
    [Fact]
    public void RelativePathIsRefusedBeforeAnythingIsLoaded()
    {
        bool verified = false;
        var e = Assert.Throws<ArgumentException>(() => new LibraryLoader("wireguard.dll", _ => verified = true, null));
        Assert.Equal("libraryFileName", e.ParamName);
        Assert.False(verified);
    }

    [Fact]
    public void FailedVerificationStopsTheLoad()
    {
        string path = Path.Combine(Path.GetTempPath(), "not-trusted.dll");
        Assert.Throws<LibraryVerificationFailedException>(() => new LibraryLoader(path, _ => false, null));
    }
}
