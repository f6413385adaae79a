/*
 * Launches a separate observer window executable from the installed product's files and waits
 * until it signals that it has started. Resolve checks that the recovery node path lies inside the
 * install root. It also requires the window executable, the WebView2 assemblies and installer.html
 * to sit beside that node, and it derives a state folder under updates. Start clears stale signal
 * files in that folder and writes startup.json with the handoff, window settings and paint time.
 * It then launches the executable with quoted arguments and polls for observer-ready. The caller
 * owns the returned process; if the wait fails, the process is killed and disposed before the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Starts the installed observer window that belongs to the product's recovery files.
/// </summary>
static class InstallerObserverRuntime
{
    internal static Dictionary<string, string> Resolve(string installRoot, string recoveryNode)
    {
        // The trailing separator stops a sibling such as "C:\AppX" from passing the prefix test
        // for root "C:\App".
        string root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The observer files are looked for in the same folder as the recovery node file.
        string dir = Path.GetDirectoryName(Path.GetFullPath(recoveryNode));
        if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("installer_observer_outside_product");
        foreach (var file in new[] { "installer-window.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "installer.html" })
            if (!File.Exists(Path.Combine(dir, file)))
                throw new FileNotFoundException("installed_observer_file_missing", file);
        return new Dictionary<string, string>() {
            { "executable", Path.Combine(dir, "installer-window.exe") },
            { "ui", Path.Combine(dir, "installer.html") },
            { "state", Path.Combine(root, "updates", "installer-observer") }
        };
    }

    internal static Process Start(string installRoot, Dictionary<string, object> handoff, DateTime paintedAt, string language, string mode, string launcherDirectory, string rootVariable, string diskName, Dictionary<string, object> window)
    {
        // handoff must hold a "recovery" dictionary with a "nodePath" entry; otherwise the lookup
        // or cast exception reaches the caller.
        var recovery = (Dictionary<string, object>)handoff["recovery"];
        var paths = Resolve(installRoot, Convert.ToString(recovery["nodePath"]));
        string state = paths["state"];
        Directory.CreateDirectory(state);
        // Removing leftovers from an earlier run keeps the wait below from seeing an old
        // observer-ready file.
        foreach (var file in new[] { "observer-ready", "result", "progress.json" })
            if (File.Exists(Path.Combine(state, file))) File.Delete(Path.Combine(state, file));
        // paintedAtEpochMs is the number of milliseconds since the Unix epoch; DateTime
        // subtraction ignores Kind, so paintedAt is taken as UTC.
        File.WriteAllText(Path.Combine(state, "startup.json"), new JavaScriptSerializer().Serialize(new {
            handoff = handoff, window = window,
            paintedAtEpochMs = (paintedAt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
        }));
        var arguments = new List<string> { "--serve", "--state-dir", state, "--ui", paths["ui"], "--data-root", installRoot,
            "--language", language, "--mode", mode, "--launcher-directory", launcherDirectory, "--data-root-env", rootVariable, "--disk-name", diskName };
        // window must contain a "noActivate" entry, or the lookup throws before any process
        // starts.
        if (Convert.ToBoolean(window["noActivate"])) arguments.Add("--no-activate");
        var psi = new ProcessStartInfo() {
            FileName = paths["executable"],
            Arguments = string.Join(" ", arguments.ConvertAll(Quote)),
            WorkingDirectory = Path.GetDirectoryName(paths["executable"]), UseShellExecute = false, CreateNoWindow = true
        };
        Process process = Process.Start(psi);
        try {
            // Polls every 50 ms with no overall time limit, so the loop ends only when the ready
            // file appears or the process exits first.
            while (!File.Exists(Path.Combine(state, "observer-ready"))) {
                if (process.WaitForExit(50)) throw new InvalidOperationException("installed_observer_did_not_accept_startup");
            }
            return process;
        } catch {
            // Covers both the early-exit exception and any failure while polling, so no started
            // observer is left running unowned.
            if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
            process.Dispose();
            throw;
        }
    }

    // Quotes one argument so that backslashes before quotes survive Windows command-line parsing.
    internal static string Quote(string value)
    {
        // Backslashes are counted and held back. Before a quote they are doubled and one more is
        // added, before any other character they are copied as they are, and at the end they are
        // doubled because the closing quote follows. Examples: a"b becomes "a\"b", and C:\dir\
        // becomes "C:\dir\\".
        var quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { slashes++; continue; }
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            quoted.Append(c);
        }
        quoted.Append('\\', slashes * 2).Append('"');
        return quoted.ToString();
    }
}
