/*
 * These tests run each job of the installer window the way setup does, either as a separate
 * process through Scratch.Run for --start and --install, or in this process through App with
 * --window. The tests and the window talk through files in the state folder: install-request names
 * the script, result receives the exit code, and ready and server.pid mark a running window.
 * Scripts report back by writing files and hold on a "go" file, so a screen can be checked while
 * its script is still running. Each Scratch has its own disk name and root variable, so the tests
 * share no install.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// One test a job of the window (see the project's job list), through the program as setup runs it.
/// </summary>
public class JobTests {
    /// <summary>
    /// These are the title and detail lines as App.Screen joins them, with typographic apostrophes
    /// that must match exactly.
    /// </summary>
    const string Failed = "Couldn’t install m7bok\nCouldn’t finish installing m7bok. Your data wasn’t deleted. Try again.";

    /// <summary>
    /// ReadAllText throws when the window wrote no result, which fails the test.
    /// </summary>
    static string Result(Scratch dir) { return File.ReadAllText(Path.Combine(dir.State, "result")); }

    static string[] Start(Scratch dir) {
        return dir.Command("--start");
    }

    [Fact]
    public void Job1_StartClearsStaleFilesAndReturnsOnceTheWindowIsReady() {
        using (var dir = new Scratch()) {
            // A result and a request left from an earlier run must be removed by --start.
            dir.Write("state/result", "0");
            dir.Write("state/install-request", dir["old.sh"]);
            try {
                // A value that ends in a backslash reaches the window whole.
                Assert.Equal(0, dir.Run(dir.Command("--start", "--launcher-directory", @"app\")));
                Assert.True(File.Exists(Path.Combine(dir.State, "ready")));
                Assert.False(File.Exists(Path.Combine(dir.State, "result")));
                Assert.False(File.Exists(Path.Combine(dir.State, "install-request")));
            } finally {
                // The finally block kills the server even when an assertion fails, so no window
                // outlives the test.
                dir.EndPidIn(Path.Combine(dir.State, "server.pid"));
            }
            // A window that ends before it is ready gives its own failure code: here --ui is missing.
            Assert.Equal(1, dir.Run(dir.Command("--start").Where(a => a != "--ui" && a != dir["none.html"]).ToArray()));
        }
    }

    [Fact]
    public void Job2_InstallHandsOverTheScriptAndReturnsItsResult() {
        using (var dir = new Scratch()) {
            dir.Env(dir.Var, dir["root"]);
            string script = dir.Script("exit 0");
            try {
                Assert.Equal(0, dir.Run(dir.Command("--start")));
                Assert.Equal(0, dir.Run("--install", "--state-dir", dir.State, "--script", script));
                Assert.Equal("0", Result(dir));
            } finally {
                dir.EndPidIn(Path.Combine(dir.State, "server.pid"));
            }
            // The window named in server.pid is gone now, and no result comes.
            File.Delete(Path.Combine(dir.State, "result"));
            // The pid in server.pid no longer names a live process and no result exists, so
            // --install gives up with 1.
            Assert.Equal(1, dir.Run("--install", "--state-dir", dir.State, "--script", script));
            // A window that wrote its result and ended before its pid was first read still gives
            // that result: server.pid is a pipe here, and the result appears while it is read.
            string pidPath = Path.Combine(dir.State, "server.pid"), pid = File.ReadAllText(pidPath).Trim();
            File.Delete(pidPath);
            dir.Sh("mkfifo '" + pidPath + "'");
            // Opening the FIFO for writing blocks until --install opens it for reading. The result
            // is written first, then the pid, then the FIFO is replaced by a plain file with the
            // same pid, so the result already exists by the time the pid is checked.
            dir.Start("/bin/sh", "-c", "exec 3>'" + pidPath + "'; echo 0 > '" + Path.Combine(dir.State, "result") + "'; echo "
                + pid + " >&3; rm '" + pidPath + "'; echo " + pid + " > '" + pidPath + "'");
            Assert.Equal(0, dir.Run("--install", "--state-dir", dir.State, "--script", script));
        }
    }

    [Fact]
    public void Job3_RunsTheScriptWithItsEnvironmentAndShowsItsProgress() {
        using (var dir = new Scratch()) {
            dir.Env(dir.Var, dir["root"]);
            // The script saves its environment, reports 40 percent with a detail line, then holds
            // until "go" so the screen can be read.
            string script = dir.Script("env > '" + dir["env.txt"] + "'\n"
                + "printf '%s' '{\"mode\":\"install\",\"stage\":\"installing\",\"percent\":40,\"detail\":\"Copying files\"}' > \"$M7BOK_INSTALLER_PROGRESS_FILE\"\n"
                + dir.WaitForGo());
            using (var app = new App(dir.Command("--window"))) {
                dir.Write("state/install-request", script);
                // 40 % of the 340 px track.
                app.Until(f => App.Screen(f) == "Installing m7bok\nCopying files" && App.Fill(f) == 136);
                dir.Write("go", "");
                Assert.Equal(0, app.Exit());
            }
            Assert.Equal("0", Result(dir));
            string[] env = File.ReadAllLines(dir["env.txt"]);
            // The progress file lies in the state folder, and the root variable carries the root
            // that the test set.
            Assert.Contains("M7BOK_INSTALLER_PROGRESS_FILE=" + Path.Combine(dir.State, "progress.json"), env);
            Assert.Contains("M7BOK_INSTALLER_MODE=install", env);
            Assert.Contains(dir.Var + "=" + dir["root"], env);
        }
    }

    [Fact]
    public void Job4_AFailedScriptCanBeTriedAgainOrClosedButNotWhileItRuns() {
        using (var dir = new Scratch()) {
            dir.Env(dir.Var, dir["root"]);
            // Each run appends a line to runs, waits for "go", then fails with 3.
            string script = dir.Script("echo run >> '" + dir["runs"] + "'\n" + dir.WaitForGo() + "\nexit 3");
            using (var app = new App(dir.Command("--window"))) {
                dir.Write("state/install-request", script);
                App.Wait(() => File.Exists(dir["runs"]));
                // Closing the form while the script runs must leave it open.
                app.Read(f => { f.Close(); return 0; });
                Assert.True(app.Read(f => f.Visible));
                dir.Write("go", "");
                app.Until(f => App.Screen(f) == Failed && App.Buttons(f) == "Try again|Close");
                app.Press("Try again");
                app.Until(f => App.Buttons(f) == "Try again|Close");
                // Try again ran the script a second time; "go" still exists, so that run fails at
                // once.
                Assert.Equal(2, File.ReadAllLines(dir["runs"]).Length);
                app.Press("Close");
                // Close after a failure ends the window with 1223, and the same code is written to
                // result.
                Assert.Equal(1223, app.Exit());
            }
            Assert.Equal("1223", Result(dir));
        }
    }

    [Fact]
    public void Job5_AFirstInstallAsksWhereAndRefusesAFolderWithOtherFiles() {
        using (var dir = new Scratch()) {
            // With XDG_DATA_HOME redirected, the default root becomes data/Programs/<disk name>,
            // and the stray file makes that folder refused.
            dir.Env("XDG_DATA_HOME", dir["data"]);
            string root = Path.Combine(dir["data"], "Programs", dir.Name);
            dir.Write("data/Programs/" + dir.Name + "/stray.txt", "");
            string script = dir.Script("env > '" + dir["env.txt"] + "'");
            using (var app = new App(dir.Command("--window"))) {
                dir.Write("state/install-request", script);
                string refused = "Install m7bok\nInstalls to: " + root + Environment.NewLine
                    + "This folder already has other files. Choose another place.";
                app.Until(f => App.Screen(f) == refused && App.Buttons(f) == "Install|Change");
                // Install is refused while the problem stands, and the screen does not change.
                app.Press("Install");
                Assert.Equal(refused, app.Read(App.Screen));
                // Change opens a modal folder picker, so it is pressed with BeginInvoke and the
                // test keeps running.
                app.Press("Change", modal: true);
                Form picker = null;
                // The picker is taken to be whichever open form is not the InstallerForm.
                app.Until(f => (picker = Application.OpenForms.Cast<Form>().FirstOrDefault(o => !(o is InstallerForm))) != null);
                // Closing the picker cancels it, so Pick returns null and the refused screen
                // stays.
                picker.Invoke(new Action(picker.Close));
                app.Until(f => App.Screen(f) == refused);
                File.Delete(Path.Combine(root, "stray.txt"));
                app.Press("Install");
                Assert.Equal(0, app.Exit());
            }
            // The root variable given to the script is the chosen default root.
            Assert.Contains(dir.Var + "=" + root, File.ReadAllLines(dir["env.txt"]));
        }
    }

    [Fact]
    public void Job6_AnInstalledProductIsUpdatedWhereItIs() {
        using (var dir = new Scratch()) {
            dir.Env("XDG_DATA_HOME", dir["data"]);
            dir.Write("data/" + dir.Name + "/updates/current.json", "{}");
            string script = dir.Script("env > '" + dir["env.txt"] + "'\n" + dir.WaitForGo());
            using (var app = new App(dir.Command("--window"))) {
                dir.Write("state/install-request", script);
                app.Until(f => App.Screen(f) == "Updating m7bok\nInstalling files…");
                dir.Write("go", "");
                Assert.Equal(0, app.Exit());
            }
            string[] env = File.ReadAllLines(dir["env.txt"]);
            Assert.Contains("M7BOK_INSTALLER_MODE=update", env);
            Assert.Contains(dir.Var + "=" + Path.Combine(dir["data"], dir.Name), env);
        }
    }

    [Fact]
    public void Job7_ArabicFromTheStoredChoiceIsShownRightToLeft() {
        using (var dir = new Scratch()) {
            dir.Env(dir.Var, dir["root"]);
            // The stored choice "ar" wins over the en-US culture given to the thread.
            dir.Write("root/ui-language.json", "{\"choice\":\"ar\"}");
            using (var app = new App(CultureInfo.GetCultureInfo("en-US"), dir.Command("--window"))) {
                app.Until(f => f.Text == "محبوك" && f.RightToLeft == RightToLeft.Yes && f.RightToLeftLayout
                    && App.Screen(f) == "جارٍ تثبيت محبوك\nجارٍ التجهيز…");
            }
        }
    }

    [Fact]
    public void Job8_OpensTheProductAfterASuccessfulInstall() {
        using (var dir = new Scratch()) {
            dir.Env(dir.Var, dir["root"]);
            // The launch script, run by /bin/sh, writes $0, which is its own path under root/app,
            // the launcher directory from Command.
            dir.Write("root/app/zenon-launch.vbs", "echo \"$0\" > '" + dir["launched"] + "'");
            using (var app = new App(dir.Command("--window", "--launch-on-success"))) {
                dir.Write("state/install-request", dir.Script("exit 0"));
                Assert.Equal(0, app.Exit());
            }
            Assert.Equal("0", Result(dir));
            // The product is opened after the window has exited, so the file is waited for.
            App.Wait(() => File.Exists(dir["launched"]));
            Assert.Equal(Path.Combine(dir["root"], "app", "zenon-launch.vbs"), File.ReadAllText(dir["launched"]).Trim());
        }
    }

    [Fact]
    public void Job11_ASecondWindowForTheSameDiskIsRefused() {
        using (var dir = new Scratch()) {
            // The test process holds the instance for this disk name, so the window must refuse to
            // start.
            Assert.True(InstallerInstance.Acquire(dir.Name));
            using (var app = new App(dir.Command("--window"))) {
                Assert.Equal(InstallerInstance.AlreadyRunningExitCode, app.Exit());
            }
        }
    }
}
