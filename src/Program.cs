/*
 * Installs the program from a zip payload appended to this executable's own file, then optionally
 * starts it. Main picks the target folder from the arguments and calls Install, which gets the zip
 * through OpenEmbeddedPayload. Entries are extracted into a temporary sibling folder and checked
 * for the required executables. That folder is then swapped into place and CreateShortcuts runs.
 * Errors surface as a message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace iPhoneVideoFixerSetup;

internal static class Program
{
    /// <summary>
    /// Signature bytes that must sit just before the trailing 8-byte length field at the end of the
    /// executable.
    /// </summary>
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("IVF_PAYLOAD_V1");

    /// <summary>
    /// Single-threaded apartment is needed for the WinForms message box and the WScript.Shell COM
    /// object used for shortcuts.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var installDirectory = GetInstallDirectory(args);
            // Launch is on unless "--no-launch" appears anywhere among the arguments, compared
            // case-insensitively.
            var launch = !args.Any(a => string.Equals(a, "--no-launch", StringComparison.OrdinalIgnoreCase));
            Install(installDirectory);
            if (launch)
            {
                Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, "iPhoneVideoFixer.exe"))
                {
                    WorkingDirectory = installDirectory
                });
            }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kurulum tamamlanamadı.\n\n" + ex.Message, "iPhone Video Fixer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The loop stops one short of the end so a value always follows the flag; a trailing
    /// "--install-dir" with nothing after it falls back to the per-user default, and the first
    /// occurrence wins.
    /// </summary>
    private static string GetInstallDirectory(string[] args)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--install-dir", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(args[i + 1]);
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "iPhoneVideoFixer");
    }

    private static void Install(string installDirectory)
    {
        var destination = Path.GetFullPath(installDirectory);
        var root = Path.GetPathRoot(destination);
        // Rejects a bare drive root such as "C:\" (root equals the path) and very short paths, so
        // the later move and recursive delete never target a whole drive.
        if (string.IsNullOrWhiteSpace(destination) || destination.Length < 4 || string.Equals(root, destination, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Geçersiz kurulum klasörü.");

        // Extracting next to the destination keeps both folders on one volume, which
        // Directory.Move requires.
        var tempExtract = Path.Combine(Path.GetDirectoryName(destination)!, ".iPhoneVideoFixer-install-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempExtract);
            using (var payload = OpenEmbeddedPayload())
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    var path = SafeEntryPath(tempExtract, entry.FullName);
                    // Entry names ending in "/" are directory entries with no content, so only the
                    // folder is created.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var source = entry.Open();
                    using var target = File.Create(path);
                    source.CopyTo(target);
                }

                var required = new[] { "iPhoneVideoFixer.exe", Path.Combine("tools", "ffmpeg.exe"), Path.Combine("tools", "ffprobe.exe") };
                // Any missing file aborts before the existing installation is touched; the finally
                // block then removes the partial extraction.
                if (!required.All(p => File.Exists(Path.Combine(tempExtract, p))))
                    throw new InvalidDataException("Kurulum paketi eksik veya bozuk.");

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The old installation is renamed aside rather than deleted first, so the new
                // folder can take its exact name before the old one is removed.
                var previous = destination + ".old-" + Guid.NewGuid().ToString("N");
                if (Directory.Exists(destination))
                    Directory.Move(destination, previous);
                Directory.Move(tempExtract, destination);
                if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
                CreateShortcuts(destination);
            }
        }
        finally
        {
            // Still exists only if an error occurred before the move; after a successful move the
            // folder has become the destination.
            if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, recursive: true);
        }
    }

    /// <summary>
    /// Expected tail layout is [payload][marker][8-byte length]. For a 1000-byte file, markerStart
    /// is 1000 - 8 - 14 = 978. A payload length of 500 then starts the zip at byte 478. The
    /// executable stream closes on return; the caller receives a copy of the zip in the temp
    /// folder.
    /// </summary>
    private static FileStream OpenEmbeddedPayload()
    {
        using var fs = new FileStream(Application.ExecutablePath ?? throw new InvalidOperationException("Kurulum EXE yolu bulunamadı."), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (fs.Length < Marker.Length + 8)
            throw new InvalidDataException("Kurulum paketi bozuk.");

        fs.Seek(-8, SeekOrigin.End);
        Span<byte> lengthBytes = stackalloc byte[8];
        fs.ReadExactly(lengthBytes);
        // The length is read in the machine's byte order.
        var payloadLength = BitConverter.ToInt64(lengthBytes);
        var markerStart = fs.Length - 8 - Marker.Length;
        // The payload must fit entirely before the marker, so its start offset cannot be negative.
        if (payloadLength <= 0 || markerStart <= 0 || payloadLength > markerStart)
            throw new InvalidDataException("Kurulum paketi uzunluğu geçersiz.");

        fs.Seek(markerStart, SeekOrigin.Begin);
        var marker = new byte[Marker.Length];
        fs.ReadExactly(marker);
        if (!marker.SequenceEqual(Marker)) throw new InvalidDataException("Kurulum paketi imzası doğrulanamadı.");

        fs.Seek(markerStart - payloadLength, SeekOrigin.Begin);
        var tempZip = Path.Combine(Path.GetTempPath(), "iPhoneVideoFixer-payload-" + Guid.NewGuid().ToString("N") + ".zip");
        using (var target = File.Create(tempZip))
        {
            CopyExactly(fs, target, payloadLength);
        }
        return new TempFileStream(tempZip);
    }

    /// <summary>
    /// Reads in 1 MiB chunks until exactly length bytes are copied; the int cast cannot overflow
    /// because the request is capped at the buffer size.
    /// </summary>
    private static void CopyExactly(Stream source, Stream destination, long length)
    {
        var buffer = new byte[1024 * 1024];
        var remaining = length;
        while (remaining > 0)
        {
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            // A source that ends early throws instead of leaving a truncated file.
            if (read <= 0) throw new EndOfStreamException();
            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    private static string SafeEntryPath(string root, string entryName)
    {
        var normalized = entryName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(root, normalized));
        // The trailing separator stops a sibling such as "root2" from matching "root" as a prefix.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Kurulum paketi geçersiz yol içeriyor.");
        return combined;
    }

    /// <summary>
    /// Deletes its backing temp file once the stream is disposed, so the extracted zip copy
    /// disappears after the archive is closed.
    /// </summary>
    private sealed class TempFileStream(string path) : FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
    {
        protected override void Dispose(bool disposing)
        {
            // The base is disposed first so the handle is closed before deletion; deletion errors
            // are ignored.
            base.Dispose(disposing);
            try { File.Delete(path); } catch { }
        }
    }

    private static void CreateShortcuts(string installDirectory)
    {
        try
        {
            // Late-bound COM; when the ProgID is unavailable no shortcuts are made and
            // installation still counts as successful.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            var exePath = Path.Combine(installDirectory, "iPhoneVideoFixer.exe");
            var startMenuDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
            var startMenuShortcut = Path.Combine(startMenuDirectory, "iPhone Video Fixer.lnk");
            Directory.CreateDirectory(startMenuDirectory);
            SaveShortcut(shell, startMenuShortcut, exePath, installDirectory);

            var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A desktop shortcut is skipped when the desktop folder path resolves to empty.
            if (!string.IsNullOrWhiteSpace(desktopDirectory))
            {
                var desktopShortcut = Path.Combine(desktopDirectory, "iPhone Video Fixer.lnk");
                SaveShortcut(shell, desktopShortcut, exePath, installDirectory);
            }
            Marshal.FinalReleaseComObject(shell);
        }
        catch
        {
            // Kısayol oluşturulamazsa kurulum ve uygulama çalışma dizininden başlatma yine de çalışır.
        }
    }

    /// <summary>
    /// Writes one .lnk at path pointing to target, then releases the COM shortcut object
    /// immediately.
    /// </summary>
    private static void SaveShortcut(dynamic shell, string path, string target, string workingDirectory)
    {
        dynamic shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Description = "iPhone videolarını Windows için düzeltir";
        shortcut.Save();
        Marshal.FinalReleaseComObject(shortcut);
    }
}
