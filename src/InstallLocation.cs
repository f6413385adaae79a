/*
 * Chooses and checks the folder an installation goes into. Default builds a path under the
 * per-user local application data Programs folder, and Existing finds an earlier install: first
 * through the per-user Uninstall registry entry, then through a folder directly under local
 * application data. Either place is accepted only when IsInstalled finds updates\current.json
 * there. ForChoice turns a folder the user picked into an install root. Problem then checks that
 * root in a fixed order (path shape, length, drive type, free space, emptiness, writability) and
 * returns a localized message for the first failure, or null when the folder can be used.
 */
using System;
using System.IO;
using Microsoft.Win32;

static class InstallLocation
{
    /// <summary>
    /// Problem refuses roots with more than this many characters.
    /// </summary>
    const int MaximumLength = 100;
    /// <summary>
    /// 2^31 bytes, which is 2 GiB, the free space Problem requires on the target drive, as its
    /// message states.
    /// </summary>
    const long MinimumFreeBytes = 2147483648;

    static string LocalAppData()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    internal static string Default(string diskName)
    {
        return Path.Combine(LocalAppData(), "Programs", diskName);
    }

    internal static bool IsInstalled(string root)
    {
        // A root counts as installed only when this marker file exists; the folder on its own is
        // not enough.
        return File.Exists(Path.Combine(root, "updates", "current.json"));
    }

    // Prefer the place Windows itself remembers, but only if a product is really installed there.
    internal static string Existing(string diskName)
    {
        try
        {
            // The subkey is named after diskName; when no such key exists, OpenSubKey returns
            // null.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + diskName))
            {
                // A missing value, or one that is not a string, becomes null and falls through to
                // the fallback.
                string recorded = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!string.IsNullOrWhiteSpace(recorded) && IsInstalled(recorded)) return recorded;
            }
        }
        catch { }
        // Registry errors are swallowed above, so this folder is still tried; it sits directly
        // under local application data, not under Programs, and null means no install was found.
        string fallback = Path.Combine(LocalAppData(), diskName);
        return IsInstalled(fallback) ? fallback : null;
    }

    // The custom folder gets its own name, but only for this application.
    internal static string ForChoice(string picked, string diskName)
    {
        // Relative input is resolved against the current directory.
        string full = Path.GetFullPath(picked);
        // A drive root such as "C:\" is three characters and keeps its backslash; longer paths
        // lose it so that GetFileName returns the last folder name rather than an empty string.
        if (full.Length > 3) full = full.TrimEnd('\\');
        // Ending in the product name exactly (any capitalisation) means the user
        // already chose the folder itself; anything else gets the name added.
        string leaf = Path.GetFileName(full);
        // Example with diskName "App": "D:\Tools\app" is returned unchanged, "D:\Tools" becomes
        // "D:\Tools\App", and "D:\" has an empty leaf and becomes "D:\App".
        return string.Equals(leaf, diskName, StringComparison.OrdinalIgnoreCase)
            ? full
            : Path.Combine(full, diskName);
    }

    // Deciding whether something is writable means creating a file.
    // New folders are checked at the first ancestor that already exists.
    internal static string NearestExisting(string path)
    {
        string candidate = path;
        // The loop climbs one parent at a time; GetDirectoryName returns null past a root.
        // Example: for "D:\New\Sub" where only "D:\" exists, the result is "D:\".
        while (!string.IsNullOrEmpty(candidate) && !Directory.Exists(candidate))
            candidate = Path.GetDirectoryName(candidate);
        return string.IsNullOrEmpty(candidate) ? LocalAppData() : candidate;
    }

    internal static string Problem(string root, bool english)
    {
        // Generic message used for anything that is not a plain local-drive path, and for the IO,
        // argument and format errors caught below.
        string plain = english
            ? "Choose a folder on a drive in this computer."
            : "اختر مجلداً على قرص في هذا الجهاز.";
        try
        {
            // Empty, relative and UNC paths (two leading backslashes) all get the generic message.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                return plain;
            if (root.Length > MaximumLength)
                return english
                    ? "This path is too long. Choose a folder closer to the top of the drive."
                    : "هذا المسار طويل جداً. اختر مجلداً أقرب إلى بداية القرص.";
            var drive = new DriveInfo(Path.GetPathRoot(root));
            // Only ready fixed or removable drives pass; network, optical and RAM drives are
            // refused.
            if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                return plain;
            if (drive.AvailableFreeSpace < MinimumFreeBytes)
                return english
                    ? "This drive doesn’t have enough free space (2 GB needed)."
                    : "لا تكفي المساحة الفارغة في هذا القرص (يلزم ٢ غيغابايت).";
            // A real product folder may be installed again; any other non-empty folder is refused.
            if (Directory.Exists(root) && !IsInstalled(root))
            {
                // Only the first entry is pulled, so a large folder is never listed in full.
                using (var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator())
                {
                    if (entries.MoveNext())
                        return english
                            ? "This folder already has other files. Choose another place."
                            : "هذا المجلد فيه ملفات أخرى. اختر مكاناً آخر.";
                }
            }
            // A fresh GUID in the name keeps the probe from matching an existing file, which
            // CreateNew would reject.
            string probe = Path.Combine(NearestExisting(root), ".m7bok-write-" + Guid.NewGuid().ToString("N"));
            // DeleteOnClose removes the probe when the empty block disposes the stream; a denied
            // write surfaces as UnauthorizedAccessException and is caught below.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return english
                ? "m7bok can’t write in this folder. Choose another place."
                : "لا يستطيع محبوك الكتابة في هذا المجلد. اختر مكاناً آخر.";
        }
        catch (IOException) { return plain; }
        catch (ArgumentException) { return plain; }
        catch (NotSupportedException) { return plain; }
    }
}
