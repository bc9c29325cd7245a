using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests {
    // The caller starts the helper as "Updator.exe update.run <updater> <target> [sha256]". Each of
    // these starts must end by itself with exit code 0 and leave the updater file in place.
    [Theory]
    [InlineData("")]
    [InlineData("update.check update.exe soft.exe")]
    [InlineData("update.run \"\" soft.exe")]
    [InlineData("update.run update.exe soft.exe")]
    public void StartEndsByItselfAndKeepsTheUpdater(string arguments) {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string updater = Path.Combine(dir, "update.exe");
        File.WriteAllText(updater, "updater");
        File.WriteAllText(Path.Combine(dir, "soft.exe"), "target");
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updator.exe"), arguments) {
            UseShellExecute = false,
            WorkingDirectory = dir
        };
        using (Process proc = Process.Start(info)) {
            bool ended = proc.WaitForExit(30000);
            if (!ended) {
                proc.Kill();
            }
            Assert.True(ended, "Updator.exe did not end by itself");
            Assert.Equal(0, proc.ExitCode);
        }
        Assert.True(File.Exists(updater));
        Directory.Delete(dir, true);
    }
}
