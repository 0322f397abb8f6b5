using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built OcxPreview.exe under mono as its own process, the way its host program does.
public class OcxPreviewTests
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/OcxPreview.exe"));

    static (string[] lines, int code) Run(string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (output.Split('\n', StringSplitOptions.RemoveEmptyEntries), p.ExitCode);
    }

    [Theory]
    [InlineData()]
    [InlineData("--ocx", "/nicht/da.ocx")]
    public void MissingOcxIsReported(params string[] args)
    {
        var (lines, code) = Run(Path.GetTempPath(), args);
        Assert.Equal(new[] { "FEHLER|Vorschau-OCX nicht gefunden" }, lines);
        Assert.Equal(2, code);
    }

    [Fact]
    public void RelativeOcxIsFoundInEepAndItsTypeLibraryRead()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "ohne.ocx"), "keine Typbibliothek");
        // --key takes no value: the --ocx after it must still be read as its own option.
        var (lines, code) = Run(Path.GetTempPath(), "--eep", dir, "--key", "--ocx", "ohne.ocx");
        Assert.Single(lines);
        Assert.StartsWith("FEHLER|", lines[0]);
        Assert.NotEqual("FEHLER|Vorschau-OCX nicht gefunden", lines[0]);
        Assert.Equal(2, code);
        Directory.Delete(dir, true);
    }
}
