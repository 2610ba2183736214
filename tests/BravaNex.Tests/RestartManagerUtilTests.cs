/*
 * Tests for RestartManagerUtil that start a real process from a copy of /bin/sleep, so they need a
 * system that has that binary. Each test gets its own temporary folder with a game subfolder.
 */
using System.Diagnostics;
using BravaNex;
using Xunit;

public class RestartManagerUtilTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bravanex-rm-" + Guid.NewGuid().ToString("N"));

    public RestartManagerUtilTests() => Directory.CreateDirectory(Path.Combine(_root, "game"));
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ProcessInFolder_IsFound_AndEnded()
    {
        var exe = Path.Combine(_root, "game", "sleep");
        // The copy makes the started process's main module lie under the game folder.
        File.Copy("/bin/sleep", exe);
        using var proc = Process.Start(exe, "60");
        try
        {
            var found = RestartManagerUtil.GuessProcessesInFolder(Path.Combine(_root, "game"));
            Assert.Contains(found, p => p.Id == proc.Id);
            // As text, "gam" is a prefix of "game", but the added trailing separator keeps the
            // process out.
            Assert.DoesNotContain(RestartManagerUtil.GuessProcessesInFolder(Path.Combine(_root, "gam")), p => p.Id == proc.Id);
            Assert.Contains($"PID {proc.Id}", RestartManagerUtil.FormatProcList(found));
            // The test host must not report itself when scanning its own folder.
            Assert.DoesNotContain(RestartManagerUtil.GuessProcessesInFolder(Path.GetDirectoryName(Environment.ProcessPath)!), p => p.Id == Environment.ProcessId);

            // sleep has no main window, so it outlives closeWait and ends only in the kill phase.
            Assert.True(RestartManagerUtil.TryCloseAndKill(found, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)));
            Assert.True(proc.HasExited);
        }
        finally
        {
            if (!proc.HasExited) proc.Kill();
        }
    }

    [Fact]
    public void LockingProcesses_WithoutRestartManager_IsEmpty()
    {
        var file = Path.Combine(_root, "game", "a.dll");
        File.WriteAllText(file, "x");
        // The file is held open with no sharing, but the result is still empty because the Restart
        // Manager calls fail here and the exception is caught.
        using var held = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None);

        Assert.Empty(RestartManagerUtil.GetLockingProcesses(file));
    }
}
