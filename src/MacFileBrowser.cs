/*
 * Shows native macOS open and save dialogs by running AppleScript through /usr/bin/osascript as a
 * child process and reading what it prints. Each method builds a script, escapes it into a single
 * -e argument, blocks until the user closes the dialog, and then turns standard output into paths.
 * The open panels allow several files: the script joins their POSIX paths with linefeeds, and the
 * C# side splits them and keeps only names ending in a fixed suffix (.chip or .txt). The save
 * panel returns one path and adds the extension if needed. Empty output, as when the dialog is
 * cancelled, gives an empty array or string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public static class MacFileBrowser
{
    // Keeps caller text from closing the AppleScript string literal
    private static string SanitizeForScript(string s)
    {
        // Backslashes are dropped and double quotes become single quotes, so a title of say "hi"
        // appears in the prompt as say 'hi'.
        return (s ?? "").Replace("\\", "").Replace("\"", "'");
    }

    public static string[] OpenFilePanel(string title, string dir, string extension)
    {
        // The doubled braces in the interpolated string produce a literal {} in the script, which
        // is AppleScript's empty list.
        string script =
            $"set chosenFiles to choose file with prompt \"{SanitizeForScript(title)}\" with multiple selections allowed\n" +
            $"set filePaths to {{}}\n" +
            $"repeat with aFile in chosenFiles\n" +
            $"    set end of filePaths to POSIX path of aFile\n" +
            $"end repeat\n" +
            $"set AppleScript's text item delimiters to linefeed\n" +
            $"return filePaths as text";


        // Every double quote in the script is escaped as \" so that the whole multi-line script
        // reaches osascript as one -e argument with its quotes intact.
        var startInfo = new ProcessStartInfo("/usr/bin/osascript", $"-e \"{script.Replace("\"", "\\\"")}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using var proc = Process.Start(startInfo);
        // Reading stdout to the end before WaitForExit blocks until the dialog closes and keeps a
        // full output pipe from stalling the child process.
        string result = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();

        // Cancelling the dialog prints nothing to stdout because stderr is not redirected, so the
        // result is an empty array rather than an exception.
        if (string.IsNullOrWhiteSpace(result))
            return Array.Empty<string>();

        var paths = new List<string>();
        // Splitting on both \n and \r with RemoveEmptyEntries means CRLF endings leave no blank
        // entries; "/a/x.chip\n/b/y.txt\n" yields two lines.
        string[] lines = result.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            string p = line.Trim();
            // The suffix test ignores case, so "/a/x.chip" and "/a/B.CHIP" are kept and "/b/y.txt"
            // is dropped.
            if (p.EndsWith(".chip", StringComparison.OrdinalIgnoreCase))
                paths.Add(p);
        }
        return paths.ToArray();
    }
    public static string OpenSavePanel(string title, string defaultName, string extension)
    {
        string script =
            $"set savePath to choose file name with prompt \"{SanitizeForScript(title)}\" default name \"{SanitizeForScript(defaultName)}\"\n" +
            $"return POSIX path of savePath";

        var startInfo = new ProcessStartInfo("/usr/bin/osascript", $"-e \"{script.Replace("\"", "\\\"")}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using var proc = Process.Start(startInfo);
        string result = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();

        if (string.IsNullOrWhiteSpace(result))
            return string.Empty;

        // Ensure it ends with extension
        string outPath = result.Trim();
        // The extension is given without its dot: with "chip", "/tmp/board" becomes
        // "/tmp/board.chip", while "/tmp/board.CHIP" is left as it is.
        if (!outPath.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            outPath += "." + extension;

        return outPath;
    }
    public static string[] OpenImageFilePanel(string title, string dir = "")
    {
        string extension = "txt";
        string script =
            $"set chosenFiles to choose file with prompt \"{SanitizeForScript(title)}\" with multiple selections allowed\n" +
            $"set filePaths to {{}}\n" +
            $"repeat with aFile in chosenFiles\n" +
            $"    set end of filePaths to POSIX path of aFile\n" +
            $"end repeat\n" +
            $"set AppleScript's text item delimiters to linefeed\n" +
            $"return filePaths as text";


        var startInfo = new ProcessStartInfo("/usr/bin/osascript", $"-e \"{script.Replace("\"", "\\\"")}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using var proc = Process.Start(startInfo);
        string result = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();

        if (string.IsNullOrWhiteSpace(result))
            return Array.Empty<string>();

        var paths = new List<string>();
        string[] lines = result.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            string p = line.Trim();
            // The suffix is built from the local extension, so only paths ending in ".txt" (any
            // case) are returned.
            if (p.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
                paths.Add(p);
        }
        return paths.ToArray();
    }
    public static string[] OpenFontFilePanel(string title, string dir = "")
    {
        string script =
            $"set chosenFiles to choose file with prompt \"{SanitizeForScript(title)}\" with multiple selections allowed\n" +
            $"set filePaths to {{}}\n" +
            $"repeat with aFile in chosenFiles\n" +
            $"    set end of filePaths to POSIX path of aFile\n" +
            $"end repeat\n" +
            $"set AppleScript's text item delimiters to linefeed\n" +
            $"return filePaths as text";


        var startInfo = new ProcessStartInfo("/usr/bin/osascript", $"-e \"{script.Replace("\"", "\\\"")}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using var proc = Process.Start(startInfo);
        string result = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();

        if (string.IsNullOrWhiteSpace(result))
            return Array.Empty<string>();

        var paths = new List<string>();
        string[] lines = result.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            string p = line.Trim();
            // Same filtering as the other open panels, with the suffix written inline as ".txt".
            if (p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                paths.Add(p);
        }
        return paths.ToArray();
    }
}
