/*
 * Tests for DataUpdater, run against a local CdnServer that serves a fresh temporary folder on a
 * free loopback port. The constructor clears the setup folder and outside.txt in the working
 * directory, starts the server and points UPDATER_JSON_URL at its manifest. Each test writes files
 * and a manifest with Serve, then runs Check. Check uses a new updater and records every raised
 * event into the shared list, which Named and Value read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NorraRo;
using Xunit;

public class DataUpdaterTests : IDisposable
{
    private readonly string served = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port; the probe is stopped so CdnServer can
    /// bind that port next.
    /// </summary>
    private readonly int port = FreePort();
    private readonly CdnServer server;
    private readonly List<DataUpdater.CustomEventArgs> events = new List<DataUpdater.CustomEventArgs>();

    public DataUpdaterTests()
    {
        // Both paths are relative to the working directory, so removing them stops files left by
        // an earlier test from deciding this one.
        if (Directory.Exists("setup"))
            Directory.Delete("setup", true);
        File.Delete("outside.txt");
        Directory.CreateDirectory(Path.Combine(served, "files"));
        server = new CdnServer(served, port);
        // The variable is process-wide, so each constructor run resets it to this instance's
        // server.
        Environment.SetEnvironmentVariable("UPDATER_JSON_URL", "http://127.0.0.1:" + port + "/autoupdater.json");
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(served, true);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void Serve(string startfile, params string[] files)
    {
        // The manifest's folder points at the files subfolder, so every listed name is fetched
        // from served/files.
        File.WriteAllText(Path.Combine(served, "autoupdater.json"), Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            version = "1.0", folder = "http://127.0.0.1:" + port + "/files", startfile = startfile, files = files
        }));
    }

    private async Task<bool> Check()
    {
        var updater = new DataUpdater();
        updater.EventReceived += (sender, e) => events.Add(e);
        return await updater.Check();
    }

    /// <summary>
    /// The event payload is typed as object, so the named string property is read by reflection; a
    /// missing property makes GetProperty return null and the call throws.
    /// </summary>
    private static string Value(object obj, string name) => (string)obj.GetType().GetProperty(name).GetValue(obj);

    /// <summary>
    /// Keeps raise order, which lets tests compare against the manifest's file order.
    /// </summary>
    private List<string> Named(string name) => events.FindAll(e => e.Name == name).ConvertAll(e => Value(e.obj, "file"));

    [Fact]
    public async Task DownloadsEveryFileAndRaisesReadyWithTheStartFile()
    {
        File.WriteAllText(Path.Combine(served, "files", "a.txt"), "first file");
        File.WriteAllText(Path.Combine(served, "files", "b.txt"), "second file");
        File.WriteAllText(Path.Combine(served, "files", "run.sh"), "echo started");
        Serve("run.sh", "a.txt", "b.txt", "run.sh");

        Assert.True(await Check());

        Assert.Equal("first file", File.ReadAllText("setup/a.txt"));
        Assert.Equal("second file", File.ReadAllText("setup/b.txt"));
        Assert.Equal("echo started", File.ReadAllText("setup/run.sh"));
        Assert.Equal("updater_downloading", events[0].Name);
        Assert.Equal(new[] { "a.txt", "b.txt", "run.sh" }, Named("updater_file_downloaded"));
        var ready = Assert.Single(events, e => e.Name == "updater_ready");
        Assert.Equal(Path.GetFullPath("setup/run.sh"), Value(ready.obj, "startpath"));
    }

    [Fact]
    public async Task KeepsAMatchingFileAndReplacesADifferentOne()
    {
        File.WriteAllText(Path.Combine(served, "files", "same.txt"), "same bytes");
        File.WriteAllText(Path.Combine(served, "files", "changed.txt"), "new bytes");
        Serve("same.txt", "same.txt", "changed.txt");
        Directory.CreateDirectory("setup");
        File.WriteAllText("setup/same.txt", "same bytes");
        // A known old timestamp shows the file was left alone, since rewriting it would change its
        // last write time.
        var past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc("setup/same.txt", past);
        File.WriteAllText("setup/changed.txt", "old bytes");

        await Check();

        Assert.Equal(past, File.GetLastWriteTimeUtc("setup/same.txt"));
        Assert.Equal("new bytes", File.ReadAllText("setup/changed.txt"));
    }

    [Fact]
    public async Task RefusesANameOutsideSetupAndAnUnreachableCdn()
    {
        File.WriteAllText(Path.Combine(served, "files", "a.txt"), "inside");
        File.WriteAllText(Path.Combine(served, "outside.txt"), "outside");
        // Joined onto setup, this name would land in the working directory as outside.txt.
        Serve("a.txt", "a.txt", "../outside.txt");

        await Check();

        Assert.False(File.Exists("outside.txt"));
        Assert.DoesNotContain(events, e => e.Name == "updater_ready");

        events.Clear();
        // Nothing listens on a newly probed port, so fetching the manifest fails.
        Environment.SetEnvironmentVariable("UPDATER_JSON_URL", "http://127.0.0.1:" + FreePort() + "/autoupdater.json");

        Assert.False(await Check());
        Assert.Empty(Named("updater_file_downloaded"));
    }
}
