/*
 * What the tests share: a temporary game folder holding the built launcher, a run of that launcher
 * under Mono as a user starts it, and nginx (the update-server stand-in in stubs/) serving a
 * temporary folder on loopback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

class GameFolder : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
    public const string Game = "ElementalWarfare/Binaries/Win64/LyraGame.exe";
    /// <summary>
    /// Ends in '/', as AppDomain.CurrentDomain.BaseDirectory does when the launcher runs from it.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ew-" + Guid.NewGuid().ToString("N")) + "/";

    public GameFolder()
    {
        Directory.CreateDirectory(Root);
        File.Copy(Bin + "PlayElementalWarfare.exe", Root + "PlayElementalWarfare.exe");
    }

    public void Put(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Root + rel));
        File.WriteAllText(Root + rel, text);
    }

    /// <summary>The game stand-in under the given name, as LyraGame.exe or vc_redist.x64.exe.</summary>
    public void AddStandIn(string rel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Root + rel));
        File.Copy(Bin + "GameStandIn.exe", Root + rel);
    }

    public string Read(string rel) { return File.ReadAllText(Root + rel); }
    public string Log { get { return Read("_launcher/launcher.log"); } }

    /// <summary>
    /// Runs the launcher from this folder and returns what it and the programs it started printed.
    /// </summary>
    public string Run(string args)
    {
        var psi = new ProcessStartInfo("mono", "PlayElementalWarfare.exe " + args) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    public void Dispose() { try { Directory.Delete(Root, true); } catch (Exception) { } }
}

class UpdateServer : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ew-server-" + Guid.NewGuid().ToString("N")) + "/";
    public readonly string Url;
    readonly Process Nginx;

    public UpdateServer()
    {
        Directory.CreateDirectory(Dir + "www/files");
        int port = FreePort();
        File.WriteAllText(Dir + "nginx.conf", File.ReadAllText(GameFolder.Bin + "nginx.conf").Replace("PORT", port.ToString()));
        Nginx = Process.Start(new ProcessStartInfo("nginx", "-p " + Dir + " -c nginx.conf -e error.log") { UseShellExecute = false });
        Url = "http://127.0.0.1:" + port + "/";
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { System.Threading.Thread.Sleep(50); }
        }
        throw new InvalidOperationException("nginx did not start: " + File.ReadAllText(Dir + "error.log"));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Put(string path, byte[] data)
    {
        string f = Dir + "www/files/" + path;
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllBytes(f, data);
    }

    /// <summary>Writes manifest.json for what files/ holds now, with stubs/manifest.py.</summary>
    public void Publish(string version)
    {
        using (var p = Process.Start(new ProcessStartInfo("python3", GameFolder.Bin + "manifest.py " + Dir + "www " + version) { UseShellExecute = false })) p.WaitForExit();
    }

    public void Manifest(string json) { File.WriteAllText(Dir + "www/manifest.json", json); }

    /// <summary>How many requests for files/ nginx has answered so far.</summary>
    public int FileRequests { get { return File.ReadAllText(Dir + "access.log").Split(new[] { "GET /files/" }, StringSplitOptions.None).Length - 1; } }

    public void Dispose()
    {
        Nginx.Kill();
        Nginx.WaitForExit();
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
