using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// A folder of its own for one test, with a disk name and a root variable of its own, so tests
/// share no install root, mutex or environment. Everything it set is undone on Dispose.
/// </summary>
sealed class Scratch : IDisposable {
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "iw-" + Guid.NewGuid().ToString("N").Substring(0, 12));
    internal readonly string Name = "m7bok" + Guid.NewGuid().ToString("N").Substring(0, 6);
    internal readonly string Var = "IW_ROOT_" + Guid.NewGuid().ToString("N").Substring(0, 6);
    readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
    readonly List<Process> _started = new List<Process>();

    internal Scratch() { Directory.CreateDirectory(State); }

    internal string this[string name] { get { return Path.Combine(Root, name); } }
    internal string State { get { return this["state"]; } }

    internal string Write(string name, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(this[name]));
        File.WriteAllText(this[name], text);
        return this[name];
    }

    /// <summary>An install script: the cscript stand-in runs it with /bin/sh.</summary>
    internal string Script(string body) { return Write("install.sh", body + "\n"); }

    /// <summary>Shell lines that wait, for at most 30 s, until the test writes the file "go".</summary>
    internal string WaitForGo() { return "i=0; while [ ! -f '" + this["go"] + "' ] && [ $i -lt 300 ]; do sleep 0.1; i=$((i+1)); done"; }

    /// <summary>The arguments with which setup starts the window (--start) or it starts itself (--window).</summary>
    internal string[] Command(string command, params string[] more) {
        return new[] { command, "--state-dir", State, "--ui", this["none.html"], "--disk-name", Name,
            "--data-root-env", Var, "--launcher-directory", "app" }.Concat(more).ToArray();
    }

    internal void Env(string name, string value) {
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    internal Process Start(string file, params string[] args) {
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(InstallerObserverRuntime.Quote))) { UseShellExecute = false };
        Process process = Process.Start(info);
        _started.Add(process);
        return process;
    }

    /// <summary>Runs the built installer-window.exe as setup does, and returns its exit code.</summary>
    internal int Run(params string[] args) {
        Process process = Start(typeof(InstallerForm).Assembly.Location, args);
        Assert.True(process.WaitForExit(60000), "installer-window " + args[0] + " did not end");
        return process.ExitCode;
    }

    internal void Sh(string command) { Assert.True(Start("/bin/sh", "-c", command).WaitForExit(30000)); }

    /// <summary>Ends, with the test, a process whose pid a file names.</summary>
    internal void EndPidIn(string file) {
        int pid;
        if (File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out pid))
            try { _started.Add(Process.GetProcessById(pid)); } catch (ArgumentException) { }
    }

    public void Dispose() {
        foreach (Process process in _started)
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(10000); } } catch (InvalidOperationException) { }
        foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Runs the program's own Main in this process, on a thread of its own, as setup would start the
/// exe, so a test can read the window's controls and press its buttons.
/// </summary>
sealed class App : IDisposable {
    readonly Thread _thread;
    int _code = -1;

    internal App(params string[] args) : this(null, args) { }

    internal App(System.Globalization.CultureInfo culture, params string[] args) {
        _thread = new Thread(() => {
            // Mono's Windows Forms gives a thread its message queue on first use, and a timer
            // started on a thread without one waits for some window's activation: a hidden
            // observer's poll would never run. In a process of its own the main thread has one.
            Application.DoEvents();
            _code = (int)typeof(InstallerForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        });
        if (culture != null) _thread.CurrentUICulture = culture;
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
    }

    static InstallerForm Form { get { return Application.OpenForms.OfType<InstallerForm>().FirstOrDefault(); } }

    internal T Read<T>(Func<InstallerForm, T> read) {
        InstallerForm form = Form;
        return form == null ? default(T) : (T)form.Invoke(new Func<T>(() => read(form)));
    }

    internal void Until(Func<InstallerForm, bool> done) {
        Wait(() => Read(done) || !_thread.IsAlive);
        Assert.True(_thread.IsAlive, "the window closed before the expected screen");
    }

    internal static void Wait(Func<bool> done) {
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done()) {
            Assert.True(DateTime.UtcNow < deadline, "what the test waited for never came");
            Thread.Sleep(100);
        }
    }

    /// <summary>Presses a visible button. A modal dialog that it opens leaves the test free.</summary>
    internal void Press(string text, bool modal = false) {
        InstallerForm form = Form;
        Action press = () => form.Controls.OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick();
        if (modal) form.BeginInvoke(press); else form.Invoke(press);
    }

    /// <summary>Title and detail, one a line.</summary>
    internal static string Screen(InstallerForm form) {
        return string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
    }

    internal static string Buttons(InstallerForm form) {
        return string.Join("|", form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text));
    }

    internal static int Fill(InstallerForm form) {
        return form.Controls.OfType<Panel>().First().Controls[0].Width;
    }

    internal int Exit() {
        Assert.True(_thread.Join(30000), "the window did not close");
        return _code;
    }

    /// <summary>
    /// Closes what is left open. An observer's loop has no main form, and Mono posts its quit to
    /// the process's first window thread, so after its window has closed its thread stays parked.
    /// </summary>
    public void Dispose() {
        if (_thread.IsAlive) {
            Read(f => { Application.ExitThread(); return 0; });
            _thread.Join(2000);
        }
    }
}
