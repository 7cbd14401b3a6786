using System.Diagnostics;

// The tester stand-in that stubs/run plugs in, and changes to what is plugged in.
public static class Tester
{
    /// <summary>
    /// The port lister sees a tester through this entry and its device/tty folder.
    /// </summary>
    const string Entry = "/sys/class/tty/tty.usbmodemVETUS";

    public static string LogPath => Environment.GetEnvironmentVariable("VETUS_DEVICE_LOG")
        ?? throw new InvalidOperationException("No tester plugged in: run the tests under stubs/run.");

    // The lines the tester printed after this point of its log; they may reach the file a little late.
    public static Func<string, bool> PrintsFromNow()
    {
        // Later lines are read from this log offset on.
        long mark = new FileInfo(LogPath).Length;
        return line =>
        {
            // The tester writes on its own time, so the log is polled every 20 ms for up to three
            // seconds. Only whole lines match.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 3000; Thread.Sleep(20))
                if (File.ReadAllText(LogPath).Substring((int)mark).Split('\n').Contains(line))
                    return true;
            return false;
        };
    }

    // Takes the tester's port off the system's list, as unplugging it would.
    public static IDisposable Unplug()
    {
        Directory.Delete(Entry, true);
        // Recreating the folders is enough for the port to be listed again.
        return new Undo(() => Directory.CreateDirectory(Entry + "/device/tty"));
    }

    // Plugs in a second tester stand-in on its own pty pair, listed beside the first as
    // stubs/run lists that one, with the upload switch and code chunk size as given.
    public static IDisposable PlugSecond(string port, bool uploadMode, int codeChunk = 48)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var relay = Process.Start("socat", $"pty,raw,echo=0,link={dir}/device pty,raw,echo=0,link={dir}/host");
        // The links exist only once socat is running, and both are needed below.
        while (!File.Exists($"{dir}/device") || !File.Exists($"{dir}/host"))
            Thread.Sleep(20);
        var device = Process.Start(new ProcessStartInfo("dotnet", $"VetusDevice.dll {dir}/device --upload-mode {(uploadMode ? "on" : "off")} --code-chunk {codeChunk}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        });
        device.StandardOutput.ReadLine();
        // The /dev link points at the resolved pty, not at the temporary link.
        File.CreateSymbolicLink("/dev/" + port, new FileInfo($"{dir}/host").ResolveLinkTarget(true).FullName);
        Directory.CreateDirectory($"/sys/class/tty/{port}/device/tty");
        // Undoes in reverse order: unlist the port, remove its link, stop both processes, then
        // delete the folder.
        return new Undo(() =>
        {
            Directory.Delete($"/sys/class/tty/{port}", true);
            File.Delete("/dev/" + port);
            device.Kill();
            relay.Kill();
            Directory.Delete(dir, true);
        });
    }

    sealed class Undo : IDisposable
    {
        readonly Action undo;

        public Undo(Action undo) => this.undo = undo;

        public void Dispose() => undo();
    }
}
