/*
 * A WinForms client starts here: Main either runs a small upload window for one file (when started
 * with "--send" and an existing path), or closes other client processes and runs the main window.
 * Before either window starts, three WebView2 libraries are unpacked from manifest resources into
 * a per-build runtime folder. That folder is added to the native DLL search path, and an
 * AssemblyResolve handler loads managed assemblies from it. The upload window reads a saved token,
 * fills its destination list from the server's room list on a background task, and streams the
 * file in 64 KB chunks while posting progress back to the UI thread. A toast popup and a voice
 * overlay are separate topmost windows that appear without taking focus; the overlay is one shared
 * instance that is redrawn only when its room or lines change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BerlogaClient
{
    /// <summary>
    /// A borderless 340x88 topmost popup that closes itself after 7 seconds, or on the first click
    /// on any of its surfaces; that click also runs the callback.
    /// </summary>
    public class ToastPopupForm : Form
    {
        private readonly System.Windows.Forms.Timer _closeTimer;

        /// <summary>
        /// Returning true lets Show display the popup without taking focus from the window the user
        /// is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public ToastPopupForm(string title, string body, Action onClick)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Width = 340;
            Height = 88;
            BackColor = Color.FromArgb(14, 22, 17);
            Cursor = Cursors.Hand;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Example: with a working area whose right edge is 1920 and bottom edge is 1040, the
            // popup sits at (1564, 936), 16 px in from the corner.
            Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);

            var border = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(14, 22, 17), Padding = new Padding(10, 8, 10, 8) };
            // The rectangle is drawn at width and height minus one so the right and bottom edges
            // stay inside the panel and remain visible.
            border.Paint += (s, pe) => { using (var pen = new Pen(Color.FromArgb(56, 239, 125), 1.5f)) pe.Graphics.DrawRectangle(pen, 0, 0, border.Width - 1, border.Height - 1); };

            Label lblT = new Label {
                Text = title ?? "BEERлога",
                ForeColor = Color.FromArgb(56, 239, 125),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 22,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            Label lblB = new Label {
                Text = body ?? "",
                ForeColor = Color.FromArgb(224, 238, 228),
                Font = new Font("Segoe UI", 9f),
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };

            // The Fill label is added before the Top label so that docking gives the title the top
            // 22 px and the body only the remaining space, instead of the body covering the title.
            border.Controls.Add(lblB);
            border.Controls.Add(lblT);
            this.Controls.Add(border);

            // The handler stops the timer and closes the form before invoking onClick, and
            // swallows errors from either step so the callback still runs. It is attached to the
            // form, the panel and both labels because a click on a child control does not reach
            // its parent's Click event.
            EventHandler handle = (s, e) => { try { _closeTimer.Stop(); } catch { } try { Close(); } catch { } if (onClick != null) onClick(); };
            this.Click += handle;
            border.Click += handle;
            lblT.Click += handle;
            lblB.Click += handle;

            // The click handler reads _closeTimer when it runs, not when the lambda is created, so
            // assigning the field after the lambda is enough; a WinForms timer ticks on the UI
            // thread, so Close runs on the thread that owns the form.
            _closeTimer = new System.Windows.Forms.Timer();
            _closeTimer.Interval = 7000;
            _closeTimer.Tick += (s, e) => { _closeTimer.Stop(); try { Close(); } catch { } };
            _closeTimer.Start();
        }

        /// <summary>
        /// Stopping and releasing the timer here prevents a pending tick from calling Close on a
        /// form that is already disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                try { _closeTimer.Stop(); _closeTimer.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    public static class Program
    {
        internal static readonly string BaseAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BerlogaClient");
        /// <summary>
        /// The folder name includes the first 8 hex digits of the module version id, which changes
        /// with each build, so a new build extracts into its own folder rather than reusing DLLs
        /// from another build.
        /// </summary>
        private static readonly string RuntimeDir = Path.Combine(BaseAppDir, "Runtime", "v4_4_" + Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8));

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiFlag);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The log is overwritten on each call, so it holds only the last crash; any IO failure is
        /// ignored, so the exception handlers that call this never throw from it.
        /// </summary>
        public static void WriteCrashLog(string text)
        {
            try
            {
                Directory.CreateDirectory(BaseAppDir);
                File.WriteAllText(Path.Combine(BaseAppDir, "client_crash.log"), text);
            }
            catch { }
        }

        /// <summary>
        /// Kills every other process whose lower-cased name starts with one of the three prefixes
        /// and waits up to 1.5 s for each to exit. A process that cannot be killed is skipped by
        /// the inner catch, and a failure while listing processes ends the scan silently.
        /// </summary>
        private static void ClosePreviousClientInstances()
        {
            try
            {
                int selfId = Process.GetCurrentProcess().Id;
                foreach (Process p in Process.GetProcesses())
                {
                    if (p.Id == selfId) continue;
                    string name = (p.ProcessName ?? "").ToLowerInvariant();
                    if (name.StartsWith("beerлога_client") || name.StartsWith("berloga_client") || name.StartsWith("beer__client"))
                    {
                        try { p.Kill(); p.WaitForExit(1500); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the per-monitor awareness context first. If that call returns false or throws (for
        /// example, when the entry point is missing on an older system), it falls back to
        /// system-wide DPI awareness; it runs first in Main, before any window exists.
        /// </summary>
        private static void EnablePerMonitorDpiAwareness()
        {
            try
            {
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            }
            catch { }

            try
            {
                SetProcessDPIAware();
            }
            catch { }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                EnablePerMonitorDpiAwareness();
                // Send mode needs at least two arguments, an exact "--send" first argument and an
                // existing file; anything else, such as "--send" with a missing path, falls
                // through to normal startup, which closes the other instances.
                if (args != null && args.Length >= 2 && args[0] == "--send" && File.Exists(args[1]))
                {
                    // Headless-режим «Отправить в BEERлогу»: не запускает основное окно и не убивает
                    // работающий клиент — только распаковывает DLL и шлёт один файл на сервер.
                    ExtractEmbeddedLibraries();
                    // The resolver is registered after extraction, so the files it loads are
                    // already on disk, and both happen before the form is constructed.
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new SendToBerlogaForm(args[1]));
                    return;
                }

                // Closing other instances first means any files they loaded from the same runtime
                // folder are no longer locked when extraction rewrites them.
                ClosePreviousClientInstances();
                ExtractEmbeddedLibraries();

                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                // These handlers only log. They are added after extraction, so an extraction
                // failure reaches the catch below instead.
                Application.ThreadException += (s, e) => WriteCrashLog("ThreadException: " + e.Exception.ToString());
                AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteCrashLog("UnhandledException: " + e.ExceptionObject.ToString());

                RunApp();
            }
            catch (Exception ex)
            {
                WriteCrashLog("MainException: " + ex.ToString());
                // The message box has its own try because showing UI can itself fail when startup
                // broke early.
                try { MessageBox.Show("Ошибка запуска BEERлога:\n" + ex.Message, "BEERлога", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
            }
        }

        private static void RunApp()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// For each of the three resource names, a missing resource is skipped, and a file that
        /// already exists with the same byte length is kept. Otherwise the file is rewritten; an
        /// IOException is tolerated only when some copy already exists, and is otherwise rethrown
        /// to Main. Finally the folder is set as a DLL search directory so the native loader can
        /// find WebView2Loader.dll.
        /// </summary>
        private static void ExtractEmbeddedLibraries()
        {
            Directory.CreateDirectory(RuntimeDir);
            string[] libs = new string[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in libs)
            {
                string filePath = Path.Combine(RuntimeDir, name);
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s != null)
                    {
                        // Only the length is compared, so a file of the same size but different
                        // content is kept as it is.
                        if (File.Exists(filePath) && new FileInfo(filePath).Length == s.Length) continue;
                        try
                        {
                            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                s.CopyTo(fs);
                            }
                        }
                        catch (IOException)
                        {
                            if (!File.Exists(filePath)) throw;
                        }
                    }
                }
            }
            SetDllDirectory(RuntimeDir);
        }

        /// <summary>
        /// Maps the simple name of a requested assembly to "&lt;name&gt;.dll" in the runtime
        /// folder. For example, "Microsoft.Web.WebView2.Core, Version=..., Culture=neutral" becomes
        /// Microsoft.Web.WebView2.Core.dll. Returning null leaves the runtime to report its usual
        /// load failure.
        /// </summary>
        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name + ".dll";
            string path = Path.Combine(RuntimeDir, name);
            if (!File.Exists(path)) return null;
            return Assembly.LoadFrom(path);
        }
    }

    // Маленькое окно «Отправить в BEERлогу»: берёт токен из сохранённой сессии клиента,
    // грузит список комнат и заливает выбранный файл на сервер. Запускается отдельным
    // процессом с ключом `--send "<file>"`.
    public class SendToBerlogaForm : Form
    {
        // Адрес сервера: переменная окружения BERLOGA_SERVER, иначе основной сервер.
        internal static string ServerBase { get { return Environment.GetEnvironmentVariable("BERLOGA_SERVER") ?? "https://kpk-server.example"; } }

        private readonly string _filePath;
        private readonly ComboBox _destBox;
        private readonly Button _sendBtn;
        private readonly ProgressBar _prog;
        private readonly Label _statusLbl;
        /// <summary>
        /// Items in this list match _destBox items index for index. The storage entry stays last
        /// because rooms are always inserted before it.
        /// </summary>
        private readonly List<string> _destKeys = new List<string>(); // "room:<имя>" | "storage:"

        public SendToBerlogaForm(string filePath)
        {
            _filePath = filePath;
            Text = "☢ Отправить в BEERлогу";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(440, 235);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 18, 15);
            ForeColor = Color.FromArgb(214, 227, 216);
            Font = new Font("Consolas", 9.5f);

            var fi = new FileInfo(_filePath);
            // Example: 1,572,864 bytes is at least 1,048,576, so it shows as 1.5 МБ; 512,000 bytes
            // shows as 500.0 КБ.
            string sizeStr = fi.Length >= 1048576 ? string.Format("{0:0.0} МБ", fi.Length / 1048576.0) : string.Format("{0:0.0} КБ", fi.Length / 1024.0);
            Controls.Add(new Label { Text = "Файл: " + fi.Name + " (" + sizeStr + ")", Location = new Point(16, 14), Size = new Size(392, 24), AutoEllipsis = true, ForeColor = Color.FromArgb(126, 226, 168) });
            Controls.Add(new Label { Text = "Куда отправить:", Location = new Point(16, 44), Size = new Size(392, 20) });

            _destBox = new ComboBox { Location = new Point(16, 66), Size = new Size(392, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(22, 29, 24), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _destBox.Items.Add("📡 Общая волна (Чат)");
            _destKeys.Add("room:Общая волна");
            _destBox.Items.Add("💾 Архив 100 ГБ (Корень)");
            _destKeys.Add("storage:");
            _destBox.SelectedIndex = 0;
            Controls.Add(_destBox);

            _prog = new ProgressBar { Location = new Point(16, 104), Size = new Size(392, 16), Minimum = 0, Maximum = 100 };
            Controls.Add(_prog);

            _statusLbl = new Label { Text = "Готово к отправке", Location = new Point(16, 126), Size = new Size(392, 20), ForeColor = Color.FromArgb(154, 176, 158) };
            Controls.Add(_statusLbl);

            _sendBtn = new Button { Text = "[ ⬆ ОТПРАВИТЬ ]", Location = new Point(16, 154), Size = new Size(392, 34), BackColor = Color.FromArgb(46, 107, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // The async lambda is fire-and-forget for the event; DoSendAsync catches its own
            // failures, so nothing escapes to the message loop.
            _sendBtn.Click += async (s, e) => await DoSendAsync();
            Controls.Add(_sendBtn);

            // Load fires once the window handle exists, and LoadRooms needs that handle for its
            // later BeginInvoke.
            Load += (s, e) => LoadRooms();
        }

        /// <summary>
        /// Without a token, it only sets the status, and the two fixed entries remain. Otherwise it
        /// fetches the list on a pool thread with a 4 s timeout and takes every "name" string value
        /// with a regex rather than a JSON parser, so any nested "name" key also counts. Any
        /// failure leaves the list unchanged without a message.
        /// </summary>
        private void LoadRooms()
        {
            string tok = PcAgentBridge.ReadSavedAuthToken();
            if (string.IsNullOrEmpty(tok)) { _statusLbl.Text = "Нет токена входа — сначала открой BEERлога КПК"; return; }
            Task.Run(() =>
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerBase + "/api/chat/rooms-list?token=" + Uri.EscapeDataString(tok));
                    req.Timeout = 4000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        // Example: {"rooms":[{"name":"A"},{"name":"B"},{"name":"A"}]} yields A and
                        // B; the duplicate and the general channel are dropped below.
                        MatchCollection names = Regex.Matches(json, "\"name\"\\s*:\\s*\"([^\"]+)\"");
                        var rooms = new List<string>();
                        foreach (Match m in names)
                        {
                            string n = Regex.Unescape(m.Groups[1].Value);
                            if (!string.IsNullOrEmpty(n) && n != "Общая волна" && !rooms.Contains(n)) rooms.Add(n);
                        }
                        if (this.IsDisposed || rooms.Count <= 0) return;
                        this.BeginInvoke((Action)(() =>
                        {
                            foreach (string room in rooms)
                            {
                                // Inserting at Count - 1 keeps storage last: starting from
                                // [general, storage], room X goes to index 1 and room Y to index
                                // 2, giving [general, X, Y, storage], with the keys shifted the
                                // same way.
                                _destBox.Items.Insert(_destBox.Items.Count - 1, "💬 Чат: " + room);
                                _destKeys.Insert(_destKeys.Count - 1, "room:" + room);
                            }
                        }));
                    }
                }
                catch { }
            });
        }

        private async Task DoSendAsync()
        {
            // The token is read again at send time, so a login made after the window opened is
            // used.
            string tok = PcAgentBridge.ReadSavedAuthToken();
            if (string.IsNullOrEmpty(tok)) { MessageBox.Show("Сначала войдите в аккаунт в основном окне BEERлога КПК.", "BEERлога", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int idx = _destBox.SelectedIndex;
            string target = (idx >= 0 && idx < _destKeys.Count) ? _destKeys[idx] : "room:Общая волна";
            _sendBtn.Enabled = false;
            _destBox.Enabled = false;
            _statusLbl.Text = "Отправка на сервер...";

            try
            {
                await Task.Run(() =>
                {
                    string fileName = Path.GetFileName(_filePath);
                    // "room:".Length is 5, so "room:Name" yields "Name" for the room parameter.
                    // The storage target uploads with an empty path, which is the root that its
                    // list label shows.
                    string url = target.StartsWith("storage:")
                        ? ServerBase + "/api/storage/upload?path=&name=" + Uri.EscapeDataString(fileName) + "&token=" + Uri.EscapeDataString(tok)
                        : ServerBase + "/api/chat/quick-send-file?room=" + Uri.EscapeDataString(target.Substring("room:".Length)) + "&name=" + Uri.EscapeDataString(fileName) + "&token=" + Uri.EscapeDataString(tok);

                    FileInfo fi = new FileInfo(_filePath);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/octet-stream";
                    req.ContentLength = fi.Length;
                    // Because buffering is off and ContentLength is set, the body is streamed as
                    // it is written: the file is not held in memory, and progress reflects bytes
                    // handed to the connection.
                    req.AllowWriteStreamBuffering = false;
                    // The 600000 ms (10 minute) timeout is applied to the request, so large files
                    // are not cut off at the default timeout.
                    req.Timeout = 600000;

                    using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                    using (Stream rs = req.GetRequestStream())
                    {
                        byte[] buf = new byte[65536];
                        long sent = 0;
                        int n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        {
                            rs.Write(buf, 0, n);
                            sent += n;
                            // Example: for a 200,000-byte file, after the first 65,536-byte chunk
                            // pct is 6,553,600 / 200,000 = 32. Math.Min caps the value at 100, and
                            // an empty file reports 100.
                            int pct = fi.Length > 0 ? (int)Math.Min(100, sent * 100 / fi.Length) : 100;
                            // The ProgressBar belongs to the UI thread, so each chunk posts its
                            // value there instead of setting it from the pool thread.
                            if (!IsDisposed) this.BeginInvoke((Action)(() => _prog.Value = pct));
                        }
                    }
                    // GetResponse completes the request and throws a WebException for an error
                    // status, which routes to the catch below; the response body is not read.
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
                });

                // After the await, this code runs on the UI thread again, so controls are set
                // directly. The 700 ms pause shows the result before Close ends Application.Run
                // and the process.
                _prog.Value = 100;
                _statusLbl.Text = "Готово! Файл доставлен.";
                await Task.Delay(700);
                Close();
            }
            catch (Exception ex)
            {
                // Re-enabling the controls lets the user retry with the same or another
                // destination; the progress bar keeps its last value.
                _sendBtn.Enabled = true;
                _destBox.Enabled = true;
                _statusLbl.Text = "Ошибка отправки";
                MessageBox.Show("Не удалось отправить файл:\n" + ex.Message, "BEERлога", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// A single shared overlay, created on demand by UpdateContent at (16, 16) and drawn partly
    /// transparent. The static methods touch the form directly, so they have to be called on the UI
    /// thread.
    /// </summary>
    public class VoiceOverlayForm : Form
    {
        private static VoiceOverlayForm _inst;
        private static bool _enabled = true;
        /// <summary>
        /// Holds the room name and lines last drawn, so identical updates can skip a redraw.
        /// </summary>
        private static string _lastSig = "";
        private readonly RichTextBox _rtb;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // A layered window combined with the transparent style lets mouse input pass
                // through to the windows below, and the tool-window style keeps it out of the
                // Alt+Tab list.
                cp.ExStyle |= 0x800A0; // LAYERED | TOOLWINDOW | TRANSPARENT
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        public VoiceOverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(16, 16);
            Size = new Size(330, 120);
            BackColor = Color.FromArgb(10, 15, 11);
            Opacity = 0.86;

            _rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.None,
                BackColor = Color.FromArgb(10, 15, 11),
                ForeColor = Color.FromArgb(140, 165, 145),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TabStop = false
            };
            Controls.Add(_rtb);
        }

        /// <summary>
        /// Disabling hides the overlay without disposing it. Re-enabling does not show it; the next
        /// UpdateContent call does, because a hidden overlay fails the Visible check there and is
        /// redrawn.
        /// </summary>
        public static void SetOverlayEnabled(bool en)
        {
            _enabled = en;
            if (!en && _inst != null && !_inst.IsDisposed) _inst.Hide();
        }

        public static void UpdateContent(string roomName, string linesText)
        {
            if (!_enabled || string.IsNullOrWhiteSpace(roomName))
            {
                // The signature is cleared so the next valid update redraws even if its content
                // matches what was shown before hiding.
                _lastSig = "";
                if (_inst != null && !_inst.IsDisposed) _inst.Hide();
                return;
            }

            string sig = roomName + "\n" + (linesText ?? "");
            // An update is skipped only when the content is unchanged and the overlay exists and
            // is visible; otherwise the same text is drawn again.
            if (sig == _lastSig && _inst != null && !_inst.IsDisposed && _inst.Visible) return;
            _lastSig = sig;

            if (_inst == null || _inst.IsDisposed) _inst = new VoiceOverlayForm();

            RichTextBox rtb = _inst._rtb;
            rtb.Clear();

            rtb.SelectionColor = Color.FromArgb(126, 226, 168);
            rtb.AppendText("[>] " + roomName + "\n");

            // Empty entries are dropped, so "A\n\nB" gives two lines; a line starting with ● or *
            // counts as active.
            string[] lines = (linesText ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in lines)
            {
                bool active = l.StartsWith("●") || l.StartsWith("*");
                // Example: "● Player1 🔇" is active and is shown as "[*] Player1 [MUTE]"; TrimStart
                // removes only leading markers and spaces.
                string clean = l.TrimStart('●', '○', '*', ' ').Replace("🔇", "[MUTE]").Replace("📺", "[LIVE]");

                rtb.SelectionColor = active ? Color.FromArgb(110, 255, 155) : Color.FromArgb(125, 145, 130);
                rtb.AppendText((active ? "[*] " : "    ") + clean + "\n");
            }

            // There are 20 px per line, including the room header, plus 20, clamped to 46..320.
            // For example, 3 lines give 100, 0 lines give 40 (raised to 46), and 15 lines give 340
            // (capped at 320).
            _inst.Height = Math.Max(46, Math.Min(320, 20 + (lines.Length + 1) * 20));
            if (!_inst.Visible)
            {
                // Because ShowWithoutActivation is overridden, this shows the overlay without
                // taking focus from the active window.
                _inst.Show();
            }
        }
    }
}
