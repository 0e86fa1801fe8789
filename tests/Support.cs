using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support
{
    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string RepoRoot()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "RM-Reset-Lite.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("RM-Reset-Lite.sln");
    }
}
