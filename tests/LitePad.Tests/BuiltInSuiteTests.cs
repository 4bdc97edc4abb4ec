using System.Diagnostics;

namespace LitePad.Tests;

/// <summary>The program's own verification runs, each started as its own process the way a user starts them.</summary>
public class BuiltInSuiteTests
{
    static (int Exit, string[] Results) Run(string flag, string results)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "test-results", results);
        if (File.Exists(file)) File.Delete(file);
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "LitePad.exe")}\" {flag}") { UseShellExecute = false })!;
        if (!process.WaitForExit(15 * 60 * 1000)) { process.Kill(); throw new TimeoutException(flag); }
        return (process.ExitCode, File.ReadAllLines(file));
    }

    [Theory]
    [InlineData("--macro-test", "macro-results.txt")]
    [InlineData("--monitor-test", "monitor-results.txt")]
    [InlineData("--ui-test", "ui-results.txt")]
    [InlineData("--search-test", "search-results.txt")]
    [InlineData("--window-test", "window-results.txt")]
    [InlineData("--fold-test", "fold-results.txt")]
    [InlineData("--indent-test", "indent-results.txt")]
    [InlineData("--dialog-test", "dialog-results.txt")]
    public void SuitePasses(string flag, string results)
    {
        var (exit, lines) = Run(flag, results);
        Assert.True(exit == 0 && lines.Last() == "ALL TESTS PASSED", string.Join("\n", lines.Where(x => x.StartsWith("FAIL"))));
    }

    /// <summary>
    /// The full run passes every check up to the preview's first script, which the browser stand-in cannot run.
    /// </summary>
    [Fact]
    public void SelfTestPassesUpToThePreviewScripts()
    {
        var (exit, lines) = Run("--self-test", "results.txt");
        Assert.Equal(1, exit);
        Assert.Contains("PASS Tests completed without opening or modifying user documents", lines);
        Assert.Contains("no script engine", lines.Single(x => x.StartsWith("FAIL")));
    }
}
