/*
 * Starts an installed game from the launcher's own folder, first letting an update window run when
 * an update URL is configured. Main parses the launcher's flags, then holds a named mutex while it
 * works, so only one launcher runs per folder. If an update runs, Main waits for UpdateForm to
 * close and reads its Play flag. UpdateForm runs an Updater on a background thread and gets
 * progress back through BeginInvoke; when the run ends it starts the game, closes, or offers
 * retry, play and quit. Main then installs the x64 runtime if the registry does not show it and
 * starts the game executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class PlayElementalWarfare
{
    /// <summary>
    /// Base directory of the launcher. It builds the mutex name and the game path, is passed to
    /// every Updater call, and decides which running LyraGame processes count as this install.
    /// </summary>
    public static string Root;
    public static string GamePath;
    /// <summary>
    /// Set by -unattended. Message boxes are suppressed, the form closes itself after a failure,
    /// and one progress snapshot is saved.
    /// </summary>
    public static bool Unattended;

    [STAThread]
    static void Main(string[] args)
    {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        GamePath = Path.Combine(Root, "ElementalWarfare\\Binaries\\Win64\\LyraGame.exe");

        var passthrough = new List<string>();
        bool skipUpdate = false;
        // Flags match without regard to case and are not passed on; every other argument goes to
        // the game in its original order.
        foreach (var arg in args)
        {
            if (string.Equals(arg, "-skipupdate", StringComparison.OrdinalIgnoreCase)) skipUpdate = true;
            else if (string.Equals(arg, "-unattended", StringComparison.OrdinalIgnoreCase)) Unattended = true;
            else passthrough.Add(arg);
        }

        bool mine;
        // The name comes from a hash of the lowercased root, so copies in different folders do not
        // block each other. When the mutex already exists, mine is false and this launcher only
        // shows a notice.
        using (var mutex = new Mutex(true, "ElementalWarfareLauncher_" + Root.ToLowerInvariant().GetHashCode().ToString("x"), out mine))
        {
            if (!mine) { Say("Play Elemental Warfare is already open."); return; }

            Application.EnableVisualStyles();
            Updater.Cleanup(Root);

            // A null URL, from -skipupdate or from ReadUpdateUrl, bypasses the update window
            // entirely.
            string url = skipUpdate ? null : Updater.ReadUpdateUrl(Root);
            if (url == null) Updater.Log(Root, skipUpdate ? "Update skipped (-skipupdate)." : "No launcher.ini / UpdateUrl: starting the installed game.");
            else if (GameRunning()) Updater.Log(Root, "The game is running: update skipped.");
            else
            {
                var form = new UpdateForm(url);
                Application.Run(form);
                // Play is false after Quit, after a cancelled run, or after a failure where the
                // player did not choose Play.
                if (!form.Play) { Updater.Log(Root, "Quit without starting the game."); return; }
            }

            // Checked after the update window, so a first run may have just downloaded the game.
            if (!File.Exists(GamePath))
            {
                Say("The game files are missing. Unzip the WHOLE folder first, then start Play Elemental Warfare again.");
                return;
            }

            // GetValue returns null when the key is absent and the default 0 when only the value
            // is absent. So anything other than 1 (for example 0) runs the installer, but only if
            // the redist file is present.
            var runtime = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64", "Installed", 0);
            string redist = Path.Combine(Root, "Engine\\Extras\\Redist\\en-us\\vc_redist.x64.exe");
            if ((runtime == null || Convert.ToInt32(runtime) != 1) && File.Exists(redist))
            {
                // Waits for the installer on purpose: the game must not start without the runtime.
                try { Process.Start(redist, "/install /passive /norestart").WaitForExit(); } catch (Exception) { }
            }

            // Arguments are joined with single spaces as given, with no quotes added.
            string rest = string.Join(" ", passthrough.ToArray());
            Updater.Log(Root, "Starting the game: " + GamePath + " " + rest);
            // The fixed first argument "ElementalWarfare" comes before the player's arguments. The
            // game runs from its own Win64 folder.
            Process.Start(new ProcessStartInfo(GamePath, "ElementalWarfare " + rest) { WorkingDirectory = Path.GetDirectoryName(GamePath), UseShellExecute = false });
        }
    }

    static void Say(string text)
    {
        // Newlines are flattened so the notice stays on one log line.
        Updater.Log(Root, "Notice: " + text.Replace("\n", " "));
        if (!Unattended) MessageBox.Show(text, "Elemental Warfare");
    }

    static bool GameRunning()
    {
        foreach (var p in Process.GetProcessesByName("LyraGame"))
        {
            // MainModule can throw for processes this launcher may not inspect. Such processes are
            // skipped, so only readable copies under Root block the update.
            try { if (p.MainModule.FileName.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception) { }
        }
        return false;
    }
}

class UpdateForm : Form
{
    /// <summary>
    /// Read by Main after Application.Run returns.
    /// </summary>
    public bool Play;

    readonly string Url;
    readonly Label Status;
    readonly Label Detail;
    readonly ProgressBar Bar;
    readonly Button RetryButton, PlayButton, QuitButton;

    /// <summary>
    /// Busy covers a running job. Applying is set from the worker thread through the Updater
    /// callback and read on the UI thread when the form closes.
    /// </summary>
    volatile bool Busy, Applying;
    Updater Job;
    /// <summary>
    /// Stays set across retries, so at most one snapshot is saved per window.
    /// </summary>
    bool ShotTaken;

    public UpdateForm(string url)
    {
        Url = url;
        Text = "Elemental Warfare";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 200);
        BackColor = Color.FromArgb(18, 16, 20);
        ForeColor = Color.FromArgb(235, 230, 225);

        var title = new Label() { Text = "ELEMENTAL WARFARE", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(255, 106, 26), AutoSize = true, Location = new Point(22, 16) };
        var rule = new Label() { BackColor = Color.FromArgb(255, 106, 26), Location = new Point(26, 60), Size = new Size(64, 3) };
        Status = new Label() { Text = "Checking for updates...", Font = new Font("Segoe UI", 10.5f), AutoSize = false, Location = new Point(24, 76), Size = new Size(512, 40) };
        // A Maximum of 1000 gives steps of 0.1 percent.
        Bar = new ProgressBar() { Location = new Point(26, 118), Size = new Size(508, 16), Style = ProgressBarStyle.Marquee, Maximum = 1000 };
        Detail = new Label() { Text = "", Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(150, 145, 140), AutoSize = false, Location = new Point(24, 140), Size = new Size(512, 20) };
        RetryButton = MakeButton("Try again", 196);
        PlayButton = MakeButton("Play anyway", 310);
        QuitButton = MakeButton("Quit", 424);

        RetryButton.Click += delegate { StartJob(); };
        PlayButton.Click += delegate { Play = true; Close(); };
        QuitButton.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { title, rule, Status, Bar, Detail, RetryButton, PlayButton, QuitButton });
        // The job starts on Shown, so the window handle exists before the worker calls
        // BeginInvoke.
        Shown += delegate { StartJob(); };
        FormClosing += OnClosingForm;
    }

    Button MakeButton(string text, int x)
    {
        var b = new Button() { Text = text, Location = new Point(x, 164), Size = new Size(110, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 36, 40), Visible = false };
        b.FlatAppearance.BorderColor = Color.FromArgb(255, 106, 26);
        return b;
    }

    void StartJob()
    {
        RetryButton.Visible = PlayButton.Visible = QuitButton.Visible = false;
        Bar.Style = ProgressBarStyle.Marquee;
        Status.Text = "Checking for updates...";
        Detail.Text = "";
        Busy = true;
        // Each start or retry builds a new Updater, and Cancel in OnClosingForm targets the latest
        // one.
        Job = new Updater(PlayElementalWarfare.Root, Url, Report, delegate(bool applying) { Applying = applying; });
        var t = new Thread(delegate ()
        {
            var r = Job.Run();
            // BeginInvoke throws once the form's handle is gone. The error is swallowed and Finish
            // never runs.
            try { BeginInvoke((MethodInvoker)delegate { Finish(r); }); } catch (Exception) { }
        });
        // A background thread does not keep the process alive after the window closes.
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Called from the worker thread; all control changes are queued to the UI thread.
    /// </summary>
    void Report(string status, double fraction, string detail)
    {
        try
        {
            BeginInvoke((MethodInvoker)delegate
            {
                Status.Text = status;
                Detail.Text = detail ?? "";
                if (fraction < 0) Bar.Style = ProgressBarStyle.Marquee;
                else
                {
                    Bar.Style = ProgressBarStyle.Continuous;
                    // A fraction of 0.4567 gives 456; a value below 0 or above 1 is clamped to the
                    // range 0 to 1000.
                    int value = Math.Max(0, Math.Min(1000, (int)(fraction * 1000)));
                    // Stepping past the target and back makes the bar show the value at once.
                    if (value < 1000) { Bar.Value = value + 1; Bar.Value = value; } else { Bar.Value = 1000; Bar.Value = 999; Bar.Value = 1000; }
                }
                // The window is captured once, on the first "Updating" report past 20 percent, and
                // only when unattended.
                if (PlayElementalWarfare.Unattended && !ShotTaken && status.StartsWith("Updating") && fraction > 0.2)
                {
                    ShotTaken = true;
                    Snapshot();
                }
            });
        }
        catch (Exception) { }
    }

    /// <summary>Renders the launcher into Data\window.png for the visual tests.</summary>
    void Snapshot()
    {
        try
        {
            // Uses the outer window size, so the border and title bar are included.
            using (var bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(Path.Combine(Updater.DataDir(PlayElementalWarfare.Root), "window.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        catch (Exception) { }
    }

    void Finish(UpdateResult r)
    {
        Busy = false;

        // Read before branching, because it decides whether the offline path starts the game and
        // whether Play is offered.
        bool haveGame = File.Exists(PlayElementalWarfare.GamePath);
        if (r.Kind == UpdateKind.Cancelled) { Close(); return; }

        if (r.Kind == UpdateKind.UpToDate || r.Kind == UpdateKind.Updated)
        {
            Bar.Style = ProgressBarStyle.Continuous; Bar.Value = 1000;
            Status.Text = "Starting...";
            Detail.Text = r.Kind == UpdateKind.Updated ? "Updated to version " + r.Version : "Version " + r.Version + " (up to date)";
            // The delay leaves the final status visible. Busy is already false, so the Close does
            // not reset Play.
            Later(500, delegate { Play = true; Close(); });
            return;
        }

        // When offline and no game is installed, this branch is skipped and the failure controls
        // are shown instead.
        if (r.Kind == UpdateKind.Offline && haveGame)
        {
            Bar.Style = ProgressBarStyle.Continuous; Bar.Value = 0;
            Status.Text = "Could not reach the update server. Starting the installed version...";
            Detail.Text = r.Message;
            Later(2500, delegate { Play = true; Close(); });
            return;
        }

        Bar.Style = ProgressBarStyle.Continuous; Bar.Value = 0;
        Status.Text = (r.Kind == UpdateKind.Offline ? "Could not reach the update server to download the game."
                     : "The update could not finish.") + (haveGame ? " Your installed version still works." : "");
        Detail.Text = r.Message;
        RetryButton.Visible = QuitButton.Visible = true;
        PlayButton.Visible = haveGame;           // a partial install would crash on start: never offer Play without the game
        // Unattended runs never wait for a click: after 1.5 s the window closes and plays only
        // when the game exists.
        if (PlayElementalWarfare.Unattended) Later(1500, delegate { Play = haveGame; Close(); });
    }

    void Later(int ms, MethodInvoker action)
    {
        // A WinForms timer ticks on the UI thread. It stops and disposes itself after one tick, so
        // the action runs once.
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += delegate { t.Stop(); t.Dispose(); action(); };
        t.Start();
    }

    void OnClosingForm(object sender, FormClosingEventArgs e)
    {
        // A close with no job running proceeds with Play as already set.
        if (!Busy) return;
        // While Updater reports that it is applying files, every close is refused until the run
        // ends.
        if (Applying) { e.Cancel = true; return; }
        // Otherwise the run is cancelled and the game is not started.
        Job.Cancel();
        Play = false;
    }
}

class UpdateResult
{
    public UpdateKind Kind;
    public string Message = "";
    public string Version = "";

    /// <summary>
    /// Version stays empty unless set after construction; Finish shows it for UpToDate and Updated.
    /// </summary>
    public UpdateResult(UpdateKind kind, string message) { Kind = kind; Message = message; }
}

/// <summary>
/// Plain data holder with public fields for one file entry: its path, size and Sha.
/// </summary>
class ManifestFile
{
    public string Path;
    public long Size;
    public string Sha;
}
