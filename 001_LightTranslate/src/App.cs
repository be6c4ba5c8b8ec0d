/*
 * Runs as a tray-resident application context that polls mouse and keyboard state every 70 ms.
 * When the left button or Shift is released over another process's foreground window, it schedules
 * a read 400 ms later. The read tries UI Automation up to three times, then falls back to sending
 * Ctrl+C for PDF-titled windows and restoring the earlier text clipboard. A found selection either
 * shows the bubble or goes straight to the popup and Translate, which cancels any earlier request.
 * Every event that should void pending work increments the shared generation counter, and each
 * async step compares its captured copy before touching the UI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Forms;

namespace LightTranslate
{
    // App 状态机：异步划词 → 气泡/弹窗 → 取消上一任务后请求 → 缓存。
    // 未开启自动翻译时只显示气泡，点击后才发送文字；Esc 永远关闭。
    public class App : ApplicationContext
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder text, int count);
        /// <summary>
        /// Returns true only when the window's process name is one of four fixed names and its
        /// title contains ".pdf" in any letter case. Any failure, such as the process exiting
        /// between calls, yields false, so the clipboard fallback is not attempted.
        /// </summary>
        static bool PdfWindow(IntPtr window)
        {
            try
            {
                // GetWindowText copies at most Capacity - 1 characters, so the ".pdf" test only
                // sees the first 1023 characters of a longer title.
                System.Text.StringBuilder title = new System.Text.StringBuilder(1024);
                GetWindowText(window, title, title.Capacity);
                uint pid;
                GetWindowThreadProcessId(window, out pid);
                string name = Process.GetProcessById((int)pid).ProcessName;
                return (name == "msedge" || name == "chrome" || name == "Acrobat" || name == "AcroRd32")
                    && title.ToString().IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// The sequence number changes on every clipboard write; comparing it before and after
        /// shows whether the synthetic Ctrl+C wrote anything and whether anyone wrote afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetClipboardSequenceNumber();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetClipboardOwner();

        /// <summary>
        /// True only while the gesture that scheduled this read is still current: same generation,
        /// not paused, no dialog open, same foreground window, and left button, Shift, Ctrl and Alt
        /// all up. GetAsyncKeyState returns a short whose sign bit is set while a key is down, so
        /// &gt;= 0 means released; a held modifier would combine with the synthetic Ctrl+C.
        /// </summary>
        bool SamePdfGesture(int version, IntPtr window)
        {
            return pdfGesture && version == generation && !paused && !settingsOpen
                && GetForegroundWindow() == window
                && GetAsyncKeyState((int)Keys.LButton) >= 0
                && GetAsyncKeyState((int)Keys.ShiftKey) >= 0
                && GetAsyncKeyState((int)Keys.ControlKey) >= 0
                && GetAsyncKeyState((int)Keys.Menu) >= 0;
        }

        // 只在剪贴板仅含文本类格式时继续。
        // 其他任何格式（图片、OLE 等）或读取异常都会放弃取词，避免覆盖原剪贴板。
        static readonly System.Collections.Generic.HashSet<string> TextClipboardFormats =
            new System.Collections.Generic.HashSet<string>(
                new[] { "UnicodeText", "Text", "OEMText", "System.String", "HTML Format", "Rich Text Format", "Locale" },
                StringComparer.Ordinal);
        /// <summary>
        /// Copies each clipboard format into a fresh DataObject and returns false on the first
        /// format outside the set, a string over 1,048,576 characters, a non-string value other
        /// than the Locale stream, or any exception. A null data object returns true with an empty
        /// snapshot, which the restore step turns into Clipboard.Clear.
        /// </summary>
        static bool SnapshotTextClipboard(out DataObject snapshot)
        {
            snapshot = new DataObject();
            try
            {
                IDataObject data = Clipboard.GetDataObject();
                if (data == null) return true;
                foreach (string format in data.GetFormats(false))
                {
                    if (!TextClipboardFormats.Contains(format)) return false;
                    object value = data.GetData(format, false);
                    if (value is string)
                    {
                        if (((string)value).Length > 1024 * 1024) return false;
                        snapshot.SetData(format, false, value);
                    }
                    else if (format == "Locale" && value is System.IO.MemoryStream)
                    {
                        // ToArray returns a new array, so the snapshot owns its Locale bytes
                        // instead of the stream returned by the clipboard read.
                        byte[] bytes = ((System.IO.MemoryStream)value).ToArray();
                        snapshot.SetData(format, false, new System.IO.MemoryStream(bytes));
                    }
                    else return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fallback used only after UI Automation found nothing. It snapshots the clipboard, sends
        /// Ctrl+C, then polls up to ten times at 40 ms (about 400 ms). It accepts text only when
        /// the writer belongs to the source window's process and the sequence number did not move
        /// during the read. Any mismatch, blank text, or text longer than limit returns null.
        /// </summary>
        async Task<Selection> CopyPdfSelection(int version, IntPtr window, int limit)
        {
            if (!SamePdfGesture(version, window) || !PdfWindow(window)) return null;
            uint before = GetClipboardSequenceNumber();
            DataObject snapshot;
            // Reading the sequence number on both sides of the snapshot ensures it reflects one
            // clipboard state; a write in between gives up before any keys are sent.
            if (!SnapshotTextClipboard(out snapshot) || before != GetClipboardSequenceNumber()) return null;
            // changed stays equal to before until a copied text is accepted; the finally block
            // uses that to decide whether to restore.
            uint changed = before;
            string copied = null;
            try
            {
                // Rechecked just before sending keys, because the snapshot may have taken time
                // while the user switched windows or pressed a modifier.
                if (!SamePdfGesture(version, window)) return null;
                SendKeys.SendWait("^c");
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    await Task.Delay(40);
                    if (!SamePdfGesture(version, window)) return null;
                    uint after = GetClipboardSequenceNumber();
                    // No write yet on this attempt; after the tenth wait the loop ends with
                    // changed still equal to before.
                    if (after == before) continue;
                    // 只接受文本写入者与原前台窗口属于同一进程，
                    // 绝不把用户在 Alt-Tab 窗口切换期间复制的新剪贴板当作取词结果。
                    uint owner, expected;
                    GetWindowThreadProcessId(GetClipboardOwner(), out owner);
                    GetWindowThreadProcessId(window, out expected);
                    if (owner != expected) return null;
                    // A failed clipboard read, for example while another process holds the
                    // clipboard open, is swallowed so the next attempt retries the read.
                    try
                    {
                        if (!Clipboard.ContainsText()) return null;
                        copied = Clipboard.GetText();
                        // If the sequence moved during GetText, the text may not belong to the
                        // write whose owner was checked, so the whole copy is abandoned.
                        if (after != GetClipboardSequenceNumber()) return null;
                        changed = after;
                        break;
                    }
                    catch { }
                }
                // Restoration still runs for a rejected result: if the copy was accepted but blank
                // or over limit, changed differs from before and the finally block puts the
                // snapshot back.
                if (changed == before || string.IsNullOrWhiteSpace(copied) || copied.Length > limit) return null;
                // A clipboard copy carries no surrounding text, so Context equals Text and
                // Translate reports that no context is sent.
                return new Selection { Text = copied, Context = copied };
            }
            catch { return null; }
            finally
            {
                // 只恢复快照中的文本格式，且仅在剪贴板仍是本次复制结果时恢复，
                // 避免覆盖用户之后复制的内容。
                if (changed != before && GetClipboardSequenceNumber() == changed)
                {
                    try
                    {
                        // An empty snapshot means the clipboard was empty before, so clearing
                        // returns it to that state. Otherwise SetDataObject with copy set to true
                        // puts back only the saved text formats, which stay after this process
                        // exits.
                        if (snapshot.GetFormats(false).Length == 0) Clipboard.Clear();
                        else Clipboard.SetDataObject(snapshot, true);
                    }
                    catch { }
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool UnregisterHotKey(IntPtr window, int id);
        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is held down.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);

        /// <summary>
        /// Loaded once at construction; the same instance is passed to Settings, AppFilter and
        /// Engine, and saved after exclusion edits.
        /// </summary>
        Config config = Config.Load();
        NotifyIcon tray;
        Popup popup;
        Bubble bubble;
        System.Windows.Forms.Timer timer;
        Hotkeys hotkeys;
        /// <summary>
        /// Process name of the latest source window; it stays empty until a read sees a named
        /// process, and it drives the tray menu's per-app toggle.
        /// </summary>
        string lastApp = "";
        ToolStripMenuItem appToggle;
        /// <summary>
        /// mouseDown and shiftDown keep the previous tick's key state for edge detection. reading
        /// stops ReadSelection runs from overlapping. settingsOpen blocks capture while a modal
        /// dialog is open.
        /// </summary>
        bool mouseDown, shiftDown, paused, reading, settingsOpen;
        /// <summary>
        /// Incremented by anything that voids pending work (Esc, outside click, new release, pause,
        /// dialogs, clipboard hotkey). Async code captures it and stops when it differs.
        /// </summary>
        int generation;
        /// <summary>
        /// Masked TickCount deadline in milliseconds at which Tick starts ReadSelection; 0 means no
        /// read is scheduled.
        /// </summary>
        long due;
        /// <summary>
        /// release positions the bubble and popup. pressPoint measures drag distance. lastRelease,
        /// lastReleaseTime and lastReleaseWindow remember the previous release for double-click
        /// detection.
        /// </summary>
        Point release, pressPoint, lastRelease;
        long lastReleaseTime;
        /// <summary>
        /// Set at each release; the clipboard fallback is only allowed when the release looked like
        /// a drag, Shift extension or double click.
        /// </summary>
        bool pdfGesture;
        IntPtr sourceWindow, lastReleaseWindow;
        Selection selection;
        /// <summary>
        /// request covers sentence translation and wordRequest covers word lookups. They are kept
        /// separate so a word lookup never cancels the translation.
        /// </summary>
        CancellationTokenSource request, wordRequest;

        /// <summary>
        /// A hidden native window that exists only to receive the hotkey. WndProc runs the action
        /// for WM_HOTKEY (0x0312) and passes every message on to default handling.
        /// </summary>
        sealed class Hotkeys : NativeWindow
        {
            Action action;
            public Hotkeys(Action a) { action = a; CreateHandle(new CreateParams { Caption = "" }); }
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x0312) action();
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Wires popup and bubble callbacks, builds the tray menu, registers the hotkey and starts
        /// the polling timer. demo shows the offline sample, and live immediately translates a
        /// built-in sentence. A normal start only schedules an update check 15 seconds later.
        /// </summary>
        public App(bool demo, bool live = false)
        {
            popup = new Popup(delegate { OpenSettings(); });
            popup.TranslateRequested = delegate { Translate(); };
            // Hiding the popup cancels both requests, so neither network call keeps running for a
            // popup nobody can see.
            popup.VisibleChanged += delegate
            {
                if (!popup.Visible)
                {
                    if (request != null) request.Cancel();
                    if (wordRequest != null) wordRequest.Cancel();
                }
            };
            // When AutoTranslate is off, clicking the bubble is the only path that sends captured
            // text.
            bubble = new Bubble(delegate { bubble.Hide(); ShowSelection(); Translate(); });
            popup.TargetSelected = Refine;
            popup.SourceSelected = RefineEnglish;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("联网翻译设置", null, delegate { OpenSettings(); });
            menu.Items.Add("离线示例：Tangential", null, delegate { Demo(); });
            menu.Items.Add("翻译剪贴板（Ctrl+Alt+Y）", null, delegate { FromClipboard(); });
            menu.Items.Add("立即清空缓存", null, delegate { ClearCache(); });
            appToggle = new ToolStripMenuItem("在此应用停用划词");
            appToggle.Click += delegate { ToggleCurrentApp(); };
            menu.Items.Add(appToggle);
            menu.Items.Add("不取词的应用…", null, delegate { EditExcludedApps(); });
            menu.Items.Add("检查更新", null, async delegate { await CheckForUpdate(true); });
            // The toggle label is rebuilt on every opening from lastApp and the current exclusion
            // list; the item stays hidden until an app name is known.
            menu.Opening += delegate
            {
                appToggle.Visible = lastApp.Length > 0;
                appToggle.Text = AppFilter.Contains(config.ExcludedApps, lastApp)
                    ? "在 " + lastApp + " 中恢复划词"
                    : "在 " + lastApp + " 中停用划词";
            };
            ToolStripMenuItem pause = new ToolStripMenuItem("暂停划词") { CheckOnClick = true };
            // Incrementing generation and clearing due makes any scheduled or running read abandon
            // its result.
            pause.CheckedChanged += delegate { paused = pause.Checked; generation++; due = 0; bubble.Hide(); popup.Hide(); };
            menu.Items.Add(pause);
            menu.Items.Add("退出", null, delegate { ExitThread(); });
            tray = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "轻译联网版 · 点击后发送翻译",
                ContextMenuStrip = menu, Visible = true
            };
            tray.DoubleClick += delegate { OpenSettings(); };
            // All balloons share this event, so only the update balloon, recognised by its title,
            // opens the download page.
            tray.BalloonTipClicked += delegate { if (tray.BalloonTipTitle != null && tray.BalloonTipTitle.Contains("有新版本")) UpdateChecker.OpenDownloadPage(); };
            hotkeys = new Hotkeys(FromClipboard);
            // 0x0002, 0x0001 and 0x4000 are MOD_CONTROL, MOD_ALT and MOD_NOREPEAT, so holding the
            // keys fires once. If registration fails, only a hint is shown and the tray item still
            // works.
            if (!RegisterHotKey(hotkeys.Handle, 1, 0x0002 | 0x0001 | 0x4000, (uint)Keys.Y))
                tray.ShowBalloonTip(4000, "轻译", "Ctrl+Alt+Y 已被占用，请用托盘菜单翻译剪贴板。", ToolTipIcon.Info);
            // A release is noticed within about one 70 ms interval; Tick then adds its own 400 ms
            // settle delay.
            timer = new System.Windows.Forms.Timer { Interval = 70 };
            timer.Tick += delegate { Tick(); };
            timer.Start();
            if (demo) Demo();
            else tray.ShowBalloonTip(5000, "轻译联网版 0.7 已启动", "在设置中连接轻译账号，无需 API Key。默认点击“译”才发送文字。", ToolTipIcon.Info);
            if (live)
            {
                // Sets the selection directly, bypassing capture; Context equals Text, so the
                // status reports no context.
                selection = new Selection
                {
                    Text = "Tangential component of the magnetic field intensity vector H is continuous, but the tangential component of magnetic flux density vector B is not continuous across a surface of discontinuity separating two conducting media",
                    Context = "Tangential component of the magnetic field intensity vector H is continuous, but the tangential component of magnetic flux density vector B is not continuous across a surface of discontinuity separating two conducting media",
                };
                release = Cursor.Position;
                ShowSelection();
                Translate();
            }
            if (!demo && !live)
            {
                // The one-shot timer stops and disposes itself on its first tick, before awaiting
                // the check, so it fires only once.
                System.Windows.Forms.Timer later = new System.Windows.Forms.Timer { Interval = 15000 };
                later.Tick += async delegate { later.Stop(); later.Dispose(); await CheckForUpdate(false); };
                later.Start();
            }
        }

        /// <summary>
        /// Automatic checks honour config.CheckUpdates and stay silent unless a newer release is
        /// returned. Manual checks always run and also report "up to date" and failures.
        /// </summary>
        async Task CheckForUpdate(bool manual)
        {
            if (!manual && !config.CheckUpdates) return;
            try
            {
                UpdateChecker.Release release = await UpdateChecker.Check("online", CancellationToken.None);
                if (release != null)
                {
                    // ShowBalloonTip does not set BalloonTipTitle, which the click handler reads.
                    tray.BalloonTipTitle = "轻译联网版有新版本 " + release.Display;
                    tray.ShowBalloonTip(10000, tray.BalloonTipTitle,
                        (release.Notes.Length > 0 ? release.Notes + "\n" : "") + "点击此提示打开官网下载页。",
                        ToolTipIcon.Info);
                }
                else if (manual)
                    tray.ShowBalloonTip(3000, "轻译联网版", "当前已是最新版本 0.7。", ToolTipIcon.Info);
            }
            catch
            {
                if (manual) tray.ShowBalloonTip(3000, "轻译联网版", "暂时无法检查更新，请稍后重试或直接访问官网。", ToolTipIcon.Info);
            }
        }

        void ToggleCurrentApp()
        {
            if (lastApp.Length == 0) return;
            // Toggle's return value says whether the app is now excluded. A failed save is
            // ignored, and the balloon still reports the new state.
            bool excluded = AppFilter.Toggle(config.ExcludedApps, lastApp);
            try { config.Save(); } catch { }
            tray.ShowBalloonTip(3000, "轻译联网版",
                excluded ? "已在 " + lastApp + " 中停用划词；手动复制后仍可按 Ctrl+Alt+Y 翻译。"
                         : "已在 " + lastApp + " 中恢复划词。", ToolTipIcon.Info);
        }

        /// <summary>
        /// Sets settingsOpen and increments generation before the modal editor, so polling cannot
        /// start reads while it is open. It saves only when Edit reports a change, shows save
        /// errors, and always clears the flag in finally.
        /// </summary>
        void EditExcludedApps()
        {
            if (settingsOpen) return;
            settingsOpen = true;
            generation++;
            due = 0;
            bubble.Hide();
            popup.Hide();
            try
            {
                if (AppFilter.Edit(null, config.ExcludedApps, lastApp)) config.Save();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "设置未保存");
            }
            finally
            {
                settingsOpen = false;
            }
        }

        /// <summary>
        /// Cancels both requests, empties the translation cache, drops the selection and resets the
        /// popup, so no earlier text stays reachable.
        /// </summary>
        void ClearCache()
        {
            generation++;
            due = 0;
            if (request != null) request.Cancel();
            if (wordRequest != null) wordRequest.Cancel();
            CloudTransport.Cache.Clear();
            selection = null;
            bubble.Hide();
            popup.Reset("");
            popup.Hide();
            tray.ShowBalloonTip(2500, "轻译联网版", "本次学习的缓存已清空。", ToolTipIcon.Info);
        }

        /// <summary>
        /// The settingsOpen guard stops re-entry from the menu, tray double click or popup button
        /// while the modal dialog is open; both requests are cancelled first.
        /// </summary>
        void OpenSettings()
        {
            if (settingsOpen) return;
            settingsOpen = true;
            generation++;
            due = 0;
            if (request != null) request.Cancel();
            if (wordRequest != null) wordRequest.Cancel();
            bubble.Hide();
            popup.Hide();
            try
            {
                using (Settings s = new Settings(config)) { s.ShowDialog(); }
            }
            finally
            {
                settingsOpen = false;
            }
        }

        /// <summary>
        /// True when the window belongs to this process. Tick uses it so releases inside the popup,
        /// bubble or dialogs never start a capture.
        /// </summary>
        static bool Own(IntPtr window)
        {
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            return (int)pid == Process.GetCurrentProcess().Id;
        }

        void Tick()
        {
            bool pressed = (GetAsyncKeyState((int)Keys.LButton) & 0x8000) != 0;
            bool shift = (GetAsyncKeyState((int)Keys.ShiftKey) & 0x8000) != 0;
            Point cursor = Cursor.Position;
            // The press position is recorded only on the press edge; Tick compares it with the
            // release position to measure drag distance.
            if (pressed && !mouseDown) pressPoint = cursor;
            // The Esc check runs on every tick, regardless of pause or settings state.
            if ((GetAsyncKeyState((int)Keys.Escape) & 0x8000) != 0)
            {
                // 设计准则：Esc 必须永远可关气泡。
                popup.Hide();
                bubble.Hide();
                generation++;
                due = 0;
            }
            // 单击/右击弹窗之外时弹窗和气泡一起退场：
            // 气泡是一次选择的快捷操作提示，不应在空白桌面上常驻遮挡。
            if (pressed && !mouseDown && !popup.Bounds.Contains(cursor) && !bubble.Bounds.Contains(cursor))
            {
                // This runs only on the first tick of a press, so pressing inside the popup and
                // dragging outside does not close it.
                popup.Hide();
                bubble.Hide();
                generation++;
                due = 0;
            }
            // 选择完成：松开鼠标左键，或松开 Shift（键盘扩选）。
            if ((mouseDown && !pressed || shiftDown && !shift) && !paused && !settingsOpen && !Own(GetForegroundWindow()))
            {
                // Reached when the left button or Shift goes from down to up, unless paused, a
                // dialog is open, or the foreground window is this process's.
                sourceWindow = GetForegroundWindow();
                // Masking with int.MaxValue keeps the tick count non-negative, so due > 0 can
                // double as the "scheduled" flag.
                long time = Environment.TickCount & int.MaxValue;
                // 松开 Shift 完成扩选或拖选时视为可复制的手势；
                // 原地单击只有在同一位置快速双击时才算。
                pdfGesture = !((!shiftDown || shift) && Math.Abs(cursor.X - pressPoint.X) + Math.Abs(cursor.Y - pressPoint.Y) < 4)
                    || (sourceWindow == lastReleaseWindow && time - lastReleaseTime < 500
                        && Math.Abs(cursor.X - lastRelease.X) + Math.Abs(cursor.Y - lastRelease.Y) < 8);
                lastRelease = cursor;
                lastReleaseTime = time;
                lastReleaseWindow = sourceWindow;
                release = cursor;
                // Each new release replaces the deadline, so rapid successive releases keep
                // pushing the read back by another 400 ms.
                due = Environment.TickCount & int.MaxValue;
                due += 400;
                generation++;
            }
            mouseDown = pressed;
            shiftDown = shift;
            // While a read is running, due stays set; the stale run sees the changed generation
            // and exits, and a later tick starts the new read.
            if (due > 0 && (Environment.TickCount & int.MaxValue) >= due && !reading)
            {
                due = 0;
                ReadSelection();
            }
        }

        /// <summary>
        /// async void started from the timer; nothing awaits it, so every exception is swallowed
        /// and reading is always cleared in finally.
        /// </summary>
        async void ReadSelection()
        {
            reading = true;
            try
            {
                // Captured once because later releases overwrite generation, release and
                // sourceWindow while this read awaits.
                int version = generation;
                Point point = release;
                IntPtr window = sourceWindow;
                string name = AppFilter.ProcessName(window);
                if (name.Length > 0) lastApp = name;
                // lastApp is updated before the exclusion check, so the tray menu can offer to
                // restore an excluded app; excluded apps get no automation or clipboard access.
                if (AppFilter.Contains(config.ExcludedApps, name)) return;
                // Chromium/Electron 可在松开鼠标后异步写入选区；UIA 有限重试。
                Selection found = null;
                // Up to three attempts 180 ms apart, about 360 ms of waiting. Each attempt first
                // stops if the gesture is stale or the left button is down again for a new drag.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0) await Task.Delay(180);
                    if (version != generation || paused || settingsOpen
                        || GetForegroundWindow() != window
                        || (GetAsyncKeyState((int)Keys.LButton) & 0x8000) != 0) return;
                    // Capture runs on a thread-pool thread so slow automation calls do not block
                    // the UI thread and its polling timer.
                    Selection value = await Task.Run(delegate { return Capture(point, window); });
                    if (value != null) { found = value; break; }
                }
                // The clipboard fallback uses the same 1000-character limit as Capture.
                if (found == null) found = await CopyPdfSelection(version, window, 1000);
                // 捕获完成后再次验证同一次鼠标手势和前台窗口，避免慢读取
                // 把选词气泡贴到用户已经移走的鼠标位置。
                if (found == null || version != generation || paused || settingsOpen
                    || GetForegroundWindow() != window || (GetAsyncKeyState((int)Keys.LButton) & 0x8000) != 0) return;
                // Privacy mode replaces the wider context with the selected text, so only the
                // selection is sent.
                if (config.PrivacyMode) found.Context = found.Text;
                selection = found;
                // Places the bubble down-right of the release, clamped so its right and bottom
                // edges stay inside the working area of that screen. With a right edge of 1920 and
                // width 60, a release at x 1900 gives min(1900 + Ui.S(8), 1860) = 1860.
                bubble.Location = new Point(
                    Math.Min(point.X + Ui.S(8), Screen.FromPoint(point).WorkingArea.Right - bubble.Width),
                    Math.Min(point.Y + Ui.S(14), Screen.FromPoint(point).WorkingArea.Bottom - bubble.Height));
                // With AutoTranslate on, the text is sent at once; otherwise only the bubble
                // appears and nothing leaves the machine until it is clicked.
                if (config.AutoTranslate) { ShowSelection(); Translate(); }
                else bubble.Show();
            }
            catch { }
            finally { reading = false; }
        }

        /// <summary>
        /// A failed or blank selection read, or text longer than limit, yields null. Capture reads
        /// up to limit + 1 characters, so a 1001-character result means the selection was too long
        /// and is rejected instead of cut.
        /// </summary>
        public static Selection ReadRange(Func<string> selected, Func<string> context, int limit)
        {
            string text;
            try { text = selected(); } catch { return null; }
            if (string.IsNullOrWhiteSpace(text) || text.Length > limit) return null;
            string ctx = text;
            try
            {
                // 取不到上下文时退回所选文字本身。
                string wider = context();
                if (!string.IsNullOrWhiteSpace(wider)) ctx = wider;
            }
            catch { }
            return new Selection { Text = text, Context = ctx };
        }

        /// <summary>
        /// Starts from the element under the point and from the focused element, then climbs
        /// parents up to 16 levels, first in the control view and then in the raw view, looking for
        /// a TextPattern with a non-empty selection. Climbing stops at password elements or
        /// elements of another process, so only the source window's process is read.
        /// </summary>
        public static Selection Capture(Point point, IntPtr window)
        {
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            // A process id of 0 means the window handle no longer maps to a process.
            if (pid == 0) return null;
            var roots = new System.Collections.Generic.List<AutomationElement>();
            try { roots.Add(AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y))); }
            catch { }
            try { roots.Add(AutomationElement.FocusedElement); }
            catch { }
            foreach (AutomationElement root in roots)
            foreach (TreeWalker walker in new[] { TreeWalker.ControlViewWalker, TreeWalker.RawViewWalker })
            {
                var cursor = root;
                for (int level = 0; level < 16 && cursor != null; level++)
                {
                    // break ends only this walker's climb; the next walker or root is still tried.
                    try { if (cursor.Current.IsPassword || cursor.Current.ProcessId != (int)pid) break; }
                    catch { break; }
                    try
                    {
                        object pattern;
                        if (cursor.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
                        {
                            foreach (var range in ((TextPattern)pattern).GetSelection())
                            {
                                Selection found = ReadRange(
                                    () => range.GetText(1001),
                                    delegate { var wide = range.Clone(); wide.MoveEndpointByUnit(TextPatternRangeEndpoint.Start,
                                        TextUnit.Character, -800); wide.MoveEndpointByUnit(TextPatternRangeEndpoint.End,
                                        TextUnit.Character, 800); return wide.GetText(1600); }, 1000);
                                if (found != null) return found;
                            }
                        }
                    }
                    catch { }
                    // GetParent returns null at the tree root, which ends the loop.
                    try { cursor = walker.GetParent(cursor); } catch { break; }
                }
            }
            return null;
        }

        void ShowSelection()
        {
            if (selection == null) return;
            // The translation direction is chosen from whether the selected text is Chinese; Reset
            // clears the previous result before placing the popup at the release point.
            popup.SetDirection(Lang.IsChinese(selection.Text));
            popup.Reset(selection.Text);
            popup.Place(release);
            popup.Show();
        }

        void Refine(string chinese, int start, int length)
        {
            Track(RefineCore(chinese, start, length));
        }

        void RefineEnglish(int start, int length)
        {
            Track(RefineEnglishCore(start, length));
        }

        /// <summary>
        /// Lookups is incremented for the lifetime of the lookup and decremented in finally, so it
        /// returns to its earlier value even when the lookup throws.
        /// </summary>
        async void Track(Task lookup)
        {
            popup.Lookups++;
            try { await lookup; }
            catch { }
            finally { popup.Lookups--; }
        }

        /// <summary>
        /// Debounced by 400 ms, and each new selection cancels the previous delay. Afterwards it
        /// continues only if the popup still shows the same texts and the same selected word, and
        /// tries the already-known alignments before any network call. A result is applied only
        /// while this is still the newest word request.
        /// </summary>
        async Task RefineCore(string chinese, int start, int length)
        {
            if (wordRequest != null) wordRequest.Cancel();
            wordRequest = new CancellationTokenSource();
            CancellationTokenSource current = wordRequest;
            string source = popup.Source.Text, translation = popup.Target.Text;
            popup.Status.Text = "正在确认“" + chinese + "”对应的" + (popup.SourceIsChinese ? "中文" : "英文") + "…";
            try
            {
                await Task.Delay(400, current.Token);
                if (!popup.Visible || popup.Source.Text != source ||
                    popup.Target.Text != translation || popup.Target.SelectedText != chinese) return;
                if (popup.TryKnownTarget(chinese)) return;
                Span exact = await Engine.MatchChinese(config, source, translation,
                    start, length, current.Token, selection == null ? "" : selection.Context);
                if (current == wordRequest && popup.Visible && popup.Source.Text == source && popup.Target.Text == translation)
                {
                    if (exact != null) popup.Exact(exact);
                    else popup.Status.Text = "暂时无法确定对应词语，请多选一两个字重试。";
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (current == wordRequest) popup.Status.Text = "词语查询暂时失败，请重新选择。";
            }
        }

        /// <summary>
        /// Follows the same debounce-and-recheck pattern as RefineCore, keyed on the exact Source
        /// selection start and length instead of the selected text.
        /// </summary>
        async Task RefineEnglishCore(int start, int length)
        {
            if (wordRequest != null) wordRequest.Cancel();
            wordRequest = new CancellationTokenSource();
            CancellationTokenSource current = wordRequest;
            string source = popup.Source.Text;
            string translation = popup.Target.Text;
            string word = source.Substring(start, length);
            popup.Status.Text = "正在定位“" + word + "”对应的" + (popup.SourceIsChinese ? "英文" : "中文") + "…";
            try
            {
                await Task.Delay(400, current.Token);
                if (!popup.Visible || popup.Source.Text != source || popup.Target.Text != translation ||
                    popup.Source.SelectionStart != start || popup.Source.SelectionLength != length) return;
                if (popup.TryKnownSource(start, length)) return;
                Span exact = await Engine.MatchEnglish(config, source, translation, start, length, current.Token,
                    selection == null ? "" : selection.Context);
                // 连续部分选择会异步调用 Cancel；旧请求返回时绝不能再写新选词的状态。
                if (current == wordRequest && !current.IsCancellationRequested && popup.Visible && popup.Source.Text == source &&
                    popup.Target.Text == translation && popup.Source.SelectionStart == start && popup.Source.SelectionLength == length)
                {
                    if (exact != null) popup.Exact(exact);
                    else popup.Status.Text = "没有确定的独立对应，可选中完整短语重试。";
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (current == wordRequest) popup.Status.Text = "定位暂时失败，请重新选择。";
            }
        }

        async void Translate()
        {
            if (selection == null) return;
            if (request != null) request.Cancel();
            request = new CancellationTokenSource();
            CancellationTokenSource current = request;
            popup.Run.Enabled = false;
            // Zero when Context equals Text, as for clipboard, privacy or live input; otherwise
            // the status shows the length of CloudTransport.Context(Context), not of the raw
            // Context.
            int contextChars = selection.Context == selection.Text ? 0 : CloudTransport.Context(selection.Context).Length;
            popup.Status.Text = "正在联网翻译…（发送原文 " + selection.Text.Length + " 字" +
                (contextChars > 0 ? "及上下文 " + contextChars + " 字）" : "，不含上下文）");
            try
            {
                // 译文先行刷新；词语对应随后追加。
                Answer result = await Engine.Translate(config, selection, current.Token, delegate(Answer a)
                {
                    // The partial callback may arrive after a newer Translate has started; this
                    // check stops an older translation overwriting the newer popup.
                    if (current == request && !current.IsCancellationRequested)
                    {
                        popup.Render(a);
                        popup.Run.Enabled = false;
                        popup.Status.Text = "译文已完成，正在生成中英词语对应…";
                    }
                });
                if (current != request || current.IsCancellationRequested) return;
                popup.Render(result);
            }
            catch (OperationCanceledException)
            {
                // Only the current request re-enables Run; a superseded request stays silent
                // because its successor owns the popup.
                if (current == request) { popup.Status.Text = "已取消或请求超时，可重试。"; popup.Run.Enabled = true; }
            }
            catch (Exception exception)
            {
                if (current == request && !current.IsCancellationRequested)
                {
                    // Network failures get a fixed hint; any other exception shows its own
                    // message.
                    popup.Status.Text = exception is HttpRequestException ? "无法连接翻译服务，请检查网络和服务设置。" : exception.Message;
                    popup.Run.Enabled = true;
                }
            }
        }

        void FromClipboard()
        {
            // 用户主动复制后的剪贴板是可靠入口；没有文本时明确提示。
            generation++;
            due = 0;
            bubble.Hide();
            try
            {
                if (!Clipboard.ContainsText())
                {
                    MessageBox.Show("请先选中文字并按 Ctrl+C，再按 Ctrl+Alt+Y。");
                    return;
                }
                string text = Clipboard.GetText();
                // Uses the same 1000-character limit as captured selections.
                if (string.IsNullOrWhiteSpace(text) || text.Length > 1000)
                {
                    MessageBox.Show("请复制 1–1,000 个字符。建议复制完整句子以保留上下文。");
                    return;
                }
                selection = new Selection { Text = text, Context = text };
                release = Cursor.Position;
                ShowSelection(); Translate();
            }
            catch { MessageBox.Show("剪贴板暂时无法读取，请重试。"); }
        }

        /// <summary>
        /// Renders a fixed answer with no network call, after cancelling the sentence request so a
        /// late result cannot overwrite the sample.
        /// </summary>
        void Demo()
        {
            generation++;
            due = 0;
            if (request != null) request.Cancel();
            bubble.Hide();
            selection = new Selection { Text = "Tangential component of the magnetic field intensity vector H is continuous.", Context = "" };
            release = Cursor.Position;
            ShowSelection();
            popup.Render(new Answer
            {
                translation = "磁场强度矢量 H 的切向分量是连续的。",
                alignments = new System.Collections.Generic.List<Pair>
                {
                    new Pair { source = "Tangential", target = "切向" },
                    new Pair { source = "component", target = "分量" },
                    new Pair { source = "magnetic field intensity", target = "磁场强度" },
                    new Pair { source = "vector", target = "矢量" },
                    new Pair { source = "H", target = "H" },
                    new Pair { source = "is continuous", target = "是连续的" }
                },
                note = "离线演示（预置译文）：选中“切向”查看 Tangential。"
            });
        }

        /// <summary>
        /// Stops the timer first so no new read starts, then clears the cache and cancels both
        /// requests. It unregisters the hotkey before destroying its window, and hides the tray
        /// icon before disposing it.
        /// </summary>
        protected override void ExitThreadCore()
        {
            timer.Stop();
            CloudTransport.Cache.Clear();
            if (request != null) request.Cancel();
            if (wordRequest != null) wordRequest.Cancel();
            UnregisterHotKey(hotkeys.Handle, 1);
            // Mono's X11 driver takes every window it destroys for a control's and throws here.
            try { hotkeys.DestroyHandle(); } catch (InvalidCastException) { }
            tray.Visible = false; tray.Dispose(); bubble.Dispose(); popup.Dispose();
            base.ExitThreadCore();
        }
    }
}
