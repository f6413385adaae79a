/*
 * Entry point of an installer that runs in several cooperating processes sharing files in a state
 * directory. A --start call clears stale state files, relaunches the same executable with --window
 * and returns once a "ready" file appears. Separate --install calls drop a script into
 * "install-request" and poll for a "result" file, watching the pid in "server.pid" to notice a
 * server that dies first. --window and --serve both show the installer form, the latter as an
 * observer that takes its settings from arguments. A named mutex per disk name lets only one
 * non-observer window run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static int Main(string[] args)
    {
        // Any exception, including a missing required option, becomes exit code 1; no recognised
        // mode gives 2.
        try
        {
            Options options = Options.Parse(args);
            if (options.Has("--start"))
            {
                return StartServer(options);
            }
            if (options.Has("--install"))
            {
                return RequestInstall(options);
            }
            if (options.Has("--window"))
            {
                return Serve(options, false);
            }
            if (options.Has("--serve"))
            {
                return Serve(options, true);
            }
            return 2;
        }
        catch
        {
            return 1;
        }
    }

    private static int StartServer(Options options)
    {
        string stateDir = options.Required("--state-dir");
        Directory.CreateDirectory(stateDir);
        // Files left by an earlier run would make the wait below return at once or give a request
        // an old result.
        foreach (string stale in new string[] { "ready", "result", "install-request", "progress.json", "server.pid" })
        {
            string path = Path.Combine(stateDir, stale);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        // The empty dictionary means the only change is swapping --start for --window; every other
        // token is passed through quoted.
        string serverArgs = options.ReplaceFlag(
            "--start",
            "--window",
            new Dictionary<string, string>());
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = Application.ExecutablePath;
        info.Arguments = serverArgs;
        info.UseShellExecute = false;
        info.CreateNoWindow = false;
        info.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);

        using (Process process = Process.Start(info))
        {
            string readyPath = Path.Combine(stateDir, "ready");
            // Polls every 50 ms. If the child exits before writing "ready", its exit code is
            // returned, with 0 turned into 1 so that the caller still sees a failure.
            while (!File.Exists(readyPath))
            {
                if (process.WaitForExit(50))
                {
                    return process.ExitCode == 0 ? 1 : process.ExitCode;
                }
            }
        }
        return 0;
    }

    private static int RequestInstall(Options options)
    {
        string stateDir = options.Required("--state-dir");
        string requestPath = Path.Combine(stateDir, "install-request");
        string resultPath = Path.Combine(stateDir, "result");
        // The request holds only the --script value, written as UTF-8 without a byte order mark.
        File.WriteAllText(requestPath, options.Required("--script"), new UTF8Encoding(false));

        string serverPidPath = Path.Combine(stateDir, "server.pid");
        Process serverProcess = null;
        while (!File.Exists(resultPath))
        {
            Thread.Sleep(50);
            // The pid is looked up once, on the first loop that finds a parseable server.pid;
            // after that only HasExited is checked.
            if (serverProcess == null && File.Exists(serverPidPath))
            {
                int serverPid;
                if (int.TryParse(File.ReadAllText(serverPidPath), out serverPid))
                {
                    try
                    {
                        serverProcess = Process.GetProcessById(serverPid);
                    }
                    catch (ArgumentException)
                    {
                        // A pid in server.pid whose process no longer exists means the server is
                        // gone. The request fails unless it wrote its result before it went.
                        if (!File.Exists(resultPath))
                        {
                            return 1;
                        }
                    }
                }
            }
            if (serverProcess != null && serverProcess.HasExited && !File.Exists(resultPath))
            {
                serverProcess.Dispose();
                return 1;
            }
        }

        int exitCode;
        bool parsed = int.TryParse(File.ReadAllText(resultPath).Trim(), out exitCode);
        // The result may appear before server.pid was ever read. The pid is tried again here so
        // that the caller still waits for the server to exit before returning.
        if (serverProcess == null && File.Exists(serverPidPath))
        {
            int pid;
            if (int.TryParse(File.ReadAllText(serverPidPath), out pid))
            {
                try
                {
                    serverProcess = Process.GetProcessById(pid);
                }
                catch (ArgumentException)
                {
                }
            }
        }
        if (serverProcess != null)
        {
            serverProcess.WaitForExit();
            serverProcess.Dispose();
        }
        // A result file whose trimmed text is not an integer counts as failure, giving 1.
        return parsed ? exitCode : 1;
    }

    private static int Serve(Options options, bool observerOnly)
    {
        try
        {
            // Wrapped in a catch so that a system without this user32 export still starts, without
            // the DPI setting.
            SetProcessDpiAwarenessContext(new IntPtr(-4));
        }
        catch
        {
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string stateDir = options.Required("--state-dir");
        string diskName = options.Required("--disk-name");
        // Observers skip the mutex, so they can run beside the window that holds it. A second
        // window instead signals the running one and exits with 64.
        if (!observerOnly && !InstallerInstance.Acquire(diskName))
        {
            InstallerInstance.ShowRunning(diskName);
            return InstallerInstance.AlreadyRunningExitCode;
        }

        string dataRootEnv = options.Required("--data-root-env");
        // Observers take the root from --data-root. Windows read the environment variable whose
        // name is given by --data-root-env, and fall back to an existing or default location when
        // it is empty.
        string installRoot = observerOnly
            ? options.Required("--data-root")
            : Environment.GetEnvironmentVariable(dataRootEnv);
        bool envProvided = !string.IsNullOrWhiteSpace(installRoot);
        if (!envProvided)
        {
            installRoot = InstallLocation.Existing(diskName) ?? InstallLocation.Default(diskName);
        }
        string language = observerOnly
            ? options.Required("--language")
            : ResolveLanguage(installRoot);
        string mode = observerOnly
            ? options.Required("--mode")
            : (InstallLocation.IsInstalled(installRoot) ? "update" : "install");

        // The last argument is true only for a fresh install whose root was not given by the
        // environment variable.
        using (InstallerForm form = new InstallerForm(
            stateDir,
            options.Required("--ui"),
            installRoot,
            language,
            mode,
            options.Required("--launcher-directory"),
            options.Has("--launch-on-success"),
            options.Has("--no-activate"),
            dataRootEnv,
            diskName,
            mode == "install" && !envProvided))
        {
            if (observerOnly)
            {
                // With no main form passed to Application.Run, closing the form would not end the
                // message loop, so the handler ends it explicitly.
                form.FormClosed += delegate
                {
                    Application.ExitThread();
                };
                form.InitializeStartupObservation();
                Application.Run();
            }
            else
            {
                Application.Run(form);
            }
            return form.ResultCode;
        }
    }

    /// <summary>
    /// Only "en" or "ar" stored under "choice" is accepted. A missing file, unreadable JSON or any
    /// other value falls back to Arabic when the UI culture is Arabic, otherwise English.
    /// </summary>
    private static string ResolveLanguage(string dataRoot)
    {
        try
        {
            string state = File.ReadAllText(Path.Combine(dataRoot, "ui-language.json"));
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(state);
            object choice;
            if (value != null && value.TryGetValue("choice", out choice))
            {
                string code = Convert.ToString(choice, System.Globalization.CultureInfo.InvariantCulture);
                if (code == "en" || code == "ar")
                {
                    return code;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentException)
        {
        }
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar"
            ? "ar" : "en";
    }
}

/// <summary>
/// Both lookups ignore case, and for a repeated key the last value wins.
/// </summary>
internal sealed class Options
{
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly string[] _args;

    private Options(string[] args)
    {
        _args = args;
        for (int index = 0; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }
            // A "--" token followed by a token not starting with "--" takes it as its value;
            // otherwise it is a flag. For ["--state-dir", "x", "--start"] that gives state-dir = x
            // and flag --start. A value that itself starts with "--" is read as a flag, so
            // Required then throws for its key.
            if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                _values[args[index]] = args[index + 1];
                index++;
            }
            else
            {
                _flags.Add(args[index]);
            }
        }
    }

    internal static Options Parse(string[] args)
    {
        return new Options(args);
    }

    internal bool Has(string name)
    {
        return _flags.Contains(name) || _values.ContainsKey(name);
    }

    /// <summary>
    /// Flags don't count, so a key given without a value throws just like an absent one.
    /// </summary>
    internal string Required(string name)
    {
        string value;
        if (!_values.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(name);
        }
        return value;
    }

    internal string ReplaceFlag(string oldFlag, string newFlag, Dictionary<string, string> replacements)
    {
        List<string> values = new List<string>();
        for (int index = 0; index < _args.Length; index++)
        {
            string replacement;
            // A key found in replacements keeps its token, gets the new value, and the original
            // value after it is skipped.
            if (replacements.TryGetValue(_args[index], out replacement))
            {
                values.Add(_args[index]);
                values.Add(replacement);
                index++;
            }
            else
            {
                values.Add(string.Equals(_args[index], oldFlag, StringComparison.OrdinalIgnoreCase) ? newFlag : _args[index]);
            }
        }
        return string.Join(" ", values.ConvertAll(delegate(string value) { return Quote(value); }));
    }

    private static string Quote(string value)
    {
        // Every token is wrapped in quotes, as the observer's arguments are, so that backslashes
        // before a quote or at the end survive.
        return InstallerObserverRuntime.Quote(value);
    }
}

internal static class InstallerInstance
{
    internal const int AlreadyRunningExitCode = 64;
    private static Mutex _held;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private static string Name(string diskName)
    {
        return "m7bok-installer-" + diskName;
    }

    internal static bool Acquire(string diskName)
    {
        bool created;
        // Local\ scopes the mutex to the current session, so installers in other sessions don't
        // block each other.
        Mutex mutex = new Mutex(true, @"Local\" + Name(diskName), out created);
        if (!created)
        {
            bool owned;
            try
            {
                owned = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }
            if (!owned)
            {
                mutex.Dispose();
                return false;
            }
        }
        // The static reference keeps the mutex handle, and with it the ownership, alive for the
        // life of the process.
        _held = mutex;
        return true;
    }

    internal static uint ShowMessage(string diskName)
    {
        // RegisterWindowMessage returns the same id for the same string in every process, so the
        // running window and a second instance agree on the message for this disk name.
        return RegisterWindowMessage(Name(diskName) + "-show");
    }

    internal static void ShowRunning(string diskName)
    {
        try
        {
            // Lets whichever process receives the message bring its window to the foreground.
            AllowSetForegroundWindow(-1);
        }
        catch
        {
        }
        // 0xFFFF is the broadcast handle, so every top-level window gets the message and only the
        // one listening for this id should react.
        PostMessage(new IntPtr(0xFFFF), ShowMessage(diskName), IntPtr.Zero, IntPtr.Zero);
    }
}
