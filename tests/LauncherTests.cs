/*
 * Tests run the built launcher DLL as a child process whose XDG_DATA_HOME, TMPDIR and PATH all
 * point into a fresh root folder for each test instance. A shell script named xdg-open sits first
 * on PATH and writes its arguments to a file. Each test then checks which opener got which page
 * path or URI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the built launcher as users do, with its folders in a fresh temp folder and stand-in openers
// that record their arguments, so no real browser starts.
public class LauncherTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "dazi test " + Guid.NewGuid().ToString("N"));
    string Data => Path.Combine(root, "data");
    string Tmp => Path.Combine(root, "tmp");
    string Opened => Path.Combine(root, "opened");
    string Page => Path.Combine(Data, "Dazi", "game.html");

    public LauncherTests()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Tmp);
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        StandIn(Path.Combine(root, "bin", "xdg-open"), Opened);
    }

    public void Dispose() => Directory.Delete(root, true);

    static void StandIn(string path, string record)
    {
        // The arguments are written to a .part file and then moved, so the record file only
        // appears once complete and Recorded never reads half a write.
        File.WriteAllText(path, "#!/bin/sh\nprintf '%s' \"$*\" > \"" + record + ".part\" && mv \"" + record + ".part\" \"" + record + "\"\n");
        // Without the execute bit the shell would not run the script when PATH is searched for
        // xdg-open.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    void Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = root };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DaziStandalone.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = Data;
        psi.Environment["TMPDIR"] = Tmp;
        psi.Environment["PATH"] = Path.Combine(root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        using (Process p = Process.Start(psi)) p.WaitForExit();
    }

    // The launcher does not wait for what it starts.
    static string Recorded(string file)
    {
        // Waits at most 50 × 100 ms = 5 s; if the file is still missing, ReadAllText throws and
        // the test fails.
        for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(100);
        return File.ReadAllText(file);
    }

    [Fact]
    public void ExtractOnlyReplacesThePageAndOpensNothing()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Page));
        File.WriteAllText(Page, "stale");
        Run("-x");
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "game.html")), File.ReadAllBytes(Page));
        Assert.False(File.Exists(Opened));
    }

    [Fact]
    public void WithoutBrowserTheDefaultHandlerOpensThePage()
    {
        Run();
        Assert.Equal(Page, Recorded(Opened));
    }

    [Fact]
    public void AnInstalledBrowserOpensThePageAsAnApp()
    {
        string browser = Path.Combine(root, "browser");
        StandIn(Path.Combine(Data, "Microsoft\\Edge\\Application\\msedge.exe"), browser);
        Run();
        string args = Recorded(browser);
        // AbsoluteUri percent-encodes the space in root, so "dazi test …" appears as
        // "dazi%20test…" in the expected argument.
        Assert.Equal("--app=" + new Uri(Page).AbsoluteUri, args);
        Assert.False(File.Exists(Opened));
    }

    [Fact]
    public void AnUnwritableFolderFallsBackToTheTempCopy()
    {
        // A plain file named Dazi takes the place where the launcher's Dazi folder would go.
        File.WriteAllText(Path.Combine(Data, "Dazi"), "");
        Run();
        Assert.Equal(Path.Combine(Tmp, "dazi_game.html"), Recorded(Opened));
    }
}
