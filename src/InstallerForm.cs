/*
 * Hosts a borderless installer window that runs an install script as a child process and shows its
 * progress, either in an HTML page inside WebView2 or in native labels, a bar and buttons that are
 * revealed when the page fails or has not loaded within 30 seconds. Other processes talk to it
 * through files in the state directory: install-request names the script, progress.json carries
 * JSON states, and result receives the exit code. Poll reads those files, watches the child and
 * any startup handoff, and passes every state through Publish, which updates both UIs. A state
 * carrying a handoff descriptor makes the window hide, dispose the web view and then either pass
 * the startup to a background observer or watch it itself. Programmatic exits go through Finish
 * and user closes through OnFormClosing; both wait for the WebView2 browser process to exit before
 * writing the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class InstallerForm : Form {
    /// <summary>
    /// Matches the four-integer rectangle that the DPI-change message's lParam points to, read with
    /// Marshal.PtrToStructure in WndProc.
    /// </summary>
    private struct NativeRect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window,
        int attribute,
        ref int value,
        int size);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(
        IntPtr window,
        int message,
        IntPtr wParam,
        IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    /// <summary>
    /// Directory shared with the other processes: server.pid, ready, install-request,
    /// progress.json, startup.json, handed-off, observer-ready, result and the webview-data folder
    /// all live here.
    /// </summary>
    private readonly string _stateDir;
    private readonly string _uiPath;
    private readonly string _language;
    private readonly string _mode;
    private readonly string _launcherDirectory;
    /// <summary>
    /// Name of the environment variable through which every child process receives _dataRoot.
    /// </summary>
    private readonly string _rootVariable;
    private readonly string _diskName;
    /// <summary>
    /// Install root; it changes only while a location is being chosen, and only to a candidate for
    /// which InstallLocation.Problem returned null.
    /// </summary>
    private string _dataRoot;
    /// <summary>
    /// True while the user must confirm or change the folder; ConfirmLocation clears it, after
    /// which install requests start at once.
    /// </summary>
    private bool _chooseLocation;
    /// <summary>
    /// Empty when the current folder is acceptable; otherwise the message shown under the path on
    /// the choose screen.
    /// </summary>
    private string _locationError = string.Empty;
    private readonly bool _launchOnSuccess;
    private readonly bool _noActivate;
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private readonly Label _title = new Label();
    private readonly Label _detail = new Label();
    private readonly Panel _progress = new Panel();
    private readonly Panel _progressFill = new Panel();
    private readonly Button _retry = new Button();
    private readonly Button _open = new Button();
    private readonly Button _close = new Button();
    private readonly Button _install = new Button();
    private readonly Button _browse = new Button();
    /// <summary>
    /// Drives all file and process polling: every 80 ms while the window is live, every 500 ms once
    /// released or running as an observer.
    /// </summary>
    private readonly Timer _poll = new Timer();
    private readonly Timer _fallbackDeadline = new Timer();
    private WebView2 _webView;
    private CoreWebView2Environment _webViewEnvironment;
    /// <summary>
    /// _webViewClosing is true from the disposal of a live web view until BrowserProcessExited
    /// fires; Finish and OnFormClosing defer while it is set.
    /// </summary>
    private bool _webViewBrowserExited;
    private bool _webViewClosing;
    /// <summary>
    /// Exit code held back while the browser process is still closing; Poll calls Finish again with
    /// it on each tick until closing ends.
    /// </summary>
    private int? _pendingFinishCode;
    /// <summary>
    /// Set only after a successful navigation and cleared on release; Publish scripts the page only
    /// while it is true.
    /// </summary>
    private bool _webReady;
    private bool _finishing;
    private bool _released;
    private bool _fallbackRevealed;
    /// <summary>
    /// While no percent is known the fill block slides across the bar, with _indeterminateOffset as
    /// its position.
    /// </summary>
    private bool _indeterminate = true;
    private int _indeterminateOffset;
    /// <summary>
    /// Last published JSON state; replayed when the fallback is revealed or the page loads, and
    /// extended with a release flag once the startup paints.
    /// </summary>
    private string _lastState;
    /// <summary>
    /// Last progress.json text, so an unchanged file is not republished on every tick; cleared
    /// before each run so the first state of a new run always goes out.
    /// </summary>
    private string _lastProgress = string.Empty;
    /// <summary>
    /// Script path from the latest install-request file; while empty, retry and install actions are
    /// refused.
    /// </summary>
    private string _lastScript = string.Empty;
    private Process _installProcess;
    private InstallerStartupHandoff _startupHandoff;
    /// <summary>
    /// Set once a handoff descriptor has been adopted or observation passed on; while set, Publish
    /// adopts no further descriptor.
    /// </summary>
    private bool _startupHandedOff;
    /// <summary>
    /// Marks a process started only to watch an existing startup; such a process never writes pid
    /// or ready files and never starts another observer.
    /// </summary>
    private bool _observerOnly;
    private uint _showMessage;
    /// <summary>
    /// DPI the current layout is scaled for; the sizes in the constructor and BuildFallback are
    /// laid out for 96.
    /// </summary>
    private int _dpi = 96;
    /// <summary>
    /// Recovery data from the handoff; ResumeFailedStartup reads its nodePath and entryPath keys.
    /// </summary>
    private Dictionary<string, object> _failureRecovery;
    private Dictionary<string, object> _startupDescriptor;

    /// <summary>
    /// Stores the options, builds the hidden native controls in the preparing state and starts
    /// polling; state files and WebView2 are touched only once the form is shown.
    /// </summary>
    internal InstallerForm(
        string stateDir,
        string uiPath,
        string dataRoot,
        string language,
        string mode,
        string launcherDirectory,
        bool launchOnSuccess,
        bool noActivate,
        string rootVariable,
        string diskName,
        bool chooseLocation) {
        _stateDir = stateDir;
        _uiPath = uiPath;
        _dataRoot = dataRoot;
        _language = language;
        _mode = mode;
        _launcherDirectory = launcherDirectory;
        _launchOnSuccess = launchOnSuccess;
        _noActivate = noActivate;
        _rootVariable = rootVariable;
        _diskName = diskName;
        _chooseLocation = chooseLocation;
        // WndProc treats a message with this number as a request to restore and activate the
        // window; zero turns that check off.
        _showMessage = InstallerInstance.ShowMessage(diskName);

        Text = language == "en" ? "m7bok" : "محبوك";
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off because OnHandleCreated and WndProc scale the form themselves
        // from _dpi.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(560, 440);
        BackColor = Color.FromArgb(26, 24, 22);
        ForeColor = Color.FromArgb(243, 238, 230);
        // Arabic mirrors the whole layout, so the overlapping button pairs swap sides together.
        RightToLeft = language == "ar" ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = language == "ar";

        BuildFallback();
        // The controls must exist before ApplyFallback sets their texts; while the fallback is
        // unrevealed it keeps them all hidden.
        _lastState = InitialState();
        ApplyFallback(_lastState);

        Shown += delegate {
            // In observer mode, set by InitializeStartupObservation, the shown window writes
            // nothing and starts no web view.
            if (_observerOnly) {
                return;
            }
            // The pid file is written before ready, so anything that sees ready can already read
            // the pid.
            File.WriteAllText(Path.Combine(_stateDir, "server.pid"), Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            File.WriteAllText(Path.Combine(_stateDir, "ready"), "ready");
            // If no successful navigation arrives within 30 seconds, the native screen is shown;
            // OnNavigationCompleted stops this timer on success.
            _fallbackDeadline.Interval = 30000;
            _fallbackDeadline.Tick += delegate {
                _fallbackDeadline.Stop();
                if (!_webReady) {
                    RevealFallback();
                }
            };
            _fallbackDeadline.Start();
            BeginWebView();
        };

        FormClosing += OnFormClosing;
        // Polling starts in the constructor, so an install request can be acted on before WebView2
        // exists.
        _poll.Interval = 80;
        _poll.Tick += Poll;
        _poll.Start();
    }

    internal int ResultCode { get; private set; }

    /// <summary>
    /// Runs whenever the handle is created, including the forced creation in
    /// InitializeStartupObservation.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Request rounded window corners.
        int cornerPreference = 2;
        try {
            DwmSetWindowAttribute(Handle, 33, ref cornerPreference, sizeof(int));
        } catch {
        }
        // If GetDpiForWindow throws, dpi stays 96 and no rescale happens.
        int dpi = 96;
        try { dpi = unchecked((int)GetDpiForWindow(Handle)); } catch { }
        // At 144 DPI the form scales by 144/96 = 1.5, turning the 560 by 440 client area into 840
        // by 660; the window is then recentred in its screen's working area, half the spare width
        // from the left and half the spare height from the top.
        if (dpi > 0 && dpi != _dpi) {
            Scale(new SizeF((float)dpi / _dpi, (float)dpi / _dpi));
            _dpi = dpi;
            Rectangle workingArea = Screen.FromHandle(Handle).WorkingArea;
            Location = new Point(workingArea.Left + (workingArea.Width - Width) / 2, workingArea.Top + (workingArea.Height - Height) / 2);
        }
    }

    protected override void WndProc(ref Message message) {
        // The message is consumed in every case, even when the window is released or observer-only
        // and so stays hidden.
        if (_showMessage != 0 && message.Msg == unchecked((int)_showMessage)) {
            if (!_released && !_observerOnly) {
                if (WindowState == FormWindowState.Minimized) {
                    WindowState = FormWindowState.Normal;
                }
                Show();
                Activate();
                BringToFront();
            }
            return;
        }

        if (message.Msg == 0x00A3 && message.WParam.ToInt64() == 2) {
            // Native title-bar double click: ignore, without the maximize animation.
            return;
        }
        if (message.Msg == 0x0112 && (message.WParam.ToInt64() & 0xFFF0L) == 0xF030L) {
            // Native maximize request: ignore; no cosmetic maximize animation.
            return;
        }
        // The low word of wParam is read as the new DPI and lParam as a suggested rectangle. Scale
        // uses the ratio to the current DPI, e.g. 96 to 120 gives 1.25, and only the suggested
        // top-left corner is applied because the size comes from scaling.
        if (message.Msg == 0x02E0) {
            int dpi = unchecked((int)(message.WParam.ToInt64() & 0xFFFFL));
            NativeRect suggested = (NativeRect)Marshal.PtrToStructure(
                message.LParam,
                typeof(NativeRect));
            if (dpi > 0 && dpi != _dpi) {
                Scale(new SizeF((float)dpi / _dpi, (float)dpi / _dpi));
                _dpi = dpi;
            }
            Location = new Point(suggested.Left, suggested.Top);
            message.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Lets the borderless window be dragged by its background, title or detail: capture is
    /// released and the window sends itself a non-client left-button-down on the caption, so the
    /// system runs its own move loop.
    /// </summary>
    private void DragWindow(object sender, MouseEventArgs args) {
        if (args.Button != MouseButtons.Left) {
            return;
        }
        ReleaseCapture();
        SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
    }

    protected override bool ShowWithoutActivation {
        get { return _noActivate; }
    }

    /// <summary>
    /// With _noActivate an extra extended style bit is added, matching ShowWithoutActivation so the
    /// window neither appears nor is created as activating.
    /// </summary>
    protected override CreateParams CreateParams {
        get {
            CreateParams parameters = base.CreateParams;
            if (_noActivate) {
                parameters.ExStyle |= 0x08000000;
            }
            return parameters;
        }
    }

    /// <summary>
    /// Creates the native equivalent of the page. Nothing here is made visible; ApplyFallback
    /// decides visibility from each state.
    /// </summary>
    private void BuildFallback() {
        Color accent = Color.FromArgb(232, 163, 61);
        _title.SetBounds(42, 150, 476, 46);
        _title.Font = new Font("Segoe UI", 20, FontStyle.Bold);
        _title.TextAlign = ContentAlignment.MiddleCenter;
        _title.ForeColor = Color.FromArgb(243, 238, 230);
        _detail.SetBounds(42, 200, 476, 50);
        _detail.Font = new Font("Segoe UI", 11);
        _detail.TextAlign = ContentAlignment.TopCenter;
        _detail.ForeColor = Color.FromArgb(168, 162, 153);
        _progress.SetBounds(110, 280, 340, 4);
        _progress.BackColor = Color.FromArgb(51, 47, 42);
        _progressFill.SetBounds(0, 0, 110, 4);
        _progressFill.BackColor = accent;
        _progress.Controls.Add(_progressFill);
        // Retry and browse share one slot and close and install another; ApplyFallback shows retry
        // and close only in the error stage and install and browse only in the choose stage, so a
        // pair never appears together, while open sits centred for the done stage.
        _retry.SetBounds(120, 330, 150, 44);
        _open.SetBounds(205, 330, 150, 44);
        _close.SetBounds(290, 330, 150, 44);
        _install.SetBounds(290, 330, 150, 44);
        _browse.SetBounds(120, 330, 150, 44);
        foreach (Button button in new[] { _retry, _open, _close, _install, _browse }) {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = accent;
            button.BackColor = accent;
            button.ForeColor = Color.FromArgb(26, 24, 22);
            button.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        }
        // Close and browse get the darker secondary look; the other three keep the accent fill.
        _close.BackColor = Color.FromArgb(38, 35, 32);
        _close.ForeColor = Color.FromArgb(243, 238, 230);
        _close.FlatAppearance.BorderColor = Color.FromArgb(58, 54, 49);
        _browse.BackColor = _close.BackColor;
        _browse.ForeColor = _close.ForeColor;
        _browse.FlatAppearance.BorderColor = _close.FlatAppearance.BorderColor;
        MouseDown += DragWindow;
        _title.MouseDown += DragWindow;
        _detail.MouseDown += DragWindow;
        // Each handler repeats the guards of the matching web action in WebMessageReceived, so
        // both UIs refuse input while a child process runs.
        _retry.Click += delegate { if (_installProcess == null && (_lastScript.Length > 0 || _observerOnly && _failureRecovery != null)) { StartInstall(_lastScript); } };
        _open.Click += delegate { if (_installProcess == null) { OpenInstalled(); } };
        _close.Click += delegate { if (_installProcess == null) { Finish(1223); } };
        _install.Click += delegate { if (_installProcess == null && _chooseLocation && _lastScript.Length > 0) { ConfirmLocation(); } };
        _browse.Click += delegate { if (_installProcess == null && _chooseLocation) { BrowseForLocation(); } };
        Controls.AddRange(new Control[] { _title, _detail, _progress, _retry, _open, _close, _install, _browse });
    }

    /// <summary>
    /// The control is added hidden and above the native controls; it becomes visible only after a
    /// successful navigation. Any exception from creation, the awaits or the settings lands in the
    /// catch below.
    /// </summary>
    private async void BeginWebView() {
        try {
            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            _webView.Visible = false;
            _webView.DefaultBackgroundColor = Color.FromArgb(26, 24, 22);
            Controls.Add(_webView);
            _webView.BringToFront();
            // Browser data is kept in the state directory next to the other per-run files.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(_stateDir, "webview-data"),
                null);
            _webViewEnvironment = environment;
            // Subscribed before the core is created, so the exit that follows disposal in
            // ReleaseWindow can clear _webViewClosing.
            environment.BrowserProcessExited += OnBrowserProcessExited;
            await _webView.EnsureCoreWebView2Async(environment);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _webView.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true;
            // Handlers are attached before Source is set, so the first navigation's completion is
            // not missed.
            _webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
            _webView.NavigationCompleted += OnNavigationCompleted;
            _webView.Source = new Uri(_uiPath);
        } catch {
            if (_webView != null) {
                Controls.Remove(_webView);
                _webView.Dispose();
                _webView = null;
            }
            // The HTML app is the canonical UI. If WebView2 cannot start,
            // reveal the native equivalent instead of hanging invisibly.
            RevealFallback();
        }
    }

    /// <summary>
    /// Idempotent: the first call replays _lastState with the controls made visible, later calls do
    /// nothing.
    /// </summary>
    private void RevealFallback() {
        if (_fallbackRevealed) {
            return;
        }
        _fallbackRevealed = true;
        ApplyFallback(_lastState);
    }

    /// <summary>
    /// Expects a JSON object with an action string, e.g. {"action":"retry"}; a missing key, an
    /// unknown action or a message that is not an object does nothing. Every action is refused
    /// while a child process runs.
    /// </summary>
    private void WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        try {
            var values = _json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
            object raw;
            if (!values.TryGetValue("action", out raw)) {
                return;
            }
            string action = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (action == "retry" && _installProcess == null && (_lastScript.Length > 0 || _observerOnly && _failureRecovery != null)) {
                StartInstall(_lastScript);
            } else if (action == "open" && _installProcess == null) {
                OpenInstalled();
            } else if (action == "close" && _installProcess == null) {
                Finish(1223);
            } else if (action == "browse" && _installProcess == null && _chooseLocation) {
                BrowseForLocation();
            } else if (action == "install" && _installProcess == null && _chooseLocation && _lastScript.Length > 0) {
                ConfirmLocation();
            }
        } catch {
            // Never let a malformed UI message take down the installer.
        }
    }

    /// <summary>
    /// The picker opens at the nearest existing folder of the current root. Cancelling returns
    /// null, which changes nothing, but the choose state is still republished.
    /// </summary>
    private void BrowseForLocation() {
        bool english = _language == "en";
        string start = InstallLocation.NearestExisting(_dataRoot);
        string selected = FolderPicker.Pick(
            this,
            start,
            english ? "Choose where to install m7bok" : "اختر مكان تثبيت محبوك",
            english ? "Select folder" : "اختيار المجلد");
        if (selected != null) {
            // The picked folder is turned into an install root and validated; a null problem
            // accepts it and clears any earlier error.
            string candidate = InstallLocation.ForChoice(selected, _diskName);
            string problem = InstallLocation.Problem(candidate, english);
            if (problem == null) {
                _dataRoot = candidate;
                _locationError = string.Empty;
            } else {
                // Retain the last valid folder rather than leaving an
                // unconfirmed candidate in the bootstrap command's path.
                _locationError = problem;
            }
        }
        Publish(ChooseState());
    }

    /// <summary>
    /// Validates _dataRoot again at confirm time, so a folder that became unusable after it was
    /// picked is reported instead of installed to. Clearing _chooseLocation first disables further
    /// browse and install actions.
    /// </summary>
    private void ConfirmLocation() {
        string problem = InstallLocation.Problem(_dataRoot, _language == "en");
        if (problem != null) {
            _locationError = problem;
            Publish(ChooseState());
            return;
        }
        _chooseLocation = false;
        StartInstall(_lastScript);
    }

    /// <summary>
    /// The path travels as detail and percent is null; the error object, shaped like the one in
    /// ErrorState, is added only when a location problem is recorded.
    /// </summary>
    private string ChooseState() {
        if (_locationError.Length == 0) {
            return _json.Serialize(new {
                mode = _mode,
                stage = "choose",
                percent = (int?)null,
                detail = _dataRoot
            });
        }
        return _json.Serialize(new {
            mode = _mode,
            stage = "choose",
            percent = (int?)null,
            detail = _dataRoot,
            error = new {
                code = "installer_location_rejected",
                message = _locationError
            }
        });
    }

    /// <summary>
    /// Order matters: a deferred finish blocks everything else, an exited child is processed before
    /// new requests so _installProcess is null again, and nothing after that runs once finishing
    /// has begun.
    /// </summary>
    private void Poll(object sender, EventArgs args) {
        if (_pendingFinishCode.HasValue) {
            // Wait for the WebView2 browser process to exit before
            // finishing.
            if (!_webViewClosing) {
                Finish(_pendingFinishCode.Value);
            }
            return;
        }

        if (_installProcess != null && _installProcess.HasExited) {
            InstallExited(_installProcess, EventArgs.Empty);
        }

        if (_finishing) {
            return;
        }

        string request = Path.Combine(_stateDir, "install-request");
        if (_installProcess == null && File.Exists(request)) {
            try {
                // Reading and then deleting consumes a request once; an IOException from either
                // leaves the file for the next tick.
                _lastScript = File.ReadAllText(request).Trim();
                File.Delete(request);
                // With a location still to choose, the script is only remembered and the choose
                // screen shown, already carrying any problem with the default folder.
                if (_chooseLocation) {
                    string problem = InstallLocation.Problem(_dataRoot, _language == "en");
                    _locationError = problem ?? string.Empty;
                    Publish(ChooseState());
                } else {
                    StartInstall(_lastScript);
                }
            } catch (IOException) {
                // Retry on the next poll once the request has been written.
            }
        }

        ReadProgress();
        ObserveStartupHandoff();

        // The fill steps 13 pixels per tick and wraps: at 96 DPI the track is 340 wide and the
        // fill 110, so the offset cycles through 0 to 449 and the fill's left edge runs from -110
        // to 339, entering and leaving the track.
        if (_indeterminate && _progress.Visible) {
            _indeterminateOffset = (_indeterminateOffset + 13) % (_progress.Width + _progressFill.Width);
            _progressFill.Left = _indeterminateOffset - _progressFill.Width;
        }
    }

    /// <summary>
    /// Publishes progress.json only when its trimmed text is non-empty and differs from the last
    /// one, so writers may rewrite the same state freely.
    /// </summary>
    private void ReadProgress() {
        string progress = Path.Combine(_stateDir, "progress.json");
        if (!File.Exists(progress)) {
            return;
        }
        try {
            string json = File.ReadAllText(progress).Trim();
            if (json.Length > 0 && json != _lastProgress) {
                _lastProgress = json;
                Publish(json);
            }
        } catch (IOException) {
            // Ignore a transiently locked file; the next poll observes it.
        }
    }

    /// <summary>
    /// Tries four paths in order: an observer with recovery data resumes the failed startup; a
    /// released window still holding a handoff passes observation on; recovery data plus the
    /// handed-off marker resumes the startup; otherwise a fresh script run begins.
    /// </summary>
    private void StartInstall(string script) {
        if (_observerOnly && _failureRecovery != null) {
            ResumeFailedStartup(_failureRecovery);
            return;
        }
        if (_released && _startupHandoff != null && _installProcess == null) {
            _startupHandedOff = true;
            TransferStartupObservation();
            return;
        }
        if (_failureRecovery != null
            && File.Exists(Path.Combine(_stateDir, "handed-off"))) {
            ResumeFailedStartup(_failureRecovery);
            return;
        }
        // A fresh run drops any previous handoff so the new run's first handoff state can be
        // adopted.
        if (_startupHandoff != null) {
            _startupHandoff.Dispose();
        }
        _startupHandoff = null;
        _startupHandedOff = false;
        // The old progress file is removed so its last state is not republished as the new run's
        // first; a locked file is left in place.
        string progress = Path.Combine(_stateDir, "progress.json");
        _lastProgress = string.Empty;
        try {
            if (File.Exists(progress)) {
                File.Delete(progress);
            }
        } catch (IOException) {
        }
        Publish(InstallingState());

        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32",
            "cscript.exe");
        // The path is wrapped in quotes with inner quotes doubled, giving //nologo //B "path"; the
        // script's own folder becomes the working directory.
        start.Arguments = "//nologo //B \"" + script.Replace("\"", "\"\"") + "\"";
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.WorkingDirectory = Path.GetDirectoryName(script);
        // The child learns where to write progress, the mode and the install root through its
        // environment.
        start.EnvironmentVariables["M7BOK_INSTALLER_PROGRESS_FILE"] = progress;
        start.EnvironmentVariables["M7BOK_INSTALLER_MODE"] = _mode;
        start.EnvironmentVariables[_rootVariable] = _dataRoot;

        _installProcess = new Process();
        _installProcess.StartInfo = start;
        try {
            _installProcess.Start();
        } catch {
            _installProcess = null;
            Publish(ErrorState());
        }
    }

    /// <summary>
    /// Called from Poll once HasExited is true. Progress is read once more before disposal, so the
    /// script's final state is published before the outcome below.
    /// </summary>
    private void InstallExited(object sender, EventArgs args) {
        Process process = (Process)sender;
        int exitCode = process.ExitCode;
        ReadProgress();
        process.Dispose();
        _installProcess = null;

        // Once a handoff was adopted, a zero exit leaves the outcome to the handoff, while a
        // non-zero exit discards it and shows the error screen.
        if (_startupHandedOff) {
            if (exitCode != 0) {
                if (_startupHandoff != null) {
                    _startupHandoff.Dispose();
                }
                _startupHandoff = null;
                _startupHandedOff = false;
                Publish(ErrorState());
            } else {
                ObserveStartupHandoff();
            }
            return;
        }

        if (exitCode == 0) {
            // On success either the installed program is launched, which itself finishes the
            // window, or the done state is shown and the window finishes with 0.
            if (_launchOnSuccess) {
                Publish(FinishingState());
                OpenInstalled();
            } else {
                Publish(DoneState());
                Finish(0);
            }
        } else if (!IsErrorState(_lastState)) {
            // A startup error written before this exit takes precedence.
            Publish(ErrorState());
        }
    }

    /// <summary>
    /// Starts the launcher script with wscript without waiting, so success means only that the
    /// process started; the window then finishes with 0.
    /// </summary>
    private void OpenInstalled() {
        try {
            Publish(OpeningState());
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32",
                "wscript.exe");
            start.Arguments = "\"" + Path.Combine(_dataRoot, _launcherDirectory, "zenon-launch.vbs") + "\"";
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
            Publish(DoneState());
            Finish(0);
        } catch {
            Publish(ErrorState());
        }
    }

    /// <summary>
    /// Every state change passes through here: it may adopt a handoff, is remembered, drawn
    /// natively, and then either releases the window, resurfaces a released one, or goes to the
    /// page.
    /// </summary>
    private void Publish(string state) {
        if (!_startupHandedOff) {
            var values = _json.Deserialize<Dictionary<string, object>>(state);
            object handoffValue;
            if (values.TryGetValue("handoff", out handoffValue)) {
                // The first state with a handoff key creates the handoff object and marks it
                // adopted, so later states carrying the key are ignored until _startupHandedOff is
                // cleared.
                _startupDescriptor = (Dictionary<string, object>)handoffValue;
                _startupHandoff = new InstallerStartupHandoff(_startupDescriptor);
                _failureRecovery = _startupHandoff.Recovery;
                _startupHandedOff = true;
            }
        }
        _lastState = state;
        ApplyFallback(state);
        // A non-error state with release true hides the window; after that only error states make
        // it visible again, and no state reaches the page.
        if (!_released && IsReleaseState(state) && !IsErrorState(state)) {
            ReleaseWindow();
        } else if (_released) {
            if (IsErrorState(state)) {
                // A startup observer reported failure: show the native
                // window again for its resume or user error.
                Show();
                Activate();
            }
        } else if (_webReady) {
            _ = PublishToWeb(state);
        }
    }

    /// <summary>
    /// Plain ordinal substring test, so it matches the compact form only: "release":true matches,
    /// "release": true does not.
    /// </summary>
    private static bool IsReleaseState(string state) {
        return state != null && state.IndexOf("\"release\":true", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Asks the handoff for its status on each tick. painted releases the window and passes
    /// observation on; any value other than ready or failed also passes it on; ready or failed are
    /// acted on only once no child process runs.
    /// </summary>
    private void ObserveStartupHandoff() {
        if (_startupHandoff == null) {
            return;
        }
        string result;
        try {
            result = _startupHandoff.Observe();
        } catch {
            result = "failed";
        }
        // The flag is spliced in before the closing brace, e.g. {"stage":"installing"} becomes
        // {"stage":"installing","release":true}, so IsReleaseState matches it.
        if (result == "painted") {
            Publish(
                _lastState.Substring(0, _lastState.Length - 1)
                + ",\"release\":true}");
            TransferStartupObservation();
        } else if (result != "ready" && result != "failed") {
            TransferStartupObservation();
        } else if (_installProcess == null) {
            // Recovery is read before Dispose, because the handoff object is gone afterwards.
            Dictionary<string, object> recovery =
                _startupHandoff.Recovery;
            _startupHandoff.Dispose();
            _startupHandoff = null;
            if (result == "ready") {
                Publish(DoneState());
                Finish(0);
            } else if (recovery != null) {
                ResumeFailedStartup(recovery);
            } else {
                Publish(ErrorState());
            }
        }
    }

    /// <summary>
    /// Turns a newly built form into a background observer of the startup described in
    /// startup.json, which must hold handoff, paintedAtEpochMs and window. Setting the flags before
    /// the form is shown keeps the Shown handler idle, and an error state later makes the window
    /// visible.
    /// </summary>
    internal void InitializeStartupObservation() {
        string text = File.ReadAllText(Path.Combine(_stateDir, "startup.json"));
        var values = _json.Deserialize<Dictionary<string, object>>(text);
        _observerOnly = true;
        _released = true;
        _startupHandedOff = true;
        _fallbackRevealed = true;
        _startupDescriptor = (Dictionary<string, object>)values["handoff"];
        _startupHandoff = new InstallerStartupHandoff(_startupDescriptor);
        // paintedAtEpochMs is milliseconds since the Unix epoch, turned into a UTC DateTime.
        _startupHandoff.RestorePaint(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddMilliseconds(Convert.ToDouble(values["paintedAtEpochMs"])));
        _failureRecovery = _startupHandoff.Recovery;
        _poll.Interval = 500;
        var window = (Dictionary<string, object>)values["window"];
        StartPosition = FormStartPosition.Manual;
        // Reading Handle forces the window handle to be created, so WndProc can receive the show
        // message while the window stays hidden. It comes before the bounds: they were measured at
        // the first window's DPI already, and creating the handle scales and recentres the window.
        _ = Handle;
        Bounds = new Rectangle(
            Convert.ToInt32(window["left"]),
            Convert.ToInt32(window["top"]),
            Convert.ToInt32(window["width"]),
            Convert.ToInt32(window["height"]));
        // Written last, so observer-ready appears only after the descriptor, paint time and bounds
        // are all in place.
        File.WriteAllText(Path.Combine(_stateDir, "observer-ready"),
            Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
    }

    private void TransferStartupObservation() {
        if (_observerOnly) {
            // Background observers never start another observer.
            return;
        }
        // Passes observation on only when a handoff is adopted and holds a paint time, the window
        // is released and no child process runs; otherwise a later tick tries again.
        if (!_startupHandedOff || !_released || _startupHandoff == null
            || _installProcess != null || _startupHandoff.PaintedAt == DateTime.MinValue) {
            return;
        }
        try {
            // Only the start matters here; the returned object is disposed as soon as Start
            // returns.
            using (var observer = InstallerObserverRuntime.Start(
                _dataRoot,
                _startupDescriptor,
                _startupHandoff.PaintedAt,
                _language,
                _mode,
                _launcherDirectory,
                _rootVariable,
                _diskName,
                new Dictionary<string, object> {
                    { "noActivate", _noActivate },
                    { "left", Left },
                    { "top", Top },
                    { "width", Width },
                    { "height", Height }
                })) {
            }
            _startupHandoff.Dispose();
            _startupHandoff = null;
            // StartInstall checks this marker to send a later retry to ResumeFailedStartup.
            File.WriteAllText(Path.Combine(_stateDir, "handed-off"), "handed-off");
            // The background observer now owns the startup. Exit this worker.
            Finish(0);
        } catch {
            // Clearing the flag lets a later handoff state be adopted again after the user
            // retries.
            _startupHandedOff = false;
            Publish(ErrorState());
        }
    }

    /// <summary>
    /// Reruns the startup through the recovery data's runtime and entry script with the
    /// resume-installer-startup command and the install root, using the same progress, mode and
    /// root environment as a script run. The child is tracked as _installProcess, so Poll handles
    /// its exit through InstallExited.
    /// </summary>
    private void ResumeFailedStartup(
        Dictionary<string, object> recovery) {
        try {
            string progress = Path.Combine(_stateDir, "progress.json");
            if (File.Exists(progress)) {
                File.Delete(progress);
            }
            // Cleared before starting so the resumed run's own handoff state can be adopted.
            _startupHandedOff = false;
            _lastProgress = string.Empty;
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Convert.ToString(recovery["nodePath"]);
            // Quoted as the observer's arguments are, so a trailing backslash in _dataRoot survives.
            start.Arguments = InstallerObserverRuntime.Quote(Convert.ToString(recovery["entryPath"]))
                + " resume-installer-startup --install-root " + InstallerObserverRuntime.Quote(_dataRoot);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.EnvironmentVariables["M7BOK_INSTALLER_PROGRESS_FILE"] = progress;
            start.EnvironmentVariables["M7BOK_INSTALLER_MODE"] = _mode;
            start.EnvironmentVariables[_rootVariable] = _dataRoot;
            _installProcess = new Process();
            _installProcess.StartInfo = start;
            _installProcess.Start();
        } catch {
            // On failure the flag is restored, so Publish does not adopt a handoff from the error
            // state and a retry can try again.
            _startupHandedOff = true;
            _installProcess = null;
            Publish(ErrorState());
        }
    }

    /// <summary>
    /// Hides the form and drops the web view. _webReady is cleared so Publish stops scripting the
    /// page, and the fallback counts as revealed so the native controls show if an error state
    /// brings the window back.
    /// </summary>
    private void ReleaseWindow() {
        _released = true;
        _webReady = false;
        _fallbackRevealed = true;
        Hide();
        if (_webView != null) {
            // Closing is waited for only if a browser process exists and has not yet exited;
            // otherwise nothing would ever clear the flag.
            _webViewClosing = _webViewEnvironment != null && _webView.CoreWebView2 != null
                && !_webViewBrowserExited;
            Controls.Remove(_webView);
            _webView.Dispose();
            _webView = null;
        }
        _poll.Interval = 500;
    }

    /// <summary>
    /// The language is JSON-encoded into a string literal, while state is inserted as-is and so
    /// must be JSON object text, e.g. setLanguage("en");setState({...});.
    /// </summary>
    private async Task PublishToWeb(string state) {
        if (_webView != null && _webView.CoreWebView2 != null) {
            string language = _json.Serialize(_language);
            await _webView.ExecuteScriptAsync("window.m7bokInstaller.setLanguage(" + language + ");window.m7bokInstaller.setState(" + state + ");");
        }
    }

    /// <summary>
    /// Maps a state onto the native controls even while they are hidden, so a later reveal shows
    /// the current screen; an exception leaves the previous texts in place.
    /// </summary>
    private void ApplyFallback(string state) {
        try {
            var values = _json.Deserialize<Dictionary<string, object>>(state);
            string stage = Convert.ToString(values["stage"], CultureInfo.InvariantCulture);
            bool english = _language == "en";
            _title.Text = _mode == "update"
                ? (english ? "Updating m7bok" : "جارٍ تحديث محبوك")
                : (english ? "Installing m7bok" : "جارٍ تثبيت محبوك");
            bool choose = stage == "choose";
            _install.Text = english ? "Install" : "تثبيت";
            _install.Visible = choose;
            _browse.Text = english ? "Change" : "تغيير";
            _browse.Visible = choose;
            if (choose) {
                _title.Text = english ? "Install m7bok" : "تثبيت محبوك";
                _detail.Text = (english ? "Installs to: " : "سيُثبَّت في: ")
                    + _dataRoot + (_locationError.Length > 0 ? Environment.NewLine + _locationError : string.Empty);
            } else {
                object detail;
                object error;
                // Any error object switches the title to the failure wording and shows its
                // message, whatever the stage.
                if (values.TryGetValue("error", out error) && error is Dictionary<string, object>) {
                    _title.Text = _mode == "update"
                        ? (english ? "Couldn’t update m7bok" : "تعذّر تحديث محبوك")
                        : (english ? "Couldn’t install m7bok" : "تعذّر تثبيت محبوك");
                    var errorValues = (Dictionary<string, object>)error;
                    _detail.Text = Convert.ToString(errorValues["message"], CultureInfo.InvariantCulture);
                } else {
                    // Without an error, a detail value wins over the stage's standard text.
                    _detail.Text = values.TryGetValue("detail", out detail)
                        ? Convert.ToString(detail, CultureInfo.InvariantCulture)
                        : StageText(stage, english);
                }
            }
            object percent;
            // A percent is clamped to 0 to 100 and scaled to the track: 42 of 340 gives 142.8,
            // rounded to 143, and 150 fills all 340.
            if (values.TryGetValue("percent", out percent) && percent != null) {
                _indeterminate = false;
                _progressFill.Left = 0;
                int value = Math.Max(0, Math.Min(100, Convert.ToInt32(percent, CultureInfo.InvariantCulture)));
                _progressFill.Width = (int)Math.Round(_progress.Width * value / 100.0);
            } else {
                // An unknown percent restores the 110-pixel sliding block that Poll animates.
                _indeterminate = true;
                _progressFill.Width = 110;
            }

            // The bar shows in every stage except error and choose; retry and close only on error,
            // open only when done.
            _progress.Visible = stage != "error" && !choose;
            _retry.Text = english ? "Try again" : "حاول مجدداً";
            _retry.Visible = stage == "error";
            _close.Text = english ? "Close" : "إغلاق";
            _close.Visible = stage == "error";
            _open.Text = english ? "Open m7bok" : "افتح محبوك";
            _open.Visible = stage == "done";

            // The native controls stay hidden until the fallback is revealed.
            _title.Visible = _fallbackRevealed;
            _detail.Visible = _fallbackRevealed;
            if (!_fallbackRevealed) {
                foreach (Control control in new Control[] { _progress, _retry, _close, _open, _install, _browse }) {
                    control.Visible = false;
                }
            }
        } catch {
            // Keeping the previous valid screen is safer than breaking WebView.
        }
    }

    /// <summary>
    /// Stages without their own text, including preparing, get the getting-ready text.
    /// </summary>
    private static string StageText(string stage, bool english) {
        if (stage == "installing") return english ? "Installing files…" : "جارٍ تثبيت الملفات…";
        if (stage == "finishing") return english ? "Finishing installation…" : "جارٍ إنهاء التثبيت…";
        if (stage == "opening") return english ? "Opening m7bok…" : "جارٍ فتح محبوك…";
        if (stage == "done") return english ? "m7bok is ready." : "محبوك جاهز.";
        return english ? "Getting ready…" : "جارٍ التجهيز…";
    }

    /// <summary>
    /// Hand-built states share the shape of progress.json states: mode, stage and a percent that is
    /// null for an indeterminate bar.
    /// </summary>
    private string InitialState() {
        return "{\"mode\":\"" + _mode + "\",\"stage\":\"preparing\",\"percent\":null}";
    }

    private string InstallingState() {
        return "{\"mode\":\"" + _mode + "\",\"stage\":\"installing\",\"percent\":null}";
    }

    private string FinishingState() {
        return "{\"mode\":\"" + _mode + "\",\"stage\":\"finishing\",\"percent\":null}";
    }

    /// <summary>
    /// The only built state with a percent, so the bar fills completely.
    /// </summary>
    private string DoneState() {
        return "{\"mode\":\"" + _mode + "\",\"stage\":\"done\",\"percent\":100}";
    }

    private string OpeningState() {
        return "{\"mode\":\"" + _mode + "\",\"stage\":\"opening\",\"percent\":null}";
    }

    /// <summary>
    /// JavaScriptSerializer writes no whitespace, so IsErrorState's substring test matches this
    /// output.
    /// </summary>
    private string ErrorState() {
        string message = _language == "en"
            ? "Couldn’t finish installing m7bok. Your data wasn’t deleted. Try again."
            : "تعذّر إكمال تثبيت محبوك. لم تُحذف بياناتك. حاول مجدداً.";
        return _json.Serialize(new {
            mode = _mode,
            stage = "error",
            percent = (int?)null,
            error = new {
                code = "installer_failed",
                message = message
            }
        });
    }

    /// <summary>
    /// Ordinal substring test on the compact form, like IsReleaseState.
    /// </summary>
    private static bool IsErrorState(string state) {
        return state != null
            && state.IndexOf("\"stage\":\"error\"", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Runs once: the web view is released first, and if its browser process is still closing the
    /// code is parked for Poll; otherwise the result is written and the form closes.
    /// </summary>
    private void Finish(int code) {
        if (_finishing) {
            return;
        }
        if (_webView != null) {
            ReleaseWindow();
        }
        if (_webViewClosing) {
            _pendingFinishCode = code;
            return;
        }
        _finishing = true;
        ResultCode = code;
        WriteResult(code);
        Close();
    }

    /// <summary>
    /// The code goes to a uniquely named temporary file, e.g. result.&lt;32 hex digits&gt;.tmp, and
    /// is then moved or swapped into place, so a reader never sees a partly written result.
    /// </summary>
    private void WriteResult(int code) {
        string result = Path.Combine(_stateDir, "result");
        string temporary = result + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, code.ToString(CultureInfo.InvariantCulture));
        if (File.Exists(result)) {
            File.Replace(temporary, result, null);
        } else {
            File.Move(temporary, result);
        }
    }

    /// <summary>
    /// Closing is refused while a child process runs, unless Finish started it. A user close
    /// otherwise records 1223, the same code the close button uses, deferring like Finish while the
    /// browser process is still closing.
    /// </summary>
    private void OnFormClosing(object sender, FormClosingEventArgs args) {
        if (!_finishing && _installProcess != null) {
            args.Cancel = true;
            return;
        }
        if (!_finishing) {
            if (_webView != null) {
                ReleaseWindow();
            }
            if (_webViewClosing) {
                args.Cancel = true;
                _pendingFinishCode = 1223;
                return;
            }
            _finishing = true;
            ResultCode = 1223;
            WriteResult(1223);
        }
        // Polling stops on every close that goes ahead, so no tick runs against a closing form.
        _poll.Stop();
    }

    /// <summary>
    /// Lets Finish and OnFormClosing complete; Poll picks up a parked exit code on its next tick.
    /// </summary>
    private void OnBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs args) {
        _webViewBrowserExited = true;
        _webViewClosing = false;
    }

    /// <summary>
    /// A successful load marks the page ready, stops the fallback deadline, shows the page over the
    /// native controls and sends it the current state.
    /// </summary>
    private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
        if (!args.IsSuccess) {
            // The page failed to load: keep the native progress window.
            RevealFallback();
            return;
        }
        _webReady = true;
        _fallbackDeadline.Stop();
        _webView.Visible = true;
        await PublishToWeb(_lastState);
    }
}
