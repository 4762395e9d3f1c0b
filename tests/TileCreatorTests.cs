/*
 * Runs the built TileCreator.exe end to end under mono and checks what it leaves behind: sized
 * tile PNGs, Launcher.vbs, and a .lnk that matches GeneratedFile. Each instance has its own
 * temporary home and port. Run launches the tool and records every tile directory it reports.
 * GadgetIcon places source icons in the shared Gadget folder. StartServer starts a Python web
 * server that the tool reaches through http_proxy. Dispose kills that server and deletes every
 * recorded path and the home directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

// Each test runs TileCreator.exe with mono, as a user does. They share Mono's registry and
// the UserData folder, so they stay in one class, which xunit runs one test at a time.
public class TileCreatorTests : IDisposable
{
    /// <summary>
    /// Four levels above the test binary's directory is taken as the repository root, where the
    /// built exe and the server script are looked up.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// Built the same way as Strings.GadgetDir, so icons placed here are the ones the tool reads.
    /// </summary>
    static readonly string GadgetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLix\\UserData", "Gadget");
    static readonly string[] TileNames = { "LargeTileeeeeeeeeeeeeeeeeeeeeee.png", "SmallTileeeeeeeeeeeeeeeeeeeee.png",
        "SquareTileeeeeeeeeeeeeeeeeeeeeee.png", "TinyTileeeeeeeeeeeeeeeeeeeeeee.png", "WideTileeeeeeeeeeeeeeeeeeeeeee.png" };

    readonly string home = Path.Combine(Path.GetTempPath(), "tilecreator-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Paths outside home that are made by the tool or the tests; Dispose removes them because the
    /// Gadget folder is shared between tests.
    /// </summary>
    readonly List<string> written = new List<string>();
    Process server;
    /// <summary>
    /// Chosen once per instance; the same number is the server's listening port and the proxy port
    /// given to the tool.
    /// </summary>
    int proxyPort = FreePort();

    public TileCreatorTests()
    {
        Directory.CreateDirectory(home);
    }

    public void Dispose()
    {
        if (server != null) { server.Kill(); server.WaitForExit(); }
        foreach (string path in written) {
            // Tile directories are removed recursively and icons as single files.
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
        }
        Directory.Delete(home, true);
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose an unused port. The listener is stopped so the server can bind
        // that port later.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Runs the tool; every web request goes through http_proxy to 127.0.0.1 (the stub server, or a closed port).
    (int code, string output, string[] tileDirs) Run(params string[] args)
    {
        // Each argument is quoted, so a display name with spaces stays a single argument.
        ProcessStartInfo psi = new ProcessStartInfo("mono",
            "\"" + Path.Combine(Repo, "src/bin/Debug/net48/TileCreator.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.WorkingDirectory = home;
        // Redirects where the tool writes the .lnk into home/data, where Link reads it back.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + proxyPort;
        using (Process p = Process.Start(psi)) {
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill and
            // stall the child; stdout text comes first in output.
            var stderr = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + stderr.Result;
            p.WaitForExit();
            // Tile directories are known only from the tool's "Using TileDir:" lines, in printed
            // order, and are queued for cleanup.
            string[] tileDirs = Regex.Matches(output, "Using TileDir: (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
            written.AddRange(tileDirs);
            return (p.ExitCode, output, tileDirs);
        }
    }

    // Starts the stand-in web server with its own root, which the returned path names.
    string StartServer()
    {
        string root = Path.Combine(home, "web");
        Directory.CreateDirectory(Path.Combine(root, "icons"));
        Directory.CreateDirectory(Path.Combine(root, "downloads/test/qa"));
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs/web/server.py") + "\" " + proxyPort + " \"" + root + "\"") { UseShellExecute = false });
        // Tries up to 100 connections 100 ms apart, about ten seconds, and returns as soon as one
        // succeeds.
        for (int i = 0; i < 100; i++) {
            try { new TcpClient("127.0.0.1", proxyPort).Close(); return root; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
        }
        throw new Exception("stub server did not start");
    }

    void GadgetIcon(string package, string activity, Color color)
    {
        Directory.CreateDirectory(GadgetDir);
        // The name has the form <package>.<activity>.png, for example
        // com.example.notes.MainActivity.png.
        string path = Path.Combine(GadgetDir, package + "." + activity + ".png");
        written.Add(path);
        SavePng(path, 64, color, null);
    }

    static void SavePng(string path, int size, Color color, Random noise)
    {
        using (Bitmap bitmap = new Bitmap(size, size)) {
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                    bitmap.SetPixel(x, y, noise == null ? color : Color.FromArgb(noise.Next(256), noise.Next(256), noise.Next(256)));
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    static Color Centre(string path)
    {
        using (Bitmap bitmap = new Bitmap(path)) {
            // Integer halves: a 248x120 tile is sampled at pixel (124, 60).
            return bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
        }
    }

    byte[] Link(string package)
    {
        string path = Path.Combine(home, "data", "Microsoft\\Windows\\Application Shortcuts\\BrilaLix\\", package + ".lnk");
        return File.ReadAllBytes(path);
    }

    static bool Holds(byte[] data, byte[] part)
    {
        // Tries every start offset; for 10 bytes of data and a 4-byte part, i runs from 0 to 6.
        for (int i = 0; i + part.Length <= data.Length; i++) {
            if (data.Skip(i).Take(part.Length).SequenceEqual(part)) return true;
        }
        return false;
    }

    // The name as GenerateLink writes it: UTF-16, padded, then the template's terminator.
    static byte[] LinkName(string name, int padTo)
    {
        // For example, "Notes" padded to 50 is 50 characters plus the NUL, which is 51 UTF-16
        // units or 102 bytes.
        return Encoding.Unicode.GetBytes(name.PadRight(padTo) + "\0");
    }

    [Fact]
    public void WrongArgumentsPrintUsage()
    {
        var run = Run("a", "b");
        // Two arguments are neither the three-argument form nor "wall", so the tool exits with 255
        // and prints usage.
        Assert.Equal(255, run.code);
        Assert.Contains("Usage: fileName.exe <packageName> <activityName> <tileDisplayName>", run.output);
    }

    [Fact]
    public void SingleTileWritesImagesLauncherAndLink()
    {
        GadgetIcon("com.example.notes", "MainActivity", Color.Blue);
        var run = Run("com.example.notes", "MainActivity", "Notes");
        Assert.True(run.code == 0, run.output);

        string dir = Assert.Single(run.tileDirs);
        // Sizes pair with TileNames by index: 248x248, 30x30, 310x310, 57x57 and the wide 248x120.
        int[][] sizes = { new[] { 248, 248 }, new[] { 30, 30 }, new[] { 310, 310 }, new[] { 57, 57 }, new[] { 248, 120 } };
        for (int i = 0; i < TileNames.Length; i++) {
            using (Image tile = Image.FromFile(Path.Combine(dir, TileNames[i]))) {
                Assert.Equal(sizes[i], new[] { tile.Width, tile.Height });
            }
        }
        Assert.Contains("Android com.example.notes MainActivity", File.ReadAllText(Path.Combine(dir, "Launcher.vbs")));

        byte[] link = Link("com.example.notes");
        // The shortcut must match GeneratedFile byte for byte and contain the tile directory's
        // name in ASCII and the display name padded to 50.
        Assert.Equal(link, File.ReadAllBytes(Path.Combine(dir, "GeneratedFile")));
        Assert.True(Holds(link, Encoding.ASCII.GetBytes(Path.GetFileName(dir))));
        Assert.True(Holds(link, LinkName("Notes", 50)));
    }

    [Fact]
    public void Windows8PadsNameTo20()
    {
        const string key = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        // Records whether the key and the value existed, so the finally block can put the registry
        // back as it was.
        bool existed = Registry.LocalMachine.OpenSubKey(key) != null;
        object old = existed ? Registry.LocalMachine.OpenSubKey(key).GetValue("CurrentBuildNumber") : null;
        GadgetIcon("com.example.notes", "MainActivity", Color.Blue);
        try {
            // With CurrentBuildNumber set to 9200, the link must carry the name padded to 20
            // instead of 50.
            Registry.LocalMachine.CreateSubKey(key).SetValue("CurrentBuildNumber", "9200");
            var run = Run("com.example.notes", "MainActivity", "Notes");
            Assert.True(run.code == 0, run.output);
            Assert.True(Holds(Link("com.example.notes"), LinkName("Notes", 20)));
        } finally {
            if (!existed) Registry.LocalMachine.DeleteSubKeyTree(key);
            else if (old == null) Registry.LocalMachine.CreateSubKey(key).DeleteValue("CurrentBuildNumber", false);
            else Registry.LocalMachine.CreateSubKey(key).SetValue("CurrentBuildNumber", old);
        }
    }

    [Fact]
    public void BadIconFailsTheTile()
    {
        // A package containing a path is rejected by name. A package with no Gadget icon fails
        // later, during generation. Both exit with 255.
        var outside = Run("../x", "MainActivity", "X");
        Assert.Equal(255, outside.code);
        Assert.Contains("Invalid icon file name", outside.output);

        var missing = Run("com.example.noicon", "MainActivity", "X");
        Assert.Equal(255, missing.code);
        Assert.Contains("Failed to generate tile", missing.output);
    }

    [Fact]
    public void WallMakesATileForEachApp()
    {
        string root = StartServer();
        File.WriteAllText(Path.Combine(root, "downloads/test/qa/tileData.json"),
            "[{\"pkg\": \"com.example.web\", \"name\": \"Web\", \"activity\": \"Main\", \"url\": \"http://apks.example/web.apk\"}," +
            " {\"pkg\": \"com.example.local\", \"name\": \"Local\", \"activity\": \"Main\", \"url\": \"http://apks.example/local.apk\"}]");
        SavePng(Path.Combine(root, "icons/com.example.web.png"), 64, Color.Red, null);
        GadgetIcon("com.example.web", "Main", Color.Blue);
        GadgetIcon("com.example.local", "Main", Color.Blue);

        // The stub server refuses requests sent in the clear: the list and the app info must come over HTTPS.
        var run = Run("wall");
        Assert.True(run.code == 0, run.output);
        Assert.Equal(2, run.tileDirs.Length);
        Assert.True(File.Exists(Path.Combine(run.tileDirs[0], "originalIcon.png")));
        // The first app has a red icon on the server, which is kept as originalIcon.png and drives
        // its tile. The second has none, so it falls back to the blue Gadget icon.
        Assert.Equal(Color.Red.ToArgb(), Centre(Path.Combine(run.tileDirs[0], TileNames[0])).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), Centre(Path.Combine(run.tileDirs[1], TileNames[0])).ToArgb());
        Assert.Contains("http://apks.example/web.apk", File.ReadAllText(Path.Combine(run.tileDirs[0], "Launcher.vbs")));
        Assert.Contains("http://apks.example/local.apk", File.ReadAllText(Path.Combine(run.tileDirs[1], "Launcher.vbs")));
        // Link throws if the .lnk is missing, so these calls assert that both shortcuts were
        // written.
        Link("com.example.web");
        Link("com.example.local");
    }

    [Fact]
    public void TilesTheOptimizerCannotShrinkComeFromTheGadgetIcon()
    {
        string root = StartServer();
        // A 310 px noise icon from a fixed seed, so every run produces the same image.
        SavePng(Path.Combine(root, "icons/com.example.noise.png"), 310, Color.Empty, new Random(1));
        GadgetIcon("com.example.noise", "Main", Color.Blue);

        var run = Run("com.example.noise", "Main", "Noise");
        Assert.True(run.code == 0, run.output);
        Assert.Contains("Reducing with algo: 7", run.output);
        string dir = Assert.Single(run.tileDirs);
        foreach (string tile in TileNames) {
            // Every tile stays under 200 KiB, and the square tile's blue centre shows it came from
            // the Gadget icon, not the noisy download.
            Assert.True(new FileInfo(Path.Combine(dir, tile)).Length < 200 * 1024, tile);
        }
        Assert.Equal(Color.Blue.ToArgb(), Centre(Path.Combine(dir, TileNames[2])).ToArgb());
    }
}
