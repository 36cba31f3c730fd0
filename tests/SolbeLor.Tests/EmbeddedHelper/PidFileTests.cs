using SolbeLor.Embedded.Helper;
using Xunit;

namespace SolbeLor.Tests.EmbeddedHelper;

public class PidFileTests
{
    [Fact]
    public void PidFileIsCreatedWithThePidAndDeleted()
    {
        var file = Path.Combine(BoardFolders.Root, "var/run/testProcess.pid");

        PidFile.Create("testProcess", 4711);

        Assert.True(PidFile.Exist("testProcess"));
        Assert.Equal("4711", File.ReadAllText(file).Trim());

        PidFile.Delete("testProcess");
        PidFile.Delete("testProcess");

        Assert.False(PidFile.Exist("testProcess"));
    }
}
