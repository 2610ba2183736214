/*
 * The application entry point runs in one of two modes. In replace mode the process installs a new
 * launcher build: it reads the target path, old process id and wait time from the command line,
 * waits for the old process and for the target file to be unlocked, puts the running executable in
 * the target's place with the old file kept as .bak, and starts the target. If anything fails it
 * restores the .bak. Otherwise it allows one running instance, cleans a leftover backup, starts
 * the silent self-update check and opens the main window. OnExit releases the single-instance
 * mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace BravaNex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 1) pokud je spuštěn v replace módu, zpracuj a skonči
            if (e.Args != null && e.Args.Any(a => a.StartsWith("--replace", StringComparison.OrdinalIgnoreCase)))
            {
                // Matches any argument beginning with --replace: the bare flag and the = and :
                // forms parsed below.
                RunReplaceModeAndExit(e.Args);
                return; // Shutdown proběhne uvnitř
            }

            // 2) single-instance (jen běžný běh)
            _singleInstance = new System.Threading.Mutex(true, "BravaNex_SingleInstance", out bool createdNew);
            // The mutex is requested with initial ownership. createdNew is false when another
            // process already created it, and this instance then exits before any window exists.
            if (!createdNew)
            {
                this.Shutdown();
                return;
            }

            // 3) úklid po případném .bak
            LauncherSelfUpdate.TryCleanupOldBackup();
            // Not awaited, so the main window opens while the remote check runs. If a newer
            // version is found, the update shuts this application down.
            _ = LauncherSelfUpdate.ForceUpdateIfNewerAsync();

            base.OnStartup(e);
            var w = new MainWindow();
            this.MainWindow = w;
            w.Show();
        }
        private static void RunReplaceModeAndExit(string[] args)
        {
            // cíl sdílí i obnova ze zálohy níže
            string target = null;
            try
            {
                // Sesbírej parametry z více možných podob:
                // "--replace PATH" | "--replace=PATH" | "--replace:PATH"
                int pid = -1;
                // Defaults are no pid (-1) and a 180 000 ms wait, the same value the launcher
                // passes.
                int waitMs = 180_000;

                foreach (var a in args ?? Array.Empty<string>())
                {
                    // The bare flag carries its path in the next argument, which the fallback
                    // after the loop picks up.
                    if (a.Equals("--replace", StringComparison.OrdinalIgnoreCase))
                    {
                        // cílový EXE je v dalším argumentu (pokud ho tam nedal dřív jako =)
                        // pokud je to poslední argument, je null a zpracujeme fallback níže
                        continue;
                    }
                    if (a.StartsWith("--replace=", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("--replace:", StringComparison.OrdinalIgnoreCase))
                    {
                        // IndexOfAny finds the first = or :, which is the separator right after
                        // the flag name. So --replace:C:\app\x.exe keeps the drive colon and gives
                        // C:\app\x.exe.
                        target = a.Substring(a.IndexOfAny(new[] { '=', ':' }) + 1).Trim('"');
                        continue;
                    }
                    if (a.StartsWith("--pid=", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("--pid:", StringComparison.OrdinalIgnoreCase))
                    {
                        var part = a.Substring(a.IndexOfAny(new[] { '=', ':' }) + 1).Trim();
                        // A value that does not parse sets pid to 0, which skips the wait below
                        // just as a missing pid does.
                        int.TryParse(part, out pid);
                        continue;
                    }
                    if (a.StartsWith("--wait-ms=", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("--wait-ms:", StringComparison.OrdinalIgnoreCase))
                    {
                        var part = a.Substring(a.IndexOfAny(new[] { '=', ':' }) + 1).Trim();
                        int.TryParse(part, out waitMs);
                        // A value that does not parse leaves waitMs at 0 before the clamp, so the
                        // wait becomes 10 000 ms. --wait-ms=500 likewise becomes 10000.
                        waitMs = Math.Max(10_000, waitMs);
                        continue;
                    }
                }

                // Fallback: "--replace" "CESTA"
                if (target == null)
                {
                    // Example: the arguments --replace and "C:\app\x.exe" give the second one,
                    // quotes trimmed, as the target.
                    var i = Array.FindIndex(args, s => s.Equals("--replace", StringComparison.OrdinalIgnoreCase));
                    if (i >= 0 && i + 1 < args.Length)
                        target = args[i + 1].Trim('"');
                }

                if (string.IsNullOrWhiteSpace(target))
                {
                    // nic k dělání → bezpečně skonči
                    Application.Current.Shutdown();
                    return;
                }

                // The path of the running process, the new build, is the source that is copied or
                // moved onto the target.
                var sourceExe = Process.GetCurrentProcess().MainModule.FileName;
                var dir = Path.GetDirectoryName(target)!;
                var backup = target + ".bak";
                var tempNew = Path.Combine(dir, Path.GetFileName(target) + ".new");

                // ujisti se, že cílová složka existuje
                Directory.CreateDirectory(dir);

                // počkej, až skončí PID staré instance (nejčastěji launcher)
                if (pid > 0)
                {
                    try
                    {
                        var p = Process.GetProcessById(pid);
                        // The wait's result is ignored; WaitUntilUnlocked below is the second
                        // guard against a target that is still locked.
                        if (!p.HasExited) p.WaitForExit(waitMs);
                    }
                    catch { /* proces už nejspíš neexistuje */ }
                }

                // Počkej, až není cílový EXE zamčený (Windows jistota)
                WaitUntilUnlocked(target, waitMs);

                // Cleanup pro případ předchozích neúspěchů
                bool sameVolume = string.Equals(Path.GetPathRoot(sourceExe), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase);
                // Leftovers from an earlier failed run are removed, so the cross-volume move onto
                // the backup name does not hit an existing file.
                SafeDelete(backup);
                SafeDelete(tempNew);

                // Několik pokusů s retry
                for (int attempt = 1; attempt <= 12; attempt++)
                {
                    try
                    {
                        if (sameVolume)
                        {
                            if (File.Exists(target))
                            {
                                // With ignoreMetadataErrors true, the swap succeeds even if the
                                // old file's attributes cannot be merged onto the replacement.
                                File.Replace(sourceExe, target, backup, ignoreMetadataErrors: true);
                            }
                            else
                            {
                                File.Move(sourceExe, target);
                            }
                        }
                        else
                        {
                            // ⚠️ 1) nejdřív zkopíruj sourceExe → tempNew
                            File.Copy(sourceExe, tempNew, overwrite: true);

                            // 2) holt smaž stará záloha (pokud existuje)
                            if (File.Exists(backup)) SafeDelete(backup);

                            // 3) když existuje cíl, posuň ho na backup
                            if (File.Exists(target)) File.Move(target, backup);

                            // 4) přesuň hotový NEW na cíl (takhle už je target "čistý")
                            File.Move(tempNew, target);
                        }

                        break;
                    }
                    catch
                    {
                        // Rethrowing after the twelfth failure hands control to the restore branch
                        // below.
                        if (attempt == 12) throw;
                        System.Threading.Thread.Sleep(500);
                    }
                }
                StartTargetProcess(target);
            }
            catch
            {
                // neúspěch → zkus obnovit původní verzi ze zálohy
                try
                {
                    // Restores only when a backup exists. The current target is removed, the
                    // backup renamed back and then started, so the previous launcher is left
                    // running.
                    if (target != null)
                    {
                        var backup = target + ".bak";
                        if (File.Exists(backup))
                        {
                            if (File.Exists(target)) SafeDelete(target);
                            File.Move(backup, target);
                            StartTargetProcess(target);
                        }
                    }
                }
                catch { }
            }
            finally
            {
                // Replace mode never shows a window, so the application always ends here, whether
                // the swap succeeded, was restored or had nothing to do.
                Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// Tries an exclusive read-write open every 200 ms. It returns when that succeeds, when the
        /// file no longer exists or after maxWaitMs, and does not signal which of these happened.
        /// </summary>
        private static void WaitUntilUnlocked(string path, int maxWaitMs)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (File.Exists(path) && sw.ElapsedMilliseconds < maxWaitMs)
            {
                try
                {
                    using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    break; // otevřeno → není zamčeno
                }
                catch { System.Threading.Thread.Sleep(200); }
            }
        }
        private static void StartTargetProcess(string targetExe)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = targetExe,
                WorkingDirectory = Path.GetDirectoryName(targetExe)!,
                UseShellExecute = true
            });
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }


        /// <summary>
        /// Held for the lifetime of a normal run; it stays null in replace mode.
        /// </summary>
        private static System.Threading.Mutex _singleInstance;

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as in an instance that
            // found it already created; the catch absorbs that.
            try { _singleInstance?.ReleaseMutex(); } catch { }
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
