/*
 * Finds the processes that keep client files busy and ends them. GetLockingProcesses asks the
 * Windows Restart Manager which processes hold one file. GuessProcessesInFolder instead scans
 * every running process for an executable under a folder. Either list can be shown with
 * FormatProcList or passed to TryCloseAndKill, which first asks the processes to close and then
 * kills the rest. WaitAll gives each of those phases a time limit shared across the whole list,
 * and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BravaNex
{
    // zjištění a ukončení procesů, které drží soubory klienta
    public static class RestartManagerUtil
    {
        // --- Windows Restart Manager (rstrtmgr.dll) ---
        private const int ERROR_MORE_DATA = 234;
        /// <summary>
        /// Session key length in characters; the StringBuilder gets one more for the terminating
        /// null.
        /// </summary>
        private const int CCH_RM_SESSION_KEY = 32;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Must match the native record field by field, including the fixed-size inline strings, or
        /// every array element after the first would be misread; only dwProcessId is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>Procesy, které drží daný soubor (dle Restart Manageru); při jakékoli chybě prázdný seznam.</summary>
        public static List<Process> GetLockingProcesses(string path)
        {
            var result = new List<Process>();
            // The outer catch also covers the native library failing to load, as on a system
            // without rstrtmgr.dll, which yields the empty list.
            try
            {
                if (RmStartSession(out var handle, 0, new StringBuilder(CCH_RM_SESSION_KEY + 1)) != 0) return result;
                try
                {
                    if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0) return result;

                    uint count = 0, reasons = 0;
                    // With count 0 and no array, a file that is held gives ERROR_MORE_DATA and
                    // sets needed; a return of 0 means nothing holds it, and any other code is an
                    // error, so both keep the empty list.
                    if (RmGetList(handle, out var needed, ref count, null, ref reasons) != ERROR_MORE_DATA) return result;

                    var infos = new RM_PROCESS_INFO[needed];
                    // count passes in the array capacity and comes back as the number of entries
                    // actually written, which the loop uses.
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, infos, ref reasons) != 0) return result;

                    for (int i = 0; i < count; i++)
                    {
                        // GetProcessById throws if that process has already exited, and the entry
                        // is then skipped.
                        try { result.Add(Process.GetProcessById(infos[i].Process.dwProcessId)); }
                        catch { /* proces mezitím skončil */ }
                    }
                }
                finally
                {
                    // This also runs on every early return, so a started session is always ended.
                    RmEndSession(handle);
                }
            }
            catch { /* Restart Manager není k dispozici */ }
            return result;
        }

        /// <summary>Běžící procesy (kromě launcheru samotného), jejichž hlavní modul leží ve složce (nebo pod ní).</summary>
        public static List<Process> GuessProcessesInFolder(string folder)
        {
            var full = Path.GetFullPath(folder);
            // koncový oddělovač: C:\game nebere C:\game2\x.exe
            var prefix = Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;

            var result = new List<Process>();
            foreach (var p in Process.GetProcesses())
            {
                // The launcher itself is never returned, even when it runs from inside the folder.
                if (p.Id == Environment.ProcessId) continue;
                try
                {
                    // MainModule throws when modules can't be read or the process has exited, and
                    // such processes are skipped. Matching ignores case on every platform.
                    var file = p.MainModule?.FileName;
                    if (file != null && Path.GetFullPath(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        result.Add(p);
                }
                catch { /* modul nelze přečíst (práva, proces skončil) */ }
            }
            return result;
        }

        /// <summary>Jména a PID procesů na jednom řádku.</summary>
        public static string FormatProcList(List<Process> procs)
            => string.Join(", ", procs.Select(p =>
            {
                // ProcessName throws once the process is gone, so the output can mix forms, e.g.
                // "sleep (PID 1234), PID 99".
                try { return $"{p.ProcessName} (PID {p.Id})"; }
                catch { return $"PID {p.Id}"; }
            }));

        /// <summary>Požádá o zavření hlavního okna, po closeWait zbylé zabije; true = všechny skončily.</summary>
        public static bool TryCloseAndKill(List<Process> procs, TimeSpan closeWait, TimeSpan killWait)
        {
            // Phase one only requests a close; processes without a main window are left for the
            // kill phase.
            foreach (var p in procs)
            {
                try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
            }
            WaitAll(procs, closeWait);

            foreach (var p in procs)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
            WaitAll(procs, killWait);

            // An empty list gives true, and a process whose state can't be read counts as still
            // running.
            return procs.All(p =>
            {
                try { return p.HasExited; } catch { return false; }
            });
        }

        // společný limit pro všechny procesy
        private static void WaitAll(List<Process> procs, TimeSpan wait)
        {
            // One deadline covers the whole list. With wait 5 s and a first process taking 3 s,
            // the second waits at most 2 s and later ones get only a zero-timeout check.
            var sw = Stopwatch.StartNew();
            foreach (var p in procs)
            {
                var left = wait - sw.Elapsed;
                // Negative remaining time is clamped to zero, which makes WaitForExit an immediate
                // check.
                try { if (!p.HasExited) p.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero); } catch { }
            }
        }
    }
}
