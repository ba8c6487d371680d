/*
 * Builds the settings window entirely in code. The constructor fills two columns through the
 * helpers `Header`, `Value`, `Row` and `Check`, each of which creates controls and records them as
 * one row of the current `Column` via `Add`. `Place` then positions each column, and the hint,
 * close button and credit are laid out beneath both columns, which fixes the client size. Edits
 * write straight into the meter's shared `Settings`, and most then reach `Changed`, which saves
 * and asks the meter to reapply. The `loading` flag mutes handlers while values are set in code.
 * `UpdateLive` refreshes the live readouts from the meter's stats, and `RefreshFromSettings`
 * resyncs the lock box.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace SpeedMeter {
    // Two columns side by side (Live/Show and Look/Behavior); close button stays at the bottom-right.
    internal class SettingsForm : Form {
        /// <summary>
        /// Rows and Gaps are parallel lists. Gaps[i] is the unscaled space placed before row i, and
        /// it is multiplied by k in Place.
        /// </summary>
        private class Column { public List<Control[]> Rows = new List<Control[]>(); public List<int> Gaps = new List<int>(); }
        private readonly MeterForm m;
        private readonly Settings S;
        /// <summary>
        /// Handlers return early while this is true, so values set in code neither save nor apply.
        /// It is cleared at the end of the constructor.
        /// </summary>
        private bool loading = true;

        private Label vDown, vUp, vCpu, vRam, vGpu, vToday;
        private CheckBox cLock;
        private float k = 1f;   // DPI scale
        /// <summary>
        /// `cur` is the column that Add appends to; it switches from left to right halfway through
        /// the constructor.
        /// </summary>
        private Column left = new Column(), right = new Column(), cur;

        public SettingsForm(MeterForm meter) {
            // Tr.Lang must be set before any Tr.T call so every caption comes out in the saved
            // language.
            m = meter; S = meter.S; Tr.Lang = S.Lang;
            k = Scale();

            SuspendLayout();
            // Automatic scaling is off because every size here is multiplied by k by hand.
            AutoScaleMode = AutoScaleMode.None; Font = UiFont(S.Lang);
            Text = Tr.T("title"); Icon = MeterForm.AppIcon();
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = SystemColors.Window;
            cur = left;

            Header(Tr.T("live"), true);
            vDown = Value("↓ " + Tr.T("download"), Color.FromArgb(19, 128, 58));
            vUp = Value("↑ " + Tr.T("upload"), Color.FromArgb(194, 94, 0));
            vCpu = Value(Tr.T("cpu"), SystemColors.ControlText); vRam = Value(Tr.T("ram"), SystemColors.ControlText); vGpu = Value(Tr.T("gpu"), SystemColors.ControlText);
            vToday = Value(Tr.T("today"), SystemColors.ControlText);
            Button apps = new Button(); apps.Text = Tr.T("apps_btn"); apps.AutoSize = true;
            apps.Click += delegate { m.ShowApps(); };
            Add(6, apps);

            Header(Tr.T("show"), false);
            Check("↓ " + Tr.T("download"), S.ShowDown, v => S.ShowDown = v);
            Check("↑ " + Tr.T("upload"), S.ShowUp, v => S.ShowUp = v);
            Check(Tr.T("cpu"), S.ShowCpu, v => S.ShowCpu = v);
            Check(Tr.T("ram"), S.ShowRam, v => S.ShowRam = v);
            Check(Tr.T("gpu"), S.ShowGpu, v => S.ShowGpu = v);

            cur = right;
            Header(Tr.T("look"), true);
            // Minimum and Maximum are set before Value, and the stored size is clamped to 7..20,
            // because NumericUpDown throws if Value falls outside its range.
            NumericUpDown size = new NumericUpDown(); size.Minimum = 7; size.Maximum = 20; size.Value = Math.Max(7, Math.Min(20, S.FontSize));
            size.Width = (int)(60 * k);
            size.ValueChanged += delegate { S.FontSize = (int)size.Value; Changed(); };
            Row(Tr.T("fontsize"), size);
            Check(Tr.T("bold"), S.Bold, v => S.Bold = v);
            Check(Tr.T("outline"), S.Outline, v => S.Outline = v);
            CheckBox auto = new CheckBox(); auto.Text = Tr.T("auto"); auto.AutoSize = true; auto.Checked = S.TextAuto;
            // Picking a text colour turns Auto off. `loading` is raised around the checkbox change
            // so its handler does not save, since ColorButton calls Changed itself afterwards.
            Button clrFg = ColorButton(S.TextColor, c => { S.TextColor = c; S.TextAuto = false; loading = true; auto.Checked = false; loading = false; });
            auto.CheckedChanged += delegate { if (loading) return; S.TextAuto = auto.Checked; Changed(); };
            Row(Tr.T("textcolor"), auto, clrFg);
            // A new background colour would not show at 0% opacity, so picking one raises the
            // opacity to 60%, through the slider so that it and its label show it.
            TrackBar bar = new TrackBar();
            // The bar already exists so the lambda can capture it. Setting bar.Value fires its
            // ValueChanged handler, which stores the opacity and applies it.
            Row(Tr.T("bgcolor"), ColorButton(S.BackColor, c => { S.BackColor = c; if (S.BgOpacity == 0) bar.Value = 60; }));
            bar.Minimum = 0; bar.Maximum = 100; bar.TickStyle = TickStyle.None; bar.AutoSize = false;
            // With AutoSize off, the scaled size is kept. The ValueChanged handler is attached
            // after Value is set, so the initial value does not fire it.
            bar.Size = new Size((int)(130 * k), (int)(28 * k)); bar.Value = S.BgOpacity; bar.SmallChange = 5; bar.LargeChange = 10;
            Label opv = new Label(); opv.AutoSize = true; opv.Text = S.BgOpacity + "%";
            bar.ValueChanged += delegate { S.BgOpacity = bar.Value; opv.Text = bar.Value + "%"; Changed(); };
            Row(Tr.T("opacity"), bar, opv);
            // Index 0 means two rows and index 1 means one row, the same mapping as the units box
            // below.
            Row(Tr.T("layout"), Combo(new[] { Tr.T("tworows"), Tr.T("onerow") }, S.OneRow ? 1 : 0, i => S.OneRow = i == 1));
            Row(Tr.T("units"), Combo(new[] { "KB/s, MB/s", "Kbps, Mbps" }, S.Bits ? 1 : 0, i => S.Bits = i == 1));
            Check(Tr.T("colorful"), S.Colorful, v => S.Colorful = v);

            Header(Tr.T("behavior"), false);
            // Besides storing the flag, the meter's menu captions are refreshed;
            // RefreshFromSettings pushes changes made elsewhere back into this box.
            cLock = Check(Tr.T("lock"), S.Locked, v => { S.Locked = v; m.UpdateMenuTexts(); });
            // This box reflects Autostart directly rather than a Settings field, so it passes no
            // setter and never goes through Changed.
            CheckBox start = Check(Tr.T("startup"), Autostart.IsSet(), null);
            start.CheckedChanged += delegate { if (!loading) Autostart.Set(start.Checked); };
            Check(Tr.T("hidefs"), S.HideFullscreen, v => S.HideFullscreen = v);
            Check(Tr.T("autoupd"), S.AutoUpdate, v => S.AutoUpdate = v);
            ComboBox lang = Combo(new[] { "English", "বাংলা (Bangla)" }, S.Lang == "bn" ? 1 : 0, null);
            lang.SelectedIndexChanged += delegate {
                if (loading) return;
                S.Lang = lang.SelectedIndex == 1 ? "bn" : "en";
                // The settings window is rebuilt in the new language. The reopen is posted with
                // BeginInvoke so it runs after this event handler has returned.
                S.Save(); m.ApplySettings(); BeginInvoke(new Action(delegate(){ m.ReopenSettings(); }));
            };
            Row(Tr.T("lang"), lang);
            Button reset = new Button(); reset.Text = Tr.T("reset"); reset.AutoSize = true;
            reset.Click += delegate { m.ResetPosition(); };
            Button chk = new Button(); chk.Text = Tr.T("checknow"); chk.AutoSize = true;
            chk.Click += delegate { m.CheckForUpdates(true); };
            Add(6, reset, chk);

            // both columns side by side
            int pad = (int)(16 * k);
            // With k = 1 and a left column 300 wide, the right column starts at x = 16 + 300 + 32
            // = 348.
            Size leftS = Place(left, pad, pad);
            Size rightS = Place(right, pad + leftS.Width + (int)(32*k), pad);
            int rightEdge = pad + leftS.Width + (int)(32*k) + rightS.Width;
            // Top of the footer: below the taller column, plus 16 scaled pixels.
            int bottom = pad + Math.Max(leftS.Height, rightS.Height) + (int)(16*k);

            Button close = new Button(); close.Text = Tr.T("close"); close.AutoSize = true; close.MinimumSize = new Size((int)(90*k), 0);
            close.Click += delegate { Close(); };
            Controls.Add(close);
            // Makes Escape close the window.
            CancelButton = close;
            // Pref also assigns the preferred size to the auto-sized button, so its width is known
            // before positioning.
            Size pClose = Pref(close);

            Label hint = new Label(); hint.Text = Tr.T("hint"); hint.AutoSize = true; hint.ForeColor = SystemColors.GrayText;
            // Limits the hint's width so it wraps before reaching the close button, with a
            // 20-pixel gap. A height of 0 means no height limit.
            hint.MaximumSize = new Size(rightEdge - pad - pClose.Width - (int)(20*k), 0);
            Controls.Add(hint);
            Size pHint = Pref(hint);
            hint.Location = new Point(pad, bottom);
            // Right-aligns the button. If the hint wraps taller than the button, the button drops
            // to line up with the hint's bottom.
            close.Location = new Point(rightEdge - pClose.Width, bottom + Math.Max(0, pHint.Height - pClose.Height));

            // The link area covers only the trailing domain: it starts at the full text length
            // minus the domain length.
            LinkLabel credit = new LinkLabel(); credit.Text = Tr.T("credit") + "\n" + Program.AppName + " " + Program.Version + "  ·  meter-author.example"; credit.LinkArea = new LinkArea(credit.Text.Length - "meter-author.example".Length, "meter-author.example".Length);
            credit.AutoSize = true; credit.ForeColor = SystemColors.GrayText;
            credit.LinkClicked += delegate { try { System.Diagnostics.Process.Start("https://meter-author.example"); } catch { } };
            Controls.Add(credit);
            // The credit sits under whichever is taller, the hint or the button, plus 8 scaled
            // pixels.
            int cy = bottom + Math.Max(pHint.Height, pClose.Height) + (int)(8 * k);
            credit.Location = new Point(pad, cy);
            Size pCr = Pref(credit);
            // Width is the wider of the two columns or the credit line; height runs to the
            // credit's bottom plus padding.
            ClientSize = new Size(Math.Max(rightEdge + pad, pad * 2 + pCr.Width), cy + pCr.Height + pad);
            ResumeLayout(false);
            // `loading` is cleared only now that every control holds its initial value; UpdateLive
            // then replaces the "-" placeholders.
            loading = false; UpdateLive();
        }

        /// <summary>
        /// The DPI scale; 1 when the DPI query throws. The other windows built in code share it and the font.
        /// </summary>
        internal static float Scale() { try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { return g.DpiX / 96f; } } catch { return 1f; } }
        /// <summary>
        /// Bangla text gets Nirmala UI at 9.5 pt; any other language gets Segoe UI at 9 pt.
        /// </summary>
        internal static Font UiFont(string lang) { return lang == "bn" ? new Font("Nirmala UI", 9.5f) : new Font("Segoe UI", 9f); }

        /// <summary>
        /// For auto-sized controls, this computes the preferred size and applies it at once, so
        /// positions can be worked out before the form is shown. Fixed-size controls report their
        /// set Size.
        /// </summary>
        static Size Pref(Control c) { Size p = c.AutoSize ? c.GetPreferredSize(Size.Empty) : c.Size; if (c.AutoSize) c.Size = p; return p; }

        // Align multi-button rows under a shared label column, stack rows with breathing room.
        Size Place(Column col, int x0, int y0) {
            // Widest label among multi-control rows, so all value controls in a column start at
            // the same x. Single-control rows such as headers and checkboxes are ignored.
            int lw = 0;
            foreach (var r in col.Rows) if (r.Length > 1) lw = Math.Max(lw, Pref(r[0]).Width);
            int gap = (int)(14 * k), inner = (int)(8 * k), rowGap = (int)(4 * k), y = y0;
            int right = 0;
            for (int ri = 0; ri < col.Rows.Count; ri++) {
                var r = col.Rows[ri]; y += (int)(col.Gaps[ri] * k);
                // Row height is the tallest control, and each control is centred in it. For
                // example, h = 28 and a 15-high label gives an offset of 13 / 2 = 6.
                int h = 0; foreach (Control c in r) h = Math.Max(h, Pref(c).Height);
                if (r.Length == 1) { Size pc = Pref(r[0]); r[0].Location = new Point(x0, y + (h - pc.Height) / 2); right = Math.Max(right, pc.Width); }
                else {
                    Size pl = Pref(r[0]); r[0].Location = new Point(x0, y + (h - pl.Height) / 2);
                    int x = x0 + lw + gap;
                    for (int j = 1; j < r.Length; j++) { Size pj = Pref(r[j]); r[j].Location = new Point(x, y + (h - pj.Height) / 2); x += pj.Width + inner; }
                    // Subtracts the trailing inner gap after the last control to get the row's
                    // true width.
                    right = Math.Max(right, x - inner - x0);
                }
                y += h + rowGap;
            }
            // The height includes the final rowGap, which becomes spacing above the footer.
            return new Size(right, y - y0);
        }

        /// <summary>
        /// Controls join the form now but get no location until Place runs.
        /// </summary>
        void Add(int gapBefore, params Control[] row) { foreach (Control c in row) Controls.Add(c); cur.Rows.Add(row); cur.Gaps.Add(gapBefore); }

        /// <summary>
        /// Guards the Checked change so syncing from outside does not save again.
        /// </summary>
        internal void RefreshFromSettings() { loading = true; cLock.Checked = S.Locked; loading = false; }

        void Changed() { if (loading) return; S.Save(); m.ApplySettings(); }

        void Header(string text, bool first) {
            Label l = new Label(); l.Text = text; l.AutoSize = true;
            l.Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold);
            l.ForeColor = Color.FromArgb(11, 79, 168);
            // The first header of a column gets no gap above it; later headers get 14.
            Add(first ? 0 : 14, l);
        }

        Label Value(string name, Color color) {
            Label n = new Label(); n.Text = name; n.AutoSize = true;
            Label v = new Label(); v.Text = "-"; v.AutoSize = true; v.Font = new Font(Font, FontStyle.Bold); v.ForeColor = color;
            // Reserves width, because layout runs once with "-" and later, longer readings must
            // still fit the column.
            v.MinimumSize = new Size((int)(170 * k), 0);
            Add(2, n, v);
            return v;
        }

        void Row(string name, params Control[] controls) {
            Label l = new Label(); l.Text = name; l.AutoSize = true;
            // Prepends the caption label so r[0] is always the label that Place aligns in the
            // label column.
            Control[] a = new Control[controls.Length + 1]; a[0] = l; Array.Copy(controls, 0, a, 1, controls.Length);
            Add(2, a);
        }

        CheckBox Check(string text, bool value, Action<bool> set) {
            CheckBox c = new CheckBox(); c.Text = text; c.AutoSize = true; c.Checked = value;
            // A null setter leaves the caller to attach its own handler, as the startup box does.
            if (set != null) c.CheckedChanged += delegate { if (loading) return; set(c.Checked); Changed(); };
            Add(0, c);
            return c;
        }

        ComboBox Combo(string[] options, int index, Action<int> set) {
            ComboBox c = new ComboBox(); c.DropDownStyle = ComboBoxStyle.DropDownList;
            // SelectedIndex is set before the handler is attached, so it fires only on user
            // changes.
            c.Items.AddRange(options); c.SelectedIndex = index; c.Width = (int)(150 * k);
            if (set != null) c.SelectedIndexChanged += delegate { if (loading) return; set(c.SelectedIndex); Changed(); };
            return c;
        }

        Button ColorButton(Color initial, Action<Color> set) {
            Button b = new Button(); b.Size = new Size((int)(56 * k), (int)(24 * k)); b.FlatStyle = FlatStyle.Flat; b.BackColor = initial;
            b.FlatAppearance.BorderColor = Color.Gray;
            b.Click += delegate {
                using (ColorDialog dlg = new ColorDialog()) {
                    dlg.Color = b.BackColor; dlg.FullOpen = true;
                    // Only OK applies the colour: the swatch is updated, the setter runs, then the
                    // change is saved and applied.
                    if (dlg.ShowDialog(this) == DialogResult.OK) { b.BackColor = dlg.Color; set(dlg.Color); Changed(); }
                }
            };
            return b;
        }

        internal void UpdateLive() {
            Stats s = m.St;
            vDown.Text = Fmt.Speed(s.Down, S.Bits); vUp.Text = Fmt.Speed(s.Up, S.Bits);
            vCpu.Text = Fmt.Pct(s.Cpu);
            vRam.Text = Fmt.Pct(s.Ram) + "  (" + s.RamUsedGB.ToString("0.0", CultureInfo.InvariantCulture) + " / " + s.RamTotalGB.ToString("0.0", CultureInfo.InvariantCulture) + " GB)";
            // A negative GPU value is shown as the "na" text instead of a percentage.
            vGpu.Text = s.Gpu < 0 ? Tr.T("na") : Fmt.Pct(s.Gpu);
            // Today's totals come from the counters kept in Settings, not from the meter's stats.
            vToday.Text = "↓ " + Fmt.Bytes(S.UsageDown) + "   ↑ " + Fmt.Bytes(S.UsageUp);
        }
    }
}
