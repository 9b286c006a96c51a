/*
 * Runs the built launcher from a fresh temporary game folder for each test and checks what it
 * starts and what it logs. The cases are: no update URL; -skipupdate in any letter case; a missing
 * game; the runtime installer before the game; repair of a cut-off install at start-up; and how
 * launcher.ini yields the update URL.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsTheInstalledGameWithoutAnUpdate()
    {
        using (var g = new GameFolder())
        {
            g.AddStandIn(GameFolder.Game);
            Assert.Contains("LyraGame.exe started", g.Run("-unattended"));
            Assert.Contains("No launcher.ini / UpdateUrl: starting the installed game.", g.Log);

            // Nothing listens on a port from FreePort, so a check would fail; "Checking" never
            // appearing shows that -SKIPUPDATE, in upper case, stops the check before it starts.
            g.Put("launcher.ini", "UpdateUrl = http://127.0.0.1:" + UpdateServer.FreePort() + "/");
            string output = g.Run("-unattended a -SKIPUPDATE b");
            // The game runs in its own Binaries/Win64 folder with "ElementalWarfare" first, then
            // the user's arguments minus -unattended and -SKIPUPDATE, which leaves "a b".
            Assert.Contains("LyraGame.exe started in " + g.Root + "ElementalWarfare/Binaries/Win64 with: ElementalWarfare a b\n", output);
            Assert.Contains("Update skipped (-skipupdate).", g.Log);
            Assert.DoesNotContain("Checking", g.Log);
        }
    }

    [Fact]
    public void WithoutTheGameNothingStarts()
    {
        using (var g = new GameFolder())
        {
            // Empty output means no program was started and the launcher printed nothing to
            // standard output.
            Assert.Equal("", g.Run("-unattended"));
            Assert.Contains("Notice: The game files are missing.", g.Log);
        }
    }

    [Fact]
    public void TheRuntimeInstallerHasEndedBeforeTheGameStarts()
    {
        using (var g = new GameFolder())
        {
            g.AddStandIn(GameFolder.Game);
            g.AddStandIn("Engine/Extras/Redist/en-us/vc_redist.x64.exe");
            string output = g.Run("-unattended");
            // The installer runs in the game root, which is Root without its trailing '/'.
            Assert.Contains("vc_redist.x64.exe started in " + g.Root.TrimEnd('/') + " with: /install /passive /norestart\n", output);
            int ended = output.IndexOf("vc_redist.x64.exe ended"), game = output.IndexOf("LyraGame.exe started");
            // The ended >= 0 check stops a missing "ended" line from passing as -1 < game; the
            // output is the failure message.
            Assert.True(ended >= 0 && ended < game, output);
        }
    }

    [Fact]
    public void StartUpRestoresACutOffInstallAndDeletesTheOldLauncher()
    {
        using (var g = new GameFolder())
        {
            // Lays out a cut-off install: a new file, its backup copy and the applying.txt marker,
            // plus a leftover old launcher.
            g.Put("Engine/a.dll", "new");
            g.Put("_launcher/backup/Engine/a.dll", "old");
            g.Put("_launcher/applying.txt", "");
            g.Put("PlayElementalWarfare.exe.old", "");
            g.Run("-unattended");
            Assert.Equal("old", g.Read("Engine/a.dll"));
            Assert.False(File.Exists(g.Root + "_launcher/applying.txt"));
            Assert.False(File.Exists(g.Root + "PlayElementalWarfare.exe.old"));
        }
    }

    [Fact]
    public void ReadUpdateUrlReadsTheFirstUncommentedKey()
    {
        using (var g = new GameFolder())
        {
            // Only the c line counts: lines starting with ';' or '#' are skipped, as is the
            // section header; the key ignores letter case and spaces; quotes are stripped; the
            // first match wins over d.
            g.Put("launcher.ini", "; UpdateUrl = http://a/\n# UpdateUrl = http://b/\n[launcher]\n  updateURL   =   \"http://c/ew/\"  \nUpdateUrl = http://d/\n");
            Assert.Equal("http://c/ew/", Updater.ReadUpdateUrl(g.Root));
            // An empty quoted value reads as null.
            g.Put("launcher.ini", "UpdateUrl = \"\"\n");
            Assert.Null(Updater.ReadUpdateUrl(g.Root));
        }
    }
}
