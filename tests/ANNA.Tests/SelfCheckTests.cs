using System.Diagnostics;

namespace ANNA.Tests;

public class SelfCheckTests
{
    // Runs `ANNA.exe --preview DIR` as its own process: under Mono, UI await continuations inside the test host stick to
    // the thread that created the first form. The test output folder holds ANNA.exe and the stand-in NAudio.dll.
    [Fact]
    public async Task PreviewSelfCheckRunsToItsEnd()
    {
        var directory = Path.Combine(Path.GetTempPath(), "anna-selfcheck-" + Guid.NewGuid().ToString("N"));
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ANNA.exe");
        // The Mono.Runtime type exists only under Mono. There the exe has to be started through
        // "mono".
        var mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"--preview \"{directory}\"")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(directory, "profile"); // Mono's LocalApplicationData
        try
        {
            using var process = Process.Start(start)!;
            // Standard error is read while the process runs, so a full pipe cannot stall the child
            // before it exits.
            var error = process.StandardError.ReadToEndAsync();
            // The wait is 900,000 ms, which is 15 minutes. On timeout the process is killed so it
            // does not outlive the test.
            var finished = process.WaitForExit(900_000);
            if (!finished) process.Kill();
            Assert.True(finished, "Self-check did not finish.");
            Assert.True(process.ExitCode == 0, await error);
            Assert.True(File.Exists(Path.Combine(directory, "ui-checks.json")));
            Assert.True(File.Exists(Path.Combine(directory, "avatar-checks.json")));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
