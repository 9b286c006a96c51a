/*
 * Keeps a game folder identical to a server manifest and reports progress through callbacks. Run
 * fetches the manifest and hands it to Update, which compares local files by size and SHA-256,
 * downloads missing or changed ones into a staging folder through Fetch, then calls Apply to move
 * them into place. The in-memory hash cache is filled by LoadCache at the start of Update, grows
 * as files are hashed or downloaded, and is saved in Run's finally block on every exit path after
 * that (a run that ends before Update leaves hashes.txt as it was). Apply writes a marker file
 * before moving anything, so Cleanup at start-up can tell that an install was cut off and restore
 * the backed-up originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Downloads the game files listed in manifest.json from the update server
// and keeps the game folder identical to that list:
//   * already-present files are verified by SHA-256 (cached per size+time);
//   * downloads resume where they stopped and are verified before use;
//   * files that are no longer in the list are removed;
//   * the new files are only installed once every download has verified.
internal enum UpdateKind { UpToDate, Updated, Offline, Failed, Cancelled }

/// <summary>
/// One instance drives one update run; Cancel may be called from another thread while Run is
/// working.
/// </summary>
internal class Updater
{
    /// <summary>
    /// Download attempts per file; between attempts the wait doubles from 1 s, so five waits add up
    /// to 31 s.
    /// </summary>
    private const int Attempts = 6;
    private readonly string Root;       // game folder, ends with a backslash
    private readonly string BaseUrl;    // "https://host/elemental_warfare/", ends with a slash
    private readonly Action<string, double, string> Progress; // status line, 0..1 (<0 = busy), detail
    private readonly Action<bool> SetApplying;                // true while moving files into place
    /// <summary>
    /// Volatile so that a Cancel call made from another thread is seen by the hashing and download
    /// loops, which check it once per buffer.
    /// </summary>
    private volatile bool Cancelled;
    /// <summary>
    /// Keys have the form rel|size|utcTicks and are compared without case, matching how Windows
    /// treats paths; a file rewritten with a new size or write time gets a new key and is hashed
    /// again.
    /// </summary>
    private Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key -> sha
    private bool CacheLoaded; // set by LoadCache; until then SaveCache leaves hashes.txt alone
    /// <summary>
    /// Only Report reads and writes this, to keep non-forced updates at least 100 ms apart.
    /// </summary>
    private DateTime LastReport = DateTime.MinValue;

    public Updater(string root, string baseUrl, Action<string, double, string> progress, Action<bool> setApplying)
    {
        // Trimming and re-adding gives exactly one trailing backslash, which StaleFiles and Fetch
        // rely on when they cut Root.Length characters off a full path.
        Root = root.TrimEnd('\\') + "\\";
        BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        Progress = progress;
        SetApplying = setApplying;
    }

    public void Cancel() { Cancelled = true; }

    /// <summary>
    /// Creates the folder on every call, so callers can write into it straight away.
    /// </summary>
    public static string DataDir(string root) { var d = Path.Combine(root, "_launcher"); Directory.CreateDirectory(d); return d; }
    public static void Log(string root, string line)
    {
        // Any failure to log is swallowed so logging can never stop an update.
        try { File.AppendAllText(Path.Combine(DataDir(root), "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + "\r\n"); }
        catch (Exception) { }
    }
    private void Log(string line) { Log(Root, line); }

    // Where the manifest is served from: UpdateUrl in launcher.ini next to the
    // launcher, with spaces allowed around the "=".
    public static string ReadUpdateUrl(string root)
    {
        string ini = Path.Combine(root, "launcher.ini");
        if (!File.Exists(ini)) return null;
        foreach (string raw in File.ReadAllLines(ini))
        {
            string line = raw.Trim();
            // Lines starting with ';' or '#' are treated as comments.
            if (line.StartsWith(";") || line.StartsWith("#")) continue;
            int eq = line.IndexOf('=');
            // eq > 0 skips lines that start with '='; the key match ignores case and surrounding
            // spaces, and the first matching line wins.
            if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), "UpdateUrl", StringComparison.OrdinalIgnoreCase))
            {
                // Surrounding double quotes are stripped; an empty value counts as unset and gives
                // null.
                string v = line.Substring(eq + 1).Trim().Trim('"');
                return v.Length > 0 ? v : null;
            }
        }
        return null;
    }

    // Startup housekeeping: the previous self-update's renamed launcher, and putting
    // the old files back if an update was cut off while they were being installed.
    public static void Cleanup(string root)
    {
        // The renamed launcher left by Apply's self-update is deleted here; if it is still locked,
        // deletion is tried again on the next start.
        try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); }
        catch (Exception) { }

        string data = DataDir(root);
        string marker = Path.Combine(data, "applying.txt");
        // Without the marker the last install either finished or was rolled back, so nothing is
        // restored.
        if (!File.Exists(marker)) return;
        Log(root, "An update was cut off while being installed: restoring the previous files.");
        string backup = Path.Combine(data, "backup");
        if (Directory.Exists(backup))
        {
            foreach (string f in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
            {
                // Rebuilds the path relative to the game folder, e.g. backup\Engine\a.dll becomes
                // Engine\a.dll, because MoveToBackup mirrors that layout.
                string rel = f.Substring(backup.Length + 1);
                string dest = Path.Combine(root, rel);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // File.Move fails when the target exists, so the newer copy is deleted first.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(f, dest);
                }
                catch (Exception e) { Log(root, "  could not restore " + dest + ": " + e.Message); }
            }
        }
        // The marker goes even if some files could not be restored, so restoring is tried only
        // once; failures are left in the log.
        try { File.Delete(marker); }
        catch (Exception) { }
    }

    // ---- hash cache: sha \t size \t mtime \t rel, keyed by rel|size|mtime ----

    private void LoadCache()
    {
        CacheLoaded = true;
        string f = Path.Combine(DataDir(Root), "hashes.txt");
        if (!File.Exists(f)) return;
        foreach (string line in File.ReadAllLines(f))
        {
            string[] p = line.Split('\t');
            // Stored order is sha, size, mtime, rel, rebuilt into the rel|size|mtime key; lines
            // without exactly four fields are ignored.
            if (p.Length == 4) Cache[p[3] + "|" + p[1] + "|" + p[2]] = p[0];
        }
    }
    private void SaveCache()
    {
        if (!CacheLoaded) return;
        var sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kv in Cache)
        {
            string[] p = kv.Key.Split('|');
            // Skips keys that do not split into three parts.
            if (p.Length != 3) continue;
            string f = Path.Combine(Root, p[0]);
            if (!File.Exists(f)) continue; // file gone since it was hashed
            var fi = new FileInfo(f);
            // Only hashes that still describe the file on disk are written back, so the file drops
            // entries for changed or deleted files.
            if (fi.Length.ToString() != p[1] || fi.LastWriteTimeUtc.Ticks.ToString() != p[2]) continue; // stale
            sb.Append(kv.Value).Append('\t').Append(p[1]).Append('\t').Append(p[2]).Append('\t').Append(p[0]).Append("\r\n");
        }
        try { File.WriteAllText(Path.Combine(DataDir(Root), "hashes.txt"), sb.ToString()); }
        catch (Exception) { }
    }
    /// <summary>
    /// Example: a 1024-byte file Engine\a.pak gives "Engine\a.pak|1024|" followed by its UTC write
    /// time in ticks.
    /// </summary>
    private static string CacheKey(string rel, FileInfo fi) { return rel + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks; }

    private static string Hex(byte[] h)
    {
        var sb = new StringBuilder(64);
        foreach (byte b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // SHA-256 of a file under the game folder; the bytes read are reported to onBytes for the progress bar.
    private string HashCached(string rel, Action<long> onBytes)
    {
        // rel may also point into the staging folder, as Fetch does with its staged files.
        var fi = new FileInfo(Path.Combine(Root, rel));
        string key = CacheKey(rel, fi);
        string sha;
        // A cache hit returns without reading and without calling onBytes, which is why Update
        // counts only uncached files in its total.
        if (Cache.TryGetValue(key, out sha)) return sha;
        using (var sha256 = new SHA256Cng())
        using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            var buf = new byte[1 << 20];
            int r;
            while ((r = fs.Read(buf, 0, buf.Length)) > 0)
            {
                // Cancellation is checked once per 1 MiB block, so a long hash stops quickly.
                if (Cancelled) throw new OperationCanceledException();
                sha256.TransformBlock(buf, 0, r, null, 0);
                if (onBytes != null) onBytes(r);
            }
            // Finishing with an empty final block completes the hash so that Hash can be read.
            sha256.TransformFinalBlock(buf, 0, 0);
            sha = Hex(sha256.Hash);
        }
        // Stored under the size and time read before hashing.
        Cache[key] = sha;
        return sha;
    }

    private void Report(string status, double fraction, string detail, bool force)
    {
        // Non-forced calls within 100 ms of the last report are dropped; forced calls are used for
        // phase changes that must always show.
        if (!force && (DateTime.UtcNow - LastReport).TotalMilliseconds < 100) return;
        LastReport = DateTime.UtcNow;
        Progress(status, fraction, detail);
    }

    public static string Size(double bytes)
    {
        // Thresholds are decimal but divisors binary: 1.5e9 bytes shows as "1.4 GB", 5e6 bytes as
        // "5 MB", 500 bytes as "0 KB".
        if (bytes >= 1e9) return (bytes / 1073741824.0).ToString("0.0") + " GB";
        if (bytes >= 1e6) return (bytes / 1048576.0).ToString("0") + " MB";
        return Math.Max(0, bytes / 1024.0).ToString("0") + " KB";
    }

    /// <summary>
    /// Every outcome, including errors and cancellation, comes back as an UpdateResult rather than
    /// an exception.
    /// </summary>
    public UpdateResult Run()
    {
        try
        {
            // If the combined protocol value is rejected, only TLS 1.2 is added.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (Exception) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            ServicePointManager.DefaultConnectionLimit = 8;

            Report("Checking for updates...", -1, "", true);
            Log("Checking " + BaseUrl + "manifest.json");
            string version;
            List<ManifestFile> files;
            // The tick count makes every manifest URL unique so no cache can return an old copy.
            // Only network and IO errors count as offline; a malformed manifest falls through to
            // Failed.
            try { files = ReadManifest(Download(BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks), out version); }
            catch (WebException e) { Log("Offline: " + e.Message); return new UpdateResult(UpdateKind.Offline, e.Message); }
            catch (IOException e) { Log("Offline: " + e.Message); return new UpdateResult(UpdateKind.Offline, e.Message); }

            // Errors thrown inside Update, including the disk-space check, are caught by the outer
            // handlers.
            var r = Update(files, version);
            r.Version = version;
            return r;
        }
        catch (OperationCanceledException) { Log("Cancelled; the download so far is kept for next time."); return new UpdateResult(UpdateKind.Cancelled, ""); }
        catch (Exception e) { Log("FAILED: " + e); return new UpdateResult(UpdateKind.Failed, e.Message); }
        finally { SaveCache(); }
    }

    // A request for the server that bypasses caches and, given a start offset,
    // asks for the rest of the file only.
    private HttpWebRequest Request(string url, long from)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // 20 s to get a response, then 30 s allowed for each read of the body.
        req.Timeout = 20000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "ElementalWarfareLauncher/1";
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        // AddRange(from) asks for the bytes from that offset to the end; servers may ignore it,
        // which Fetch checks.
        if (from > 0) req.AddRange(from);
        return req;
    }

    private string Download(string url)
    {
        var req = Request(url, 0);
        // Only the manifest request sends this header, on top of the no-cache policy.
        req.Headers["Cache-Control"] = "no-cache";
        using (WebResponse resp = req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    private List<ManifestFile> ReadManifest(string json, out string version)
    {
        // Raises the serializer's default length limit so a large manifest still parses.
        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var root = (Dictionary<string, object>)ser.DeserializeObject(json);
        version = Convert.ToString(root["version"]);
        var list = new List<ManifestFile>();
        foreach (object o in (object[])root["files"])
        {
            var d = (Dictionary<string, object>)o;
            var f = new ManifestFile { Path = Convert.ToString(d["path"]), Size = Convert.ToInt64(d["size"]), Sha = Convert.ToString(d["sha256"]).ToLowerInvariant() };
            string rel = f.Path.Replace('/', '\\');
            // Rejects paths that could leave the game folder or overwrite the launcher's own data
            // or ini, and hashes that are not 64 characters; e.g. "../x" becomes "..\x" and is
            // refused. One bad entry aborts the whole manifest.
            if (rel.Length == 0 || rel.Contains("..") || rel.Contains(":") || rel.StartsWith("\\") || rel.StartsWith("_launcher\\", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rel, "launcher.ini", StringComparison.OrdinalIgnoreCase) || f.Sha.Length != 64)
                throw new InvalidDataException("manifest.json has a bad entry: " + f.Path);
            list.Add(f);
        }
        // An empty list is refused, since it would otherwise mark every game file stale and remove
        // it.
        if (list.Count == 0) throw new InvalidDataException("manifest.json lists no files");
        return list;
    }

    /// <summary>
    /// Manifest paths use '/', local paths '\'.
    /// </summary>
    private static string Local(ManifestFile f) { return f.Path.Replace('/', '\\'); }

    private string FileUrl(ManifestFile f)
    {
        string[] parts = f.Path.Split('/');
        // Each segment is escaped on its own so the slashes stay separators: "Engine/my file.pak"
        // becomes files/Engine/my%20file.pak.
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return BaseUrl + "files/" + string.Join("/", parts);
    }

    private UpdateResult Update(List<ManifestFile> files, string version)
    {
        // Hashes loaded here are saved again by Run's finally block.
        LoadCache();
        string self = Path.GetFileName(Application.ExecutablePath);

        // Pass 1: work out which files are missing or changed (hashing only the
        // ones with the right size that were never hashed) - this is also
        // what the size shown before the download is based on.
        var toHash = 0L; var hashed = 0L;
        foreach (ManifestFile f in files)
        {
            var fi = new FileInfo(Path.Combine(Root, Local(f)));
            // Sums only files that pass the size check but have no cached hash, the same bytes
            // onHash will report, so the bar reaches 100%.
            if (fi.Exists && fi.Length == f.Size && !Cache.ContainsKey(CacheKey(Local(f), fi))) toHash += f.Size;
        }
        var need = new List<ManifestFile>();
        Action<long> onHash = delegate(long n) { hashed += n; Report("Checking game files... " + Size(hashed) + " of " + Size(toHash), toHash > 0 ? (double)hashed / toHash : 0, "Only done once; later starts are instant.", false); };
        foreach (ManifestFile f in files)
        {
            var fi = new FileInfo(Path.Combine(Root, Local(f)));
            // Missing files or files of the wrong size are marked as needed without being hashed.
            bool ok = fi.Exists && fi.Length == f.Size && HashCached(Local(f), onHash) == f.Sha;
            if (!ok) need.Add(f);
        }
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ManifestFile f in files) listed.Add(Local(f));
        // Stale files are looked for only in the two game folders.
        List<string> stale = StaleFiles(listed);

        if (need.Count == 0 && stale.Count == 0)
        {
            // The version file is written even when nothing changed.
            WriteVersion(version);
            Log("Up to date (version " + version + ", " + files.Count + " files).");
            return new UpdateResult(UpdateKind.UpToDate, "");
        }

        long total = 0;
        foreach (ManifestFile f in need) total += f.Size;
        Log("Update to " + version + ": " + need.Count + " files, " + Size(total) + " to download, " + stale.Count + " to remove.");
        foreach (ManifestFile f in need) Log("  need " + f.Path + " (" + f.Size + ")");
        long todo = 0;
        // A complete staged file or a partial one counts as already fetched: a 100 MB file with 40
        // MB in its .part adds 60 MB.
        foreach (ManifestFile f in need) { string staged = Staged(f); long have = File.Exists(staged) ? new FileInfo(staged).Length : (File.Exists(staged + ".part") ? new FileInfo(staged + ".part").Length : 0); todo += Math.Max(0, f.Size - have); }
        var drive = new DriveInfo(Path.GetPathRoot(Root));
        // Demands 200 MiB beyond the remaining download as a margin.
        if (drive.AvailableFreeSpace < todo + (200L << 20)) throw new IOException("Not enough disk space: the update needs " + Size(todo + (200L << 20)) + ", " + Size(drive.AvailableFreeSpace) + " is free on " + Path.GetPathRoot(Root));

        // Pass 2: download (resuming, verifying each file) while the old game files stay untouched.
        long done = 0;
        long doneBase = 0;
        var start = DateTime.UtcNow; long startDone = -1;
        // onBytes receives the bytes of the current file so far; doneBase holds the total of
        // earlier files.
        Action<long> onBytes = delegate(long fileBytes)
        {
            done = doneBase + fileBytes;
            // Timing starts at the first callback, which already includes resumed bytes, so the
            // speed counts only bytes fetched in this run.
            if (startDone < 0) { startDone = done; start = DateTime.UtcNow; }
            double secs = (DateTime.UtcNow - start).TotalSeconds;
            // No speed or ETA is shown during the first second.
            double bps = secs > 1 ? (done - startDone) / secs : 0;
            string eta = bps > 0 ? Size(bps) + "/s, about " + Eta((total - done) / bps) + " left" : "";
            Report("Updating " + Size(done) + " of " + Size(total), total > 0 ? (double)done / total : 1, eta, false);
        };
        foreach (ManifestFile f in need)
        {
            doneBase = done;
            Fetch(f, onBytes);
            // Sets done to the full size even when Fetch reused a staged file, so later files
            // start from the right base.
            done = doneBase + f.Size;
        }

        Report("Installing update...", -1, "", true);
        // Apply throws on failure, so the new version is recorded only after a complete install.
        Apply(need, stale, self);
        WriteVersion(version);
        Log("Updated to version " + version + ".");
        return new UpdateResult(UpdateKind.Updated, "");
    }

    private static string Eta(double secs)
    {
        // 30 s shows "30 s", 0.4 s "1 s", 90 s rounds up to "2 min", 5400 s gives "1.5 h".
        if (secs < 60) return Math.Max(1, (int)secs) + " s";
        if (secs < 3600) return (int)Math.Ceiling(secs / 60) + " min";
        return (secs / 3600).ToString("0.0") + " h";
    }

    /// <summary>
    /// A failure to write the version is ignored.
    /// </summary>
    private void WriteVersion(string v) { try { File.WriteAllText(Path.Combine(DataDir(Root), "installed_version.txt"), v); } catch (Exception) { } }

    // Where a downloaded file waits until everything has verified.
    private string Staged(ManifestFile f) { return Path.Combine(DataDir(Root), "download\\" + Local(f)); }

    // Files in the game folders that aren't in the manifest (other than saves and screenshots).
    // Only the game folders are scanned.
    private List<string> StaleFiles(HashSet<string> listed)
    {
        var stale = new List<string>();
        foreach (string top in new[] { "ElementalWarfare", "Engine" })
        {
            string d = Path.Combine(Root, top);
            if (!Directory.Exists(d)) continue;
            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            {
                // Root ends in a backslash, so rel has no leading one; '/' (as Mono returns it)
                // becomes '\\', the form stored in listed.
                string rel = f.Substring(Root.Length).Replace('/', '\\');
                if (listed.Contains(rel)) continue;
                // Wrapping in backslashes matches a "saved" folder at any depth but not names that
                // only contain the word: Engine\Saved\x becomes \engine\saved\x\ and is kept.
                if (("\\" + rel.ToLowerInvariant() + "\\").Contains("\\saved\\")) continue; // saves / screenshots / crash dumps
                stale.Add(rel);
            }
        }
        return stale;
    }

    // Downloads f into the staging folder (as '.part', resuming or restarting
    // as needed), verifies size and hash, and calls onBytes as bytes are written.
    // Retries a few times on network errors.
    private void Fetch(ManifestFile f, Action<long> onBytes)
    {
        // The staged path mirrors the game path under _launcher\download.
        string staged = Staged(f), part = staged + ".part";
        // Relative to Root so HashCached and the cache can handle staged files too.
        string rel = staged.Substring(Root.Length);
        Directory.CreateDirectory(Path.GetDirectoryName(staged));
        if (File.Exists(staged))
        {
            // An already complete staged file that verifies is reported as done without any
            // network use; one that fails is deleted.
            if (new FileInfo(staged).Length == f.Size && HashCached(rel, null) == f.Sha) { onBytes(f.Size); return; }
            File.Delete(staged);
        }
        string lastError = "";
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            if (Cancelled) throw new OperationCanceledException();
            try
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A partial file longer than expected cannot be resumed, so it starts over.
                if (have > f.Size) { File.Delete(part); have = 0; }
                using (var sha = new SHA256Cng())
                using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1 << 20))
                {
                    var buf = new byte[1 << 20];
                    long got = 0;
                    // No request is made when the partial file is already full size; it is only
                    // re-hashed below.
                    using (var resp = have < f.Size ? (HttpWebResponse)Request(FileUrl(f), have).GetResponse() : null)
                    {
                        // A 200 reply carries the whole file, so writing restarts at zero.
                        if (have > 0 && resp != null && resp.StatusCode != HttpStatusCode.PartialContent) have = 0; // server ignored the Range
                        if (have > 0 && resp != null) Log("  resuming " + f.Path + " at " + have);
                        // Truncating to have drops any unusable partial data, and the kept bytes
                        // are re-read to rebuild the hash, since hash state is not saved between
                        // runs.
                        fs.SetLength(have);
                        fs.Position = 0;
                        while (got < have)
                        {
                            int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, have - got));
                            if (r <= 0) break;
                            sha.TransformBlock(buf, 0, r, null, 0);
                            got += r;
                        }
                        // Reports the resumed bytes at once so the bar jumps to them.
                        onBytes(got);
                        if (resp != null)
                        {
                            using (Stream s = resp.GetResponseStream())
                            {
                                int r;
                                while ((r = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    if (Cancelled) throw new OperationCanceledException();
                                    // Stops a body that would make the file longer than listed.
                                    if (got + r > f.Size) throw new InvalidDataException("the server sent more than " + f.Size + " bytes");
                                    fs.Write(buf, 0, r);
                                    sha.TransformBlock(buf, 0, r, null, 0);
                                    got += r;
                                    onBytes(got);
                                }
                            }
                        }
                    }
                    // A short body raises IOException; the partial file is kept, so the next
                    // attempt resumes.
                    if (got < f.Size) throw new IOException("the connection ended early (" + got + " of " + f.Size + " bytes)");
                    sha.TransformFinalBlock(buf, 0, 0);
                    // On a mismatch the partial file is deleted so the retry starts from zero.
                    if (Hex(sha.Hash) != f.Sha)
                    {
                        fs.Close();
                        File.Delete(part);
                        throw new InvalidDataException("the downloaded file did not match its checksum");
                    }
                }
                // Renamed only after the hash matched, so a staged file without the .part suffix
                // has passed the check.
                File.Move(part, staged);
                // Caching the staged file's hash makes the check at the top of Fetch a cache hit
                // on a later run.
                Cache[CacheKey(rel, new FileInfo(staged))] = f.Sha;
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                lastError = e.Message;
                // An HTTP status is only available for web errors with a response; everything else
                // gets 0.
                var web = e as WebException; var response = web != null ? web.Response as HttpWebResponse : null;
                int code = response != null ? (int)response.StatusCode : 0;
                if (response != null) response.Close(); // frees its connection for the next request
                Log("  attempt " + attempt + " for " + f.Path + " failed: " + e.Message);
                // 416 means the range no longer fits the file, so the partial file is dropped.
                if (code == 416) { try { File.Delete(part); } catch (Exception) { } } // bad range: start again next time
                // A 404 gets one retry, then the loop ends.
                if (code == 404 && attempt >= 2) break; // not retryable, no point waiting
                // A full disk ends the update at once instead of using up the retries.
                if (e is IOException && !(e is FileNotFoundException) && IsDiskFull((IOException)e)) throw new IOException("The disk is full. Free some space and try again.");
                // Waits 1, 2, 4, 8 and 16 s after attempts 1 to 5; the last attempt does not wait.
                if (attempt < Attempts) System.Threading.Thread.Sleep(Math.Min(16000, 1000 << (attempt - 1)));
            }
        }
        // Reached after all attempts or a 404 break; the .part file is kept for the next run.
        throw new IOException("Could not download " + f.Path + " (" + lastError + "). Check your internet connection and try again; the download resumes where it stopped.");
    }

    /// <summary>
    /// The low 16 bits of the HRESULT hold the Win32 error code compared here.
    /// </summary>
    private static bool IsDiskFull(IOException e) { int code = Marshal.GetHRForException(e) & 0xFFFF; return code == 112 /* ERROR_DISK_FULL */ || code == 39 /* ERROR_HANDLE_DISK_FULL */; }

    // Moves the new files into the game folders, putting the old files (including
    // extra files that left the list) into _launcher\backup first. All-or-nothing:
    // any failure puts the old files back and raises an error.
    private void Apply(List<ManifestFile> need, List<string> stale, string selfRel)
    {
        string data = DataDir(Root), backup = Path.Combine(data, "backup"), marker = Path.Combine(data, "applying.txt");
        // Clearing the old backup ensures it holds only this run's originals, which is what
        // rollback and Cleanup restore.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        var moved = new List<string>(); // rels whose old copy is in backup
        var done = new List<ManifestFile>(); // files verified into place (rollback restores their staged copy)
        ManifestFile selfFile = null;

        SetApplying(true);
        // The marker is written before any file moves, so an interrupted install is found by
        // Cleanup at the next start.
        File.WriteAllText(marker, "Installing an update; if this file is still here at start-up the old files are restored.");
        try
        {
            foreach (ManifestFile f in need)
            {
                // The running launcher is skipped here; it can only be swapped by renaming, which
                // happens after the install succeeds.
                if (string.Equals(Local(f), selfRel, StringComparison.OrdinalIgnoreCase)) { selfFile = f; continue; }
                string dest = Path.Combine(Root, Local(f));
                // Only files that existed are recorded, so rollback never restores something that
                // was not there.
                if (File.Exists(dest)) { MoveToBackup(Local(f), backup); moved.Add(Local(f)); }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Move(Staged(f), dest);
                done.Add(f);
                // Re-caches the hash under the game path, so the next start needs no hashing.
                Cache[CacheKey(Local(f), new FileInfo(dest))] = f.Sha;
            }
            foreach (string rel in stale) { MoveToBackup(rel, backup); moved.Add(rel); Log("  removed " + rel); }
        }
        catch (Exception e)
        {
            Log("Install failed (" + e.Message + "): putting the old files back.");
            // New files go back to staging first, freeing their paths and sparing a second
            // download; then the originals, including stale files, return from backup.
            foreach (ManifestFile f in done)
            {
                try { File.Move(Path.Combine(Root, Local(f)), Staged(f)); } catch (Exception) { }
            }
            foreach (string rel in moved)
            {
                try { File.Move(Path.Combine(backup, rel), Path.Combine(Root, rel)); } catch (Exception ex) { Log("  could not restore " + rel + ": " + ex.Message); }
            }
            // The marker is removed once the old files are back so Cleanup does not restore them
            // again.
            File.Delete(marker);
            SetApplying(false);
            throw new IOException("Could not install the update (" + e.Message + "). Close the game if it is open and try again.");
        }

        // The marker is removed before the backup is deleted, so Cleanup never sees a marker
        // without its backup.
        File.Delete(marker);
        try { Directory.Delete(backup, true); } catch (Exception) { }
        // Removes folders left empty by stale files and by moves into the backup.
        RemoveEmptyDirs(Path.Combine(Root, "ElementalWarfare"));
        RemoveEmptyDirs(Path.Combine(Root, "Engine"));

        // The launcher itself: swap in the downloaded exe (the old one is
        // renamed so it still works; it is removed on the next start).
        if (selfFile != null)
        {
            // The running exe can be renamed but not overwritten, so it moves to .old and the
            // staged copy takes its name.
            string exe = Application.ExecutablePath, old = exe + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                File.Move(Staged(selfFile), exe);
                Log("  launcher updated (used from the next start)");
            }
            catch (Exception e)
            {
                Log("  launcher self-update failed: " + e.Message);
                // If the new exe could not be moved in, the old one is renamed back so a launcher
                // stays in place.
                if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe);
            }
        }
        // Also reached when the self-update failed; the game files are installed by then.
        SetApplying(false);
    }

    private void MoveToBackup(string rel, string backup)
    {
        // Mirrors the relative path under backup so rollback and Cleanup can map it back.
        string dest = Path.Combine(backup, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        File.Move(Path.Combine(Root, rel), dest);
    }

    private static void RemoveEmptyDirs(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Children are handled first, so a folder containing only empty folders is removed as
        // well.
        foreach (string d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
        try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch (Exception) { }
    }
}
