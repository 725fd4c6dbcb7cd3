/*
 * Runs the built setup end to end and checks its exit code, whether a message box appeared and
 * what it left on disk. Each test builds a setup file by appending a zip payload, a marker and a
 * length to the setup's own bytes. Run writes that file, starts it and presses Return on any box
 * until the process ends. Each test instance gets a fresh temporary root, created in the
 * constructor and deleted in Dispose, and the setup's data folder points under it, so default
 * installs are removed with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace iPhoneVideoFixerSetup.Tests;

// Runs the setup as its users do: a setup file (the built setup's bytes plus a payload) written
// beside the setup's DLLs, started with mono under the display that xvfb-run gives. The tests of
// one class run one at a time, so a message box found by its title is this run's.
public sealed class SetupTests : IDisposable
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Read once for all tests; these bytes begin every setup file the tests build.
    /// </summary>
    private static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(Bin, "iPhoneVideoFixerSetup.exe"));
    private readonly string root = Path.Combine(Path.GetTempPath(), "ivf-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Tests list the "app*" folders under root to prove that no sibling folder is left beside the
    /// install.
    /// </summary>
    private string Dir => Path.Combine(root, "app");

    public SetupTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Returns a new dictionary on each call, so tests can filter or append entries freely;
    /// AssertInstalled compares these bytes exactly.
    /// </summary>
    private static Dictionary<string, byte[]> App() => new()
    {
        ["iPhoneVideoFixer.exe"] = File.ReadAllBytes(Path.Combine(Bin, "iPhoneVideoFixer.exe")),
        ["tools/ffmpeg.exe"] = Encoding.ASCII.GetBytes("ffmpeg"),
        ["tools/ffprobe.exe"] = Encoding.ASCII.GetBytes("ffprobe"),
    };

    private static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the stream readable after the archive is disposed, and disposing it
        // first writes the zip's central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var entry in entries)
                using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
        return memory.ToArray();
    }

    /// <summary>
    /// The length is a long, so BitConverter gives 8 bytes: a 1000-byte payload ends the file with
    /// the 14 marker bytes and then 8 bytes holding 1000.
    /// </summary>
    private static byte[] SetupFile(byte[] payload, string marker = "IVF_PAYLOAD_V1", long? length = null) =>
        Setup.Concat(payload).Concat(Encoding.ASCII.GetBytes(marker)).Concat(BitConverter.GetBytes(length ?? payload.Length)).ToArray();

    private static void AssertInstalled(string directory)
    {
        // Only the listed entries are compared; extra files in the folder pass unnoticed.
        foreach (var entry in App()) Assert.Equal(entry.Value, File.ReadAllBytes(Path.Combine(directory, entry.Key)));
    }

    private static string Xdotool(string arguments)
    {
        // Output is read to the end before WaitForExit, so a full pipe cannot stall xdotool.
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // Returns the exit code and whether a message box was shown; a box is closed as a person
    // would, with Return.
    private (int, bool) Run(byte[] setupFile, params string[] args)
    {
        // A unique name per run, so two files never collide and each is deleted after its run.
        var path = Path.Combine(Bin, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, setupFile);
        // Each argument is quoted, so a path with spaces stays one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { path }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
        using var process = Process.Start(start)!;
        var box = false;
        // Polls every 250 ms; 240 rounds give the setup about 60 seconds before it is killed.
        for (var i = 0; !process.WaitForExit(250); i++)
        {
            if (i == 240) { process.Kill(); throw new TimeoutException("The setup did not end."); }
            // Only the first window id is used; empty output means no box is open yet.
            var window = Xdotool("search --name \"iPhone Video Fixer\"").Split('\n')[0].Trim();
            if (window.Length == 0) continue;
            box = true;
            Xdotool("windowfocus " + window + " key Return");
        }
        File.Delete(path);
        return (process.ExitCode, box);
    }

    [Fact]
    public void InstallsThePayloadAndReplacesTheFormerInstall()
    {
        var setup = SetupFile(Zip(App()));
        Assert.Equal((0, false), Run(setup, "--install-dir", Dir, "--no-launch"));
        AssertInstalled(Dir);
        // A second install over the first must succeed and leave the same files.
        Assert.Equal((0, false), Run(setup, "--install-dir", Dir, "--no-launch"));
        AssertInstalled(Dir);
        Assert.Equal(new[] { Dir }, Directory.GetDirectories(root, "app*"));
    }

    [Fact]
    public void StartsTheInstalledAppInItsFolder()
    {
        Assert.Equal((0, false), Run(SetupFile(Zip(App())), "--install-dir", Dir));
        var started = Path.Combine(Dir, "started.txt");
        string Read() => File.Exists(started) ? File.ReadAllText(started) : "";
        // The started app may still be running after the setup exits, so this waits up to 100 ×
        // 200 ms.
        for (var i = 0; i < 100 && Read() != Dir; i++) Thread.Sleep(200);
        Assert.Equal(Dir, Read());
    }

    [Fact]
    public void AnIncompletePackageShowsTheMessageAndLeavesTheFormerInstall()
    {
        Assert.Equal((0, false), Run(SetupFile(Zip(App())), "--install-dir", Dir, "--no-launch"));
        // The payload lacks ffprobe, so the setup must fail with a box and keep the first install.
        Assert.Equal((1, true), Run(SetupFile(Zip(App().Where(e => e.Key != "tools/ffprobe.exe"))), "--install-dir", Dir, "--no-launch"));
        AssertInstalled(Dir);
        Assert.Equal(new[] { Dir }, Directory.GetDirectories(root, "app*"));
    }

    [Theory]
    [InlineData("--no-launch")]
    [InlineData("--no-launch --install-dir")]
    public void WithoutAFolderInstallsUnderTheUsersPrograms(string args)
    {
        // The second case ends with "--install-dir" and no value, which must also fall back to the
        // default folder.
        Assert.Equal((0, false), Run(SetupFile(Zip(App())), args.Split(' ')));
        AssertInstalled(Path.Combine(root, "data", "Programs", "iPhoneVideoFixer"));
    }

    [Theory]
    [InlineData("no payload")]
    [InlineData("wrong marker")]
    [InlineData("length past the start")]
    public void ADamagedSetupFileFails(string damage)
    {
        var payload = Zip(App());
        var setup = damage switch
        {
            "no payload" => Setup,
            "wrong marker" => SetupFile(payload, "IVF_PAYLOAD_V0"),
            _ => SetupFile(payload, length: Setup.Length + payload.Length + 1),
        };
        Assert.Equal((1, true), Run(setup, "--install-dir", Dir, "--no-launch"));
        Assert.False(Directory.Exists(Dir));
    }

    [Fact]
    public void AnEntryOutsideThePackageFailsAndWritesNothing()
    {
        // "../x" would land beside the install folder.
        var entries = App().Append(new KeyValuePair<string, byte[]>("../x", new byte[] { 1 }));
        Assert.Equal((1, true), Run(SetupFile(Zip(entries)), "--install-dir", Dir, "--no-launch"));
        // Not even the install or data folder may exist.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void TheRootFolderIsRefused() =>
        Assert.Equal((1, true), Run(SetupFile(Zip(App())), "--install-dir", "/", "--no-launch"));

    [Fact]
    public void InstallsOntoAnotherFilesystem()
    {
        // /dev/shm is a memory-backed filesystem on Linux, apart from the temporary folder.
        var shm = Path.Combine("/dev/shm", "ivf-test-" + Guid.NewGuid().ToString("N"));
        var app = Path.Combine(shm, "app");
        try
        {
            Assert.Equal((0, false), Run(SetupFile(Zip(App())), "--install-dir", app, "--no-launch"));
            AssertInstalled(app);
            Assert.Equal(new[] { app }, Directory.GetDirectories(shm));
        }
        finally
        {
            // This folder lies outside root, so Dispose would not remove it.
            if (Directory.Exists(shm)) Directory.Delete(shm, recursive: true);
        }
    }
}
