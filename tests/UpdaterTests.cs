/*
 * Drives SolbeVikUpdates end to end. Each test gets its own temp game and release folders and
 * starts an UpdateServer that publishes the release under a version number on the shared loopback
 * port. It then calls Apply, VerifyManifestFile or NeedsRecovery and checks the files and
 * dot-prefixed markers left in the game folder. The launcher test loads the staged helper copy in
 * a separate AppDomain and invokes its private FinishLauncherUpdate by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

// Runs SolbeVikUpdates as the launcher's UpdateClient and helper start call it, against the
// update server's stand-in on 127.0.0.1.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// The port is static so it is picked once per process and matches the address the static
    /// constructor writes into the environment.
    /// </summary>
    private static readonly int Port = FreePort();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder, which Dispose
    /// deletes with everything under it.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "solbevik-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string game;
    private readonly string release;

    // SolbeVikUpdates reads the update address once per process, so every test shares this one.
    static UpdaterTests()
    {
        Environment.SetEnvironmentVariable("SOLBEVIK_UPDATE_URL", "http://127.0.0.1:" + Port + "/updates/");
    }

    public UpdaterTests()
    {
        game = Directory.CreateDirectory(Path.Combine(work, "game")).FullName;
        release = Directory.CreateDirectory(Path.Combine(work, "release")).FullName;
    }

    public void Dispose()
    {
        Directory.Delete(work, true);
    }

    [Fact]
    public void ApplyInstallsTheSignedReleaseThenReportsUpToDate()
    {
        Write(release, "client.cfg", "new config");
        Write(release, "data/map.bin", "map");
        Write(release, "readme.txt", "notes");
        Write(game, "client.cfg", "old");
        var reports = new List<int>();
        // The server is given the release folder and version 3, and the version marker checked
        // below must read that same 3.
        using(new UpdateServer(release, 3, Port))
        {
            Assert.Equal("تمّ تثبيت تحديث اللعبة.", SolbeVikUpdates.Apply(game, (label, percent) => reports.Add(percent)));
            Assert.Equal("اللعبة محدّثة.", SolbeVikUpdates.Apply(game, (label, percent) => { }));
        }
        Assert.Equal("new config", Read(game, "client.cfg"));
        Assert.Equal("map", Read(game, "data/map.bin"));
        Assert.Equal("notes", Read(game, "readme.txt"));
        Assert.Equal("3", Read(game, ".solbevik-content-version"));
        Assert.False(File.Exists(Path.Combine(game, ".solbevik-update-pending")));
        Assert.NotEmpty(reports);
    }

    [Fact]
    public void ApplyRefusesAPayloadThatDiffersFromItsSignedHash()
    {
        Write(release, "client.cfg", "new config");
        Write(game, "client.cfg", "old config");
        using(new UpdateServer(release, 3, Port))
        {
            // The release file changes only after the server is constructed, so the served bytes
            // no longer match the manifest. Apply must throw, and the game copy and version marker
            // must stay as they were.
            Write(release, "client.cfg", "bad config");
            Assert.Throws<InvalidDataException>(() => SolbeVikUpdates.Apply(game, (label, percent) => { }));
        }
        Assert.Equal("old config", Read(game, "client.cfg"));
        Assert.False(File.Exists(Path.Combine(game, ".solbevik-content-version")));
    }

    [Fact]
    public void ApplyRefusesAManifestOlderThanTheInstalledRelease()
    {
        Write(release, "client.cfg", "older config");
        // Installed version 4 against served version 3 is a downgrade, refused before any file is
        // written, so client.cfg never appears.
        Write(game, ".solbevik-content-version", "4");
        using(new UpdateServer(release, 3, Port))
            Assert.Throws<InvalidDataException>(() => SolbeVikUpdates.Apply(game, (label, percent) => { }));
        Assert.False(File.Exists(Path.Combine(game, "client.cfg")));
    }

    [Fact]
    public void VerifyManifestFileAcceptsASignedManifestAndRefusesAChangedByte()
    {
        string file = Path.Combine(work, "manifest.txt");
        byte[] envelope = Signed("client.cfg");
        File.WriteAllBytes(file, envelope);
        SolbeVikUpdates.VerifyManifestFile(file);
        // Changes one byte near the end of the envelope that just passed, so the same file must
        // now fail verification.
        envelope[envelope.Length - 2] = (byte)'b';
        File.WriteAllBytes(file, envelope);
        Assert.Throws<InvalidDataException>(() => SolbeVikUpdates.VerifyManifestFile(file));
    }

    [Theory]
    [InlineData("data/../client.cfg")]
    [InlineData("data/nul.txt")]
    [InlineData("client.cfg", "CLIENT.cfg")]
    public void VerifyManifestFileRefusesASignedManifestWithAnUnsafeEntry(params string[] names)
    {
        string file = Path.Combine(work, "manifest.txt");
        File.WriteAllBytes(file, Signed(names));
        Assert.Throws<InvalidDataException>(() => SolbeVikUpdates.VerifyManifestFile(file));
    }

    [Fact]
    public void NeedsRecoveryWhilePendingOrWithTheOlderVersionMarkerAlone()
    {
        Assert.False(SolbeVikUpdates.NeedsRecovery(game));
        // An empty folder needs no recovery and .solbevik-version alone does. Adding
        // .solbevik-content-version clears it, and a pending marker sets it again despite both
        // version markers.
        Write(game, ".solbevik-version", "2");
        Assert.True(SolbeVikUpdates.NeedsRecovery(game));
        Write(game, ".solbevik-content-version", "2");
        Assert.False(SolbeVikUpdates.NeedsRecovery(game));
        Write(game, ".solbevik-update-pending", "3");
        Assert.True(SolbeVikUpdates.NeedsRecovery(game));
    }

    [Fact]
    public void ApplyDefersTheLauncherToAHelperCopyThatReplacesIt()
    {
        string built = typeof(SolbeVikUpdates).Assembly.Location;
        // The release launcher is the built assembly itself, so the replaced launcher can later be
        // compared with it byte for byte.
        File.Copy(built, Path.Combine(release, "SOLBEVIK-Launcher.exe"));
        Write(release, "client.cfg", "new config");
        Write(game, "SOLBEVIK-Launcher.exe", "old launcher");
        using(new UpdateServer(release, 5, Port))
            Assert.Null(SolbeVikUpdates.Apply(game, (label, percent) => { }));
        Assert.Equal("new config", Read(game, "client.cfg"));
        Assert.Equal("old launcher", Read(game, "SOLBEVIK-Launcher.exe"));
        Assert.Equal("5", Read(game, ".solbevik-update-pending"));
        string stage = Path.Combine(game, ".solbevik-update-stage");
        Assert.True(File.Exists(Path.Combine(stage, "launcher-manifest.txt")));
        string helper = Assert.Single(Directory.GetFiles(stage, "SOLBEVIK-UpdateHelper-*.exe"));

        // The helper process runs FinishLauncherUpdate from its own copy, so it is loaded here in
        // an AppDomain of its own.
        AppDomain domain = AppDomain.CreateDomain("helper", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("helper", helper);
            // DoCallBack takes a static method, so no test object crosses domains; the helper path
            // travels in domain data.
            domain.DoCallBack(HelperCopy.FinishLauncherUpdate);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
        Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(game, "SOLBEVIK-Launcher.exe")));
        Assert.Equal("5", Read(game, ".solbevik-content-version"));
        Assert.False(File.Exists(Path.Combine(game, ".solbevik-update-pending")));
    }

    private static class HelperCopy
    {
        internal static void FinishLauncherUpdate()
        {
            Assembly helper = Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("helper"));
            // No process has this id, so the helper does not wait for its parent to close.
            helper.GetType("SolbeVikUpdates").GetMethod("FinishLauncherUpdate", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { int.MaxValue });
        }
    }

    private static byte[] Signed(params string[] names)
    {
        // Each entry is the name, a tab, 3, a tab and 64 'a' characters, so the theory cases
        // differ only in their names.
        var manifest = new StringBuilder("SOLBEVIK-UPDATES-1\n3\n");
        foreach(string name in names)
            manifest.Append(name + "\t3\t" + new string('a', 64) + "\n");
        return UpdateServer.Sign(Encoding.UTF8.GetBytes(manifest.ToString()));
    }

    private static void Write(string folder, string name, string text)
    {
        string file = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    private static string Read(string folder, string name)
    {
        return File.ReadAllText(Path.Combine(folder, name));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system choose an unused loopback port, which is read
        // back and then released for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
