/*
 * Runs a per-user tray helper as a single instance and passes command-line commands to an already
 * running copy over a named pipe. It keeps a DPAPI-protected settings file and runs a Node.js
 * worker that exchanges one JSON object per line over stdin and stdout. The setup dialog sends a
 * mode-detection request when it opens and a validation request when Save is clicked. It matches
 * the worker's replies to the current request, then saves the settings. A self-test mode checks
 * encryption, path matching and the float window without starting anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CodexOfficialUsage
{
    static class Program
    {
        /// <summary>
        /// True under Mono, where the Windows-only user SID and pipe security are not available and
        /// a named mutex is held only inside its own process.
        /// </summary>
        internal static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexOfficialUsage", "data");
        /// <summary>
        /// The user's SID has its dashes replaced so that the mutex and pipe names are unique to
        /// each Windows user, which lets several users each run their own instance.
        /// </summary>
        internal static readonly string UserId = OnMono ? Environment.UserName : WindowsIdentity.GetCurrent().User.Value.Replace('-', '_');
        internal static readonly string PipeName = "CodexOfficialUsage_" + UserId;
        [STAThread]
        static int Main(string[] args)
        {
            string command = args.Length == 0 ? "" : args[0];
            // The self-test runs before the mutex is taken, so it works even while another
            // instance is running.
            if (command == "--self-test") return SelfTest();
            bool created;
            // The mutex is requested as initially owned. If created is false, another instance
            // already holds it, so this process only forwards the command and exits.
            using (Mutex mutex = new Mutex(true, "Global\\" + PipeName, out created))
            {
                // Any unrecognised or empty argument is sent as "refresh". For example,
                // launching with no arguments while an instance is running asks that instance
                // to refresh.
                string forward = command == "--stop" ? "stop" : command == "--configure" ? "configure" : command == "--details" ? "details" : command == "--menu" ? "menu" : command == "--status" ? "status" : command == "--menu-test" ? "menu-test" : command == "--independent-test" ? "independent-test" : "refresh";
                // Mono keeps named mutexes inside one process, so there a command that reaches a
                // running instance's pipe is what shows that one is running.
                if (!created || (OnMono && SendCommand(forward)))
                {
                    if (!created) SendCommand(forward);
                    return 0;
                }
                // "--stop" with no running instance has nothing to stop, so it exits before any UI
                // is created.
                if (command == "--stop") return 0;
                // EntryPointNotFoundException means user32 does not export the newer call, so the
                // older process-wide DPI call is used instead.
                try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Any exception from creating the data folder or running the context ends here.
                // The user sees one error box and the process exits with code 1.
                try
                {
                    Directory.CreateDirectory(DataDir);
                    using (UsageContext context = new UsageContext(command == "--configure"))
                        Application.Run(context);
                    return 0;
                }
                catch
                {
                    MessageBox.Show("用量助手未能启动。请重新运行 Configure.cmd 检查设置。", "Codex 用量助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
        }
        /// <summary>
        /// Connects with a 3-second timeout and writes a single line. Every failure is swallowed,
        /// so a busy or stuck instance never blocks the sender; the result tells whether it was sent.
        /// </summary>
        static bool SendCommand(string command) { try { using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out)) { pipe.Connect(3000); using (StreamWriter writer = new StreamWriter(pipe)) writer.WriteLine(command); } return true; } catch { return false; } }
        /// <summary>
        /// Returns 0 on success. Codes 2–6 identify which check failed, and 9 means an exception
        /// was thrown.
        /// </summary>
        static int SelfTest()
        {
            try
            {
                byte[] sample = Encoding.UTF8.GetBytes("native-host-test");
                byte[] protectedData = ProtectedData.Protect(sample, null, DataProtectionScope.CurrentUser);
                if (Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser)) != "native-host-test") return 2;
                // The three path checks show that both the package-folder marker and the
                // executable name must match. A matching name in any other folder is rejected.
                if (!Native.IsCodexPath(@"C:\Program Files\WindowsApps\OpenAI.Codex_26.915.31945.0_x64__2p2nqsd0c76g0\app\ChatGPT.exe")) return 3;
                if (Native.IsCodexPath(@"C:\Other\ChatGPT.exe")) return 4;
                if (Native.IsCodexPath(@"C:\Program Files\WindowsApps\Other.ChatGPT_1.0_x64__2p2nqsd0c76g0\ChatGPT.exe")) return 5;
                if (!FloatForm.SelfTest()) return 6;
                return 0;
            }
            catch { return 9; }
        }
    }

    static class Json
    {
        internal static string Encode(object value) { return new JavaScriptSerializer().Serialize(value); }
        /// <summary>
        /// The length limit is raised to 4194304 characters so that large worker messages still
        /// decode.
        /// </summary>
        internal static Dictionary<string, object> Decode(string value) { return new JavaScriptSerializer { MaxJsonLength = 4194304 }.Deserialize<Dictionary<string, object>>(value); }
        /// <summary>
        /// Walks nested dictionaries one key at a time. It returns null if any level is missing or
        /// is not a dictionary, and with an empty path it returns the value unchanged.
        /// </summary>
        internal static object At(object value, params string[] path)
        {
            foreach (string key in path)
            {
                Dictionary<string, object> dict = value as Dictionary<string, object>;
                if (dict == null || !dict.TryGetValue(key, out value)) return null;
            }
            return value;
        }
        /// <summary>
        /// A null becomes a dash. Booleans become "True" or "False", which the setup form's string
        /// comparisons depend on.
        /// </summary>
        internal static string Str(object value) { return value == null ? "—" : Convert.ToString(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses with the invariant culture and rounds to two decimals, so 3.456 becomes "$3.46".
        /// Null or unparsable input becomes a dash.
        /// </summary>
        internal static string Money(object value) { double amount; return value == null || !double.TryParse(Str(value), NumberStyles.Any, CultureInfo.InvariantCulture, out amount) ? "—" : "$" + amount.ToString("0.00"); }
    }

    sealed class Settings
    {
        internal string Url, Key;
        internal bool SimulateCpa;
        /// <summary>
        /// Any failure returns null, including bad JSON, a missing or invalid key blob, or
        /// decryption by a different Windows user. Callers therefore treat a damaged file the same
        /// as no settings. simulateCpa counts only when it is a real JSON boolean.
        /// </summary>
        internal static Settings Read()
        {
            string path = Path.Combine(Program.DataDir, "settings.json");
            if (!File.Exists(path)) return null;
            try
            {
                Dictionary<string, object> value = Json.Decode(File.ReadAllText(path));
                return new Settings
                {
                    SimulateCpa = Json.At(value, "simulateCpa") is bool ? (bool)Json.At(value, "simulateCpa") : false,
                    Url = Json.Str(Json.At(value, "baseUrl")),
                    Key = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Json.Str(Json.At(value, "encryptedKey"))), null, DataProtectionScope.CurrentUser))
                };
            }
            catch { return null; }
        }
        internal void Save()
        {
            // Writes to a temporary file and then swaps it in, so a crash partway through never
            // leaves a half-written settings.json.
            string path = Path.Combine(Program.DataDir, "settings.json"), temp = path + ".tmp";
            // The key is protected with the CurrentUser scope, so only the same Windows user can
            // decrypt it in Read.
            string secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Key), null, DataProtectionScope.CurrentUser));
            File.WriteAllText(temp, Json.Encode(new { version = 1, baseUrl = Url, encryptedKey = secret, consentCombinedBudget = true, simulateCpa = SimulateCpa }), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }

    /// <summary>
    /// Owns the Node child process. Message is raised once for each decoded stdout line, on a
    /// background thread rather than the UI thread.
    /// </summary>
    sealed class Worker : IDisposable
    {
        Process process;
        StreamWriter input;
        bool disposed;
        internal event Action<Dictionary<string, object>> Message;
        /// <summary>
        /// Looks first for a bundled node.exe and then for an absolute path listed in
        /// node-path.txt. Start fails if neither exists.
        /// </summary>
        static string NodePath(string home)
        {
            string path = Path.Combine(home, "runtime", "node.exe");
            if (File.Exists(path)) return path;
            string pathFile = Path.Combine(home, "runtime", "node-path.txt");
            if (File.Exists(pathFile))
            {
                string value = File.ReadAllText(pathFile).Trim();
                if (Path.IsPathRooted(value) && File.Exists(value)) return value;
            }
            throw new FileNotFoundException("Node runtime missing. Run Install.cmd again.");
        }
        internal void Start()
        {
            string home = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo { FileName = NodePath(home), Arguments = "\"" + Path.Combine(home, "src", "official-worker.mjs") + "\" --state-dir \"" + Program.DataDir + "\"", WorkingDirectory = home, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                // Blank lines are skipped, and lines that are not JSON objects are dropped without
                // any message.
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                try { Dictionary<string, object> message = Json.Decode(e.Data); Action<Dictionary<string, object>> handler = Message; if (handler != null) handler(message); } catch { }
            };
            // Standard error is read but discarded. Without reading it, the child could block once
            // that pipe fills.
            process.ErrorDataReceived += delegate { };
            // After Dispose, exit is expected and not reported. Otherwise listeners get a
            // synthetic error with code worker_stopped.
            process.Exited += delegate { if (!disposed) { Action<Dictionary<string, object>> handler = Message; if (handler != null) handler(new Dictionary<string, object> { { "type", "error" }, { "errorCode", "worker_stopped" } }); } };
            process.Start();
            // Wraps stdin in a UTF-8 writer without a byte-order mark so the worker's first line
            // parses cleanly. AutoFlush sends each line immediately.
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        internal void Send(object message)
        {
            // Before Start, after Dispose or after the child exits, messages are silently dropped.
            if (disposed || process == null || process.HasExited) return;
            // Locks on the process object so that writes from different threads never interleave
            // inside a line.
            lock (process) { input.WriteLine(Json.Encode(message)); input.Flush(); }
        }
        public void Dispose()
        {
            if (disposed) return;
            // Shutdown is sent before disposed is set because Send refuses to write once disposed
            // is true. Setting disposed before the child exits also mutes the Exited report.
            try { Send(new { type = "shutdown" }); } catch { }
            disposed = true;
            // Closing stdin signals end of input, and the wait gives the worker up to 55 seconds
            // to finish.
            if (process != null) { try { if (input != null) input.Close(); process.WaitForExit(55000); } catch { } process.Dispose(); }
        }
    }

    sealed class SetupForm : Form
    {
        readonly TextBox url = new TextBox(), key = new TextBox();
        readonly CheckBox consent = new CheckBox(), rebind = new CheckBox(), simulate = new CheckBox();
        bool officialEligible, busy, detected;
        readonly Label status = new Label();
        readonly Button save = new Button();
        readonly Worker worker;
        readonly Settings previous;
        readonly System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer();
        internal Settings Result;
        internal bool ResultRebind;
        string validationId;

        internal SetupForm(Worker worker, Settings previous)
        {
            this.worker = worker; this.previous = previous; Text = "Codex 用量助手 · 设置"; Size = new Size(540, 490); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 9F); AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Label description = new Label();
            description.Left = 20; description.Top = 20; description.Width = 480; description.Height = 64; description.Text = "自动识别 Codex provider：官方登录统计，CPA 仅查看后台额度。\n官方模式按 Portal 价格估算并同步；CPA 模式不采集本地日志。\n不会上传提示词或回复正文，不会修改 Codex 登录。";
            Controls.Add(description);
            Controls.Add(new Label { Left = 20, Top = 96, Width = 120, Text = "Portal 地址" });
            url.SetBounds(140, 93, 360, 26); url.Text = previous == null ? "https://cpa.example" : previous.Url; Controls.Add(url);
            Controls.Add(new Label { Left = 20, Top = 136, Width = 120, Text = "API Key" });
            key.SetBounds(140, 133, 360, 26); key.UseSystemPasswordChar = true; key.Text = previous == null ? "" : previous.Key; Controls.Add(key);
            // Consent starts checked only when settings were saved before, since saving always
            // records consent.
            consent.SetBounds(20, 180, 480, 52); consent.Text = "官方登录时，同意同步本机用量并按 Portal 价格计入合并预算。"; consent.Checked = previous != null; Controls.Add(consent);
            simulate.SetBounds(20, 228, 480, 38); simulate.Text = "模拟 CPA 普通用户（暂停官方统计，仅查看后台额度）"; simulate.Checked = previous != null && previous.SimulateCpa; simulate.Enabled = false; simulate.CheckedChanged += delegate { UpdateModeControls(); }; Controls.Add(simulate);
            rebind.SetBounds(20, 272, 480, 32); rebind.Text = "重新绑定当前 Codex 账户（从现在开始新的记账范围）"; Controls.Add(rebind);
            status.SetBounds(20, 314, 480, 40); Controls.Add(status);
            save.Text = "验证并保存"; save.SetBounds(370, 384, 130, 34); save.Click += Save; Controls.Add(save); AcceptButton = save;
            // Save stays disabled until the detect-mode reply arrives. On timeout, validationId is
            // cleared so that a late validation reply is ignored.
            timeout.Interval = 20000; timeout.Tick += delegate { timeout.Stop(); SetBusy(false); validationId = null; status.Text = "验证超时，请检查地址和网络后重试。"; }; FormClosed += delegate { timeout.Dispose(); }; save.Enabled = false; worker.Send(new { type = "detect-mode", portalUrl = url.Text.Trim() });
        }

        void Save(object sender, EventArgs args)
        {
            Uri uri;
            // The URL must be absolute HTTPS with no user info, query or fragment.
            if (!Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) { status.Text = "请输入 HTTPS Portal 地址，不要包含密码、查询参数或锚点。"; return; }
            // Consent is required only in official mode without simulation, while a non-blank key
            // is always required.
            if ((officialEligible && !simulate.Checked && !consent.Checked) || string.IsNullOrWhiteSpace(key.Text)) { status.Text = "请填写 API Key，并确认合并预算说明。"; return; }
            SetBusy(true);
            // A fresh request id lets OnValidation ignore replies to earlier or timed-out
            // requests.
            validationId = Guid.NewGuid().ToString("N");
            status.Text = "正在验证服务端配置…"; timeout.Start();
            // simulateCpa can be true only when official mode was detected, matching what is later
            // saved.
            worker.Send(new { type = "validate", requestId = validationId, portalUrl = url.Text.Trim().TrimEnd('/'), key = key.Text.Trim(), simulateCpa = officialEligible && simulate.Checked });
        }
        void SetBusy(bool value) { busy = value; url.Enabled = key.Enabled = !busy; UpdateModeControls(); }
        void UpdateModeControls()
        {
            save.Enabled = detected && !busy;
            simulate.Enabled = officialEligible && !busy;
            // Consent and rebind only apply to official mode without simulation, and are locked
            // while a request is pending.
            consent.Enabled = rebind.Enabled = officialEligible && !simulate.Checked && !busy;
            // A disabled rebind box is also unchecked so that a hidden choice cannot trigger a
            // rebind.
            if (!rebind.Enabled) rebind.Checked = false;
        }

        internal void OnDetectedMode(Dictionary<string, object> data)
        {
            detected = true;
            // Any mode other than "official", including a missing one that reads as a dash, leaves
            // the dialog in non-official mode.
            officialEligible = Json.Str(Json.At(data, "mode")) == "official";
            UpdateModeControls();
        }

        internal void OnValidation(Dictionary<string, object> data)
        {
            // Save is disabled only while a validation is pending, so a reply that arrives while
            // it is enabled is stale.
            if (IsDisposed || save.Enabled || Json.Str(Json.At(data, "requestId")) != validationId) return;
            timeout.Stop(); SetBusy(false);
            if (Json.Str(Json.At(data, "ok")) != "True") { status.Text = "验证失败：地址、Key 或官方用量接口不可用。"; return; }
            ResultRebind = rebind.Checked || (previous != null && (previous.Key != key.Text.Trim() || previous.Url != url.Text.Trim().TrimEnd('/')));
            // A rebind only counts when the worker reports the validated setup as official.
            ResultRebind = ResultRebind && Json.Str(Json.At(data, "official")) == "True";
            // Declining the confirmation leaves the dialog open with its controls re-enabled and
            // nothing saved.
            if (ResultRebind && MessageBox.Show(this, "重新绑定将从现在建立新的记账范围，旧账本和待同步记录继续保留并隔离。确认当前官方 Codex 账户应绑定到此 Key？", "确认重新绑定", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { Result = new Settings { SimulateCpa = officialEligible && simulate.Checked, Url = url.Text.Trim().TrimEnd('/'), Key = key.Text.Trim() }; Result.Save(); DialogResult = DialogResult.OK; Close(); }
            catch { status.Text = "保存失败，请检查当前用户目录的写入权限。"; }
        }
    }

    static class Native
    {
        [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] internal static extern IntPtr SetThreadDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        internal delegate bool EnumWindowsProc(IntPtr window, IntPtr arg);
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr arg);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowTextLength(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern bool GetPhysicalCursorPos(out POINT point);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] internal static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);
        [DllImport("user32.dll")] internal static extern uint TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr window, IntPtr parameters);
        [DllImport("user32.dll")] internal static extern bool GetMenuItemRect(IntPtr window, IntPtr menu, uint item, out RECT rect);
        [DllImport("user32.dll")] internal static extern bool EndMenu();
        [DllImport("user32.dll")] internal static extern bool DestroyMenu(IntPtr menu);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT point, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("shell32.dll")] internal static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out RECT rect);
        [StructLayout(LayoutKind.Sequential)] internal struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] internal struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] internal struct NOTIFYICONIDENTIFIER { public uint cbSize; public IntPtr hWnd; public uint uID; public Guid guidItem; }
        /// <summary>
        /// The effective DPI of the monitor nearest to the point; 96 when it cannot be read.
        /// </summary>
        internal static int DpiAt(Point point)
        {
            uint x, y;
            try { return GetDpiForMonitor(MonitorFromPoint(new POINT { X = point.X, Y = point.Y }, 2), 0, out x, out y) == 0 && x > 0 ? (int)x : 96; }
            catch { return 96; }
        }
        internal static bool IsCodexProcess(int pid)
        {
            try { using (Process process = Process.GetProcessById(pid)) return IsCodexPath(process.MainModule.FileName); }
            catch { return false; }
        }
        /// <summary>
        /// Matches case-insensitively. The path must contain the package-folder marker anywhere and
        /// end with the executable name.
        /// </summary>
        internal static bool IsCodexPath(string value) { return value != null && value.IndexOf(@"\OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) >= 0 && value.EndsWith(@"\ChatGPT.exe", StringComparison.OrdinalIgnoreCase); }
    }
}
