/*
 * Runs the update launcher window: it restores a saved install folder, downloads a JSON manifest,
 * compares each listed file with disk by size, cached hash or SHA-256, and downloads the files
 * that differ, in parallel and with resume. Downloads run through HardSyncAsync, which is reached
 * from MainWindow_Loaded when a client executable already exists, or from BrowseButton_Click after
 * a folder is picked; Play stays disabled until a sync path enables it. Every network call shares
 * _http and the _cts token, and _parallelLimiter caps concurrent file downloads. News and gallery
 * load independently at construction, while assistant choice and desktop shortcut edits rewrite
 * settings.json and the .lnk file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;       // FolderBrowserDialog
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// alias -> žádné kolize
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace BravaNex
{
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Relative to the install root; used to decide whether an install exists, as the shortcut
        /// target, and as the process launched by Play.
        /// </summary>
        private const string ClientExeRel = @"ClassicUO\GalnevoUO.exe";
        /// <summary>
        /// A relative file name, so it resolves against the process's current working directory; it
        /// holds the install folder as plain text.
        /// </summary>
        private const string ConfigFile = "installpath.txt";

        /// <summary>
        /// Manifest and gallery URLs are built from this base with BuildAnyUrl; per-file download
        /// URLs also insert UpdateFolder between base and relative path.
        /// </summary>
        private const string BaseUrl = "https://updates.example";
        private const string UpdateFolder = "UOclient";
        private const string RemoteManifestPath = UpdateFolder + "/manifest.json";
        private const string GalleryJsonPath = "launcher/gallery.json";

        // HTTP
        private readonly HttpClient _http;
        /// <summary>
        /// One token for every HTTP request, retry delay and semaphore wait; Dispose cancels it, so
        /// closing the window aborts work still in flight.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Allows at most four concurrent file downloads; each DownloadAll* loop acquires a slot
        /// before scheduling a task and the task releases it in finally.
        /// </summary>
        private readonly SemaphoreSlim _parallelLimiter = new SemaphoreSlim(4);

        // solid-update
        private const bool DIRECT_TO_TARGET = true;
        /// <summary>
        /// Extensions whose files are always hash-checked during the disk scan; compared against a
        /// lowercased extension, so ".DLL" also counts.
        /// </summary>
        private static readonly string[] StrictExt =
        { ".exe", ".dll", ".uop", ".mul", ".idx", ".def", ".dat" };
        /// <summary>
        /// Passed to BuildCandidatesAgainstDisk; when true, files outside StrictExt whose size
        /// matches are accepted without hashing.
        /// </summary>
        private const bool FastMode = true;

        /// <summary>
        /// Empty until restored from ConfigFile or chosen in the folder dialog; several handlers
        /// return early while it is empty.
        /// </summary>
        private string _installPath = string.Empty;
        /// <summary>
        /// Filled on the dispatcher by LoadGalleryAsync; bindings reach it because the window may
        /// be its own DataContext.
        /// </summary>
        public ObservableCollection<string> GalleryUrls { get; } = new ObservableCollection<string>();
        private bool _hadLocalInstall;
        /// <summary>
        /// Makes Dispose idempotent, since Closing can call it and callers may call it again.
        /// </summary>
        private bool _disposed;

        public MainWindow()
        {
            InitializeComponent();

            // Only falls back to the window itself when the XAML did not set a DataContext, so
            // bindings such as GalleryUrls resolve.
            if (DataContext == null)
                DataContext = this;

            ServicePointManager.DefaultConnectionLimit = 64;

            // The handler transparently decompresses gzip/deflate bodies and follows redirects, so
            // download URLs may redirect to another location.
            var h = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true
            };

            // Requests are pinned to exactly HTTP/1.1; the 10-minute client timeout is an outer
            // bound, while manifest reads add their own shorter per-request limit.
            _http = new HttpClient(h)
            {
                Timeout = TimeSpan.FromMinutes(10),
                DefaultRequestVersion = HttpVersion.Version11,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
            };

            // Show launcher version label (if present)
            try { LauncherVersionText.Text = "v" + LauncherSelfUpdate.GetDisplayVersion(); } catch { }
            // The sync starts only once the window is loaded, because it updates controls and may
            // show dialogs owned by this window.
            Loaded += MainWindow_Loaded;
            Closing += (_, __) => Dispose();
            // News and gallery are started without awaiting; both catch their own exceptions, so a
            // failure there never reaches the constructor.
            _ = LoadNewsFromServerAsync();
            _ = LoadGalleryAsync();
        }

        /// <summary>
        /// Cancels first so pending awaits on _cts end, then releases the client and semaphore; any
        /// exception during teardown is ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                _cts.Cancel();
                _http.Dispose();
                _cts.Dispose();
                _parallelLimiter.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// True only when a folder is set and the client executable exists inside it; other files
        /// are not checked here.
        /// </summary>
        private bool HasValidLocalInstall()
        {
            if (string.IsNullOrEmpty(_installPath)) return false;
            return File.Exists(Path.Combine(_installPath, ClientExeRel));
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is GB, e.g. 1536 gives "1.5
        /// KB" and 5368709120 gives "5 GB"; larger sizes stay in GB. Used for totals and for the
        /// speed readout.
        /// </summary>
        private static string FormatBytes(double bytes)
        {
            string[] u = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
            return $"{bytes:0.##} {u[i]}";
        }

        // ---------- SHA helpers ----------

        private static string ComputeSha256Hex(string path)
        {
            // Opens read-only with a 1 MB buffer and sequential-scan hint, since whole client
            // files are streamed once through the hash.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(fs);
            // BitConverter yields dash-separated uppercase pairs, so dashes are removed and the
            // text lowercased into plain 64-character hex.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        // ---------- URL & path helpers ----------

        private static string NormalizeRel(string rel) => (rel ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');

        /// <summary>
        /// Resolves rel under root and rejects anything that lands outside it, e.g. "../x.dll"
        /// throws. An empty root means the current directory.
        /// </summary>
        private static string CombineUnderRoot(string root, string rel)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            var full = Path.GetFullPath(Path.Combine(baseFull, NormalizeRel(rel).Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "C:\Game2" from passing the prefix
            // test for root "C:\Game".
            var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            // The comparison is case-insensitive, matching Windows path rules.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Neplatná cesta v manifestu: " + rel);
            return full;
        }

        /// <summary>
        /// True when any path segment equals "Profiles" in any case, e.g. "a/profiles/x.json"; the
        /// scan skips these entries so user profile files are never downloaded over.
        /// </summary>
        private static bool IsInProfiles(string rel)
        {
            foreach (var seg in NormalizeRel(rel).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(seg, "Profiles", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// True for files outside StrictExt, e.g. "art.png", and for names without an extension;
        /// "client.DLL" is false because the extension is lowercased.
        /// </summary>
        private static bool ShouldSizeOnly(string rel)
        {
            var ext = Path.GetExtension(rel).ToLowerInvariant();
            return !StrictExt.Contains(ext); // kritické = hashuj vždy; ostatní = size only
        }

        /// <summary>
        /// Joins base and relative path with one slash, after trimming trailing slashes from the
        /// base and leading slashes and backslashes from the path, e.g. "x/" and "\a\b.png" give
        /// "x/a/b.png".
        /// </summary>
        private static string BuildAnyUrl(string baseUrl, string rel)
        {
            var b = (baseUrl ?? "").Trim().TrimEnd('/');
            var r = NormalizeRel(rel); // může být childdir/file.png
            return $"{b}/{r}";
        }

        /// <summary>
        /// Builds base/folder/path with the path percent-escaped while keeping its slashes, e.g.
        /// "Data/My File.uop" becomes ".../Data/My%20File.uop".
        /// </summary>
        private static string BuildFileUrl(string baseUrl, string folder, string relPath)
        {
            var b = (baseUrl ?? "").Trim().TrimEnd('/');
            var f = (folder ?? "").Replace('\\', '/').Trim().Trim('/');
            var r = NormalizeRel(relPath);
            // zachovat lomítka v cestě
            return $"{b}/{f}/{Uri.EscapeUriString(r).Replace("%2F", "/")}";
        }

        // ---------- Settings

        private static string GetSettingsPath(string installPath)
        {
            // Prefers an existing settings.json in the client subfolder; otherwise it uses the
            // root file, which is also where a new file is created when neither exists.
            var a = Path.Combine(installPath, "ClassicUO", "settings.json");
            if (File.Exists(a)) return a;
            return Path.Combine(installPath, "settings.json");
        }

        /// <summary>
        /// Creates settings.json with only the install-directory key, or sets that key in an
        /// existing file while keeping all other keys. Any failure, including unparsable JSON, is
        /// swallowed and leaves the file as it was.
        /// </summary>
        private void EnsureSettingsAfterInstall(string installPath)
        {
            try
            {
                var p = GetSettingsPath(installPath);

                if (!File.Exists(p))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    var bootstrap = new JObject
                    {
                        ["ultimaonlinedirectory"] = installPath
                    };
                    File.WriteAllText(p, bootstrap.ToString(Formatting.Indented));
                    return;
                }

                var json = File.ReadAllText(p);
                // A whitespace-only file is treated as an empty object rather than sent to the
                // parser.
                var obj = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);

                obj["ultimaonlinedirectory"] = installPath;

                File.WriteAllText(p, obj.ToString(Formatting.Indented));
            }
            catch (Exception)
            {
            }
        }

        // --- use selected assistant and set it as plugin in settings.json ---
        private void SetAssistantInSettings(string installPath, string assistantName)
        {
            // Map UI names -> settings entries (relative to install root is fine; ClassicUO resolves directory + these paths)
            string pluginPath;
            // Maps the combo box text to a plugin path relative to the install root; two names
            // share one entry and any unrecognised name gets the default entry.
            switch (assistantName)
            {
                case "Razor":
                    pluginPath = @"Razor\Razor.exe";
                    break;
                case "Razor Enhanced":
                    pluginPath = @"RazorEnhanced\RazorEnhanced.exe";
                    break;
                case "ClassicAssist":
                    pluginPath = @"ClassicAssist\ClassicAssist.dll";
                    break;
                case "AssistUO":
                    pluginPath = @"ClassicAssist\ClassicAssist.dll";
                    break;
                default:
                    // fallback to Razor Enhanced if unknown
                    pluginPath = @"RazorEnhanced\RazorEnhanced.exe";
                    break;
            }

            try
            {
                // The settings location is chosen by GetSettingsPath, so this write goes to the
                // same file EnsureSettingsAfterInstall maintains.
                var settingsPath = GetSettingsPath(installPath);
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));

                JObject root;
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    root = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
                }
                else
                {
                    root = new JObject();
                }

                root["ultimaonlinedirectory"] = installPath;
                // Replaces the whole plugins array with a single entry, so only the chosen
                // assistant is listed; other keys stay as read.
                root["plugins"] = new JArray(pluginPath);
                File.WriteAllText(settingsPath, root.ToString(Formatting.Indented));

                // The shortcut icon is refreshed only after the settings file has been written
                // successfully.
                StatusText.Text = "✅ Zvolený asistent: " + assistantName;

                // Aktualizace zástupce na vybranou ikonu
                ApplyAssistantIconToShortcut(assistantName);
            }
            catch (Exception ex)
            {
                // Parse or write errors are shown to the user rather than swallowed, unlike
                // EnsureSettingsAfterInstall.
                ShowError(ex);
            }
        }

        private void AssistantSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes before an install folder is known are ignored, since there is no
            // settings file to write.
            if (string.IsNullOrEmpty(_installPath)) return;

            // Prefer ComboBoxItem to avoid 'content' missing errors
            var cbi = AssistantSelector.SelectedItem as ComboBoxItem;
            // Only ComboBoxItem entries yield a name; any other item type gives null and nothing
            // is written.
            var assistantName = cbi?.Content?.ToString();

            if (!string.IsNullOrEmpty(assistantName))
                SetAssistantInSettings(_installPath, assistantName);
        }

        /// <summary>
        /// Chooses an icon file in the install root by assistant name; a missing preferred file
        /// falls back to a default name, whose existence is checked later by
        /// CreateOrUpdateDesktopShortcut.
        /// </summary>
        private static string GetAssistantIconPath(string installPath, string assistantName)
        {
            // Preferované soubory dle zadání; pokud nejsou, spadne to na Galnevo.ico
            string preferred;
            switch (assistantName)
            {
                case "Razor": preferred = "icon3.ico"; break;
                case "Razor Enhanced": preferred = "icon1.ico"; break;
                case "ClassicAssist": preferred = "icon2.ico"; break;
                case "AssistUO": preferred = "icon2.ico"; break;
                default: preferred = "Galnevo.ico"; break;
            }

            // A missing preferred icon falls back to Galnevo.ico in the same folder.
            var candidate = Path.Combine(installPath, preferred);
            if (!File.Exists(candidate))
                candidate = Path.Combine(installPath, "Galnevo.ico");
            return candidate;
        }

        private bool CreateOrUpdateDesktopShortcut(string exePath, string iconPath)
        {
            try
            {
                // The same desktop file name is checked in MainWindow_Loaded to decide whether the
                // shortcut button starts enabled.
                var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Galnevo UO.lnk");

                // The shortcut is built through the WScript.Shell COM object using late binding.
                // Any failure is swallowed and reported as false.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                // When the ProgID is not registered GetTypeFromProgID returns null, CreateInstance
                // throws, and the method returns false.
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = exePath;
                // The shortcut starts the client in its own folder, matching the working directory
                // PlayButton_Click uses.
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                shortcut.Description = "Spustit Galnevo Ultima Online";

                // IconLocation is set only when the icon file exists, so the shortcut otherwise
                // keeps its default icon.
                if (File.Exists(iconPath))
                    shortcut.IconLocation = iconPath;

                shortcut.Save();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Silent variant used after a settings change: the result of CreateOrUpdateDesktopShortcut
        /// is ignored and exceptions are swallowed.
        /// </summary>
        private void ApplyAssistantIconToShortcut(string assistantName)
        {
            try
            {
                if (string.IsNullOrEmpty(_installPath)) return;

                var exeTarget = Path.Combine(_installPath, ClientExeRel);
                var iconPath = GetAssistantIconPath(_installPath, assistantName);
                CreateOrUpdateDesktopShortcut(exeTarget, iconPath);
            }
            catch (Exception)
            {
            }
        }

        private void CreateShortcut_Click(object sender, RoutedEventArgs e)
        {
            // The target is built from the current _installPath.
            var exeTarget = Path.Combine(_installPath, ClientExeRel);

            // Vyber zdroj ikony podle aktuálního výběru asistenta (fallback Razor Enhanced)
            var selected = (AssistantSelector.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Razor Enhanced";
            var iconPath = GetAssistantIconPath(_installPath, selected);

            if (!CreateOrUpdateDesktopShortcut(exeTarget, iconPath))
            {
                StatusText.Text = "❌ Zástupce se nepodařilo vytvořit.";
                return;
            }

            // Disabled after success, mirroring MainWindow_Loaded, which enables it only while the
            // shortcut file is missing.
            ShortcutButton.IsEnabled = false;
            StatusText.Text = "✅ Zástupce byl vytvořen/aktualizován na ploše.";
        }

        // ====== UI Progress helpers
        private void Progress_SetRange(double max)
        {
            // Removing any running animation first lets the Value assignment take effect; Maximum
            // is at least 1, so an empty range such as zero files still gives a valid bar.
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Minimum = 0;
            DownloadProgress.Maximum = Math.Max(1, max);
            DownloadProgress.Value = 0;
        }

        /// <summary>
        /// Clamps to 0..Maximum, so a late byte report larger than the total cannot overshoot the
        /// bar.
        /// </summary>
        private void Progress_SetValue(double value)
        {
            if (value < 0) value = 0;
            var target = Math.Min(value, DownloadProgress.Maximum);
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            DownloadProgress.Value = target;
        }

        /// <summary>
        /// Fills the bar to its current Maximum.
        /// </summary>
        private void Progress_Complete() => Progress_SetValue(DownloadProgress.Maximum);

        /// <summary>
        /// Writes the status line and also shows a modal box; it touches controls, so it must run
        /// on the UI thread.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = "❌ " + ex.Message;
            MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Indeterminate until the first Progress_SetRange, which switches to determinate mode.
        /// </summary>
        private void ResetProgress()
        {
            DownloadProgress.BeginAnimation(ProgressBar.ValueProperty, null);
            DownloadProgress.IsIndeterminate = true;
            DownloadProgress.Value = 0;
            SpeedText.Text = string.Empty;
        }

        // ====== Window events
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Both actions stay disabled until the startup check decides which one applies.
            BrowseButton.IsEnabled = false;
            PlayButton.IsEnabled = false;
            StatusText.Text = "Inicializace…";

            var shortcutPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Galnevo UO.lnk");
            // The shortcut button is enabled only when the desktop shortcut does not exist yet.
            ShortcutButton.IsEnabled = !File.Exists(shortcutPath);

            // install path
            if (File.Exists(ConfigFile))
            {
                // A saved folder that no longer exists is ignored, leaving _installPath empty.
                var p = File.ReadAllText(ConfigFile).Trim();
                if (Directory.Exists(p)) _installPath = p;
            }

            // Only a present client executable triggers the automatic sync; otherwise the user
            // must pick a folder first.
            _hadLocalInstall = HasValidLocalInstall();
            if (_hadLocalInstall)
            {
                StatusText.Text = "Kontroluji soubory…";
                await HardSyncAsync(_installPath);
            }
            else
            {
                StatusText.Text = "Vyber složku";
                BrowseButton.IsEnabled = true;
            }
        }

        // ====== UI Events
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog lets the user pick any folder, including an empty one for a fresh
            // install.
            var dlg = new FolderBrowserDialog { Description = "Vyber složku, kde má být klient Galnevo." };
            // Cancelling keeps the previous folder and button states.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                StatusText.Text = "Zrušeno.";
                return;
            }

            _installPath = dlg.SelectedPath;
            // The chosen path is saved before the sync, so it is kept even if the sync fails. A
            // working directory without write access only skips the save.
            try { File.WriteAllText(ConfigFile, _installPath); } catch { }

            // Browse stays disabled during the sync; HardSyncAsync re-enables it on failure paths.
            BrowseButton.IsEnabled = false;
            StatusText.Text = "Kontroluji soubory…";
            await HardSyncAsync(_installPath);
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The executable is resolved against _installPath at click time.
                var exe = Path.Combine(_installPath, ClientExeRel);
                // A missing executable becomes an exception so it is reported through ShowError
                // like launch errors.
                if (!File.Exists(exe)) throw new FileNotFoundException("GalnevoUO.exe nebyl nalezen", exe);

                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                });

                // The launcher exits right after starting the client, without waiting for it.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Lets the window be dragged from the element wired to this handler.
        /// </summary>
        private void WindowDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        // ---------- Download with resume + SHA verify (via .partial) ----------
        private async Task DownloadFileWithRetryAsync(string url, string destination, ManifestFile mf, IProgress<long> prog)
        {
            // Up to four attempts in total, one second apart, for I/O, HTTP and timeout errors;
            // other exceptions, such as a checksum mismatch, propagate at once. After cancellation
            // the delay throws immediately, ending the loop.
            int attempts = 0;
            while (true)
            {
                try
                {
                    await DownloadOnceAsync(url, destination, mf, prog);
                    break;
                }
                catch (Exception ex) when ((ex is IOException || ex is HttpRequestException || ex is TaskCanceledException) && attempts < 3)
                {
                    attempts++;
                    await Task.Delay(1000, _cts.Token);
                }
            }
        }

        /// <summary>
        /// Downloads into destination + ".partial", resuming from its length, verifies SHA-256,
        /// then swaps it into place; if the destination is locked it can offer to close the locking
        /// processes. It runs on thread-pool threads via DownloadAllDirectAsync.
        /// </summary>
        private async Task DownloadOnceAsync(string url, string destination, ManifestFile mf, IProgress<long> prog)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var tmp = destination + ".partial";

            // The existing partial length is the resume offset for the first request.
            long existing = File.Exists(tmp) ? new FileInfo(tmp).Length : 0L;

            async Task<HttpResponseMessage> GetAsync(long resumeFrom)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // A Range header is sent only for 0 < offset < expected size, e.g. size 1000 with
                // 400 bytes on disk requests "bytes=400-"; a partial at or above full size sends
                // no Range.
                if (resumeFrom > 0 && resumeFrom < mf.Size)
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            }

            // fast path: už existuje a hash i velikost OK -> jen ukliď .partial
            if (File.Exists(destination))
            {
                // If the destination already matches size and hash, no request is made and a
                // leftover .partial is removed.
                var fi = new FileInfo(destination);
                if (fi.Length == mf.Size && HashMatches(destination, mf.Hash))
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return;
                }
            }

            // Headers-only completion lets the body stream straight to disk without buffering it
            // in memory.
            using var first = await GetAsync(existing);

            // A 416, or a 200 while resuming, means the server did not honour the range; appending
            // a full body to the partial would corrupt it, so the partial is discarded and a fresh
            // full request is made.
            bool resetAndFull =
                first.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
                (existing > 0 && first.StatusCode == HttpStatusCode.OK);

            if (resetAndFull)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                existing = 0;
                // The first response is still disposed by its using declaration; only this second
                // response supplies the body.
                using var resp2 = await GetAsync(0);
                resp2.EnsureSuccessStatusCode();

                await using var src2 = await resp2.Content.ReadAsStreamAsync(_cts.Token);
                await using var dst2 = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
                var buffer2 = new byte[128 * 1024];
                int read2;
                while ((read2 = await src2.ReadAsync(buffer2, 0, buffer2.Length, _cts.Token)) > 0)
                {
                    await dst2.WriteAsync(buffer2, 0, read2, _cts.Token);
                    prog?.Report(read2);
                }
            }
            else
            {
                first.EnsureSuccessStatusCode();
                var buffer = new byte[128 * 1024];
                await using var src = await first.Content.ReadAsStreamAsync(_cts.Token);
                // Append when resuming after a 206, otherwise create; every chunk is reported as a
                // byte count to the shared progress.
                await using var dst = new FileStream(tmp, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
                int read;
                while ((read = await src.ReadAsync(buffer, 0, 128 * 1024, _cts.Token)) > 0)
                {
                    await dst.WriteAsync(buffer, 0, read, _cts.Token);
                    prog?.Report(read);
                }
            }

            // Hash is checked on the temporary file before touching the destination. A full-size
            // bad partial left here makes a later run send no Range, receive 200 and restart from
            // zero.
            if (!HashMatches(tmp, mf.Hash))
                throw new InvalidOperationException("Checksum mismatch: " + destination);

            // File.Replace keeps a .bak of the old file, which is then deleted; access and I/O
            // errors return false so the locked-file path can run.
            bool ReplaceDest()
            {
                try
                {
                    if (File.Exists(destination))
                        File.Replace(tmp, destination, destination + ".bak");
                    else
                        File.Move(tmp, destination);

                    var bak = destination + ".bak";
                    if (File.Exists(bak)) { try { File.Delete(bak); } catch { } }
                    return true;
                }
                catch (UnauthorizedAccessException) { return false; }
                catch (IOException) { return false; }
            }

            if (!ReplaceDest())
            {
                // Restart Manager lookup of processes holding the file; if none are found,
                // processes are guessed from the file's folder.
                var procs = RestartManagerUtil.GetLockingProcesses(destination);
                if (procs.Count == 0)
                {
                    try { procs = RestartManagerUtil.GuessProcessesInFolder(Path.GetDirectoryName(destination) ?? ""); } catch { }
                }
                string listing = procs.Count > 0 ? RestartManagerUtil.FormatProcList(procs) : "neznámý proces";

                // This method runs on a pool thread, so the dialog is marshalled to the UI thread
                // with Dispatcher.Invoke.
                var answer = Dispatcher.Invoke(() => MessageBox.Show(
                    this,
                    $"Soubor je právě používán ({listing}).\n\nUkončit tyto procesy a zkusit výměnu znovu?",
                    "Soubor je používán",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning));

                if (answer == MessageBoxResult.Yes)
                {
                    // After trying to close and kill the processes, the swap is tried once more; a
                    // second failure throws.
                    RestartManagerUtil.TryCloseAndKill(procs, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
                    if (!ReplaceDest())
                        throw new IOException($"Nelze nahradit soubor: {destination} (stále je používán).");
                }
                else
                {
                    // A refusal surfaces as an exception, which the per-file catch in
                    // DownloadAllDirectAsync records as that file's error.
                    throw new OperationCanceledException($"Uživatel odmítl ukončit procesy používající soubor: {destination}.");
                }
            }
        }

        /// <summary>
        /// Lowercases and trims the expected digest and compares it with a fresh SHA-256 of the
        /// file; it hashes the whole file on every call.
        /// </summary>
        private static bool HashMatches(string path, string expectedHex)
        {
            expectedHex = (expectedHex ?? "").Trim().ToLowerInvariant();
            var got = ComputeSha256Hex(path);
            return string.Equals(got, expectedHex, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each attempt gets its own timeout through a token linked to _cts, and any exception
        /// counts as a failed attempt; a 500 ms pause follows every failure. After the last attempt
        /// it throws with the last error inside, e.g. three 12-second attempts give up after about
        /// 37.5 s.
        /// </summary>
        private async Task<string> GetStringWithTimeoutAsync(Uri url, TimeSpan perRequestTimeout, int retries, string what)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                try
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    linked.CancelAfter(perRequestTimeout);
                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                    resp.EnsureSuccessStatusCode();
                    return await resp.Content.ReadAsStringAsync(linked.Token);
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Cancellation of _cts makes this delay throw, ending the retries at once.
                    await Task.Delay(500, _cts.Token);
                }
            }
            throw new InvalidOperationException($"Nelze načíst {what} z {url}. Poslední chyba: {last?.Message}", last);
        }

        /// <summary>
        /// Sets the status text, so it must be called on the UI thread; the manifest read uses
        /// three attempts of 12 seconds each.
        /// </summary>
        private async Task<string> FetchRemoteManifestJsonAsync()
        {
            var manifestUrl = new Uri(BuildAnyUrl(BaseUrl, RemoteManifestPath));
            StatusText.Text = "Stahuji manifest (HTTPS)…";
            return await GetStringWithTimeoutAsync(manifestUrl, TimeSpan.FromSeconds(12), 3, "manifest (HTTPS)");
        }

        // =========================
        // SOLID-UPDATE CORE (no UI loss)
        // =========================

        private static string GetStagingRoot(string installRoot) => Path.Combine(installRoot, ".mk_staging");

        /// <summary>
        /// Recursive delete; any failure leaves the folder in place without an error.
        /// </summary>
        private static void WipeDirectory(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        // Download into .staging with SHA verification
        private async Task StageDownloadOnceAsync(string url, string stagedPath, ManifestFile mf, IProgress<long> prog)
        {
            // The staged path mirrors the relative manifest path under the staging root.
            Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
            var tmp = stagedPath + ".partial";

            // already staged and valid?
            if (File.Exists(stagedPath))
            {
                var fi = new FileInfo(stagedPath);
                if (fi.Length == mf.Size && HashMatches(stagedPath, mf.Hash))
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return;
                }
                else
                {
                    try { File.Delete(stagedPath); } catch { }
                }
            }

            long existing = File.Exists(tmp) ? new FileInfo(tmp).Length : 0L;
            // A partial longer than the expected size cannot be resumed and is discarded.
            if (existing > mf.Size) { try { File.Delete(tmp); } catch { } existing = 0; }

            async Task<HttpResponseMessage> GetAsync(long from)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (from > 0 && from < mf.Size)
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, null);
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            }

            using var first = await GetAsync(existing);
            // Same reset rule as DownloadOnceAsync: a 416, or a 200 to a resume request, restarts
            // the download from zero.
            bool resetFull = first.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
                             (existing > 0 && first.StatusCode == HttpStatusCode.OK);
            if (resetFull) { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } existing = 0; }

            // Both responses are under using, so whichever is read and the unused first one are
            // disposed.
            using var resp = resetFull ? await GetAsync(0) : first; // reuse first if not resetting
            resp.EnsureSuccessStatusCode();

            await using var src = await resp.Content.ReadAsStreamAsync(_cts.Token);
            await using var dst = new FileStream(tmp, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
            var buffer = new byte[128 * 1024]; int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read, _cts.Token);
                prog?.Report(read);
            }

            // verify length & hash
            var fi2 = new FileInfo(tmp);
            var got = ComputeSha256Hex(tmp);
            // Both length and hash must match; the message lists expected and actual values for
            // each.
            if (fi2.Length != mf.Size ||
                !string.Equals(got, (mf.Hash ?? string.Empty).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Checksum mismatch while staging: {stagedPath}\n" +
                    $"Expected: size={mf.Size}, sha256={mf.Hash}\n" +
                    $"Got:      size={fi2.Length}, sha256={got}");

            if (File.Exists(stagedPath)) { try { File.Delete(stagedPath); } catch { } }
            // Move only after verification, so the staged name never holds unverified data.
            File.Move(tmp, stagedPath);
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Downloads every item into the staging folder with the same bounded parallel pattern as
        /// DownloadAllDirectAsync; failures are collected as "path: message" lines instead of
        /// thrown.
        /// </summary>
        private async Task<List<string>> DownloadAllToStagingAsync(ManifestRoot remote, string installRoot, List<UpdateItem> items, IProgress<long> byteProgress)
        {
            var staging = GetStagingRoot(installRoot);
            Directory.CreateDirectory(staging);

            var errors = new List<string>();
            var tasks = new List<Task>();

            foreach (var it in items)
            {
                // Acquiring the slot before Task.Run pauses this loop itself, so no more than four
                // download tasks exist at once.
                await _parallelLimiter.WaitAsync(_cts.Token);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var url = BuildFileUrl(BaseUrl, UpdateFolder, it.RelPath);
                        var staged = CombineUnderRoot(staging, it.RelPath);
                        // RelPath holds the raw manifest key, so this lookup uses it unchanged.
                        var mf = remote.Files[it.RelPath];
                        await StageDownloadOnceAsync(url, staged, mf, byteProgress);
                    }
                    catch (Exception ex)
                    {
                        // Tasks run concurrently, so the shared list is locked.
                        lock (errors) errors.Add($"{it.RelPath}: {ex.Message}");
                    }
                    finally
                    {
                        _parallelLimiter.Release();
                    }
                }, _cts.Token));
            }

            // Returns only after every scheduled task has finished.
            await Task.WhenAll(tasks);
            return errors;
        }

        // Download directly into the install root
        private async Task<List<string>> DownloadAllDirectAsync(ManifestRoot remote, string installRoot, List<UpdateItem> items, IProgress<long> byteProgress)
        {
            var errors = new List<string>();
            var tasks = new List<Task>();

            foreach (var it in items)
            {
                // Same slot rule as the staging variant: at most four downloads run while the loop
                // waits for a free slot.
                await _parallelLimiter.WaitAsync(_cts.Token);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var url = BuildFileUrl(BaseUrl, UpdateFolder, it.RelPath);
                        var dest = CombineUnderRoot(installRoot, it.RelPath);
                        var mf = remote.Files[it.RelPath];
                        // The shared progress receives chunk sizes from every parallel download.
                        await DownloadFileWithRetryAsync(url, dest, mf, byteProgress);
                    }
                    catch (Exception ex)
                    {
                        lock (errors) errors.Add($"{it.RelPath}: {ex.Message}");
                    }
                    finally
                    {
                        _parallelLimiter.Release();
                    }
                }, _cts.Token));
            }

            await Task.WhenAll(tasks);
            return errors;
        }

        /// <summary>
        /// Moves staged files into the install folder one by one; a missing staged file throws and
        /// leaves earlier files already replaced.
        /// </summary>
        private void CommitFromStaging(string installRoot, List<UpdateItem> items)
        {
            var staging = GetStagingRoot(installRoot);

            foreach (var it in items)
            {
                var src = CombineUnderRoot(staging, it.RelPath);
                var dst = CombineUnderRoot(installRoot, it.RelPath);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (!File.Exists(src)) throw new FileNotFoundException("Staged file missing", src);

                // An existing destination is swapped with File.Replace and its .bak deleted;
                // otherwise the staged file is moved.
                if (File.Exists(dst))
                    File.Replace(src, dst, dst + ".bak");
                else
                    File.Move(src, dst);

                try { var bak = dst + ".bak"; if (File.Exists(bak)) File.Delete(bak); } catch { }
            }

            // Staging is wiped only after every item has been committed.
            WipeDirectory(staging);
        }

        // --- ask to close running processes that lock files in install folder ---
        private bool OfferToCloseRunningClients(string installRoot)
        {
            try
            {
                // Try precise restart manager list first
                var locking = RestartManagerUtil.GuessProcessesInFolder(installRoot);

                // Add common clients that may keep files open
                string[] knownClients = { "ClassicUO", "GalnevoUO", "Razor", "RazorEnhanced", "ClassicAssist", "UOSteam", "OrionUO" };
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        // Reading ProcessName of an exited or protected process can throw; such
                        // processes are skipped.
                        if (knownClients.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase) &&
                            !locking.Any(x => x.Id == p.Id))
                            locking.Add(p);
                    }
                    catch { }
                }

                // Deduplicate
                locking = locking.DistinctBy(p =>
                {
                    try { return p.Id; } catch { return -1; }
                }).ToList();

                if (locking.Count == 0)
                    return true; // nothing important is running

                string list = RestartManagerUtil.FormatProcList(locking);
                var res = MessageBox.Show(
                    this,
                    "Zdá se, že Galnevo klient nebo asistenti právě běží a používají soubory:\n\n" +
                    list +
                    "\n\nChceš je teď ukončit, aby mohla proběhnout aktualizace?",
                    "Soubory jsou používány",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (res != MessageBoxResult.Yes)
                    return false;

                // Each process gets three seconds to close and three to be killed.
                var ok = RestartManagerUtil.TryCloseAndKill(locking, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
                if (!ok)
                {
                    MessageBox.Show(
                        this,
                        "Některé procesy se nepodařilo ukončit. Zkus to prosím znovu ručně.",
                        "Nelze ukončit procesy",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                return true;
            }
            catch
            {
                // On error, do not block – keep behavior, let later steps decide
                return true;
            }
        }

        // ---------- Sync using manifest (no deletes) ----------

        private static List<UpdateItem> BuildCandidatesAgainstDisk(
            ManifestRoot remote, string root, IProgress<int>? stepProgress, HashCache? cache, bool fastMode)
        {
            var items = new List<UpdateItem>();
            int step = 0;

            foreach (var kv in remote.Files)
            {
                var relRaw = kv.Key;
                var rel = NormalizeRel(relRaw);

                // Profile entries are skipped but still counted as a step.
                if (IsInProfiles(rel)) { stepProgress?.Report(++step); continue; }

                var mf = kv.Value;
                string local;
                // Entries that would resolve outside the root are skipped without error.
                try { local = CombineUnderRoot(root, rel); }
                catch (InvalidOperationException) { stepProgress?.Report(++step); continue; }
                var partial = local + ".partial";

                bool needs = true;

                if (File.Exists(local))
                {
                    try
                    {
                        var fi = new FileInfo(local);
                        // A size mismatch always means download; only equal sizes go on to the
                        // cache, size-only or hash checks.
                        if (fi.Length == mf.Size)
                        {
                            // quick cache match
                            if (cache != null && cache.TryMatch(rel, fi, (mf.Hash ?? "").ToLowerInvariant()))
                            {
                                needs = false;
                            }
                            else if (fastMode && ShouldSizeOnly(rel))
                            {
                                // FAST: non-critical file -> trust size only
                                needs = false;
                                // Size-only acceptance stores the expected hash as known, without
                                // computing it.
                                cache?.PutKnown(rel, fi.Length, fi.LastWriteTimeUtc, (mf.Hash ?? "").ToLowerInvariant());
                            }
                            else
                            {
                                // critical -> verify hash
                                var got = ComputeSha256Hex(local);
                                // Critical files, or every file when fastMode is off, are hashed;
                                // only a match is cached.
                                needs = !string.Equals(got, (mf.Hash ?? "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
                                if (!needs) cache?.Put(rel, fi, got);
                            }
                        }
                        else needs = true;
                    }
                    catch { needs = true; }
                }

                // A leftover .partial forces a download even for a correct file; DownloadOnceAsync
                // then finds the file intact and only deletes the partial.
                if (!needs && File.Exists(partial)) needs = true;

                if (needs)
                {
                    // The raw manifest key is kept so later remote.Files lookups by RelPath
                    // succeed; the status distinguishes an update of an existing file from a new
                    // one.
                    items.Add(new UpdateItem
                    {
                        Selected = true,
                        RelPath = relRaw,
                        Size = mf.Size,
                        Status = File.Exists(local) ? "Aktualizace" : "Nový"
                    });
                }

                stepProgress?.Report(++step);
            }

            // The cache is saved once after the scan, including entries added above.
            cache?.Save();
            return items;
        }

        /// <summary>
        /// Full sync sequence: fetch and validate the manifest, offer to close running clients,
        /// scan the disk, download candidates, re-verify them, refresh the hash cache and write
        /// settings.json. Each exit path re-enables Play or Browse depending on whether the client
        /// executable exists.
        /// </summary>
        private async Task HardSyncAsync(string folder)
        {
            try
            {
                BrowseButton.IsEnabled = false;
                PlayButton.IsEnabled = false;
                ResetProgress();

                // 1) fetch manifest
                ManifestRoot remote;
                try
                {
                    var json = await FetchRemoteManifestJsonAsync();
                    // A null deserialization becomes an empty manifest, which the next check
                    // rejects.
                    remote = JsonConvert.DeserializeObject<ManifestRoot>(json) ?? new ManifestRoot();
                    if (remote.Files == null || remote.Files.Count == 0)
                        throw new InvalidOperationException("Manifest je prázdný nebo neplatný.");

                    if (!string.IsNullOrEmpty(remote.ClientVersion))
                    {
                        ClientVersionText.Text = "Client v" + remote.ClientVersion;
                    }
                }
                catch (Exception ex)
                {
                    ShowError(new Exception("Nepodařelo se načíst manifest. " + ex.Message, ex));
                    // Without a manifest the existing install can still be played; with no
                    // install, folder selection is offered again.
                    if (File.Exists(Path.Combine(folder, ClientExeRel)))
                    {
                        StatusText.Text = "⚠️ Nelze ověřit aktualizace – můžeš hrát se stávající verzí.";
                        PlayButton.IsEnabled = true;
                    }
                    else
                    {
                        StatusText.Text = "❌ Manifest nelze načíst. Vyber složku.";
                        BrowseButton.IsEnabled = true;
                    }
                    return;
                }

                // 1a) Ensure client is closed before updating
                StatusText.Text = "Kontroluji, zda neběží klient…";
                // If the user refuses to close running clients, the update stops and Play depends
                // only on an existing executable.
                if (!OfferToCloseRunningClients(folder))
                {
                    StatusText.Text = "Aktualizace zrušena – klient běží.";
                    PlayButton.IsEnabled = HasValidLocalInstall();
                    return;
                }

                // 2) phase 1: scan for candidates (with cache)
                Progress_SetRange(remote.Files.Count);
                SpeedText.Text = "";
                StatusText.Text = "Kontroluji soubory…";

                // Created on the UI thread, so reports from the pool thread are posted back to
                // update the bar.
                var stepProg = new Progress<int>(v => Progress_SetValue(v));
                var cache = HashCache.Load(folder);
                // The scan hashes files, so it runs on a pool thread to keep the window
                // responsive.
                var candidates = await System.Threading.Tasks.Task.Run(
                    () => BuildCandidatesAgainstDisk(remote, folder, stepProgress: stepProg, cache: cache, fastMode: FastMode),
                    _cts.Token);

                Progress_Complete();

                // Nothing to download still rewrites the settings directory key before enabling
                // Play.
                if (candidates.Count == 0)
                {
                    EnsureSettingsAfterInstall(folder);
                    StatusText.Text = "Vše aktuální.";
                    PlayButton.IsEnabled = true;
                    return;
                }

                // The bar switches from file count to total bytes of the candidates.
                var totalBytes = candidates.Sum(i => i.Size);
                Progress_SetRange(totalBytes);
                StatusText.Text = $"Stahuji {candidates.Count} souborů • {FormatBytes(totalBytes)}";

                // Direct to destination
                long transferred = 0, prev = 0; double bps = 0;
                // The timer ticks on the UI thread, so it can update the bar and speed text
                // directly.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                timer.Tick += (s, _) =>
                {
                    // The byte counter is updated with Interlocked.Add, so it is read the same
                    // way.
                    var now = Interlocked.Read(ref transferred);
                    var delta = now - prev; prev = now;
                    var inst = delta / 0.2;
                    // Smooths speed with weights 0.8/0.2, e.g. 1 MB per 200 ms tick gives 5 MB/s
                    // instantaneous, shown as 1, then 1.8, then 2.44 MB/s.
                    bps = bps * 0.8 + inst * 0.2;
                    Progress_SetValue(now);
                    SpeedText.Text = $"{FormatBytes(bps)}/s";
                };
                timer.Start();

                var errors = await DownloadAllDirectAsync(remote, folder, candidates,
                    new Progress<long>(b => Interlocked.Add(ref transferred, b)));
                timer.Stop(); SpeedText.Text = ""; Progress_Complete();
                // Any failed file aborts the sync; the message lists at most 15 errors plus a
                // count of the rest, e.g. 20 errors show 15 lines and 5 more.
                if (errors.Count > 0)
                    throw new InvalidOperationException("Některé soubory se nepodařilo stáhnout korektně:\n\n" +
                        string.Join("\n", errors.Take(15)) + (errors.Count > 15 ? $"\n… a další ({errors.Count - 15})" : ""));

                // refresh per-file cache for all updated files
                var freshCache = HashCache.Load(folder);
                // Every downloaded file is checked again for existence, size and hash; a mismatch
                // throws, and passing files are recorded in a freshly loaded cache.
                foreach (var relRaw in candidates.Select(c => c.RelPath))
                {
                    var dst = CombineUnderRoot(folder, relRaw);
                    var mf = remote.Files[relRaw];
                    if (!File.Exists(dst) || new FileInfo(dst).Length != mf.Size || !HashMatches(dst, mf.Hash))
                        throw new InvalidOperationException("Soubor po instalaci nesedí: " + relRaw);
                    var fi = new FileInfo(dst);
                    freshCache.PutKnown(NormalizeRel(relRaw), fi.Length, fi.LastWriteTimeUtc, (mf.Hash ?? "").ToLowerInvariant());
                }
                freshCache.Save();

                // Settings are written only after all files have been verified.
                EnsureSettingsAfterInstall(folder);

                StatusText.Text = "Hotovo – můžeš hrát!";
                PlayButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // The fallback checks the executable under _installPath, not the folder argument.
                if (File.Exists(Path.Combine(_installPath, ClientExeRel)))
                {
                    StatusText.Text = "⚠️ Něco se nepovedlo – můžeš hrát se stávající verzí.";
                    PlayButton.IsEnabled = true;
                }
                else
                {
                    BrowseButton.IsEnabled = true;
                }
            }
        }

        // ====== News & gallery
        private class NewsItem
        {
            /// <summary>
            /// Property names follow the JSON keys of the news feed.
            /// </summary>
            public string text { get; set; } = string.Empty;
            public string time { get; set; } = string.Empty;
        }

        #region NovinkyRemote

        /// <summary>
        /// Fetches news from a fixed endpoint separate from BaseUrl and appends one line per item;
        /// it runs from the constructor on the UI thread, so continuations can add controls
        /// directly.
        /// </summary>
        private async Task LoadNewsFromServerAsync()
        {
            try
            {
                var apiUrl = "http://updates.example:5055/novinky.json";  // nová služba, která vrací novinky jako JSON pole

                var json = await _http.GetStringAsync(apiUrl, _cts.Token);

                // A null result from the JSON text becomes an empty list, so no lines are added.
                var oznameni = JsonConvert.DeserializeObject<List<NewsItem>>(json)
                               ?? new List<NewsItem>();

                //  Plain text na víc řádků, bez tlačítek
                foreach (var msg in oznameni.Where(n => !string.IsNullOrWhiteSpace(n.text)))
                {
                    var txt = msg.text;
                    // The time is parsed with the current culture; an unparseable value simply
                    // leaves the time suffix off.
                    var time = DateTime.TryParse(msg.time, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm") : string.Empty;

                    var block = new TextBlock
                    {
                        Text = $"• {txt.Trim()}" + (time == string.Empty ? string.Empty : $" ({time})"),
                        Foreground = System.Windows.Media.Brushes.White,
                        Margin = new Thickness(5, 2, 5, 2),
                        TextWrapping = TextWrapping.Wrap
                    };
                    NewsStackPanel.Children.Add(block);
                }
            }
            catch (Exception)
            {
                // Any failure appends one error line; items added before the failure stay visible.
                var block = new TextBlock
                {
                    Text = $"❌ Nepodařilo se načíst novinky.",
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(5, 5, 5, 5)
                };
                NewsStackPanel.Children.Add(block);
            }
        }

        #endregion

        #region GALERIE

        /// <summary>
        /// Načte ze serveru JSON s cestami ke snímkům v galerii
        /// a naplní ObservableCollection GalleryUrls.
        /// </summary>
        private async Task LoadGalleryAsync()
        {
            try
            {
                // manifest s galerií na vašem serveru
                string json = await _http.GetStringAsync(BuildAnyUrl(BaseUrl, GalleryJsonPath), _cts.Token);
                var token = JToken.Parse(json);

                // Accepts either a bare array of paths or an object whose "images" array holds
                // them; anything else yields no images.
                IEnumerable<string> rel =
                    token.Type == JTokenType.Array
                        ? token.Values<string>()
                        : token["images"]?.Values<string>() ?? Enumerable.Empty<string>();

                // Each relative path is joined to BaseUrl, so gallery images are served from the
                // update host.
                var urls = rel.Select(r => BuildAnyUrl(BaseUrl, r)).ToList();

                // The collection is replaced on the dispatcher, because bound collections must
                // change on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    GalleryUrls.Clear();
                    foreach (var u in urls) GalleryUrls.Add(u);
                });
            }
            catch (Exception)
            {
            }
        }
        #endregion

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The settings window gets the current install path and this window; ShowDialog
                // blocks until it closes, and any error is ignored.
                var win = new SettingsWindow(_installPath, this);
                win.Owner = this;
                win.ShowDialog();
            }
            catch { }
        }
    }
}
