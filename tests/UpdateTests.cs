using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Byte i is the low eight bits of i * 7, so index 37 gives 259, which wraps to 3; with varied
    /// bytes, an append at the wrong offset shows as a mismatch.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>A server with the game stand-in and a data file published as version 1.0.0.</summary>
    static UpdateServer Serve()
    {
        var s = new UpdateServer();
        s.Put(GameFolder.Game, File.ReadAllBytes(GameFolder.Bin + "GameStandIn.exe"));
        s.Put("Engine/Content/data.pak", Data);
        s.Publish("1.0.0");
        return s;
    }

    /// <summary>
    /// The lambda captures u, which is set before Run, so a progress callback can call Cancel on
    /// the same Updater; fraction, detail and the applying callback are ignored.
    /// </summary>
    static UpdateResult Update(GameFolder g, string url, Action<Updater, string> progress = null)
    {
        Updater u = null;
        u = new Updater(g.Root, url, (status, fraction, detail) => { if (progress != null) progress(u, status); }, applying => { });
        return u.Run();
    }

    [Fact]
    public void FirstUpdateInstallsEveryFileThenTheHashCacheServesTheNextRun()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            var r = Update(g, s.Url);
            Assert.Equal(UpdateKind.Updated, r.Kind);
            Assert.Equal("1.0.0", r.Version);
            Assert.Equal(File.ReadAllBytes(GameFolder.Bin + "GameStandIn.exe"), File.ReadAllBytes(g.Root + GameFolder.Game));
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));
            Assert.Equal("1.0.0", g.Read("_launcher/installed_version.txt"));

            // A write time that Mono sets exactly is hashed once; then other bytes of the same size
            // and time are seen only by a run that reads the file again.
            string pak = g.Root + "Engine/Content/data.pak";
            // A whole-second UTC time is one the stored write time can match exactly on the next
            // run.
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(pak, time);
            Assert.Equal(UpdateKind.UpToDate, Update(g, s.Url).Kind);
            // Zeros of the same length under the same time; the UpToDate results below show that
            // the cached hash is used and the file is not read again.
            File.WriteAllBytes(pak, new byte[Data.Length]);
            File.SetLastWriteTimeUtc(pak, time);
            // An offline run in between keeps the stored hashes.
            Assert.Equal(UpdateKind.Offline, Update(g, "http://127.0.0.1:" + UpdateServer.FreePort() + "/").Kind);
            Assert.Equal(UpdateKind.UpToDate, Update(g, s.Url).Kind);
        }
    }

    [Fact]
    public void OnlyAChangedFileIsDownloadedAgain()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            Update(g, s.Url);
            // Zeros of the same size, but with a new write time, so the next run must hash the
            // file again.
            File.WriteAllBytes(g.Root + "Engine/Content/data.pak", new byte[Data.Length]);
            int before = s.FileRequests;
            Assert.Equal(UpdateKind.Updated, Update(g, s.Url).Kind);
            // One more GET /files/ request means only data.pak was fetched; the game executable
            // came from the local copy.
            Assert.Equal(before + 1, s.FileRequests);
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));
        }
    }

    [Fact]
    public void APartialDownloadIsResumed()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            Directory.CreateDirectory(g.Root + "_launcher/download/Engine/Content");
            // The part file holds the first 100000 bytes; the matching result proves the rest was
            // appended at that offset.
            File.WriteAllBytes(g.Root + "_launcher/download/Engine/Content/data.pak.part", Data.Take(100000).ToArray());
            Assert.Equal(UpdateKind.Updated, Update(g, s.Url).Kind);
            Assert.Contains("resuming Engine/Content/data.pak at 100000", g.Log);
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));
        }
    }

    [Fact]
    public void ADownloadThatFailsLeavesTheGameAsItWas()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            Update(g, s.Url);
            // Bytes that do not match the manifest, retried until the attempts run out.
            s.Put("Engine/Content/data.pak", new byte[1000]);
            s.Publish("1.0.1");
            s.Put("Engine/Content/data.pak", new byte[1000].Select(b => (byte)1).ToArray());
            Assert.Equal(UpdateKind.Failed, Update(g, s.Url).Kind);
            Assert.Contains("attempt 6 for Engine/Content/data.pak failed: the downloaded file did not match its checksum", g.Log);
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));

            // A file the server does not have.
            File.Delete(s.Dir + "www/files/Engine/Content/data.pak");
            // A missing file is a failure too, and installed_version.txt stays at 1.0.0.
            Assert.Equal(UpdateKind.Failed, Update(g, s.Url).Kind);
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));
            Assert.Equal("1.0.0", g.Read("_launcher/installed_version.txt"));
        }
    }

    [Fact]
    public void AManifestWithABadEntryOrNoFilesChangesNothing()
    {
        using (var s = new UpdateServer())
        using (var g = new GameFolder())
        {
            g.Put("Engine/unlisted.txt", "kept");
            string sha = new string('a', 64);
            // One manifest per case: a path that climbs out of the root, one inside _launcher,
            // launcher.ini itself, a sha256 that is not 64 characters, and an empty file list.
            foreach (string files in new[] {
                "{\"path\": \"../x\", \"size\": 1, \"sha256\": \"" + sha + "\"}",
                "{\"path\": \"_launcher/x\", \"size\": 1, \"sha256\": \"" + sha + "\"}",
                "{\"path\": \"launcher.ini\", \"size\": 1, \"sha256\": \"" + sha + "\"}",
                "{\"path\": \"Engine/x\", \"size\": 1, \"sha256\": \"abc\"}",
                "" })
            {
                s.Manifest("{\"version\": \"2\", \"files\": [" + files + "]}");
                Assert.Equal(UpdateKind.Failed, Update(g, s.Url).Kind);
            }
            Assert.Equal("kept", g.Read("Engine/unlisted.txt"));
            Assert.False(File.Exists(g.Root + "_launcher/installed_version.txt"));
            // No file requests means each manifest was refused before any download began; the
            // unlisted file also survived, so nothing was deleted.
            Assert.Equal(0, s.FileRequests);
        }
    }

    [Fact]
    public void NothingListeningIsOffline()
    {
        using (var g = new GameFolder())
            Assert.Equal(UpdateKind.Offline, Update(g, "http://127.0.0.1:" + UpdateServer.FreePort() + "/").Kind);
    }

    [Fact]
    public void CancelStopsTheDownloadAndKeepsThePart()
    {
        using (var s = new UpdateServer())
        using (var g = new GameFolder())
        {
            // 64 << 20 is 67108864 zero bytes, large enough that the download is still running
            // when the first "Updating" status calls Cancel.
            s.Put("Engine/Content/big.pak", new byte[64 << 20]);
            s.Publish("1.0.0");
            var r = Update(g, s.Url, (u, status) => { if (status.StartsWith("Updating")) u.Cancel(); });
            Assert.Equal(UpdateKind.Cancelled, r.Kind);
            // The .part file stays for a later resume, and the final file is never placed.
            Assert.True(File.Exists(g.Root + "_launcher/download/Engine/Content/big.pak.part"));
            Assert.False(File.Exists(g.Root + "Engine/Content/big.pak"));
        }
    }

    [Fact]
    public void AnInstallThatFailsPartWayPutsTheOldFilesBack()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            Update(g, s.Url);
            s.Put(GameFolder.Game, Encoding.ASCII.GetBytes("game 2"));
            s.Put("Engine/Content/new.pak", Encoding.ASCII.GetBytes("new"));
            s.Publish("2.0.0");
            // A folder where new.pak must go makes installing that file fail; the old game
            // executable coming back shows the backup was restored.
            Directory.CreateDirectory(g.Root + "Engine/Content/new.pak");
            var r = Update(g, s.Url);
            Assert.Equal(UpdateKind.Failed, r.Kind);
            Assert.Contains("Could not install the update", r.Message);
            Assert.Equal(File.ReadAllBytes(GameFolder.Bin + "GameStandIn.exe"), File.ReadAllBytes(g.Root + GameFolder.Game));
            Assert.False(File.Exists(g.Root + "_launcher/applying.txt"));
        }
    }

    [Fact]
    public void StaleFilesGoButSavesStay()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            // Engine/Old is not in the manifest and goes with its folder; the file under
            // ElementalWarfare/Saved must stay.
            g.Put("Engine/Old/x.dll", "stale");
            g.Put("ElementalWarfare/Saved/s.sav", "save");
            Assert.Equal(UpdateKind.Updated, Update(g, s.Url).Kind);
            Assert.False(Directory.Exists(g.Root + "Engine/Old"));
            Assert.Equal("save", g.Read("ElementalWarfare/Saved/s.sav"));
            Assert.Equal(Data, File.ReadAllBytes(g.Root + "Engine/Content/data.pak"));
        }
    }

    [Fact]
    public void TheUnattendedLauncherUpdatesThenStartsTheGame()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            g.Put("launcher.ini", "UpdateUrl = " + s.Url);
            Assert.Contains("LyraGame.exe started", g.Run("-unattended"));
            Assert.Contains("Updated to version 1.0.0.", g.Log);
            Assert.Contains("LyraGame.exe started", g.Run("-unattended"));
            // The second run finds nothing to fetch; "2 files" counts the game and data.pak in the
            // manifest.
            Assert.Contains("Up to date (version 1.0.0, 2 files).", g.Log);
        }
    }

    [Fact]
    public void OfflineTheLauncherStartsOnlyAnInstalledGame()
    {
        using (var g = new GameFolder())
        {
            g.Put("launcher.ini", "UpdateUrl = http://127.0.0.1:" + UpdateServer.FreePort() + "/");
            // With no server and no installed game, nothing starts.
            Assert.Equal("", g.Run("-unattended"));
            Assert.Contains("Quit without starting the game.", g.Log);

            g.AddStandIn(GameFolder.Game);
            Assert.Contains("LyraGame.exe started", g.Run("-unattended"));
        }
    }

    [Fact]
    public void ANewLauncherReplacesTheOldOneWhichTheNextStartDeletes()
    {
        using (var s = Serve())
        using (var g = new GameFolder())
        {
            byte[] old = File.ReadAllBytes(g.Root + "PlayElementalWarfare.exe");
            // Sixteen extra zero bytes change both the size and the hash, so the manifest lists a
            // new launcher.
            byte[] next = old.Concat(new byte[16]).ToArray();
            s.Put("PlayElementalWarfare.exe", next);
            s.Publish("1.1.0");
            g.Put("launcher.ini", "UpdateUrl = " + s.Url);
            g.Run("-unattended");
            Assert.Equal(next, File.ReadAllBytes(g.Root + "PlayElementalWarfare.exe"));
            // The running launcher is kept as PlayElementalWarfare.exe.old, and the next start
            // removes it even with -skipupdate.
            Assert.Equal(old, File.ReadAllBytes(g.Root + "PlayElementalWarfare.exe.old"));

            g.Run("-unattended -skipupdate");
            Assert.False(File.Exists(g.Root + "PlayElementalWarfare.exe.old"));
        }
    }
}
