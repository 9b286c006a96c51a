/*
 * Stand-in for the two programs the launcher starts and these machines lack: the game,
 * ElementalWarfare\Binaries\Win64\LyraGame.exe, and the VC++ runtime installer,
 * Engine\Extras\Redist\en-us\vc_redist.x64.exe. Copied under either name, it prints its own file
 * name, its working folder and its arguments, takes a second as the real program would, then
 * prints that it has ended, so the order in which the launcher ran them can be read.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

static class GameStandIn
{
    static void Main(string[] args)
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        Console.WriteLine(name + " started in " + Environment.CurrentDirectory + " with: " + string.Join(" ", args));
        Thread.Sleep(1000);
        Console.WriteLine(name + " ended");
    }
}
