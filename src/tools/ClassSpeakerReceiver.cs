/*
 * Pairs with a workbench server over HTTP, reads its server-sent event stream, and shows incoming
 * notices as overlays on the chosen screens while reading them aloud with the speech synthesizer.
 * Pair stores a bearer token in the saved settings. Connect then runs a background read loop whose
 * events are posted to the UI thread and routed by Event into Enqueue, Cancel or board updates.
 * Queued notices become the single active notice one at a time, and ShowNotice, Speak, Complete,
 * Confirm and Finish move it through display, speech and close. Non-test state changes become
 * receipts in cfg.pending, which Flush uploads in order and the six-second heartbeat retries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClassSpeaker
{
    public sealed class ReceiverForm : Form
    {
        private readonly Storage store;
        private readonly Settings cfg;
        /// <summary>
        /// Lock taken by Save, Ack and Flush around changes to cfg.pending and the saved settings,
        /// so a receipt is never added or removed halfway through a save.
        /// </summary>
        private readonly object gate = new object();
        private readonly TextBox address = new TextBox();
        private readonly TextBox code = new TextBox();
        private readonly TextBox deviceName = new TextBox();
        private readonly ComboBox screens = new ComboBox();
        private readonly ComboBox voices = new ComboBox();
        private readonly NumericUpDown rate = new NumericUpDown();
        private readonly CheckBox desktopMode = new CheckBox();
        private readonly Label desktopState = new Label();
        private readonly Label status = new Label();
        private readonly Label sync = new Label();
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Notices waiting behind the active one; Next drains it in arrival order and drops any
        /// that expired while waiting.
        /// </summary>
        private readonly Queue<Notice> queue = new Queue<Notice>();
        /// <summary>
        /// Ids already enqueued in this session, kept in memory only and cleared whole once past
        /// 5000 entries; cfg.handled holds the persisted ids of finished notices.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// One overlay per screen showing the active notice; Finish closes and clears them all.
        /// </summary>
        private readonly List<Overlay> overlays = new List<Overlay>();
        private readonly SpeechSynthesizer speech = new SpeechSynthesizer();
        private readonly System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer playTimer = new System.Windows.Forms.Timer();
        private IBoardWindow boardWindow;
        /// <summary>
        /// Cancels the current event-stream loop; Connect replaces it, and pairing, reset,
        /// unpairing and exit cancel it.
        /// </summary>
        private CancellationTokenSource connection;
        /// <summary>
        /// Notice currently on screen, or null when idle; callbacks check it so late events for a
        /// finished notice do nothing.
        /// </summary>
        private Notice active;
        /// <summary>
        /// Prompt from the latest SpeakAsync; SpeakCompleted ignores any other prompt, so
        /// completions of cancelled speech cannot advance the current notice.
        /// </summary>
        private Prompt prompt;
        /// <summary>
        /// Readings still to play for the active notice, set in ShowNotice to repeats clamped to
        /// 1..20.
        /// </summary>
        private int remaining;
        /// <summary>
        /// Complete acts only once both speechDone and timeDone are true; uploading and
        /// heartbeatBusy stop overlapping Flush and heartbeat calls; exiting lets FormClosing
        /// really close instead of hiding to the tray.
        /// </summary>
        private bool speechDone, timeDone, exiting, uploading, heartbeatBusy, speechFailed;
        /// <summary>
        /// Milliseconds added to local Unix time to get server time, used when testing expiresAt.
        /// </summary>
        private long serverOffset;
        private DateTime speechDeadline, deadline;

        /// <summary>
        /// Builds the form, loads settings, wires every handler and starts both timers; the saved
        /// pairing is only reconnected later, in Shown.
        /// </summary>
        public ReceiverForm(string dataDir)
        {
            Text = "班级小喇叭 · Windows 接收端";
            ClientSize = new Size(660, 575);
            MinimumSize = new Size(660, 615);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 10);
            BackColor = Color.FromArgb(245, 248, 253);
            store = new Storage(dataDir);
            // A failed load shows a message and continues with default Settings, so cfg is never
            // null afterwards.
            try { cfg = store.Load(); }
            catch (Exception) { MessageBox.Show("连接配置无法读取，请重新配对。原配置文件保留在数据目录。", Text); cfg = new Settings(); }
            Label logo = new Label { Text = "班级小喇叭", Font = new Font(Font.FontFamily, 24, FontStyle.Bold), ForeColor = Color.FromArgb(18, 45, 83), AutoSize = true, Location = new Point(30, 24) };
            Controls.Add(logo);
            status.SetBounds(32, 77, 595, 32);
            status.Text = "尚未连接";
            status.ForeColor = Color.SteelBlue;
            Controls.Add(status);
            TableLayoutPanel p = new TableLayoutPanel { Location = new Point(30, 120), Size = new Size(595, 280), ColumnCount = 2, RowCount = 6 };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(p);
            address.Text = cfg.origin; deviceName.Text = cfg.name; code.MaxLength = 6; code.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            screens.DropDownStyle = ComboBoxStyle.DropDownList; screens.Items.Add("所有屏幕");
            foreach (Screen s in Screen.AllScreens) screens.Items.Add(s.DeviceName + (s.Primary ? "（主屏幕）" : ""));
            // Item 0 means all screens and item i+1 means Screen.AllScreens[i], matching the loop
            // in ShowNotice; Min pulls a saved index back when fewer screens are attached, e.g. a
            // saved 3 with two screens gives 2.
            screens.SelectedIndex = Math.Min(cfg.screen, screens.Items.Count - 1);
            voices.DropDownStyle = ComboBoxStyle.DropDownList; voices.Items.Add("系统默认声音");
            // Only enabled voices are listed; item 0 is the system default and is saved as an
            // empty string.
            foreach (InstalledVoice v in speech.GetInstalledVoices()) if (v.Enabled) voices.Items.Add(v.VoiceInfo.Name);
            // A saved voice that is no longer installed leaves SelectedIndex at -1, which falls
            // back to the default item.
            voices.SelectedItem = cfg.voice; if (voices.SelectedIndex < 0) voices.SelectedIndex = 0;
            // Clamped first because NumericUpDown throws when Value lies outside Minimum..Maximum.
            rate.Minimum = -5; rate.Maximum = 5; rate.Value = Math.Max(-5, Math.Min(5, cfg.rate));
            AddRow(p, 0, "工作台地址", address); AddRow(p, 1, "六位连接码", code); AddRow(p, 2, "设备名称", deviceName);
            AddRow(p, 3, "通知显示屏", screens); AddRow(p, 4, "朗读声音", voices); AddRow(p, 5, "语速（-5～5）", rate);
            Button bind = Button("连接教室", 30, 415, 130);
            // The button stays disabled while Pair runs so a second click cannot start another
            // pairing; validation and server errors end up as status text.
            bind.Click += async delegate { bind.Enabled = false; try { await Pair(); } catch (Exception ex) { SetStatus(ex.Message); } finally { bind.Enabled = true; } };
            Button test = Button("测试画面与声音", 175, 415, 165);
            // The test flag makes Enqueue skip the expiry check and makes Ack send no receipts, so
            // a test never reaches the server.
            test.Click += delegate { if (active != null) { SetStatus("请先关闭当前通知再测试"); return; } Enqueue(new Notice { id = "test-" + Guid.NewGuid(), test = true, text = "教室连接测试，通知已清晰显示。", voice = true, repeats = 1, afterSpeech = "close" }); };
            Button hide = Button("最小化到托盘", 355, 415, 150);
            hide.Click += delegate { Hide(); };
            Button reset = Button("重新配置", 520, 415, 105);
            reset.Click += delegate
            {
                // Reset stops the stream and drops the active and queued notices without receipts;
                // with the token cleared, UpdateBoardWindow closes any board window.
                if (connection != null) connection.Cancel();
                Finish(); queue.Clear();
                cfg.token = ""; cfg.deviceId = ""; cfg.room = ""; cfg.origin = "http://127.0.0.1:4187"; ApplyBoard(new BoardData());
                address.Text = cfg.origin; code.Clear(); Save(); SetStatus("尚未连接，请填写工作台地址和连接码");
            };
            Button revealBoard = Button("显示班级小贴纸", 355, 465, 150);
            revealBoard.Click += delegate
            {
                cfg.boardVisible = true; Save(); UpdateBoardWindow();
                if (!cfg.boardData.enabled) SetStatus("请在老师工作台左侧选择班级小贴纸并开启显示");
            };
            CheckBox startup = new CheckBox { Text = "登录 Windows 后自动启动", AutoSize = true, Location = new Point(32, 468) };
            // The box reflects whether the Run value exists and is set before its CheckedChanged
            // handler is attached, so this initial state does not rewrite the registry.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.Checked = run != null && run.GetValue("ClassSpeakerReceiver") != null;
            // The command line adds --background, which the Shown handler checks to start hidden
            // in the tray.
            startup.CheckedChanged += delegate { try { using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if (startup.Checked) run.SetValue("ClassSpeakerReceiver", "\"" + Application.ExecutablePath + "\" --background"); else run.DeleteValue("ClassSpeakerReceiver", false); } } catch (Exception ex) { MessageBox.Show("自动启动设置未保存：" + ex.Message); } };
            Controls.Add(startup);
            desktopMode.Text = "桌面模式（PPT 自动覆盖）"; desktopMode.AutoSize = true; desktopMode.Location = new Point(32, 505); desktopMode.Checked = cfg.boardDesktop; Controls.Add(desktopMode);
            desktopState.SetBounds(300, 508, 330, 27); desktopState.Font = new Font(Font.FontFamily, 8f); desktopState.Text = cfg.boardDesktop ? "默认嵌入桌面 · 等待小贴纸内容" : "悬浮模式 · 可拖动和缩放"; Controls.Add(desktopState);
            // The board window is closed so UpdateBoardWindow recreates it, because CreateBoard
            // reads the desktop flag only when it builds a window.
            desktopMode.CheckedChanged += delegate
            {
                cfg.boardDesktop = desktopMode.Checked;
                if (boardWindow != null) { boardWindow.Close(); boardWindow = null; }
                Save(); desktopState.Text = cfg.boardDesktop ? "等待桌面模式启动" : "悬浮模式 · 可拖动、缩放和置顶";
                UpdateBoardWindow();
            };
            sync.SetBounds(32, 540, 595, 23); sync.Font = new Font(Font.FontFamily, 9); Controls.Add(sync);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开接收端", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("显示班级小贴纸", null, delegate { cfg.boardVisible = true; Save(); UpdateBoardWindow(); });
            ToolStripMenuItem deskMenu = new ToolStripMenuItem("桌面模式（PPT 自动覆盖）") { Checked = cfg.boardDesktop, CheckOnClick = true };
            menu.Items.Add(deskMenu);
            // The two handlers keep menu item and checkbox in step; setting Checked to its current
            // value raises no CheckedChanged, so the pair does not loop.
            deskMenu.CheckedChanged += delegate { desktopMode.Checked = deskMenu.Checked; };
            desktopMode.CheckedChanged += delegate { deskMenu.Checked = desktopMode.Checked; };
            menu.Items.Add("关闭当前通知", null, delegate { Confirm(); });
            // Setting exiting first makes FormClosing close for real instead of hiding.
            menu.Items.Add("退出接收端", null, delegate { exiting = true; Close(); });
            tray.Icon = SystemIcons.Information; tray.Text = "班级小喇叭"; tray.ContextMenuStrip = menu; tray.Visible = true;
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            screens.SelectedIndexChanged += delegate { cfg.screen = screens.SelectedIndex; Save(); };
            voices.SelectedIndexChanged += delegate { cfg.voice = voices.SelectedIndex == 0 ? "" : voices.Text; Save(); };
            rate.ValueChanged += delegate { cfg.rate = (int)rate.Value; Save(); };
            // Completion is handled on the UI thread; each finished reading decrements remaining,
            // so repeats = 3 plays three times and sets speechDone on the third completion.
            speech.SpeakCompleted += delegate(object sender, SpeakCompletedEventArgs e)
            {
                UI(delegate
                {
                    // Drops completions that arrive after Finish, after SpeakAsyncCancelAll, or
                    // for an older prompt.
                    if (active == null || e.Cancelled || e.Prompt != prompt) return;
                    if (e.Error != null) { SpeechError(e.Error.Message); return; }
                    if (--remaining > 0) Speak(); else { speechDone = true; Complete(); }
                });
            };
            // A 200 ms poll checks both deadlines of the active notice.
            playTimer.Interval = 200;
            playTimer.Tick += delegate
            {
                if (active == null) return;
                // SpeechError sets speechDone, so a timeout is reported only once per notice.
                if (DateTime.UtcNow > speechDeadline && !speechDone) SpeechError("语音播放超时，请检查声音设备");
                if (!timeDone && DateTime.UtcNow >= deadline) { timeDone = true; Complete(); }
            };
            playTimer.Start();
            heartbeat.Interval = 6000;
            // Every tick refreshes the board and retries receipts; the heartbeat POST itself is
            // skipped while one is in flight or when there is no token.
            heartbeat.Tick += async delegate
            {
                UpdateBoardWindow(); Flush();
                if (heartbeatBusy || string.IsNullOrEmpty(cfg.token)) return;
                heartbeatBusy = true;
                // Token and origin are captured before the request, and the reply is discarded if
                // they changed (re-pair or reset) or the timer stopped while it was awaited.
                try { string token = cfg.token, origin = cfg.origin; string body = await Task.Run(() => Api("/api/receiver/heartbeat", new { }, token, origin)); if (heartbeat.Enabled && cfg.token == token && cfg.origin == origin) { Dictionary<string, object> reply = Json.Read<Dictionary<string, object>>(body); ApplyRoomBoard((Dictionary<string, object>)reply["room"]); SetStatus("已连接 · " + cfg.room); } }
                catch (Exception ex) { SetStatus(ex.Message); }
                finally { heartbeatBusy = false; }
            };
            heartbeat.Start();
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing without exiting only hides the form to the tray; a real exit cancels the
                // stream, clears the notice and releases speech, tray and timers.
                if (!exiting) { e.Cancel = true; Hide(); tray.ShowBalloonTip(2000, "班级小喇叭", "已在后台接收通知；右键托盘图标可以退出。", ToolTipIcon.Info); return; }
                if (connection != null) connection.Cancel(); Finish();
                if (boardWindow != null) boardWindow.Close();
                speech.Dispose(); tray.Visible = false; tray.Dispose(); heartbeat.Stop(); playTimer.Stop();
            };
            // A saved token reconnects at once; --background then hides the form.
            Shown += delegate { if (!string.IsNullOrEmpty(cfg.token)) { UpdateBoardWindow(); Connect(); } if (Array.IndexOf(Environment.GetCommandLineArgs(), "--background") >= 0) Hide(); };
        }

        /// <summary>
        /// The desktop flag is read here, and the last callback shows the board window's state
        /// messages in desktopState.
        /// </summary>
        private IBoardWindow CreateBoard(BoardData data, Rectangle bounds, bool pinned, Action<Rectangle, bool> save, Action dismiss)
        {
            return new GlassBoardWindow(data, bounds, pinned, save, dismiss, false, cfg.boardDesktop, delegate(string message) { desktopState.Text = message; });
        }

        private void ApplyRoomBoard(Dictionary<string, object> room)
        {
            object raw;
            // Writing and reading back the raw value turns the generic dictionary into a
            // BoardData; a missing or null board becomes an empty BoardData.
            if (room.TryGetValue("board", out raw) && raw != null) ApplyBoard(Json.Read<BoardData>(Json.Write(raw)));
            else ApplyBoard(new BoardData());
        }

        private void ApplyBoard(BoardData value)
        {
            // Serialized forms are compared so identical board data, which arrives on every
            // heartbeat, does not trigger a save.
            if (cfg.boardData == null || Json.Write(cfg.boardData) != Json.Write(value)) { cfg.boardData = value; Save(); }
            UpdateBoardWindow();
        }

        /// <summary>
        /// Shows, updates or closes the board window; it needs board data enabled, the board marked
        /// visible and a paired token.
        /// </summary>
        private void UpdateBoardWindow()
        {
            if (cfg.boardData == null) cfg.boardData = new BoardData();
            if (!cfg.boardData.enabled || !cfg.boardVisible || string.IsNullOrEmpty(cfg.token))
            {
                if (boardWindow != null) { boardWindow.Close(); boardWindow = null; }
                return;
            }
            if (boardWindow == null || boardWindow.IsDisposed)
            {
                // With layout version below 2, saved coordinates are ignored and Rectangle.Empty
                // is passed; the save callback stores bounds and sets version 2, after which they
                // are reused.
                boardWindow = CreateBoard(cfg.boardData, cfg.boardLayoutVersion < 2 ? Rectangle.Empty : new Rectangle(cfg.boardX, cfg.boardY, cfg.boardWidth, cfg.boardHeight), cfg.boardTopmost, delegate(Rectangle bounds, bool pinned)
                {
                    cfg.boardLayoutVersion = 2;
                    cfg.boardX = bounds.X; cfg.boardY = bounds.Y; cfg.boardWidth = bounds.Width; cfg.boardHeight = bounds.Height; cfg.boardTopmost = pinned;
                    Save();
                }, delegate
                {
                    // Dismissing hides the board until the user shows it again from the button or
                    // tray menu.
                    cfg.boardVisible = false; Save();
                    if (boardWindow != null) { boardWindow.Close(); boardWindow = null; }
                });
                boardWindow.Show();
            }
            else boardWindow.UpdateData(cfg.boardData);
        }

        private void AddRow(TableLayoutPanel p, int row, string title, Control control)
        {
            // Six rows at 16.66 percent each fill the panel height.
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66f));
            p.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            control.Dock = DockStyle.Fill; control.Margin = new Padding(3, 5, 3, 5); p.Controls.Add(control, 1, row);
        }

        private Button Button(string title, int x, int y, int width)
        {
            Button b = new Button { Text = title, Location = new Point(x, y), Size = new Size(width, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Posts work to the UI thread; actions are dropped once the form is disposed or before its
        /// handle exists, and BeginInvoke failures during teardown are swallowed.
        /// </summary>
        private void UI(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        private void Save()
        {
            lock (gate)
            {
                // A failed save appears in the sync label instead of throwing, so callers go on
                // with the in-memory settings.
                try { store.Save(cfg); }
                catch (Exception ex) { sync.Text = "配置保存失败：" + ex.Message; }
            }
        }

        private void SetStatus(string message)
        {
            status.Text = message;
            // The message is cut to 30 characters so prefix plus message stays within NotifyIcon's
            // tooltip length limit.
            tray.Text = "班级小喇叭 · " + (message.Length > 30 ? message.Substring(0, 30) : message);
        }

        /// <summary>
        /// Blocking JSON POST, so callers wrap it in Task.Run; redirects are not followed and both
        /// timeouts are 8 s. An error response with a body becomes an ApiError carrying its error
        /// field and HTTP status; failures with no response rethrow the WebException.
        /// </summary>
        private string Api(string path, object body, string token, string origin = null)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create((origin ?? cfg.origin) + path);
            r.AllowAutoRedirect = false; r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 8000; r.ReadWriteTimeout = 8000;
            if (!string.IsNullOrEmpty(token)) r.Headers["Authorization"] = "Bearer " + token;
            byte[] data = Encoding.UTF8.GetBytes(Json.Write(body));
            using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            try { using (WebResponse resp = r.GetResponse()) using (StreamReader reader = new StreamReader(resp.GetResponseStream())) return reader.ReadToEnd(); }
            catch (WebException ex)
            {
                if (ex.Response != null) using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    Dictionary<string, object> err = Json.Read<Dictionary<string, object>>(reader.ReadToEnd());
                    throw new ApiError(Json.Get(err, "error"), (int)((HttpWebResponse)ex.Response).StatusCode);
                }
                throw;
            }
        }

        private async Task Pair()
        {
            Uri uri;
            if (!Uri.TryCreate(address.Text.Trim().TrimEnd('/'), UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new Exception("请填写完整工作台地址，例如 http://127.0.0.1:4187");
            // Exactly six ASCII digits are accepted.
            if (code.Text.Length != 6 || !Regex.IsMatch(code.Text, "^[0-9]{6}$")) throw new Exception("请输入六位数字连接码");
            // Keeps only scheme, host and port.
            string newOrigin = uri.GetLeftPart(UriPartial.Authority);
            string newName = deviceName.Text.Trim();
            string pairCode = code.Text;
            // The current token goes along as nextToken only when re-pairing the same origin; the
            // request runs before any local state changes, so a failure leaves the old pairing
            // intact.
            string body = await Task.Run(() => Api("/api/pair", new { code = pairCode, name = newName, installationId = cfg.installationId, nextToken = newOrigin == cfg.origin ? cfg.token : null }, null, newOrigin));
            Dictionary<string, object> r = Json.Read<Dictionary<string, object>>(body);
            // Once the server has accepted, the old stream stops and its notices are dropped
            // without receipts.
            if (connection != null) connection.Cancel(); Finish(); queue.Clear();
            // seen is cleared so ids from the new session are not skipped; cfg.handled stays, so
            // finished notices remain ignored.
            cfg.origin = newOrigin; cfg.name = newName; cfg.token = Json.Get(r, "token"); cfg.deviceId = Json.Get(r, "id"); cfg.room = Json.Get((Dictionary<string, object>)r["room"], "name"); ApplyBoard(new BoardData()); ApplyRoomBoard((Dictionary<string, object>)r["room"]); seen.Clear(); Save();
            Connect();
        }

        /// <summary>
        /// Starts the reconnecting event loop; token and origin are captured so the loop keeps the
        /// credentials it started with, even if cfg changes.
        /// </summary>
        private void Connect()
        {
            if (connection != null) connection.Cancel();
            connection = new CancellationTokenSource(); CancellationToken cancel = connection.Token; string token = cfg.token, origin = cfg.origin;
            heartbeat.Start();
            SetStatus("正在连接 · " + cfg.room);
            Task.Run(async delegate
            {
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(origin + "/api/receiver/events");
                        req.Headers["Authorization"] = "Bearer " + token; req.Timeout = 10000; req.ReadWriteTimeout = 45000;
                        // Registering Abort on the token lets cancellation break a blocking
                        // GetResponse or ReadLine.
                        using (cancel.Register(req.Abort))
                        using (WebResponse resp = req.GetResponse())
                        using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                        {
                            string eventName = "", data = "", line;
                            // Lines starting exactly with "event: " set the name and "data: "
                            // lines are joined without separators; a blank line dispatches, e.g.
                            // "event: notice", "data: {...}", "" calls Event("notice", "{...}").
                            // Other lines are ignored.
                            while (!cancel.IsCancellationRequested && (line = r.ReadLine()) != null)
                            {
                                // Cancellation is checked again on the UI thread so events from a
                                // replaced connection are dropped.
                                if (line.Length == 0) { if (data.Length > 0) { string kind = eventName, json = data; UI(delegate { if (!cancel.IsCancellationRequested) Event(kind, json); }); } eventName = ""; data = ""; }
                                else if (line.StartsWith("event: ")) eventName = line.Substring(7);
                                else if (line.StartsWith("data: ")) data += line.Substring(6);
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        HttpWebResponse response = ex.Response as HttpWebResponse;
                        // A 401 clears the saved token and ends the loop for good; any other
                        // failure reports a drop and retries.
                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) { UI(delegate { if (!cancel.IsCancellationRequested) { cfg.token = ""; Save(); SetStatus("配对已失效，请重新连接教室"); } }); break; }
                        if (!cancel.IsCancellationRequested) UI(delegate { SetStatus("连接中断，正在重连"); });
                    }
                    catch (Exception) { if (!cancel.IsCancellationRequested) UI(delegate { SetStatus("连接中断，正在重连"); }); }
                    // Waits 3 s between reconnects; cancellation during the wait ends the loop.
                    try { await Task.Delay(3000, cancel); } catch (OperationCanceledException) { break; }
                }
            });
            // Pushes receipts saved earlier, e.g. from before a restart.
            Flush();
        }

        private void Event(string kind, string json)
        {
            try
            {
                Dictionary<string, object> d = Json.Read<Dictionary<string, object>>(json);
                if (kind == "connected")
                {
                    // Example: serverTime 105000 with local Now 100000 gives an offset of 5000, so
                    // a notice with expiresAt 104000 counts as already expired.
                    serverOffset = Convert.ToInt64(d["serverTime"]) - Now(); ApplyRoomBoard((Dictionary<string, object>)d["room"]); SetStatus("已连接 · " + cfg.room);
                    // Notices the server cancelled or superseded during the disconnect are removed
                    // and acknowledged, even when this receiver never saw them.
                    object cancelled; if (d.TryGetValue("cancelledIds", out cancelled)) foreach (object id in (System.Collections.IEnumerable)cancelled) Cancel(id.ToString(), false, null);
                    object superseded; if (d.TryGetValue("superseded", out superseded)) foreach (Dictionary<string, object> row in (System.Collections.IEnumerable)superseded) Cancel(Json.Get(row, "noticeId"), true, Json.Get(row, "replacementId"));
                    return;
                }
                if (kind == "board") { ApplyRoomBoard(d); return; }
                if (kind == "unpaired" || kind == "session-replaced")
                {
                    // Both kinds stop the stream and drop notices without receipts; unpaired also
                    // clears the token, while session-replaced keeps it but stops the heartbeat.
                    connection.Cancel(); Finish(); queue.Clear();
                    if (boardWindow != null) { boardWindow.Close(); boardWindow = null; }
                    if (kind == "unpaired") { cfg.token = ""; Save(); } else heartbeat.Stop();
                    SetStatus(kind == "unpaired" ? "工作台已解绑，请重新配对" : "其他接收端已连接，请保留一个接收端"); return;
                }
                if (kind == "cancel") { foreach (object id in (System.Collections.IEnumerable)d["noticeIds"]) Cancel(id.ToString(), false, null); return; }
                // The whole payload is parsed as the Notice.
                if (kind == "notice") Enqueue(Json.Read<Notice>(json));
            }
            catch (Exception ex) { SetStatus("通知处理失败：" + ex.Message); }
        }

        /// <summary>
        /// Local Unix time in milliseconds, the same unit as serverTime and expiresAt.
        /// </summary>
        private long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }

        private void Remember(string id)
        {
            // Ids are appended in order, so the oldest is removed first once more than 3000 are
            // stored.
            if (!cfg.handled.Contains(id)) cfg.handled.Add(id);
            if (cfg.handled.Count > 3000) cfg.handled.RemoveAt(0);
        }

        private void Ack(Notice n, string state, string error = null, string replacement = null)
        {
            // Test notices and a null notice never produce receipts.
            if (n == null || n.test) return;
            lock (gate)
            {
                // Terminal states are remembered, so a later copy of the same id is dropped by
                // Enqueue.
                if (state == "confirmed" || state == "completed" || state == "superseded" || state == "closed" || state == "expired") Remember(n.id);
                // Token and origin are stored per receipt so it still goes to the server that sent
                // the notice after re-pairing.
                cfg.pending.Add(new Receipt { noticeId = n.id, status = state, deviceToken = cfg.token, origin = cfg.origin, speechError = error, replacementId = replacement });
                Save();
            }
            Flush();
        }

        /// <summary>
        /// Uploads receipts oldest first, one Flush at a time, each through its stored credentials.
        /// Network errors and other statuses stop the loop and leave the row for the next
        /// heartbeat; 400, 401, 403, 404 and 410 remove the row so one refused receipt cannot hold
        /// up the rest.
        /// </summary>
        private async void Flush()
        {
            if (uploading) return; uploading = true;
            try
            {
                for (;;)
                {
                    Receipt row;
                    lock (gate) { if (cfg.pending.Count == 0) return; row = cfg.pending[0]; }
                    try { await Task.Run(() => Api("/api/receiver/ack", new { noticeId = row.noticeId, status = row.status, speechError = row.speechError, replacementId = row.replacementId }, row.deviceToken, row.origin)); }
                    catch (ApiError ex) { if (ex.Status != 400 && ex.Status != 401 && ex.Status != 403 && ex.Status != 404 && ex.Status != 410) return; }
                    catch { return; }
                    lock (gate) { cfg.pending.Remove(row); Save(); }
                }
            }
            finally { uploading = false; sync.Text = cfg.pending.Count == 0 ? "回执已同步" : cfg.pending.Count + " 条回执待同步，网络恢复后自动补传"; }
        }

        private void Cancel(string id, bool superseded, string replacement)
        {
            // Rebuilds the queue without the id while keeping the order of the others.
            var retained = new Queue<Notice>();
            while (queue.Count > 0) { Notice q = queue.Dequeue(); if (q.id != id) retained.Enqueue(q); }
            while (retained.Count > 0) queue.Enqueue(retained.Dequeue());
            // An unknown id still gets a receipt through a notice carrying only that id.
            Notice stopped = active != null && active.id == id ? active : new Notice { id = id };
            Ack(stopped, superseded ? "superseded" : "closed", null, replacement);
            if (active != null && active.id == id) Finish();
            Next();
        }

        private void Enqueue(Notice n)
        {
            // Ids already finished or already queued this session are ignored.
            if (cfg.handled.Contains(n.id) || seen.Contains(n.id)) return;
            seen.Add(n.id); if (seen.Count > 5000) seen.Clear();
            // Expiry is judged against estimated server time, not local time.
            if (!n.test && n.expiresAt <= Now() + serverOffset) { Ack(n, "expired"); return; }
            Ack(n, "received");
            // Any arrival policy other than "queue" supersedes every queued notice and the active
            // one, naming the new notice as their replacement.
            if (active != null && n.arrivalPolicy != "queue") { while (queue.Count > 0) Ack(queue.Dequeue(), "superseded", null, n.id); Ack(active, "superseded", null, n.id); Finish(); }
            queue.Enqueue(n);
            // A queued arrival still replaces an active notice that has finished both speech and
            // time and is only waiting on screen.
            if (active != null && speechDone && timeDone) { Ack(active, "superseded", null, n.id); Finish(); }
            Next();
        }

        /// <summary>
        /// ShowNotice sets active before its first await, so this loop shows at most one notice per
        /// call.
        /// </summary>
        private void Next()
        {
            while (active == null && queue.Count > 0)
            {
                Notice n = queue.Dequeue();
                if (!n.test && n.expiresAt <= Now() + serverOffset) { Ack(n, "expired"); continue; }
                ShowNotice(n);
            }
        }

        private async void ShowNotice(Notice n)
        {
            // speechDone starts true for silent notices; timeDone starts true for a voiced notice
            // with afterSpeech set or for duration 0. A voiced notice with no afterSpeech and
            // duration 10 waits for speech and for 10 s.
            active = n; speechDone = !n.voice; timeDone = n.voice && !string.IsNullOrEmpty(n.afterSpeech) || n.duration == 0; speechFailed = false; deadline = DateTime.UtcNow.AddSeconds(n.duration);
            // Allows 1.5 s per character per repeat, at least 30 s; 40 characters read twice give
            // 120 s.
            speechDeadline = DateTime.UtcNow.AddSeconds(Math.Max(30, (n.text ?? "").Length * 1.5 * Math.Max(1, n.repeats)));
            Image image = null;
            if (n.type == "image")
            {
                try
                {
                    byte[] bytes = await Task.Run(delegate
                    {
                        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(cfg.origin + n.imageUrl); r.Timeout = 8000; r.ReadWriteTimeout = 8000;
                        using (WebResponse resp = r.GetResponse()) using (Stream s = resp.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
                    });
                    using (MemoryStream m = new MemoryStream(bytes)) using (Image source = Image.FromStream(m)) image = new Bitmap(source);
                }
                catch (Exception) { n.text = "图片加载失败，请检查工作台连接"; n.type = "text"; Ack(n, "received", "图片加载失败"); speechFailed = true; timeDone = false; deadline = DateTime.MaxValue; }
                // If another notice replaced this one during the download, the image is released
                // and nothing is shown.
                if (active != n) { if (image != null) image.Dispose(); return; }
            }
            Screen[] screensToShow = Screen.AllScreens;
            for (int i = 0; i < screensToShow.Length; i++) if (cfg.screen == 0 || cfg.screen == i + 1)
                {
                    // Each overlay gets its own bitmap copy, so the decoded image can be disposed
                    // right after.
                    Overlay o = new Overlay(n, screensToShow[i], image == null ? null : new Bitmap(image), Confirm);
                    overlays.Add(o); o.Show();
                }
            if (image != null) image.Dispose();
            // remaining is clamped to 1..20 readings.
            Ack(n, "displayed"); remaining = Math.Max(1, Math.Min(20, n.repeats));
            if (n.voice) Speak(); else Complete();
        }

        private void Speak()
        {
            // Rate and voice are applied before every reading, so changes made during a notice
            // take effect on the next repeat.
            try { speech.Rate = cfg.rate; if (!string.IsNullOrEmpty(cfg.voice)) speech.SelectVoice(cfg.voice); prompt = speech.SpeakAsync(active.text ?? ""); }
            catch (Exception ex) { SpeechError(ex.Message); }
        }

        private void SpeechError(string error)
        {
            // speechDone is set so Complete can proceed; cancelling all speech makes the pending
            // SpeakCompleted arrive cancelled and be ignored.
            speechDone = true; speechFailed = true; prompt = null; speech.SpeakAsyncCancelAll();
            foreach (Overlay o in overlays) o.Warning = "语音未完成，请检查声音设置";
            Ack(active, "completed", error); Complete();
        }

        private void Complete()
        {
            // Nothing happens until both speech and display time are done.
            if (active == null || !speechDone || !timeDone) return;
            Ack(active, "completed", speechFailed ? "展示或语音存在提示" : null);
            // Auto-closes when another notice is waiting, or, without a failure, for a voiced
            // notice set to close, a silent timed notice, or a voiced timed notice with no
            // afterSpeech; any other notice stays until Confirm. A silent notice with duration 0
            // is reported completed but remains on screen.
            if (queue.Count > 0 || !speechFailed && (active.voice && active.afterSpeech == "close" || !active.voice && active.duration > 0 || (active.voice && string.IsNullOrEmpty(active.afterSpeech) && active.duration > 0)))
            { Finish(); Next(); }
        }

        private void Confirm()
        {
            // Reached from the overlays and the tray menu.
            if (active == null) return;
            Ack(active, "confirmed");
            Finish(); Next();
        }

        private void Finish()
        {
            // active is cleared first so late speech and timer callbacks see no notice; Finish
            // sends no receipt of its own.
            active = null; prompt = null; speech.SpeakAsyncCancelAll();
            foreach (Overlay o in overlays.ToArray()) o.Close();
            overlays.Clear();
        }
    }
}
