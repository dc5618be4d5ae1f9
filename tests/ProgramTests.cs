using System;
using System.IO;
using Xunit;

public sealed class ProgramTests
{
    [Fact]
    public void DownloadsTheClientAndExitsZero()
    {
        using (RangeServer server = new RangeServer(5 * 1024 * 1024 + 3))
        {
            string path = Path.GetTempFileName();
            // Mono's Windows Forms posts to the first thread that made a control, so the launcher
            // runs in a domain of its own, as in its own process.
            AppDomain launcher = AppDomain.CreateDomain("Launcher");
            Assert.Equal(0, launcher.ExecuteAssembly(typeof(Program).Assembly.Location, new[] { server.Url, server.Data.Length.ToString(), path }));
            Assert.Equal(server.Data, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void RejectsMissingArgumentsAndSizesThatAreNotPositive()
    {
        Assert.Equal(2, Program.Main(new[] { "http://127.0.0.1/", "5" }));
        Assert.Equal(2, Program.Main(new[] { "http://127.0.0.1/", "0", "client.part" }));
    }
}
