/*
 * These tests check how the installer window hands a product's startup to an observer process and
 * how that observer follows the startup to its end. HandOff builds a runtime folder under the root
 * from the built files and a link to node. It then runs --start and --install with a script that
 * publishes a handoff descriptor through the progress file and later appends a first-paint event
 * to the trace. The observer records its pid in observer-ready, and the tests find the running
 * observer through that file. Other tests drive InstallerStartupHandoff.Observe directly by
 * writing status files and trace lines, and check InstallerObserverRuntime.Resolve and Start on
 * their own. Each test works inside its own Scratch, which kills the processes it registered and
 * deletes its folder on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Jobs 9 and 10: the worker hands the product's startup to the observer installed under the root,
/// and the observer follows it to the end.
/// </summary>
public class HandoffTests {
    /// <summary>
    /// One serializer builds every descriptor, status file and startup.json, and it also turns a
    /// path into a quoted JavaScript string literal for entry.js.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static string Node() {
        // PATH is split on ':' and the first directory holding a file named node wins; First
        // throws when no such file exists, so these tests need node on PATH.
        return Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);
    }

    /// <summary>
    /// DateTime subtraction ignores Kind, so callers pass UTC times; one second after the epoch
    /// gives 1000.
    /// </summary>
    static double EpochMs(DateTime at) { return (at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

    /// <summary>
    /// What the product's setup leaves for a handoff: a running product (a stand-in process),
    /// its trace, and a recovery entry that records its arguments and exits with 5.
    /// </summary>
    static Dictionary<string, object> Descriptor(Scratch dir, int pid, DateTime deadline) {
        // Each run of the recovery entry appends its arguments, joined by spaces, as one line of
        // entry.log and exits with 5. A resume therefore always fails, and the number of lines
        // counts the resumes.
        dir.Write("root/entry.js", "require('fs').appendFileSync(" + Json.Serialize(dir["entry.log"])
            + ", process.argv.slice(2).join(' ') + '\\n'); process.exit(5);");
        // The pid, releaseId and nonce must all match a status file for it to count. traceOffset 0
        // reads the trace from its start, paintDeadlineMs is in epoch milliseconds, and
        // recovery.nodePath points at the node link that HandOff creates.
        return new Dictionary<string, object> {
            { "pid", pid }, { "readyFile", dir["root/ready.json"] }, { "releaseId", "r1" }, { "nonce", "n1" },
            { "tracePath", dir["trace.log"] }, { "runId", "run1" }, { "traceOffset", 0 }, { "paintDeadlineMs", EpochMs(deadline) },
            { "recovery", new Dictionary<string, object> { { "nodePath", dir["root/runtime/node"] }, { "entryPath", dir["root/entry.js"] } } }
        };
    }

    static void Status(Scratch dir, int pid, string release, string nonce, string status) {
        // The status goes to readyFile plus ".complete". Each call overwrites the previous status,
        // so Observe only ever sees the latest one.
        dir.Write("root/ready.json.complete", Json.Serialize(new { schemaVersion = 1, pid = pid, releaseId = release, nonce = nonce, status = status }));
    }

    /// <summary>
    /// This is one complete trace line ending in a newline, and its runId matches the descriptor's
    /// run1. Its length serves as an offset, and splitting it at 20 characters leaves a
    /// half-written line.
    /// </summary>
    const string Paint = "{\"event\":\"browser.first_paint\",\"runId\":\"run1\"}\n";

    /// <summary>
    /// Lays out ROOT/runtime as the installed product holds it, runs an install whose script
    /// publishes a handoff and the product's first paint, and returns --install's code.
    /// </summary>
    static int HandOff(Scratch dir, Process product) {
        string runtime = dir["root/runtime"];
        // The copied cscript.exe and wscript.exe live in System32 under the runtime, and Script's
        // summary says the install script runs through cscript with /bin/sh.
        Directory.CreateDirectory(Path.Combine(runtime, "System32"));
        string built = Path.GetDirectoryName(typeof(InstallerForm).Assembly.Location);
        // File.Copy throws when a built file is missing, so a missing file fails the test here
        // rather than later inside the observer.
        foreach (string file in new[] { "installer-window.exe", "installer-window.exe.config", "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll", "libuser32.so", "installer.html", "System32/cscript.exe", "System32/wscript.exe" })
            File.Copy(Path.Combine(built, file), Path.Combine(runtime, file));
        // The loader comes from the native win-x64 subfolder but is placed flat in the runtime,
        // because Resolve requires WebView2Loader.dll next to installer-window.exe.
        File.Copy(Path.Combine(built, "runtimes/win-x64/native/WebView2Loader.dll"), Path.Combine(runtime, "WebView2Loader.dll"));
        // The copied executables are made runnable, and runtime/node is linked to the node found
        // on PATH so that the descriptor's recovery.nodePath resolves.
        dir.Sh("chmod +x '" + runtime + "'/System32/*.exe && ln -s '" + Node() + "' '" + runtime + "/node'");
        // The deadline is a minute ahead, so the paint that the script appends one second later
        // arrives in time.
        string state = Json.Serialize(new { mode = "install", stage = "finishing", percent = 90,
            handoff = Descriptor(dir, product.Id, DateTime.UtcNow.AddMinutes(1)) });
        // The script writes the state into the progress file named by the environment, waits a
        // second, then appends the paint. The single quotes around state require that the JSON
        // contain no single quote.
        string script = dir.Script("printf '%s' '" + state + "' > \"$M7BOK_INSTALLER_PROGRESS_FILE\"\nsleep 1\n"
            + "printf '%s\\n' '" + Paint.Trim() + "' >> '" + dir["trace.log"] + "'");
        dir.Env(dir.Var, dir["root"]);
        // --start must succeed before --install, because --install reaches the window through the
        // server that --start leaves running.
        Assert.Equal(0, dir.Run(dir.Command("--start")));
        dir.EndPidIn(Path.Combine(dir.State, "server.pid"));
        int code = dir.Run("--install", "--state-dir", dir.State, "--script", script);
        // EndPidIn does nothing when observer-ready is absent, so the test itself must then detect
        // that no observer started.
        dir.EndPidIn(dir["root/updates/installer-observer/observer-ready"]);
        return code;
    }

    /// <summary>The running observer's command line file; Mono waits only for its own children.</summary>
    static string Observer(Scratch dir) {
        // The /proc entry disappears once the observer exits, and Job10 polls for that.
        return "/proc/" + File.ReadAllText(dir["root/updates/installer-observer/observer-ready"]).Trim() + "/cmdline";
    }

    /// <summary>
    /// The install returns 0 once the paint is seen. The handed-off marker and startup.json must
    /// exist, and a process must be running installer-window.exe with --serve.
    /// </summary>
    [Fact]
    public void Job9_ThePaintedStartupIsHandedToTheInstalledObserver() {
        using (var dir = new Scratch()) {
            Process product = dir.Start("sleep", "120");
            Assert.Equal(0, HandOff(dir, product));
            Assert.True(File.Exists(Path.Combine(dir.State, "handed-off")));
            Assert.True(File.Exists(dir["root/updates/installer-observer/startup.json"]));
            // In /proc cmdline the arguments are separated by NUL bytes, so this matches the
            // executable argument directly followed by --serve.
            Assert.Contains("installer-window.exe\0--serve\0", File.ReadAllText(Observer(dir)));
        }
    }

    [Fact]
    public void Job10_TheObserverEndsWithTheProductsReadyStatus() {
        using (var dir = new Scratch()) {
            Process product = dir.Start("sleep", "120");
            Assert.Equal(0, HandOff(dir, product));
            string observer = Observer(dir);
            // This status matches the descriptor's pid, release and nonce, so the observer takes
            // it as the product's own ready status and ends with result 0.
            Status(dir, product.Id, "r1", "n1", "ready");
            App.Wait(() => !File.Exists(observer));
            Assert.Equal("0", File.ReadAllText(dir["root/updates/installer-observer/result"]));
        }
    }

    /// <summary>
    /// The observer runs in this process as --serve, reading a startup.json written directly, with
    /// no install beforehand.
    /// </summary>
    [Fact]
    public void Job10_AFailedStartupIsResumedAndThenOffersTryAgain() {
        using (var dir = new Scratch()) {
            Process product = dir.Start("sleep", "120");
            var descriptor = Descriptor(dir, product.Id, DateTime.UtcNow.AddMinutes(1));
            ((Dictionary<string, object>)descriptor["recovery"])["nodePath"] = Node();
            dir.Write("observer/startup.json", Json.Serialize(new {
                handoff = descriptor, paintedAtEpochMs = EpochMs(DateTime.UtcNow),
                window = new { noActivate = false, left = 10, top = 20, width = 560, height = 440 } }));
            // A root given with a trailing backslash reaches the resume whole.
            string resumed = "resume-installer-startup --install-root " + dir["root"] + "\\";
            using (var app = new App("--serve", "--state-dir", dir["observer"], "--ui", dir["none.html"], "--data-root", dir["root"] + "\\",
                "--language", "en", "--mode", "install", "--launcher-directory", "app", "--data-root-env", dir.Var, "--disk-name", dir.Name)) {
                App.Wait(() => File.Exists(dir["observer/observer-ready"]));
                // While the product lives and has reported nothing, the observer keeps its window
                // hidden.
                Assert.False(app.Read(f => f.Visible));
                product.Kill();
                // The product ended without a ready status: the resume runs by itself, fails, and
                // the error window comes back where the first window stood.
                app.Until(f => f.Visible && App.Buttons(f) == "Try again|Close");
                Assert.Equal(new[] { resumed }, File.ReadAllLines(dir["entry.log"]));
                // The error window takes its position from the window's left and top in
                // startup.json.
                Assert.Equal(new System.Drawing.Point(10, 20), app.Read(f => f.Location));
                app.Press("Try again");
                App.Wait(() => File.ReadAllLines(dir["entry.log"]).Length == 2);
                Assert.Equal(resumed, File.ReadAllLines(dir["entry.log"])[1]);
                // Close is ignored until the observer has seen the resume end.
                App.Wait(() => { app.Press("Close"); return File.Exists(dir["observer/result"]); });
                // This is the same code that Job4 expects when Close is pressed after a failure.
                Assert.Equal("1223", File.ReadAllText(dir["observer/result"]));
            }
        }
    }

    [Fact]
    public void OnlyTheProductsOwnStatusDecidesTheStartup() {
        // The test process's own pid stands for a product that stays alive for the whole test.
        int pid = Process.GetCurrentProcess().Id;
        using (var dir = new Scratch())
        using (var handoff = new InstallerStartupHandoff(Descriptor(dir, pid, DateTime.UtcNow.AddMinutes(1)))) {
            // Each foreign status differs from the descriptor in exactly one of pid, releaseId or
            // nonce, and none of them may move Observe off pending.
            foreach (var foreign in new[] { new object[] { pid + 1, "r1", "n1" }, new object[] { pid, "r2", "n1" }, new object[] { pid, "r1", "n2" } }) {
                Status(dir, (int)foreign[0], (string)foreign[1], (string)foreign[2], "ready");
                Assert.Equal("pending", handoff.Observe());
            }
            Status(dir, pid, "r1", "n1", "failed");
            Assert.Equal("failed", handoff.Observe());
        }
    }

    [Fact]
    public void TheTraceIsReadFromItsOffsetAndAHalfWrittenLineWaits() {
        using (var dir = new Scratch()) {
            // A paint from an earlier run lies before the offset.
            dir.Write("trace.log", Paint);
            var descriptor = Descriptor(dir, Process.GetCurrentProcess().Id, DateTime.UtcNow.AddMinutes(1));
            // The offset equals the length of the earlier paint, so reading starts just after it.
            descriptor["traceOffset"] = Paint.Length;
            using (var handoff = new InstallerStartupHandoff(descriptor)) {
                Assert.Equal("pending", handoff.Observe());
                // Twenty characters without the closing newline make an incomplete line, so the
                // observer waits.
                File.AppendAllText(dir["trace.log"], Paint.Substring(0, 20));
                Assert.Equal("pending", handoff.Observe());
                File.AppendAllText(dir["trace.log"], Paint.Substring(20));
                Assert.Equal("painted", handoff.Observe());
            }
        }
    }

    [Fact]
    public void APaintAfterTheDeadlineIsRecordedButNotPainted() {
        using (var dir = new Scratch())
        using (var handoff = new InstallerStartupHandoff(Descriptor(dir, Process.GetCurrentProcess().Id, DateTime.UtcNow.AddSeconds(-1)))) {
            dir.Write("trace.log", Paint);
            Assert.Equal("pending", handoff.Observe());
            Assert.NotEqual(DateTime.MinValue, handoff.PaintedAt);
        }
    }

    /// <summary>
    /// These are the five files that Resolve checks for, and their contents are never read, so
    /// empty files are enough.
    /// </summary>
    static void Runtime(Scratch dir, string folder) {
        foreach (string file in new[] { "installer-window.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "installer.html" })
            dir.Write(folder + "/" + file, "");
    }

    [Fact]
    public void TheObserverIsTakenOnlyFromACompleteRuntimeInsideTheRoot() {
        using (var dir = new Scratch()) {
            Runtime(dir, "App/runtime");
            Runtime(dir, "Application/runtime");
            // "App" is not a folder of "Application".
            Assert.Throws<InvalidOperationException>(() => InstallerObserverRuntime.Resolve(dir["App"], dir["Application/runtime/node"]));
            Assert.Equal(dir["App/runtime/installer.html"], InstallerObserverRuntime.Resolve(dir["App"], dir["App/runtime/node"])["ui"]);
            File.Delete(dir["App/runtime/WebView2Loader.dll"]);
            // The exception's FileName names the single file that is missing.
            Assert.Equal("WebView2Loader.dll", Assert.Throws<FileNotFoundException>(
                () => InstallerObserverRuntime.Resolve(dir["App"], dir["App/runtime/node"])).FileName);
        }
    }

    [Fact]
    public void TheObserversArgumentsKeepBackslashesAndQuotes() {
        using (var dir = new Scratch()) {
            Runtime(dir, "root/runtime");
            // A stand-in observer: it records its arguments and says that it is ready.
            dir.Write("root/runtime/installer-window.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + dir["args"] + "'\n"
                + "echo $$ > \"$3/observer-ready\"\nexec sleep 30\n");
            dir.Sh("chmod +x '" + dir["root/runtime/installer-window.exe"] + "'");
            // The value a\"b\ holds an escaped quote and ends in a backslash, which are the two
            // cases that Windows-style quoting must keep.
            string odd = "a\\\"b\\";
            var handoff = new Dictionary<string, object> { { "recovery", new Dictionary<string, object> { { "nodePath", dir["root/runtime/node"] } } } };
            using (Process observer = InstallerObserverRuntime.Start(dir["root"], handoff, DateTime.UtcNow, odd, "install", "app",
                dir.Var, dir.Name, new Dictionary<string, object> { { "noActivate", true } })) {
                observer.Kill();
            }
            string[] args = File.ReadAllLines(dir["args"]);
            // The eighth and ninth arguments are --language and the odd value, unchanged.
            Assert.Equal(new[] { "--language", odd }, args.Skip(7).Take(2));
            // noActivate true in the window settings becomes the final --no-activate flag.
            Assert.Equal("--no-activate", args.Last());
        }
    }
}
