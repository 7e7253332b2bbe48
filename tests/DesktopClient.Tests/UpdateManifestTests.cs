using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class UpdateManifestTests
{
    [Fact]
    public void FileNameOrDefaultCutsAPathToItsNameOrNamesTheVersion()
    {
        Assert.Equal("setup.zip", new UpdateManifest { FileName = "builds/1.2/setup.zip" }.FileNameOrDefault());
        Assert.Equal("BelvaTix-1.2.3.zip", new UpdateManifest { Version = "1.2.3" }.FileNameOrDefault());
    }
}
