/*
 * Runs a Windows Forms patcher that, once shown, starts a background worker to fetch a
 * tab-separated manifest from a base URL, which an updater.cfg file in the executable's folder can
 * override. The worker first replaces and restarts the updater if its own hash differs. It then
 * checks each listed game file by existence, size and MD5, and downloads mismatches by content
 * hash into temporary files that are verified and then moved into place. A hidden cache file keyed
 * by lowercased relative path stores size, UTC last-write ticks and MD5, so unchanged files are
 * not hashed again. The worker reaches the UI only through Ui, which posts to the form thread, and
 * the volatile closing flag stops its loops when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelvaLia
{
    /// <summary>
    /// One manifest row: 'F' rows are verified by size and MD5, while 'N' rows only need to exist
    /// locally; Path is relative to the game folder and may use forward slashes.
    /// </summary>
    internal class Entry
    {
        public char Kind;
        public string Md5;
        public long Size;
        public string Path;
    }

    /// <summary>
    /// Cached hash for a file, reused only while both Size and Ticks (UTC last-write ticks) still
    /// equal the file's current values exactly.
    /// </summary>
    internal class CacheItem
    {
        public long Size;
        public long Ticks;
        public string Md5;
    }

    internal static class Program
    {
        /// <summary>
        /// Used unless updater.cfg supplies a url= line; it ends in a slash because "manifest.txt"
        /// and "files/&lt;md5&gt;" are appended directly.
        /// </summary>
        public const string DefaultBaseUrl = "http://203.0.113.10/test1/patch/";

        [STAThread]
        static void Main(string[] args)
        {
            // Allows up to eight concurrent HTTP connections per endpoint, and ORs TLS 1.2 into
            // the allowed protocols so existing ones stay enabled; a runtime that rejects the flag
            // is ignored.
            ServicePointManager.DefaultConnectionLimit = 8;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    internal class MainForm : Form
    {
        /// <summary>
        /// Name of the hash cache file, stored in the game folder and marked hidden on each save.
        /// </summary>
        private const string CacheName = ".uy2patch_t1";

        private readonly Label lblTitle, lblStatus, lblFile;
        private readonly ProgressBar bar;
        private readonly Button btnStart, btnRetry, btnExit;

        /// <summary>
        /// Folder holding this executable; the manifest paths, the config file, the cache and the
        /// launched game are all resolved under it.
        /// </summary>
        private readonly string gameDir;
        private readonly string selfPath;
        private string baseUrl = Program.DefaultBaseUrl;
        /// <summary>
        /// Default launch target, replaced by a manifest X line; IsGameRunning, Fail and StartGame
        /// all read it.
        /// </summary>
        private string launchExe = "Moscow2 Client.exe";
        /// <summary>
        /// Written on the UI thread by FormClosing and polled by the worker thread between files
        /// and between download reads.
        /// </summary>
        private volatile bool closing;

        public MainForm()
        {
            Text = "UYANIŞ2 TEST-1 Güncelleyici";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 190);
            BackColor = Color.FromArgb(24, 22, 20);
            ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 9f);
            selfPath = Application.ExecutablePath;
            gameDir = Path.GetDirectoryName(selfPath);
            try { Icon = Icon.ExtractAssociatedIcon(selfPath); } catch { }

            lblTitle = new Label();
            lblTitle.Text = "UYANIŞ2 TEST-1";
            lblTitle.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(255, 213, 0);
            lblTitle.SetBounds(16, 10, 488, 40);

            lblStatus = new Label();
            lblStatus.Text = "Hazırlanıyor...";
            lblStatus.SetBounds(16, 56, 488, 20);

            lblFile = new Label();
            lblFile.Text = "";
            lblFile.ForeColor = Color.DarkGray;
            lblFile.SetBounds(16, 78, 488, 20);

            bar = new ProgressBar();
            bar.SetBounds(16, 102, 488, 22);
            bar.Minimum = 0;
            // A 0–1000 range lets SetProgress show tenths of a percent.
            bar.Maximum = 1000;

            btnStart = new Button();
            btnStart.Text = "Oyunu Başlat";
            btnStart.Enabled = false;
            btnStart.SetBounds(16, 140, 150, 32);
            StyleButton(btnStart);
            btnStart.Click += delegate { StartGame(); };

            btnRetry = new Button();
            btnRetry.Text = "Tekrar Dene";
            btnRetry.Visible = false;
            btnRetry.SetBounds(176, 140, 120, 32);
            StyleButton(btnRetry);
            // Retry starts a fresh worker, which reloads the config, the manifest and the cache
            // from disk.
            btnRetry.Click += delegate { BeginUpdate(); };

            btnExit = new Button();
            btnExit.Text = "Çıkış";
            btnExit.SetBounds(404, 140, 100, 32);
            StyleButton(btnExit);
            btnExit.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lblTitle, lblStatus, lblFile, bar, btnStart, btnRetry, btnExit });

            // Set before the form is disposed, so Ui stops posting and the worker aborts at its
            // next check.
            FormClosing += delegate { closing = true; };

            // Waiting for Shown ensures the window handle exists before the worker calls
            // BeginInvoke.
            Shown += delegate { BeginUpdate(); };
        }

        private static void StyleButton(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(52, 46, 38);
            b.ForeColor = Color.Gainsboro;
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 100, 60);
        }

        // ---------- UI yardımcıları (işçi thread'inden çağrılır) ----------
        private void Ui(Action a)
        {
            // Posts with BeginInvoke so the worker never blocks on the UI thread; exceptions from
            // a form torn down between the check and the post are swallowed.
            if (closing || IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void SetStatus(string s) { Ui(delegate { lblStatus.Text = s; }); }
        private void SetFile(string s) { Ui(delegate { lblFile.Text = s; }); }
        private void SetProgress(double f)
        {
            // Clamps the fraction to the bar's range, for example 0.4567 gives 456, and 1.2 gives
            // 1000.
            int v = (int)Math.Max(0, Math.Min(1000, f * 1000));
            Ui(delegate { bar.Value = v; });
        }

        // ---------- akış ----------
        private void BeginUpdate()
        {
            btnRetry.Visible = false;
            btnStart.Enabled = false;
            // A background thread does not keep the process alive after the form closes.
            new Thread(Worker) { IsBackground = true }.Start();
        }

        private void Fail(string msg)
        {
            Ui(delegate
            {
                lblStatus.Text = msg;
                lblStatus.ForeColor = Color.FromArgb(255, 120, 100);
                btnRetry.Visible = true;
                // Start stays usable after a failure when the game executable exists, so an older
                // install can still be launched.
                btnStart.Enabled = File.Exists(Path.Combine(gameDir, launchExe));
            });
        }

        private void Done(string msg)
        {
            Ui(delegate
            {
                lblStatus.ForeColor = Color.FromArgb(140, 220, 120);
                lblStatus.Text = msg;
                lblFile.Text = "";
                bar.Value = bar.Maximum;
                btnStart.Enabled = true;
                btnStart.Focus();
            });
        }

        private void Worker()
        {
            try
            {
                // Resets the red colour left by an earlier Fail before a retry.
                Ui(delegate { lblStatus.ForeColor = Color.Gainsboro; });
                // Order matters: LoadConfig sets baseUrl before the manifest is fetched, and the
                // manifest may change launchExe before IsGameRunning reads it.
                CleanupOld();
                LoadConfig();
                SetStatus("Sunucuya bağlanılıyor...");

                List<Entry> manifest = DownloadManifest();

                // Oyun çalışıyorsa dosya güncellenemez
                if (IsGameRunning())
                {
                    Fail("Oyun açık. Güncelleme için lütfen oyunu kapatıp 'Tekrar Dene'ye basın.");
                    return;
                }

                string selfName = Path.GetFileName(selfPath);

                // Önce güncelleyicinin kendisini kontrol et
                Dictionary<string, CacheItem> cache = LoadCache();
                // The running updater is moved aside to ".old" rather than deleted, the new copy
                // is moved into its name, and the new process is started; CleanupOld removes
                // ".old" on the next run.
                foreach (Entry e in manifest)
                {
                    if (e.Kind != 'F') continue;
                    if (!string.Equals(e.Path, selfName, StringComparison.OrdinalIgnoreCase)) continue;
                    string md5 = HashOf(selfPath, e.Path, cache);
                    if (!string.Equals(md5, e.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        SetStatus("Güncelleyici güncelleniyor...");
                        string tmp = selfPath + ".uy2tmp";
                        DownloadTo(e, tmp, 0, 1);
                        string oldPath = selfPath + ".old";
                        if (File.Exists(oldPath)) File.Delete(oldPath);
                        File.Move(selfPath, oldPath);
                        File.Move(tmp, selfPath);
                        Process.Start(new ProcessStartInfo(selfPath) { WorkingDirectory = gameDir, UseShellExecute = true });
                        Ui(delegate { Close(); });
                        return;
                    }
                }

                // Değişen dosyaları bul
                SetStatus("Dosyalar kontrol ediliyor...");
                List<Entry> needed = new List<Entry>();
                long totalBytes = 0, doneBytes = 0;
                // totalBytes counts every entry, including the updater itself, so the self entry
                // also adds to doneBytes and the check phase reaches 100%.
                foreach (Entry e in manifest) totalBytes += e.Size;

                foreach (Entry e in manifest)
                {
                    if (closing) return;
                    if (string.Equals(e.Path, selfName, StringComparison.OrdinalIgnoreCase))
                    {
                        doneBytes += e.Size;
                        continue;
                    }
                    string full = FullPath(e.Path);
                    SetFile(e.Path);
                    bool ok;
                    // The cheapest test decides first: a missing file is needed, an 'N' file that
                    // exists passes, a size mismatch skips hashing, and only same-size files are
                    // hashed through the cache.
                    if (!File.Exists(full))
                    {
                        ok = false;
                    }
                    else if (e.Kind == 'N')
                    {
                        ok = true;
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(full);
                        if (fi.Length != e.Size)
                        {
                            ok = false;
                        }
                        else
                        {
                            ok = string.Equals(HashOf(full, e.Path, cache), e.Md5, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    if (!ok) needed.Add(e);
                    doneBytes += e.Size;
                    SetProgress(totalBytes > 0 ? (double)doneBytes / totalBytes : 1);
                }
                // Saving here keeps hashes computed during the check even if a later download
                // fails.
                SaveCache(cache);

                if (needed.Count == 0)
                {
                    Done("Oyun güncel. İyi oyunlar!");
                    return;
                }

                // İndir
                long needTotal = 0;
                // Download progress restarts against the needed bytes only; for example, with 30
                // MB and 10 MB files, finishing the first shows 0.75.
                foreach (Entry e in needed) needTotal += e.Size;
                long doneBefore = 0;
                int idx = 0;
                foreach (Entry e in needed)
                {
                    if (closing) return;
                    idx++;
                    SetStatus(string.Format("İndiriliyor: {0}/{1} dosya  ({2} / {3})",
                        idx, needed.Count, Human(doneBefore), Human(needTotal)));
                    SetFile(e.Path);

                    string full = FullPath(e.Path);
                    string dirPath = Path.GetDirectoryName(full);
                    if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
                    // The temporary file sits beside its target, so the final move stays in the
                    // same folder.
                    string tmp = full + ".uy2tmp";

                    DownloadTo(e, tmp, doneBefore, needTotal);

                    try
                    {
                        if (File.Exists(full))
                        {
                            // Attributes are reset before deleting, so a read-only old copy does
                            // not block the delete.
                            File.SetAttributes(full, FileAttributes.Normal);
                            File.Delete(full);
                        }
                        File.Move(tmp, full);
                    }
                    catch (IOException)
                    {
                        // A lock on the target is reported as an in-use file; the partial temp
                        // file is removed and the new exception reaches the generic catch below.
                        try { File.Delete(tmp); } catch { }
                        throw new Exception("Dosya kullanımda: " + e.Path + " (oyunu kapatın)");
                    }

                    // Records the new file's actual size and write time with the manifest MD5 that
                    // DownloadTo just verified, so the next check need not hash it again.
                    FileInfo fi = new FileInfo(full);
                    cache[e.Path.ToLowerInvariant()] = new CacheItem
                    {
                        Size = fi.Length,
                        Ticks = fi.LastWriteTimeUtc.Ticks,
                        Md5 = e.Md5.ToLowerInvariant()
                    };
                    doneBefore += e.Size;
                }

                SaveCache(cache);
                Done(string.Format("Güncelleme tamamlandı ({0} dosya). İyi oyunlar!", needed.Count));
            }
            catch (WebException we)
            {
                // WebException from the manifest fetch, or from a download's final attempt
                // (DownloadTo rethrows the original exception), lands here; other errors fall
                // through to the generic handler.
                Fail("Sunucuya bağlanılamadı: " + we.Message);
            }
            catch (Exception ex)
            {
                Fail("Hata: " + ex.Message);
            }
        }

        // manifest yolu -> oyun klasöründe tam yol (yol dışı kaçışı engeller)
        private string FullPath(string rel)
        {
            // GetFullPath resolves ".." segments, so "../x.dll" resolves outside gameDir and is
            // rejected.
            string full = Path.GetFullPath(Path.Combine(gameDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator prevents a sibling folder such as "Game2" from matching the
            // prefix "Game".
            string baseDir = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Geçersiz dosya yolu: " + rel);
            return full;
        }

        private void CleanupOld()
        {
            try
            {
                string oldPath = selfPath + ".old";
                // Any failure is ignored, for example while the previous instance is still
                // exiting.
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }
            catch { }
        }

        private void LoadConfig()
        {
            string cfg = Path.Combine(gameDir, "updater.cfg");
            if (!File.Exists(cfg)) return;
            // Only url= lines are read and the last one wins; a missing trailing slash is added.
            foreach (string raw in File.ReadAllLines(cfg))
            {
                string line = raw.Trim();
                if (line.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = line.Substring(4).Trim();
                    if (!baseUrl.EndsWith("/")) baseUrl += "/";
                }
            }
        }

        private bool IsGameRunning()
        {
            string exeName = Path.GetFileNameWithoutExtension(launchExe);
            // Matches by process name, then counts only processes whose executable sits directly
            // in gameDir, not in a subfolder.
            Process[] procs = Process.GetProcessesByName(exeName);
            try
            {
                foreach (Process p in procs)
                {
                    try
                    {
                        string fn = p.MainModule.FileName;
                        if (string.Equals(Path.GetDirectoryName(fn), gameDir, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; }
                }
            }
            finally { foreach (Process p in procs) p.Dispose(); }
            return false;
        }

        private List<Entry> DownloadManifest()
        {
            string text;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The no-cache header and the changing ticks query both stop intermediaries from
                // serving a stale manifest.
                text = wc.DownloadString(baseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks);
            }
            // Removing CR accepts both CRLF and LF files; the first line must carry the UY2PATCH
            // header.
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("UY2PATCH"))
                throw new Exception("Geçersiz manifest.");
            List<Entry> list = new List<Entry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                string[] parts = line.Split('\t');
                // Rows are tab-separated: "X<tab>exe" sets the launch target, and
                // "F|N<tab>md5<tab>size<tab>path" adds an entry; other or short rows are skipped,
                // while an unparsable size throws and fails the whole run.
                if (parts[0] == "X" && parts.Length >= 2) { launchExe = parts[1]; continue; }
                if (parts[0] != "F" && parts[0] != "N") continue;
                if (parts.Length < 4) continue;
                list.Add(new Entry
                {
                    Kind = parts[0][0],
                    Md5 = parts[1],
                    Size = long.Parse(parts[2]),
                    Path = parts[3]
                });
            }
            return list;
        }

        // Dosyayı geçici ada indirir, md5+boyut kontrolü yapar. 3 denemeye kadar.
        private void DownloadTo(Entry e, string tmp, long doneBefore, long total)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    // Files are addressed by their lowercase MD5, so identical content shares one
                    // server URL.
                    string url = baseUrl + "files/" + e.Md5.ToLowerInvariant();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    // Timeout covers getting the response (30 s), and ReadWriteTimeout covers each
                    // stream read (60 s).
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    using (MD5 md5 = MD5.Create())
                    {
                        byte[] buf = new byte[65536];
                        long got = 0;
                        int n;
                        int lastUi = Environment.TickCount;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (closing) throw new Exception("İptal edildi.");
                            fs.Write(buf, 0, n);
                            // Hashing each chunk as it is written avoids reading the file back to
                            // verify it.
                            md5.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            // Progress updates are throttled to roughly one every 100 ms, so the
                            // UI queue is not flooded.
                            if (Environment.TickCount - lastUi > 100)
                            {
                                lastUi = Environment.TickCount;
                                if (total > 0) SetProgress((double)(doneBefore + got) / total);
                            }
                        }
                        md5.TransformFinalBlock(buf, 0, 0);
                        string hash = Hex(md5.Hash);
                        // Both the byte count and the hash must match the manifest entry, or this
                        // attempt counts as failed.
                        if (got != e.Size || !string.Equals(hash, e.Md5, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("İndirilen dosya bozuk: " + e.Path);
                    }
                    return; // başarılı
                }
                catch (Exception)
                {
                    // Any failure deletes the partial file; up to three attempts run, waiting 1.5
                    // s and then 3 s, while closing rethrows at once.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    if (closing || attempt >= 3) throw;
                    Thread.Sleep(1500 * attempt);
                    attempt++;
                }
            }
        }

        private Dictionary<string, CacheItem> LoadCache()
        {
            Dictionary<string, CacheItem> dict = new Dictionary<string, CacheItem>();
            string p = Path.Combine(gameDir, CacheName);
            if (!File.Exists(p)) return dict;
            try
            {
                // Lines have the form "key<tab>size<tab>ticks<tab>md5"; short lines are skipped
                // and duplicate keys keep the last value.
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length < 4) continue;
                    dict[parts[0]] = new CacheItem
                    {
                        Size = long.Parse(parts[1]),
                        Ticks = long.Parse(parts[2]),
                        Md5 = parts[3]
                    };
                }
            }
            catch { dict.Clear(); }
            return dict;
        }

        private void SaveCache(Dictionary<string, CacheItem> dict)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, CacheItem> kv in dict)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
                      .Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Md5).Append('\n');
                string p = Path.Combine(gameDir, CacheName);
                // Written as UTF-8 without a BOM; a failed save only means files are hashed again
                // next time.
                File.WriteAllText(p, sb.ToString(), new UTF8Encoding(false));
                File.SetAttributes(p, FileAttributes.Hidden);
            }
            catch { }
        }

        // boyut+son yazma zamanı cache ile eşleşirse tekrar hash alma
        private static string HashOf(string full, string rel, Dictionary<string, CacheItem> cache)
        {
            FileInfo fi = new FileInfo(full);
            string key = rel.ToLowerInvariant();
            CacheItem ci;
            // A cache hit needs the key plus an exact size and UTC-ticks match; any edit that
            // changes either forces a full hash.
            if (cache.TryGetValue(key, out ci) && ci.Size == fi.Length && ci.Ticks == fi.LastWriteTimeUtc.Ticks)
                return ci.Md5;
            string md5;
            // ReadWrite sharing lets the file be hashed while another process holds it open for
            // writing.
            using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            using (MD5 m = MD5.Create())
                md5 = Hex(m.ComputeHash(fs));
            // Updates the caller's dictionary in place; Worker persists it later with SaveCache.
            cache[key] = new CacheItem { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Md5 = md5 };
            return md5;
        }

        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Lowercase, two digits per byte: a 16-byte MD5 becomes 32 characters, compared
            // case-insensitively against the manifest.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private static string Human(long n)
        {
            // Uses 1024-based units and the current culture's number format; for example,
            // 1,572,864 gives "1.5 MB", and anything under 1 MB is shown as whole KB.
            if (n >= 1024L * 1024 * 1024) return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (n >= 1024L * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (n / 1024.0).ToString("0") + " KB";
        }

        private void StartGame()
        {
            // Start errors are shown in a message box instead of being thrown; the updater closes
            // only after the game starts.
            string exe = Path.Combine(gameDir, launchExe);
            if (!File.Exists(exe))
            {
                MessageBox.Show("Oyun dosyası bulunamadı: " + launchExe, Text);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = gameDir, UseShellExecute = true });
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Oyun başlatılamadı: " + ex.Message, Text);
            }
        }
    }
}
