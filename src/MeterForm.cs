/*
 * Shows network speeds and CPU, RAM and GPU load in a borderless topmost window, with a second
 * window behind it carrying the translucent background colour. A one-second timer drives Tick.
 * Tick samples HwMonitor into St, adds the bytes to today's usage in Settings, follows full-screen
 * state and the cross-process show event, then calls Redraw. Redraw builds and measures text
 * columns, resizes the window and invalidates it so OnPaint draws them. Moves, resizes and
 * visibility changes go through Sync to keep the back window aligned. The settings and apps
 * windows exist one at a time and are cleared when they close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace SpeedMeter {
    // The meter: a small borderless window that repaints its readings once a second. Its text sizes the window.
    internal class MeterForm : Form {
        /// <summary>
        /// Read once, in OnLoad.
        /// </summary>
        public static bool OpenAppsOnStart, CheckUpdateOnStart;
        public readonly Settings S;
        /// <summary>
        /// Replaced on every tick. The apps window reads it for its total line.
        /// </summary>
        public Stats St;

        // Clear glass: pixels of this colour are not drawn. Near black, so the edges of the text blend into the halo.
        private static readonly Color Glass = Color.FromArgb(1, 1, 1);
        private readonly bool openSettings;
        private readonly HwMonitor hw = new HwMonitor();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// A named auto-reset event shared across processes. Each WaitOne(0) in Tick takes one
        /// signal.
        /// </summary>
        private readonly EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem miShow, miSettings, miApps, miLock, miExit;
        /// <summary>
        /// Opacity would fade the text too, so the background colour is a window of its own. It owns the meter,
        /// which keeps the meter above it.
        /// </summary>
        private readonly Form back = new Form();
        private SettingsForm settings;
        private AppsForm apps;
        /// <summary>
        /// Replaced, and the old one disposed, on every ApplySettings.
        /// </summary>
        private Font font;
        /// <summary>
        /// One column of text each: the speeds, then CPU, RAM and GPU. Colours and left edges go with the column of the same index.
        /// </summary>
        private readonly List<string[]> cols = new List<string[]>();
        private readonly List<Color> colors = new List<Color>();
        /// <summary>
        /// Filled by Redraw's measuring pass and read by OnPaint, index for index with cols.
        /// </summary>
        private readonly List<float> lefts = new List<float>();
        /// <summary>
        /// grip is the cursor's offset from the top-left corner at the press. hiddenFs records that
        /// Tick itself hid the meter, so only that hide is undone.
        /// </summary>
        private Point grip; private bool dragging, hiddenFs; private int ticks;

        public MeterForm(bool openSettings) {
            this.openSettings = openSettings;
            // The language is set before UpdateMenuTexts, which ApplySettings calls at the end of
            // the constructor.
            S = Settings.Load(); Tr.Lang = S.Lang;
            Text = Program.AppName; Icon = AppIcon();
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            // With TransparencyKey set to the background colour, everything but the text is
            // see-through.
            DoubleBuffered = true; BackColor = Glass; TransparencyKey = Glass;
            back.FormBorderStyle = FormBorderStyle.None; back.ShowInTaskbar = false; back.TopMost = true; back.StartPosition = FormStartPosition.Manual;
            Owner = back;

            miShow = new ToolStripMenuItem("", null, delegate { Show(); Activate(); });
            miSettings = new ToolStripMenuItem("", null, delegate { OpenSettings(); });
            miApps = new ToolStripMenuItem("", null, delegate { ShowApps(); });
            miLock = new ToolStripMenuItem("", null, delegate {
                // The menu check mark and any open settings window are updated to the new lock
                // state.
                S.Locked = !S.Locked; S.Save(); UpdateMenuTexts();
                if (settings != null) settings.RefreshFromSettings();
            });
            miExit = new ToolStripMenuItem("", null, delegate { Close(); });
            menu.Items.AddRange(new ToolStripItem[] { miShow, miSettings, miApps, miLock, new ToolStripSeparator(), miExit });
            // Show meter is for the tray icon only, which opens the menu with no source control.
            menu.Opening += delegate { miShow.Visible = menu.SourceControl == null; };
            tray.Icon = AppIcon(); tray.Text = Program.AppName; tray.ContextMenuStrip = menu; tray.Visible = true;

            // Both windows carry the menu and the drag handlers, so a press on either one starts
            // the same drag of the meter.
            foreach (Control c in new Control[] { this, back }) {
                c.ContextMenuStrip = menu;
                c.MouseDown += Press; c.MouseMove += Drag; c.MouseUp += Release;
            }
            // Any move, resize or show/hide carries over to the back window.
            LocationChanged += delegate { Sync(); }; SizeChanged += delegate { Sync(); }; VisibleChanged += delegate { Sync(); };
            // The timer starts in OnLoad, after any startup windows have opened.
            timer.Interval = 1000; timer.Tick += delegate { Tick(); };
            // A first reading now, so neither the meter nor a window opened at start shows zeros.
            St = hw.Sample(); ApplySettings();
        }

        public static Icon AppIcon() { return SystemIcons.Application; }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (openSettings || S.FirstRun) {
                // The flag is cleared and saved first, so the first-run settings window opens on
                // one launch only.
                if (S.FirstRun) { S.FirstRun = false; S.Save(); }
                OpenSettings();
            }
            if (OpenAppsOnStart) ShowApps();
            // A manual check at start reports even "no update". The automatic check stays silent
            // unless it finds one.
            if (CheckUpdateOnStart) CheckForUpdates(true); else if (S.AutoUpdate) CheckForUpdates(false);
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Settings are saved before the monitor is disposed. The tray icon is hidden before
            // disposal so it does not linger.
            timer.Stop(); S.Save(); hw.Dispose(); tray.Visible = false; tray.Dispose(); showEvent.Close();
            // back owns the meter, so it is disposed only after the meter has closed.
            base.OnFormClosed(e); back.Dispose();
        }

        internal void Tick() {
            St = hw.Sample();
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // When the day changes, both counters restart from zero before this second's bytes are
            // added.
            if (S.UsageDate != today) { S.UsageDate = today; S.UsageDown = 0; S.UsageUp = 0; }
            S.UsageDown += St.DownBytes; S.UsageUp += St.UpBytes;
            // Saved once a minute as well as on exit, so a crash loses little of today's use.
            if (++ticks % 60 == 0) S.Save();
            // Another launch asks for the settings window through this event.
            if (showEvent.WaitOne(0)) OpenSettings();
            int state;
            // The meter counts as busy only when the option is on, the call returns 0 and the
            // state is 2, 3 or 4.
            bool busy = S.HideFullscreen && Native.SHQueryUserNotificationState(out state) == 0 && state >= 2 && state <= 4;
            // hiddenFs ensures a meter hidden any other way is not shown again here.
            if (busy && Visible) { hiddenFs = true; Hide(); }
            else if (!busy && hiddenFs) { hiddenFs = false; Show(); }
            if (settings != null) settings.UpdateLive();
            Redraw();
        }

        public void ApplySettings() {
            Tr.Lang = S.Lang; UpdateMenuTexts();
            if (font != null) font.Dispose();
            font = new Font("Segoe UI", S.FontSize, S.Bold ? FontStyle.Bold : FontStyle.Regular);
            // The opacity percent becomes a fraction, so 60 gives 0.6.
            back.BackColor = S.BackColor; back.Opacity = S.BgOpacity / 100.0;
            // Redraw resizes the meter to the new font. Sync hides the back window when the
            // opacity is 0.
            Redraw(); Sync();
        }

        public void UpdateMenuTexts() {
            miShow.Text = Tr.T("showmeter"); miSettings.Text = Tr.T("settings"); miApps.Text = Tr.T("apps_menu");
            miLock.Text = Tr.T("lock"); miLock.Checked = S.Locked; miExit.Text = Tr.T("exit");
        }

        void Redraw() {
            cols.Clear(); colors.Clear();
            Color fore = S.TextAuto ? (Theme.TaskbarIsLight() ? Color.Black : Color.White) : S.TextColor;
            string down = "↓ " + Fmt.Speed(St.Down, S.Bits), up = "↑ " + Fmt.Speed(St.Up, S.Bits);
            // In one row, each speed gets its own one-line column. Otherwise both speeds stack in
            // one two-line column.
            if (S.OneRow) { if (S.ShowDown) Column(fore, down); if (S.ShowUp) Column(fore, up); }
            else if (S.ShowDown && S.ShowUp) Column(fore, down, up);
            else if (S.ShowDown || S.ShowUp) Column(fore, S.ShowDown ? down : up);
            if (S.ShowCpu) LoadColumn(fore, Tr.T("cpu"), St.Cpu);
            if (S.ShowRam) LoadColumn(fore, Tr.T("ram"), St.Ram);
            // A negative Gpu value leaves the GPU column out.
            if (S.ShowGpu && St.Gpu >= 0) LoadColumn(fore, Tr.T("gpu"), St.Gpu);

            // Columns stand half a line apart.
            float x = 2; int h = 0, line = font.Height;
            lefts.Clear();
            using (Graphics g = CreateGraphics())
                foreach (string[] col in cols) {
                    float cw = 0; foreach (string t in col) cw = Math.Max(cw, g.MeasureString(t, font).Width);
                    // line / 2 is integer division, so a 21 px line gives a 10 px gap. With a 20
                    // px line and widths 60 and 50, lefts are 2 and 72, and x ends at 132.
                    lefts.Add(x); x += cw + line / 2; h = Math.Max(h, col.Length * line);
                }
            // The last gap is taken back and 2 px added, so the example is 124 wide. At least 8 px
            // wide and one line high even with no columns.
            Size size = new Size(Math.Max(8, (int)Math.Ceiling(x - line / 2 + 2)), Math.Max(h, line) + 2);
            // Place runs only when the size changes, because the default corner position depends
            // on the size.
            if (ClientSize != size) { ClientSize = size; Place(); }
            Invalidate();
        }

        void Column(Color color, params string[] lines) { cols.Add(lines); colors.Add(color); }

        // With Colorful, a load of 90% or more turns red.
        void LoadColumn(Color fore, string name, double pct) {
            Color c = S.Colorful && pct >= 90 ? Color.Red : fore;
            if (S.OneRow) Column(c, name + " " + Fmt.Pct(pct)); else Column(c, name, Fmt.Pct(pct));
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            int line = font.Height;
            for (int i = 0; i < cols.Count; i++) {
                float x = lefts[i], y = (ClientSize.Height - cols[i].Length * line) / 2f;
                using (Brush b = new SolidBrush(colors[i]))
                    foreach (string t in cols[i]) {
                        // Eight black copies, each offset by one pixel, form the outline before
                        // the coloured text goes on top.
                        if (S.Outline)
                            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                                if (dx != 0 || dy != 0) g.DrawString(t, font, Brushes.Black, x + dx, y + dy);
                        g.DrawString(t, font, b, x, y);
                        y += line;
                    }
            }
        }

        // At S.X, S.Y, or at the bottom right of the primary screen while they are unset.
        void Place() {
            // int.MinValue marks an unset position. ResetPosition writes it back.
            if (S.X != int.MinValue && S.Y != int.MinValue) { Location = new Point(S.X, S.Y); return; }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // 8 px in from the working area's corner, so the meter stays clear of the taskbar.
            Location = new Point(wa.Right - Width - 8, wa.Bottom - Height - 8);
        }

        public void ResetPosition() { S.X = int.MinValue; S.Y = int.MinValue; S.Save(); Place(); }

        void Sync() { back.Bounds = Bounds; back.Visible = Visible && S.BgOpacity > 0; }

        void Press(object sender, MouseEventArgs e) {
            // Right clicks and a locked meter do not start a drag.
            if (e.Button != MouseButtons.Left || S.Locked) return;
            dragging = true; grip = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
        }

        void Drag(object sender, MouseEventArgs e) { if (dragging) Location = new Point(Cursor.Position.X - grip.X, Cursor.Position.Y - grip.Y); }

        void Release(object sender, MouseEventArgs e) {
            if (!dragging) return;
            // The position is saved once, when the drag ends, not on every move.
            dragging = false; S.X = Left; S.Y = Top; S.Save();
        }

        void OpenSettings() {
            if (settings != null) { settings.Activate(); return; }
            settings = new SettingsForm(this); settings.FormClosed += delegate { settings = null; }; settings.Show();
        }

        /// <summary>
        /// Close raises FormClosed, which clears settings, so OpenSettings builds a fresh window.
        /// </summary>
        public void ReopenSettings() { if (settings != null) settings.Close(); OpenSettings(); }

        public void ShowApps() {
            if (apps != null) { apps.Activate(); return; }
            apps = new AppsForm(this); apps.FormClosed += delegate { apps = null; }; apps.Show();
        }

        public void CheckForUpdates(bool manual) { Updater.Check(this, manual); }
    }
}
