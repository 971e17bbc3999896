/*
 * Runs a tray helper that shows usage snapshots from a background worker in two FloatForm windows:
 * a badge that can stay on screen and a detail popup. Worker messages are marshalled onto the UI
 * thread through the hidden dispatch control, then passed to both windows. A 5-second timer checks
 * whether a matching process owns a visible window, reports that to the worker and repositions the
 * badge. A background thread reads one-line commands from a named pipe and runs each on the UI
 * thread. Display choices and the badge position are loaded from JSON files in Program.DataDir and
 * written back whenever they change.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Web.Script.Serialization;

namespace CodexOfficialUsage
{
    /// <summary>
    /// Owns the tray icon, both windows, the worker and the timers for the whole message loop;
    /// every member except the pipe thread and OnWorker's caller runs on the UI thread.
    /// </summary>
    internal sealed class UsageContext : ApplicationContext
    {
        /// <summary>
        /// Flag values passed to AppendMenu and TrackPopupMenuEx when the context menu is rebuilt
        /// as a native popup menu in ShowTrayMenu.
        /// </summary>
        private const uint MF_CHECKED = 0x8;
        private const uint MenuDisabled = 0x3;
        private const uint MF_SEPARATOR = 0x800;
        private const uint TPM_RIGHTBUTTON = 0x2;
        private const uint TPM_RIGHTALIGN = 0x8;
        private const uint TPM_BOTTOMALIGN = 0x20;
        private const uint TPM_RETURNCMD = 0x100;
        private const uint WM_NULL = 0;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// The badge shown while resident is true; detailWindow is a second instance in detail-only
        /// mode, used for the popup.
        /// </summary>
        private readonly FloatForm floating = new FloatForm();
        private readonly FloatForm detailWindow = new FloatForm { DetailOnly = true };
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly NotifyIcon tray = new NotifyIcon();
        private bool startWithWindows = true;
        private bool showUsage = true;
        private bool showSpeed = true;
        private Icon usageIcon;
        private bool resident;
        /// <summary>
        /// True while the detail popup was opened by ShowDetails; RefreshDisplay and
        /// PositionDetails only move the popup while this is set.
        /// </summary>
        private bool manualPopup;
        private bool dismissing;
        /// <summary>
        /// Set for the whole time the native tray menu is open, so RefreshDisplay and ShowDetails
        /// do nothing during that time.
        /// </summary>
        private bool trayMenuOpen;
        private Point popupAnchor;
        /// <summary>
        /// The badge location last computed by RefreshDisplay, kept so the popup and the diagnostic
        /// menu can still anchor there after the badge is hidden.
        /// </summary>
        private Point? lastResidentAnchor;
        private Rectangle popupWork;
        private readonly string displayFile = Path.Combine(Program.DataDir, "display-preferences.json");
        private Worker worker = new Worker();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer restart = new System.Windows.Forms.Timer();
        /// <summary>
        /// Hidden control used only as a BeginInvoke target, so that work from the worker, the pipe
        /// thread and deferred calls runs on the UI thread.
        /// </summary>
        private readonly Control dispatch = new Control();
        /// <summary>
        /// Counts restarts since the last snapshot with status "running"; ScheduleRestart uses it
        /// to pick a delay of 1 s, 5 s or 30 s.
        /// </summary>
        private int restartAttempts;
        private Settings settings;
        private SetupForm setup;
        private volatile bool quitting;
        private bool lastActive;
        private string positionMonitor;
        private readonly string positionFile = Path.Combine(Program.DataDir, "floating-position.json");
        private string usageMode;
        /// <summary>
        /// Badge position stored as a fraction (0 to 1) of the free space in the work area, or null
        /// for the default; see RefreshDisplay.
        /// </summary>
        private double? positionX;
        private double? positionY;
        /// <summary>
        /// Cache of process id to (time checked, result of IsCodexProcess), so the 5-second scan
        /// does not recheck every window's process.
        /// </summary>
        private readonly Dictionary<int, Tuple<DateTime, bool>> identities = new Dictionary<int, Tuple<DateTime, bool>>();
        /// <summary>
        /// True while a RefreshDisplay call queued by QueueDisplay is still pending, so repeated
        /// requests collapse into one.
        /// </summary>
        private bool scheduled;

        internal UsageContext(bool configure)
        {
            // Creates the control before the worker starts, so BeginInvoke calls from OnWorker
            // have a window to post to.
            dispatch.CreateControl();
            settings = Settings.Read();
            worker.Message += OnWorker;
            worker.Start();
            restart.Tick += delegate { RestartWorker(); };
            // Must run before the menu is built, because the check states below are read from the
            // loaded resident, showUsage, showSpeed and startWithWindows values.
            LoadDisplayPreferences();
            menu.Items.Add("查看详细用量", null, delegate { ShowDetails(); });
            var residentItem = new ToolStripMenuItem("常驻显示") { Checked = resident, CheckOnClick = true };
            var usageItem = new ToolStripMenuItem("显示用量（常驻图标）") { Checked = showUsage, CheckOnClick = true };
            // Turning resident display on or off also closes any open popup, because the popup's
            // anchor depends on whether the badge is shown.
            residentItem.CheckedChanged += delegate
            {
                resident = residentItem.Checked;
                SaveDisplayPreferences();
                DismissDetails();
                RefreshDisplay();
            };
            usageItem.CheckedChanged += delegate { showUsage = usageItem.Checked; floating.ShowUsage = showUsage; floating.Invalidate(); SaveDisplayPreferences(); };
            menu.Items.Add(residentItem);
            menu.Items.Add(usageItem);
            var speedItem = new ToolStripMenuItem("显示平均 TPS") { Checked = showSpeed, CheckOnClick = true };
            speedItem.CheckedChanged += delegate
            {
                showSpeed = speedItem.Checked;
                floating.SetShowSpeed(showSpeed);
                detailWindow.SetShowSpeed(showSpeed);
                SaveDisplayPreferences();
            };
            menu.Items.Add(speedItem);
            var startupItem = new ToolStripMenuItem("开机自启") { Checked = startWithWindows };
            // The flag and the check mark change only after the registry write succeeds, so a
            // failed write leaves the menu showing the state that is actually in effect.
            startupItem.Click += delegate
            {
                try
                {
                    SetStartup(!startWithWindows);
                    startWithWindows = !startWithWindows;
                    startupItem.Checked = startWithWindows;
                    SaveDisplayPreferences();
                }
                catch
                {
                    tray.ShowBalloonTip(3000, "Codex 用量", "无法修改开机自启设置，请稍后重试。", ToolTipIcon.Warning);
                }
            };
            menu.Items.Add(startupItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("打开 Portal", null, delegate { OpenPortal(); });
            menu.Items.Add("刷新用量", null, delegate { worker.Send(new { type = "refresh" }); });
            // Clearing both fractions and the monitor makes RefreshDisplay use the primary screen
            // at the default 0.95 / 0.15 fractions.
            menu.Items.Add("恢复默认位置", null, delegate { positionX = positionY = null; positionMonitor = null; SavePosition(); RefreshDisplay(); });
            menu.Items.Add("设置", null, delegate { Configure(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { ExitThread(); });
            using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodexOfficialUsage.UsageIcon"))
            {
                usageIcon = new Icon(iconStream, 32, 32);
            }
            tray.Icon = usageIcon;
            tray.Text = "Codex 用量助手";
            tray.Visible = true;
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowDetails();
                else if (e.Button == MouseButtons.Right) ShowTrayMenu(menu, false);
            };
            floating.DetailsRequested += ShowDetails;
            // Each window's ViewChanged copies its expanded state to the other window, so the
            // badge and the popup stay in step, then the preferences are saved.
            detailWindow.ViewChanged += delegate { floating.ApplyViewPreferences(CurrentViewPreferences()); SaveDisplayPreferences(); };
            floating.ViewChanged += delegate
            {
                detailWindow.ApplyViewPreferences(new Dictionary<string, object> {
                    { "detailsExpanded", floating.DetailsExpanded },
                    { "expandedModels", floating.ExpandedModels }
                });
                SaveDisplayPreferences();
            };
            detailWindow.DismissRequested += DismissDetails;
            detailWindow.RefreshRequested += delegate { worker.Send(new { type = "refresh" }); };
            detailWindow.OpenPortal += OpenPortal;
            detailWindow.LayoutChanged += QueueDisplay;
            floating.OpenPortal += OpenPortal;
            floating.RefreshRequested += delegate { worker.Send(new { type = "refresh" }); };
            floating.LayoutChanged += QueueDisplay;
            floating.DragMoved += DragFloat;
            floating.DragFinished += SaveDraggedPosition;
            LoadPosition();
            // Applies the stored autostart choice on every launch; SetStartup does nothing unless
            // the program runs from the installed path, and any failure here is ignored.
            try { SetStartup(startWithWindows); } catch { }
            var pipe = new Thread(PipeLoop) { IsBackground = true };
            pipe.Start();
            timer.Interval = 5000;
            // Each tick checks for the assistant's window, reapplies both windows' themes and
            // repositions the badge.
            timer.Tick += delegate { CheckRunning(); floating.ApplyTheme(); detailWindow.ApplyTheme(); RefreshDisplay(); };
            timer.Start();
            CheckRunning();
            RefreshDisplay();
            // With no saved settings the worker is started but not configured; it is configured
            // once Configure succeeds.
            if (settings != null) ConfigureWorker(false);
            // Opening the setup dialog is deferred through BeginInvoke, so it runs once the
            // message loop is pumping rather than inside the constructor.
            if (configure) dispatch.BeginInvoke(new Action(Configure));
        }

        /// <summary>
        /// Reads installedAt from installation.json; a missing file, bad JSON or missing key all
        /// give null.
        /// </summary>
        private static string InstallTime()
        {
            try { return Json.Str(Json.At(Json.Decode(File.ReadAllText(Path.Combine(Program.DataDir, "installation.json"))), "installedAt")); }
            catch { return null; }
        }

        /// <summary>
        /// "configure" sends the current settings; "rebind" sends the same settings with confirmed
        /// set to true. The active flag reflects the latest CheckRunning result.
        /// </summary>
        private void ConfigureWorker(bool rebind = false)
        {
            worker.Send(new
            {
                type = rebind ? "rebind" : "configure",
                confirmed = rebind,
                config = new { baseUrl = settings.Url, apiKey = settings.Key, stateDir = Program.DataDir, installedAt = InstallTime(), simulateCpa = settings.SimulateCpa, active = lastActive }
            });
        }

        private void Configure()
        {
            // Only one setup dialog can be open; a second request, for example from the pipe,
            // brings the existing dialog forward.
            if (setup != null && !setup.IsDisposed) { setup.Activate(); return; }
            using (setup = new SetupForm(worker, settings))
            {
                // Settings change and the worker is reconfigured only when the dialog returns OK;
                // setup is cleared afterwards so RestartWorker stops waiting.
                if (setup.ShowDialog() == DialogResult.OK) { settings = setup.Result; ConfigureWorker(setup.ResultRebind); }
            }
            setup = null;
        }

        private void OpenPortal()
        {
            // With no settings there is no base URL, so the setup dialog opens instead.
            if (settings == null) { Configure(); return; }
            try
            {
                string url = settings.Url.TrimEnd('/');
                var uri = new Uri(url);
                // Appends /portal unless the URL's path already ends with it, ignoring case and
                // trailing slashes; for example a base path /v1 becomes /v1/portal, while
                // /x/portal/ stays as it is.
                if (!uri.AbsolutePath.TrimEnd('/').EndsWith("/portal", StringComparison.OrdinalIgnoreCase)) url += "/portal";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// May be called off the UI thread, so all handling is posted to dispatch; the catch covers
        /// posting after dispatch has been disposed during shutdown.
        /// </summary>
        private void OnWorker(Dictionary<string, object> data)
        {
            if (quitting) return;
            try
            {
                dispatch.BeginInvoke(new Action(delegate
                {
                    var type = Json.Str(Json.At(data, "type"));
                    // Validation and mode-detection replies go only to an open setup dialog and
                    // are dropped otherwise.
                    if (type == "detected-mode" && setup != null) setup.OnDetectedMode(data);
                    if (type == "validation" && setup != null) setup.OnValidation(data);
                    if (type == "snapshot")
                    {
                        var snapshot = Json.At(data, "data") as Dictionary<string, object>;
                        if (snapshot != null)
                        {
                            usageMode = Json.Str(Json.At(snapshot, "mode"));
                            floating.UpdateData(snapshot);
                            detailWindow.UpdateData(snapshot);
                            // A snapshot with status "running" shows the restarted worker is
                            // healthy, so the restart backoff starts again at 1 s.
                            if (Json.Str(Json.At(snapshot, "status")) == "running") restartAttempts = 0;
                        }
                    }
                    if (type == "speed")
                    {
                        var speed = Json.At(data, "data") as Dictionary<string, object>;
                        floating.UpdateSpeed(speed);
                        detailWindow.UpdateSpeed(speed);
                    }
                    if (type == "error")
                    {
                        var errorCode = Json.Str(Json.At(data, "errorCode"));
                        floating.Failure(errorCode);
                        detailWindow.Failure(errorCode);
                        // Only the worker_stopped error code triggers a restart; other errors only
                        // update both windows.
                        if (errorCode == "worker_stopped") ScheduleRestart();
                    }
                }));
            }
            catch { }
        }

        private void ScheduleRestart()
        {
            if (quitting) return;
            // Backoff by attempt: first 1000 ms, second 5000 ms, then 30000 ms for every later
            // attempt until a running snapshot resets the count.
            restart.Interval = restartAttempts == 0 ? 1000 : restartAttempts == 1 ? 5000 : 30000;
            restartAttempts++;
            restart.Start();
        }

        private void RestartWorker()
        {
            restart.Stop();
            if (quitting) return;
            // While the setup dialog is open it still holds the old worker, so the restart is
            // retried every 5 s until the dialog closes.
            if (setup != null) { restart.Interval = 5000; restart.Start(); return; }
            // The handler is removed before disposal, so messages from the dying worker are not
            // handled; the new worker gets the same handler and the current settings.
            worker.Message -= OnWorker;
            worker.Dispose();
            worker = new Worker();
            worker.Message += OnWorker;
            try { worker.Start(); if (settings != null) ConfigureWorker(false); }
            catch { ScheduleRestart(); }
        }

        /// <summary>
        /// Each key falls back to its default when it is missing or not a bool (startWithWindows
        /// true, resident false, showUsage true, showSpeed true). Any read or parse failure keeps
        /// the field values, and the lines after the catch still push them to both windows.
        /// </summary>
        private void LoadDisplayPreferences()
        {
            try
            {
                var preferences = Json.Decode(File.ReadAllText(displayFile));
                startWithWindows = Json.At(preferences, "startWithWindows") is bool ? (bool)Json.At(preferences, "startWithWindows") : true;
                resident = Json.At(preferences, "resident") is bool ? (bool)Json.At(preferences, "resident") : false;
                showUsage = Json.At(preferences, "showUsage") is bool ? (bool)Json.At(preferences, "showUsage") : true;
                showSpeed = Json.At(preferences, "showSpeed") is bool ? (bool)Json.At(preferences, "showSpeed") : true;
                floating.ApplyViewPreferences(preferences);
                detailWindow.ApplyViewPreferences(preferences);
            }
            catch { }
            floating.ShowUsage = showUsage;
            floating.SetShowSpeed(showSpeed);
            detailWindow.SetShowSpeed(showSpeed);
        }

        /// <summary>
        /// Writes or removes the per-user Run value only when the running executable is the copy
        /// under LocalApplicationData\CodexOfficialUsage\app; any other location returns without
        /// touching the registry.
        /// </summary>
        private void SetStartup(bool enabled)
        {
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexOfficialUsage", "app", "OfficialUsage.exe");
            if (!string.Equals(Application.ExecutablePath, installed, StringComparison.OrdinalIgnoreCase)) return;
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is quoted so a folder name containing spaces still starts correctly;
                // deleting with false does not throw if the value is already absent.
                if (enabled) key.SetValue("CodexOfficialUsage", "\"" + installed + "\"", Microsoft.Win32.RegistryValueKind.String);
                else key.DeleteValue("CodexOfficialUsage", false);
            }
        }

        private object CurrentViewPreferences()
        {
            return new Dictionary<string, object> {
                { "detailsExpanded", detailWindow.DetailsExpanded },
                { "expandedModels", detailWindow.ExpandedModels }
            };
        }

        /// <summary>
        /// Writes to a .tmp file first and then replaces or moves it into place, so a failed write
        /// does not leave a half-written preferences file. A failure only shows a balloon, and the
        /// in-memory choices stay in effect.
        /// </summary>
        private void SaveDisplayPreferences()
        {
            try
            {
                var temporary = displayFile + ".tmp";
                File.WriteAllText(temporary, Json.Encode(new { resident = resident, showUsage = showUsage, showSpeed = showSpeed, startWithWindows = startWithWindows, detailsExpanded = detailWindow.DetailsExpanded, expandedModels = detailWindow.ExpandedModels }));
                if (File.Exists(displayFile)) File.Replace(temporary, displayFile, null);
                else File.Move(temporary, displayFile);
            }
            catch { tray.ShowBalloonTip(3000, "Codex 用量", "显示设置暂时无法保存，本次仍然有效。", ToolTipIcon.Warning); }
        }

        /// <summary>
        /// Writes the current window state to ui-diagnostics.json for the "status" and "details"
        /// pipe commands; unlike the save methods, a write failure here is not caught in this
        /// method.
        /// </summary>
        private void SaveUiStatus()
        {
            var status = new
            {
                resident = resident,
                manualPopup = manualPopup,
                trayMenuOpen = trayMenuOpen,
                codexRunning = lastActive,
                trayVisible = tray.Visible,
                circleVisible = floating.Visible,
                detailsVisible = detailWindow.Visible,
                circleBounds = floating.Bounds.ToString(),
                detailsBounds = detailWindow.Bounds.ToString(),
                foreground = Native.GetForegroundWindow().ToInt64(),
                displayMode = "independent",
                usageMode = usageMode,
                detailsExpanded = detailWindow.DetailsExpanded,
                expandedModels = detailWindow.ExpandedModels,
                showSpeed = showSpeed,
                speed = detailWindow.SpeedData,
                detailHandle = detailWindow.Handle.ToInt64()
            };
            File.WriteAllText(Path.Combine(Program.DataDir, "ui-diagnostics.json"), Json.Encode(status));
        }

        /// <summary>
        /// Reads NotifyIcon's non-public "window" field to get the handle the tray icon uses; if
        /// the field is missing, the dispatch handle is used instead.
        /// </summary>
        private IntPtr TrayWindowHandle()
        {
            var field = typeof(NotifyIcon).GetField("window", BindingFlags.Instance | BindingFlags.NonPublic);
            var window = field == null ? null : field.GetValue(tray) as NativeWindow;
            return window == null ? dispatch.Handle : window.Handle;
        }

        /// <summary>
        /// Shows the menu items as a native popup menu at the tray icon and runs the chosen item
        /// afterwards. With diagnostic set, it shows the badge temporarily, records the menu
        /// rectangle after 750 ms to menu-diagnostics.json, closes the menu, then restores the
        /// badge.
        /// </summary>
        private void ShowTrayMenu(ContextMenuStrip ignored, bool diagnostic = false)
        {
            // Re-entrant calls return at once, so a second right-click or pipe command cannot open
            // a second menu.
            if (trayMenuOpen || quitting) return;
            trayMenuOpen = true;
            DismissDetails();
            // Badge updates are deferred while the menu is open and released in the finally block.
            floating.DeferUpdates = true;
            IntPtr nativeMenu = IntPtr.Zero, previousContext = IntPtr.Zero;
            uint selected = 0;
            var trayWindow = TrayWindowHandle();
            var previousResident = resident;
            var previousVisible = floating.Visible;
            var previousBounds = floating.Bounds;
            if (diagnostic)
            {
                resident = true;
                if (!floating.Visible)
                {
                    floating.Location = lastResidentAnchor ?? new Point(Screen.PrimaryScreen.WorkingArea.Right - 80, 80);
                    floating.Show();
                }
            }
            var testCircleBounds = floating.Bounds;
            try
            {
                // Changes the thread's DPI awareness context so the cursor and icon rectangle are
                // handled in physical pixels; the previous context is restored in finally.
                previousContext = Native.SetThreadDpiAwarenessContext(new IntPtr(-4));
                Native.POINT physicalPoint;
                // Returning here still runs the finally block, so trayMenuOpen and DeferUpdates
                // are reset.
                if (!Native.GetPhysicalCursorPos(out physicalPoint)) return;
                var idField = typeof(NotifyIcon).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic);
                if (idField != null)
                {
                    var iconId = new Native.NOTIFYICONIDENTIFIER { cbSize = (uint)Marshal.SizeOf(typeof(Native.NOTIFYICONIDENTIFIER)), hWnd = trayWindow, uID = (uint)(int)idField.GetValue(tray) };
                    Native.RECT iconRect;
                    // When the icon's rectangle is known, the menu is anchored at the top centre
                    // of the icon instead of the cursor, for example left 100 and right 124 give X
                    // = 112.
                    if (Native.Shell_NotifyIconGetRect(ref iconId, out iconRect) == 0)
                    {
                        physicalPoint.X = (iconRect.Left + iconRect.Right) / 2;
                        physicalPoint.Y = iconRect.Top;
                    }
                }
                nativeMenu = Native.CreatePopupMenu();
                for (var i = 0; i < menu.Items.Count; i++)
                {
                    var item = menu.Items[i];
                    var menuItem = item as ToolStripMenuItem;
                    var flags = (item is ToolStripSeparator ? MF_SEPARATOR : (menuItem != null && menuItem.Checked ? MF_CHECKED : 0u) | (!item.Enabled ? MenuDisabled : 0u));
                    // Command ids are the item index plus 1, so the 0 that TrackPopupMenuEx
                    // returns when nothing is chosen never matches an item.
                    Native.AppendMenu(nativeMenu, flags, new UIntPtr((uint)(i + 1)), item.Text);
                }
                // The tray window is brought to the foreground before tracking, so clicking
                // elsewhere closes the menu.
                Native.SetForegroundWindow(trayWindow);
                using (System.Windows.Forms.Timer probeTimer = new System.Windows.Forms.Timer { Interval = 750 })
                {
                    if (diagnostic) probeTimer.Tick += delegate
                    {
                        probeTimer.Stop();
                        Native.RECT rect;
                        var itemFound = Native.GetMenuItemRect(IntPtr.Zero, nativeMenu, 0, out rect);
                        File.WriteAllText(Path.Combine(Program.DataDir, "menu-diagnostics.json"), Json.Encode(new { cursorX = physicalPoint.X, cursorY = physicalPoint.Y, itemFound = itemFound, left = rect.Left, top = rect.Top, right = rect.Right, bottom = rect.Bottom, detailsVisible = detailWindow.Visible, manualPopup = manualPopup, residentDuringTest = resident, circleVisible = floating.Visible, circleStayedInPlace = floating.Bounds == testCircleBounds, time = DateTime.UtcNow.ToString("o") }));
                        Native.EndMenu();
                    };
                    if (diagnostic) probeTimer.Start();
                    // Blocks until the menu closes; with TPM_RETURNCMD the chosen id is returned
                    // instead of being sent as a message.
                    selected = Native.TrackPopupMenuEx(nativeMenu, TPM_RIGHTBUTTON | TPM_RIGHTALIGN | TPM_RETURNCMD | TPM_BOTTOMALIGN, physicalPoint.X, physicalPoint.Y, trayWindow, IntPtr.Zero);
                }
            }
            finally
            {
                if (nativeMenu != IntPtr.Zero) Native.DestroyMenu(nativeMenu);
                // Posting a null message to the tray window after the menu closes lets the next
                // tray menu open and close normally.
                Native.PostMessage(trayWindow, WM_NULL, IntPtr.Zero, IntPtr.Zero);
                if (previousContext != IntPtr.Zero) Native.SetThreadDpiAwarenessContext(previousContext);
                trayMenuOpen = false;
                floating.DeferUpdates = false;
                if (diagnostic)
                {
                    resident = previousResident;
                    floating.Bounds = previousBounds;
                    if (!previousVisible) floating.Hide();
                }
                QueueDisplay();
            }
            // The click runs through BeginInvoke after trayMenuOpen is cleared, so items such as
            // "view details" are not rejected by their own trayMenuOpen checks.
            if (selected > 0 && selected <= menu.Items.Count) dispatch.BeginInvoke(new Action(delegate { menu.Items[(int)selected - 1].PerformClick(); }));
        }

        private void ShowDetails()
        {
            if (quitting || trayMenuOpen) return;
            // The popup anchors to the badge when resident display is on and a badge position
            // exists; otherwise the cursor only picks the screen.
            bool anchored = resident && (floating.Visible || lastResidentAnchor.HasValue);
            popupAnchor = anchored ? (floating.Visible ? floating.Location : lastResidentAnchor.Value) : Cursor.Position;
            popupWork = Screen.FromPoint(popupAnchor).WorkingArea;
            manualPopup = true;
            detailWindow.ScaleTo(Native.DpiAt(popupAnchor));
            // Height is limited to the work area minus 24, which matches the 12-pixel margin on
            // each side that PositionDetails keeps.
            detailWindow.SetAvailableHeight(popupWork.Height - 24);
            detailWindow.SetDockDirection(false, true);
            detailWindow.OpenDetails();
            if (!anchored)
            {
                // Without a badge the anchor moves to 12 pixels inside the bottom-right corner of
                // that work area; clamping then keeps the popup inside the screen.
                popupAnchor = new Point(popupWork.Right - 12, popupWork.Bottom - 12);
            }
            PositionDetails();
            detailWindow.Show();
            detailWindow.Activate();
        }

        /// <summary>
        /// Places the popup on whichever side of the anchor has more room. For example, in a work
        /// area from 0 to 1920 with the anchor at X 1700, the left side is larger, so x = 1700 −
        /// width − 8. Both coordinates are then clamped to 12 pixels inside the work area.
        /// </summary>
        private void PositionDetails()
        {
            if (!manualPopup) return;
            var gap = 8;
            var openRight = popupAnchor.X - popupWork.Left > popupWork.Right - popupAnchor.X;
            var x = openRight ? popupAnchor.X - detailWindow.Width - gap : popupAnchor.X + floating.TabWidth + gap;
            var y = popupAnchor.Y;
            detailWindow.Location = new Point(Clamp(x, popupWork.Left + 12, popupWork.Right - detailWindow.Width - 12), Clamp(y, popupWork.Top + 12, popupWork.Bottom - detailWindow.Height - 12));
        }

        private void DismissDetails()
        {
            // The dismissing flag stops a nested call, for example from events raised by Hide,
            // from running the body twice.
            if (dismissing || !manualPopup) return;
            dismissing = true;
            manualPopup = false;
            detailWindow.Hide();
            dismissing = false;
            QueueDisplay();
        }


        /// <summary>
        /// Collapses any number of layout-change requests made before the queued call runs into a
        /// single RefreshDisplay; the flag is reset if posting fails so later requests still work.
        /// </summary>
        private void QueueDisplay()
        {
            if (quitting || scheduled) return;
            scheduled = true;
            try { dispatch.BeginInvoke(new Action(delegate { scheduled = false; RefreshDisplay(); })); }
            catch { scheduled = false; }
        }

        private void LoadPosition()
        {
            try
            {
                var d = Json.Decode(File.ReadAllText(positionFile));
                positionMonitor = Json.At(d, "monitor") as string;
                var x = Convert.ToDouble(Json.At(d, "x"));
                var y = Convert.ToDouble(Json.At(d, "y"));
                if (Json.At(d, "x") != null && Json.At(d, "y") != null && !double.IsNaN(x) && !double.IsNaN(y)) { positionX = Math.Max(0, Math.Min(1, x)); positionY = Math.Max(0, Math.Min(1, y)); }
            }
            catch { }
        }

        private void SavePosition()
        {
            // Writes the file directly, with no temporary file; a failure shows a balloon and the
            // position still applies until the program exits.
            try { File.WriteAllText(positionFile, Json.Encode(new { x = positionX, y = positionY, monitor = positionMonitor, space = "desktop" })); }
            catch { tray.ShowBalloonTip(3000, "Codex 用量", "位置暂时无法保存，本次仍然有效。", ToolTipIcon.Warning); }
        }

        /// <summary>
        /// When high is below low, the upper bound is raised to low, so the result is never below
        /// low; for example Clamp(50, 10, 5) gives 10.
        /// </summary>
        private static int Clamp(int n, int low, int high) { return Math.Max(low, Math.Min(Math.Max(low, high), n)); }

        /// <summary>
        /// Matches the saved monitor by device name and falls back to the primary screen if that
        /// monitor is no longer attached.
        /// </summary>
        private Screen PositionScreen()
        {
            foreach (var s in Screen.AllScreens) if (s.DeviceName == positionMonitor) return s;
            return Screen.PrimaryScreen;
        }

        /// <summary>
        /// Keeps the dragged badge inside the work area of the monitor under the cursor, so it can
        /// be moved onto another monitor.
        /// </summary>
        private void DragFloat(Point p)
        {
            var monitor = Screen.FromPoint(Cursor.Position);
            var b = monitor.WorkingArea;
            floating.Location = new Point(Clamp(p.X, b.Left, b.Right - floating.Width), Clamp(p.Y, b.Top, b.Bottom - floating.Height));
        }

        /// <summary>
        /// Turns the badge's pixel position into fractions of its screen's free space. For example,
        /// left 1710 in a work area from 0 that is 1920 wide, with a 120-wide badge, gives 1710 /
        /// 1800 = 0.95. Math.Max(1, …) prevents division by zero when the badge is as wide as the
        /// area.
        /// </summary>
        private void SaveDraggedPosition()
        {
            var screen = Screen.FromControl(floating); var b = screen.WorkingArea;
            positionMonitor = screen.DeviceName;
            positionX = (double)(floating.Left - b.Left) / Math.Max(1, (b.Width - floating.Width));
            positionY = (double)(floating.Top - b.Top) / Math.Max(1, (b.Height - floating.Height));
            SavePosition(); RefreshDisplay();
        }

        private void CheckRunning()
        {
            var found = false;
            // Skips hidden windows, windows without a title and tool windows. Enumeration stops at
            // the first window whose process passes Identify.
            Native.EnumWindows(delegate(IntPtr window, IntPtr arg)
            {
                if (!Native.IsWindowVisible(window) || Native.GetWindowTextLength(window) == 0 || (Native.GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
                uint pid; Native.GetWindowThreadProcessId(window, out pid);
                if (Identify((int)pid)) { found = true; return false; }
                return true;
            }, IntPtr.Zero);
            SetCollectorActive(found);
        }

        /// <summary>
        /// Sends an "active" message to the worker only when the state changes, not on every timer
        /// tick.
        /// </summary>
        private void SetCollectorActive(bool running)
        {
            if (running == lastActive) return;
            lastActive = running;
            worker.Send(new { type = "active", active = running });
        }

        private void RefreshDisplay()
        {
            // Leaves all windows alone while the tray menu is open, so the badge stays where the
            // menu expects it.
            if (quitting || trayMenuOpen) return;
            if (manualPopup) PositionDetails();
            if (!resident) { if (floating.Visible) floating.Hide(); return; }
            // Skipped during a drag so the timer does not pull the badge back before
            // SaveDraggedPosition records the new place.
            if (floating.IsDragging) return;
            var monitor = PositionScreen();
            Rectangle b = monitor.WorkingArea;
            // Scales the badge for the DPI at the centre of the chosen work area before its size
            // is used below.
            floating.ScaleTo(Native.DpiAt(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)));
            // Example: work area from 0, width 1920, badge width 120 and default 0.95 give x =
            // 1800 × 0.95 = 1710; the default y fraction is 0.15.
            int x = b.Left + (int)(Math.Max(0, b.Width - floating.Width) * (positionX ?? .95));
            int y = b.Top + (int)(Math.Max(0, b.Height - floating.Height) * (positionY ?? .15));
            var point = new Point(Clamp(x, b.Left, b.Right - floating.Width), Clamp(y, b.Top, b.Bottom - floating.Height));
            lastResidentAnchor = point;
            if (floating.Location != point) floating.Location = point;
            if (!floating.Visible) floating.Show();
        }

        /// <summary>
        /// Handles the "independent-test" pipe command. It forces resident display on, marks the
        /// collector inactive and records whether the badge stays visible and in place, then
        /// restores both states in finally.
        /// </summary>
        private void TestIndependentDisplay()
        {
            var previousResident = resident;
            var previousActive = lastActive;
            resident = true;
            RefreshDisplay();
            var original = floating.Bounds;
            try
            {
                SetCollectorActive(false);
                RefreshDisplay();
                File.WriteAllText(Path.Combine(Program.DataDir, "independent-diagnostics.json"), Json.Encode(new { displayMode = "independent", usageMode = usageMode, collectorActive = lastActive, trayVisible = tray.Visible, circleVisible = floating.Visible, circleStayedInPlace = floating.Bounds == original }));
            }
            finally
            {
                SetCollectorActive(previousActive);
                resident = previousResident;
                RefreshDisplay();
            }
        }

        /// <summary>
        /// Results are reused for 5 seconds per process id. When the cache grows past 100 entries
        /// it is emptied entirely, so stale ids from ended processes do not pile up.
        /// </summary>
        private bool Identify(int pid)
        {
            Tuple<DateTime, bool> cached;
            if (identities.TryGetValue(pid, out cached) && (DateTime.UtcNow - cached.Item1).TotalSeconds < 5) return cached.Item2;
            bool ok = Native.IsCodexProcess(pid);
            identities[pid] = Tuple.Create(DateTime.UtcNow, ok);
            if (identities.Count > 100) identities.Clear();
            return ok;
        }

        /// <summary>
        /// Serves one client at a time and reads one line per connection. A new pipe instance is
        /// created for each connection, and any error waits 200 ms before listening again, until
        /// quitting is set.
        /// </summary>
        private void PipeLoop()
        {
            while (!quitting)
            {
                try
                {
                    // Mono has no pipe security (its pipe is a Unix socket), so there the server is
                    // built without one.
                    var security = Program.OnMono ? null : new PipeSecurity();
                    // The only access rule added is full control for the current user, so
                    // connections are limited to that account.
                    if (security != null) security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    using (var server = new NamedPipeServerStream(Program.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server))
                        {
                            var command = reader.ReadLine();
                            if (quitting) break;
                            dispatch.BeginInvoke(new Action(delegate
                            {
                                // Any line that is not a known command, including an empty or null
                                // one, is treated as a refresh request.
                                if (command == "stop") ExitThread();
                                else if (command == "configure") Configure();
                                else if (command == "independent-test") TestIndependentDisplay();
                                else if (command == "status") SaveUiStatus();
                                else if (command == "details") { ShowDetails(); SaveUiStatus(); }
                                else if (command == "menu") ShowTrayMenu(menu);
                                else if (command == "menu-test") ShowTrayMenu(menu, true);
                                else worker.Send(new { type = "refresh" });
                            }));
                        }
                    }
                }
                catch { if (!quitting) Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Sets quitting first so the pipe thread, worker callbacks and queued work stop. The
        /// timers, tray icon, worker and windows are then shut down before the message loop ends; a
        /// second call returns at once.
        /// </summary>
        protected override void ExitThreadCore()
        {
            if (quitting) return;
            quitting = true;
            timer.Stop(); restart.Stop(); tray.Visible = false; worker.Dispose(); floating.Close(); detailWindow.Close(); dispatch.Dispose(); base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); restart.Dispose(); tray.Dispose(); if (usageIcon != null) usageIcon.Dispose(); floating.Dispose(); detailWindow.Dispose(); menu.Dispose(); worker.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
