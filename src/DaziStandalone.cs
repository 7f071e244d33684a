/*
 * Copies an HTML page embedded in the running assembly to a per-user folder and opens it. Main
 * extracts it first, falling back to the temp folder if that location can't be written. It then
 * asks FindBrowser for an Edge or Chrome executable to show the page in app mode. Without one, or
 * if that launch fails, the shell opens the page with its default handler.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

internal class DaziStandalone
{
    private const string RES = "game.html";

    [STAThread]
    static void Main(string[] args)
    {
        // Passing -x anywhere among the arguments stops after extraction, so the page is written
        // but not opened.
        bool extOnly = false;
        if (args != null)
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-x") extOnly = true;

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dazi");
        string file = Path.Combine(dir, RES);
        var asm = Assembly.GetExecutingAssembly();

        Stream src = asm.GetManifestResourceStream(RES);
        // A missing resource ends the program before anything is written.
        if (src == null) return;

        try
        {
            Directory.CreateDirectory(dir);
            using (FileStream dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
        }
        catch
        {
            // The fallback opens a fresh resource stream because the first copy may already have
            // consumed part of src.
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "dazi_game.html");
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                using (Stream s = asm.GetManifestResourceStream(RES))
                {
                    if (s != null)
                        using (FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                            s.CopyTo(dst);
                }
                // Later steps use file and dir, so both now point to the temp copy.
                file = tmp;
                dir = Path.GetDirectoryName(tmp);
            }
            catch
            {
                // If neither location can be written, the program exits, and the finally block
                // still disposes src.
                return;
            }
        }
        finally
        {
            src.Dispose();
        }

        if (extOnly) return;

        // The browser's --app switch takes a URL, so the local path is turned into a file: URI.
        string uri = new Uri(file).AbsoluteUri;
        string browser = FindBrowser();

        try
        {
            if (browser != null)
            {
                var psi = new ProcessStartInfo(browser, "--app=" + uri);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = dir;
                Process.Start(psi);
            }
            else
            {
                var psi = new ProcessStartInfo(file);
                psi.UseShellExecute = true;
                psi.WorkingDirectory = dir;
                Process.Start(psi);
            }
        }
        catch
        {
            // As a last attempt, the shell opens the file with no working directory set, and any
            // failure here is ignored.
            try
            {
                var psi = new ProcessStartInfo(file);
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns the first candidate that exists, checking Edge locations before Chrome's, or null if
    /// none exists.
    /// </summary>
    static string FindBrowser()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string[] candidates = {
            Path.Combine(pfx86, "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(local, "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(pfx86, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe")
        };

        foreach (string c in candidates)
            if (c.Length > 0 && File.Exists(c))
                return c;
        return null;
    }
}
