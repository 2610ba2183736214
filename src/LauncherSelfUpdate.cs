/*
 * Keeps the launcher executable current by comparing a version read from a remote JSON document
 * with the version stamped on the running program. A newer executable is downloaded to a temp
 * folder and checked against the size and SHA-256 the JSON gives. The update is a handoff between
 * two processes: the running launcher starts the downloaded copy with --replace, --pid and
 * --wait-ms and shuts itself down. That copy, in replace mode, waits for the old process to exit,
 * moves the old file aside as .bak, puts itself in its place and starts it. A later normal start
 * deletes the leftover .bak.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace BravaNex
{
    public static class LauncherSelfUpdate
    {
        // --- konstanty ---
        private const string LAUNCHER_VERSION_URL =
            "https://updates.example/launcher/launcher_version.json";
        /// <summary>
        /// Used whenever the remote JSON has no url field, and as the default of RemoteMeta.Url.
        /// </summary>
        private const string DEFAULT_EXE_URL =
            "https://updates.example/launcher/BravaNex.exe";

        /// <summary>
        /// Parsed remote metadata whose defaults all mean "no update": a zero version never
        /// compares above the current version, an empty hash skips the hash check and a null size
        /// skips the length check.
        /// </summary>
        private sealed class RemoteMeta
        {
            public Version RemoteVersion { get; init; } = new Version(0, 0, 0, 0);
            public string Display { get; init; } = "0.0.0.0";
            public string Url { get; init; } = DEFAULT_EXE_URL;
            public string Sha256 { get; init; } = "";
            public long? Size { get; init; }
        }

        // --- veřejné API ---

        /// <summary>Manuální kontrola (tlačítko Aktualizace) </summary>
        public static async Task CheckAndUpdateAsync(Window owner)
        {
            // The same client is passed on to the download, so it stays alive until the handoff.
            // Network and JSON errors are not caught here and reach the caller.
            using var http = NewHttpClient();
            var meta = await LoadRemoteMetaAsync(http);
            var (currentVer, displayNow) = GetCurrentVersion();

            // Versions are compared component by component, and a component missing from the
            // parsed text counts as -1. So a remote 1.2.3 ranks below a current 1.2.3.0.
            if (meta.RemoteVersion <= currentVer)
            {
                MessageBox.Show(owner,
                    $"Máš aktuální verzi launcheru ({displayNow}).",
                    "Aktualizace",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var res = MessageBox.Show(owner,
                $"K dispozici je nová verze launcheru {meta.Display} (aktuální {displayNow}).\n\n" +
                "Stáhnout a nainstalovat nyní?",
                "Aktualizace launcheru",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, leaves the launcher
            // untouched.
            if (res != MessageBoxResult.Yes) return;

            var tempExe = await DownloadExeWithVerifyAsync(http, meta);
            // On success the application shuts down inside this call. If the elevation prompt is
            // cancelled, the method returns with the launcher still running.
            ReplaceViaNewProcessAndShutdown(tempExe);
        }

        /// <summary>Tichá kontrola při startu – okamžitý handoff na novou verzi, pokud je newer.</summary>
        public static async Task ForceUpdateIfNewerAsync()
        {
            // Same flow as the manual check but with no dialog, so a newer remote version is
            // downloaded and handed off at once.
            using var http = NewHttpClient();
            var meta = await LoadRemoteMetaAsync(http);
            var (currentVer, _) = GetCurrentVersion();
            if (meta.RemoteVersion > currentVer)
            {
                var tempExe = await DownloadExeWithVerifyAsync(http, meta);
                ReplaceViaNewProcessAndShutdown(tempExe);
            }
        }

        /// <summary>Hezký string verze pro potřeby něco do UI (volitelné).</summary>
        public static string GetDisplayVersion() => GetCurrentVersion().display;

        /// <summary>Smazání .bak po startu (pokud zůstal z minula a už je nepotřebný).</summary>
        public static void TryCleanupOldBackup()
        {
            try
            {
                var currentPath = Environment.ProcessPath;
                // This is the same name the replace routine gives the backup: the full executable
                // path plus .bak.
                var backup = currentPath + ".bak";
                if (File.Exists(backup))
                {
                    // může být zamčeno po právě skončeném .bak procesu → zkus pak znovu
                    File.Delete(backup);
                }
            }
            catch { /* ignoruj – klidně příště */ }
        }

        /// <summary>Zpracuje replace režim (--replace=, --pid=, --wait-ms=); při zpracování ukončí proces.</summary>
        public static bool TryHandleReplaceMode(string[] args)
        {
            // If target or pid stays null, the arguments are not a replace request and false is
            // returned with no side effects.
            string target = null;
            int? pid = null;
            // The default wait is two minutes; the launcher itself passes 180000.
            int waitMs = 120_000;

            foreach (var a in args ?? Array.Empty<string>())
            {
                if (a.StartsWith("--replace=", StringComparison.OrdinalIgnoreCase))
                {
                    // Quotes are trimmed because the launcher wraps the path in quotes when it
                    // builds the argument string.
                    target = a.Substring("--replace=".Length).Trim('"');
                }
                else if (a.StartsWith("--pid=", StringComparison.OrdinalIgnoreCase) && int.TryParse(a.Substring(6), out var p))
                {
                    // Offset 6 is the length of --pid=, so --pid=4242 yields 4242. A value that is
                    // not a number leaves pid null.
                    pid = p;
                }
                else if (a.StartsWith("--wait-ms=", StringComparison.OrdinalIgnoreCase) && int.TryParse(a.Substring(10), out var w))
                {
                    // --wait-ms= is 10 characters long. Values are raised to at least 10 000 ms,
                    // so --wait-ms=5000 becomes 10000.
                    waitMs = Math.Max(10_000, w);
                }
            }

            if (string.IsNullOrWhiteSpace(target) || !pid.HasValue) return false;

            try
            {
                // Any failure, including the timeout while waiting for the old process, ends in a
                // message box rather than an unhandled exception.
                RunReplaceRoutine(target, pid.Value, waitMs);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Aktualizace launcheru selhala: " + ex.Message, "Aktualizace",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Environment.Exit does not return. Once a replace request is recognised, the process
            // ends with code 0 even after a failure, and the true below is never seen.
            Environment.Exit(0);
            return true;
        }

        // --- interní pomocníci ---

        private static HttpClient NewHttpClient()
        {
            // Accepts gzip and deflate encoded responses and sets a 30 second Timeout on the
            // client.
            return new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                         System.Net.DecompressionMethods.Deflate
            })
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        private static async Task<RemoteMeta> LoadRemoteMetaAsync(HttpClient http)
        {
            // Throws on HTTP failure or malformed JSON, and nothing here catches it, so an
            // unreachable server reaches whoever awaited the public method.
            var json = JObject.Parse(await http.GetStringAsync(LAUNCHER_VERSION_URL));
            var display = json.Value<string>("launcherVersion") ?? json.Value<string>("version") ?? "0.0.0.0";
            var url = json.Value<string>("url") ?? DEFAULT_EXE_URL;
            // Trimmed and lowercased so it compares directly with ComputeSha256Hex output. An
            // empty string turns the hash check off.
            var sha = (json.Value<string>("sha256") ?? "").Trim().ToLowerInvariant();
            // The size is kept only when the token is a JSON integer. A string or fractional value
            // leaves it null and skips the length check.
            var size = json["size"]?.Type == JTokenType.Integer ? json.Value<long?>("size") : null;

            var core = display.Split('+')[0]; // před '+' může být build id
            Version rv = Version.TryParse(core, out var v) ? v : new Version(0, 0, 0, 0);

            return new RemoteMeta
            {
                RemoteVersion = rv,
                Display = display,
                Url = url,
                Sha256 = sha,
                Size = size
            };
        }

        /// <summary>
        /// Tries the version sources in a fixed order and returns the first that parses once any
        /// +suffix is dropped, along with that trimmed text for display. Example: an informational
        /// version 1.4.0+build gives (1.4.0, "1.4.0"). If none parses, the zero version is
        /// returned, which makes any parsed remote version look newer.
        /// </summary>
        private static (Version version, string display) GetCurrentVersion()
        {
            // The entry assembly can be null in some hosts, hence the fallback.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            string[] cands = new[]
            {
                asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                FileVersionInfo.GetVersionInfo(Environment.ProcessPath).FileVersion,
                FileVersionInfo.GetVersionInfo(Environment.ProcessPath).ProductVersion,
                asm.GetName().Version?.ToString()
            };

            foreach (var raw in cands)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var core = raw.Split('+')[0].Trim();
                if (Version.TryParse(core, out var v))
                    return (v, core);
            }

            return (new Version(0, 0, 0, 0), "0.0.0.0");
        }

        /// <summary>
        /// Downloads to one fixed temp path, overwriting any earlier download, then checks the
        /// file. Up to three attempts are made. The path is returned only after every check the
        /// metadata asks for has passed.
        /// </summary>
        private static async Task<string> DownloadExeWithVerifyAsync(HttpClient http, RemoteMeta meta)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "BravaNex");
            Directory.CreateDirectory(tempDir);
            var tempExe = Path.Combine(tempDir, "BravaNex_new.exe");

            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // ResponseHeadersRead lets the body be streamed to disk instead of buffered in
                    // memory first.
                    using var resp = await http.GetAsync(meta.Url, HttpCompletionOption.ResponseHeadersRead);
                    resp.EnsureSuccessStatusCode();

                    await using (var src = await resp.Content.ReadAsStreamAsync())
                    await using (var dst = new FileStream(tempExe, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                    {
                        // Both streams are closed at the end of this block, so the length and hash
                        // read below see the complete, flushed file.
                        await src.CopyToAsync(dst);
                    }

                    if (meta.Size.HasValue)
                    {
                        var len = new FileInfo(tempExe).Length;
                        if (len != meta.Size.Value)
                            throw new InvalidOperationException($"Stažená velikost neodpovídá ({len} ≠ {meta.Size.Value}).");
                    }

                    if (!string.IsNullOrEmpty(meta.Sha256))
                    {
                        var hash = ComputeSha256Hex(tempExe);
                        if (!meta.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Kontrola SHA-256 selhala.");
                    }

                    return tempExe;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // The pause runs after every failure, including the third, before the final
                    // exception is thrown.
                    await Task.Delay(800);
                }
            }
            // The last failure is kept as the inner exception so its cause stays visible.
            throw new InvalidOperationException("Nepodařilo se stáhnout novou verzi launcheru.", last);
        }

        private static string ComputeSha256Hex(string path)
        {
            using var fs = File.OpenRead(path);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(fs);
            // BitConverter produces uppercase pairs separated by dashes. Removing the dashes and
            // lowercasing gives the 64-character form held in RemoteMeta.Sha256.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Probes whether the folder can be written by creating and deleting a small file there.
        /// Any exception, not only access denial, is taken to mean elevation is needed.
        /// </summary>
        private static bool RequiresElevationForTarget(string targetExe)
        {
            try
            {
                var dir = Path.GetDirectoryName(targetExe);
                Directory.CreateDirectory(dir);
                var test = Path.Combine(dir, ".__write_test");
                File.WriteAllText(test, "x");
                File.Delete(test);
                return false; // normální zápis zvládneme → UAC není potřeba
            }
            catch { return true; } // UnauthorizedAccess apod. → pak bude potřeba UAC
        }



        // ---- launcher replace technika ----

        private static void ReplaceViaNewProcessAndShutdown(string tempExe)
        {
            var currentPath = Environment.ProcessPath;
            var currentPid = Process.GetCurrentProcess().Id;
            // The running executable's path and process id tell the new copy what to overwrite and
            // which process to wait for.
            var psi = new ProcessStartInfo
            {
                FileName = tempExe,
                Arguments = $"--replace=\"{currentPath}\" --pid={currentPid} --wait-ms=180000",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(tempExe)!
            };
            // The runas verb only takes effect with UseShellExecute true, as set above.
            if (RequiresElevationForTarget(currentPath)) psi.Verb = "runas";

            // Native error 1223 is the case this code reports as a cancelled UAC prompt, and the
            // launcher then keeps running. Other start failures propagate.
            try { Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                MessageBox.Show("Aktualizace launcheru byla zrušena (UAC).", "Aktualizace",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // staré okno se ukončí, aby uvolnilo .exe
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs in the newly started copy: it waits for the old launcher, retries the file swap,
        /// then starts the replaced executable.
        /// </summary>
        private static void RunReplaceRoutine(string targetExe, int oldPid, int waitMs)
        {
            try
            {
                var proc = Process.GetProcessById(oldPid);
                // Only a TimeoutException leaves this block. If GetProcessById throws because the
                // process is already gone, that is treated as having exited.
                if (!proc.HasExited) { if (!proc.WaitForExit(waitMs)) throw new TimeoutException("Původní proces se včas neukončil."); }
            }
            catch (Exception ex) when (ex is not TimeoutException) { /* proces už neběží */ }

            // The running process is the downloaded copy, so its own path is the source of the
            // swap.
            string newExe = Environment.ProcessPath;

            var dir = Path.GetDirectoryName(targetExe)!;
            var backup = targetExe + ".bak";

            // tohle zůstává – používá se to v cross-volume větvi
            var tempCopy = Path.Combine(dir, Path.GetFileName(targetExe) + ".new");

            Directory.CreateDirectory(dir);

            // Twelve attempts with 500 ms pauses cover a file still locked for a moment after the
            // old process exits. The filter lets the twelfth failure escape, and StartTarget is
            // then skipped.
            for (int attempt = 1; attempt <= 12; attempt++)
            {
                try
                {
                    TryReplaceCrossVolumeSafe(newExe, targetExe, backup, tempCopy);
                    break;
                }
                catch (Exception) when (attempt < 12)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
            StartTarget(targetExe);
        }
        /// <summary>
        /// Chooses the swap method by comparing path roots. File.Replace works only within one
        /// volume, so across volumes the new file is first copied next to the target and then
        /// renamed into place.
        /// </summary>
        private static void TryReplaceCrossVolumeSafe(string newExe, string targetExe, string backup, string tempCopy)
        {
            bool sameVolume = string.Equals(Path.GetPathRoot(newExe), Path.GetPathRoot(targetExe), StringComparison.OrdinalIgnoreCase);

            // jistota, že NIKDE nenecháme .new
            try { if (File.Exists(tempCopy)) File.Delete(tempCopy); } catch { }

            if (sameVolume)
            {
                if (File.Exists(targetExe))
                    File.Replace(newExe, targetExe, backup, ignoreMetadataErrors: false);
                else
                    File.Move(newExe, targetExe);
                return;
            }

            // Cross-volume bez .new reliktu:
            File.Copy(newExe, tempCopy, overwrite: true);

            // File.Move without overwrite throws if the destination exists, so the old backup is
            // removed before the target is moved onto its name.
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }

            if (File.Exists(targetExe))
                File.Move(targetExe, backup);

            File.Move(tempCopy, targetExe);

            try { if (File.Exists(tempCopy)) File.Delete(tempCopy); } catch { }
        }


        /// <summary>
        /// Starts the replaced executable with no arguments, so it comes up as a normal launch.
        /// </summary>
        private static void StartTarget(string targetExe)
        {
            var psi = new ProcessStartInfo
            {
                FileName = targetExe,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(targetExe)!
            };
            Process.Start(psi);
        }
    }
}
