using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests
{
    static int Run(string setup, string args)
    {
        var start = new ProcessStartInfo("mono", "\"" + setup + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(start))
        {
            p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(120000), "installer did not finish");
            return p.ExitCode;
        }
    }

    [Theory]
    [InlineData("Setup-1.2.3")]
    [InlineData("Setup-1.2.5")]
    public void QaInstallStaysInsideItsFolderAndQaRemoveNeedsAReceipt(string part)
    {
        var setup = Path.Combine(Support.RepoRoot(), part, "bin", "Debug", "net48", "Setup.exe");
        Assert.True(File.Exists(setup), setup);
        var outside = Path.Combine(Support.NewDir(), "elsewhere");
        Assert.Equal(2, Run(setup, "--qa-install \"" + outside + "\""));
        Assert.False(Directory.Exists(outside));
        var qa = Path.Combine(Support.NewDir(), "installer-qa");
        Directory.CreateDirectory(qa);
        Assert.Equal(1, Run(setup, "--qa-install \"" + Path.Combine(qa, "root") + "\""));
        var error = File.ReadAllText(Directory.GetFiles(qa, "setup-error-*.txt").Single());
        Assert.DoesNotContain(".NET Framework 4.8 is required", error);
        Assert.DoesNotContain("Payload hash mismatch", error);
        Assert.Contains("Outside package", error);
        Assert.Empty(Directory.GetDirectories(Path.Combine(qa, "root"), "stage-*"));
        var removeQa = Path.Combine(Support.NewDir(), "installer-qa"); var installed = Path.Combine(removeQa, "root");
        Directory.CreateDirectory(installed); File.WriteAllText(Path.Combine(installed, "keep.txt"), "user file");
        Assert.Equal(1, Run(setup, "--qa-remove \"" + installed + "\""));
        Assert.Contains("Missing receipt", File.ReadAllText(Directory.GetFiles(removeQa, "setup-error-*.txt").Single()));
        Assert.Equal("user file", File.ReadAllText(Path.Combine(installed, "keep.txt")));
    }
}
