/*
 * Lists running programs grouped by executable, with each group's share of physical RAM, and lets
 * the user close, uninstall or locate the selected one. Fill takes the meter's latest Stats for
 * the total line and rebuilds the list from Groups, which joins ProcRam's per-process figures to
 * Process data. Each row keeps its AppGroup in Tag, and the buttons made by Act read it back from
 * there. CloseApp asks windows to close before it offers to end the processes. Uninstall either
 * removes a Store package through PowerShell or runs the registry's UninstallString. The ProcRam
 * lives as long as the form and is disposed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpeedMeter {
    // Which apps use RAM, one line per program, largest first; a selected one can be closed or uninstalled.
    internal class AppsForm : Form {
        /// <summary>
        /// Read for the language and, in Fill, for the latest Stats.
        /// </summary>
        private readonly MeterForm m;
        /// <summary>
        /// Read again by Groups on every Fill, and disposed in OnFormClosed.
        /// </summary>
        private readonly ProcRam pr = new ProcRam();
        private readonly ListView list = new ListView();
        private readonly Label total = new Label();
        private readonly CheckBox showbg = new CheckBox();

        public AppsForm(MeterForm meter) {
            // The language is set before the first Tr.T call, so every text below comes in the
            // meter's language.
            m = meter; Tr.Lang = m.S.Lang;
            float k = SettingsForm.Scale();
            // AutoScaleMode.None stops WinForms from scaling a second time on top of k. For
            // example, at k = 1.5 the client area becomes 840 by 720.
            AutoScaleMode = AutoScaleMode.None; Font = SettingsForm.UiFont(m.S.Lang);
            Text = Tr.T("apps_title"); Icon = MeterForm.AppIcon(); StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)(560 * k), (int)(480 * k)); Padding = new Padding((int)(10 * k));

            list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false; list.Dock = DockStyle.Fill;
            list.Columns.Add(Tr.T("col_app"), (int)(320 * k));
            list.Columns.Add(Tr.T("col_pct"), (int)(90 * k), HorizontalAlignment.Right);
            list.Columns.Add(Tr.T("col_count"), (int)(90 * k), HorizontalAlignment.Right);
            FlowLayoutPanel row = new FlowLayoutPanel(); row.Dock = DockStyle.Bottom; row.AutoSize = true;
            // Fill runs after the action, so processes that have ended drop out of the list.
            Act(row, "close_app", true, delegate(AppGroup g) { CloseApp(g, Ask); Fill(); });
            Act(row, "uninstall_app", true, Uninstall);
            // Not guarded, so protected entries can also be shown in Explorer with their file
            // selected.
            Act(row, "openloc", false, delegate(AppGroup g) { Process.Start("explorer.exe", "/select,\"" + g.Path + "\""); });
            // Checking the box rebuilds the list with the protected groups included.
            showbg.Text = Tr.T("showbg"); showbg.AutoSize = true; showbg.CheckedChanged += delegate { Fill(); };
            row.Controls.Add(showbg);
            Label hint = new Label(); hint.Text = Tr.T("apps_hint"); hint.ForeColor = SystemColors.GrayText; hint.Dock = DockStyle.Top; hint.Height = (int)(40 * k);
            total.Dock = DockStyle.Top; total.Height = (int)(24 * k); total.Font = new Font(Font, FontStyle.Bold);
            // Docking goes from the last control added to the first, so the list fills what the others leave.
            Controls.Add(list); Controls.Add(row); Controls.Add(hint); Controls.Add(total);
            // The first list uses the Stats the meter has already taken, so it does not wait for a
            // tick.
            Fill();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) { pr.Dispose(); base.OnFormClosed(e); }

        // A button that acts on the selected app. Close and Uninstall leave protected ones alone.
        void Act(FlowLayoutPanel row, string text, bool guard, Action<AppGroup> act) {
            Button b = new Button(); b.Text = Tr.T(text); b.AutoSize = true;
            b.Click += delegate {
                // With no row selected, a click does nothing.
                if (list.SelectedItems.Count == 0) return;
                AppGroup g = (AppGroup)list.SelectedItems[0].Tag;
                if (guard && g.Protected) { Say(Tr.T("protected")); return; }
                // Any exception from the action is shown as a message and does not escape the
                // click handler.
                try { act(g); } catch (Exception ex) { Say(ex.Message); }
            };
            row.Controls.Add(b);
        }

        /// <summary>
        /// True only for Yes. CloseApp receives it as its question callback.
        /// </summary>
        bool Ask(string text) { return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
        void Say(string text) { MessageBox.Show(this, text, Text); }

        void Fill() {
            Stats s = m.St; CultureInfo ci = CultureInfo.InvariantCulture;
            total.Text = string.Format(Tr.T("total"), s.RamUsedGB.ToString("0.0", ci), s.RamTotalGB.ToString("0.0", ci), Math.Round(s.Ram).ToString(ci));
            // 1073741824 is 2^30, so GB become bytes. With 16 GB total, a group of 858993459 bytes
            // shows 5.0%. A total of zero shows "-" and avoids dividing by zero.
            double all = s.RamTotalGB * 1073741824.0;
            // BeginUpdate and EndUpdate make the list repaint once, not once per added row.
            list.BeginUpdate(); list.Items.Clear();
            foreach (AppGroup g in Groups(pr, showbg.Checked)) {
                ListViewItem it = new ListViewItem(new[] { g.Name, all > 0 ? (g.Ram * 100.0 / all).ToString("0.0", ci) + "%" : "-", g.Pids.Count.ToString(ci) });
                // Protected rows appear only when the box is checked, and they are greyed.
                it.Tag = g; if (g.Protected) it.ForeColor = SystemColors.GrayText;
                list.Items.Add(it);
            }
            list.EndUpdate();
        }

        /// <summary>
        /// One group per executable, largest first. Protected groups (the Windows folder, an unreadable path, Speed Meter
        /// itself) are left out unless all is set.
        /// </summary>
        internal static List<AppGroup> Groups(ProcRam pr, bool all) {
            // May be null, in which case every process falls back to its working set.
            Dictionary<int, long> ram = pr.Read();
            // The trailing separator keeps an empty Windows path from matching everything.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant() + "\\";
            int me = Process.GetCurrentProcess().Id;
            var map = new Dictionary<string, AppGroup>();
            foreach (Process p in Process.GetProcesses()) {
                string path = null;
                // MainModule throws for processes this one cannot open. The path then stays null,
                // the key falls back to the process name, and the group is protected.
                try { path = p.MainModule.FileName; } catch { }
                // Lowercasing merges paths that differ only in case into one group.
                string key = (path ?? p.ProcessName).ToLowerInvariant();
                AppGroup g;
                if (!map.TryGetValue(key, out g)) {
                    // The first process seen for a key sets the group's Path and Name. With a null
                    // path, GetVersionInfo throws and the name stays the process name.
                    g = new AppGroup(); g.Key = key; g.Path = path; g.Name = p.ProcessName; g.Protected = path == null || key.StartsWith(win);
                    try { string d = FileVersionInfo.GetVersionInfo(path).FileDescription; if (!string.IsNullOrEmpty(d)) g.Name = d; } catch { }
                    map[key] = g;
                }
                g.Pids.Add(p.Id);
                // The group holding this process is protected whatever its path is.
                if (p.Id == me) g.Protected = true;
                long r;
                // A process that exits mid-scan can throw on WorkingSet64, and it then adds
                // nothing.
                if (ram != null && ram.TryGetValue(p.Id, out r)) g.Ram += r; else try { g.Ram += p.WorkingSet64; } catch { }
                // One process with a main window is enough to mark the group. CloseApp uses this
                // mark to decide whether to wait.
                try { if (p.MainWindowHandle != IntPtr.Zero) g.HasWindow = true; } catch { }
            }
            var groups = new List<AppGroup>();
            foreach (AppGroup g in map.Values) if (all || !g.Protected) groups.Add(g);
            // b is compared to a, so the order is descending. A 1.2 GB group comes before a 300 MB
            // one.
            groups.Sort(delegate(AppGroup a, AppGroup b) { return b.Ram.CompareTo(a.Ram); });
            return groups;
        }

        /// <summary>
        /// Asks the app to close its windows, so it can ask to save first; only what still runs after a few seconds is
        /// ended, once the user agrees.
        /// </summary>
        internal static void CloseApp(AppGroup g, Func<string, bool> ask) {
            if (!ask(string.Format(Tr.T("q_close"), g.Name))) return;
            var procs = new List<Process>();
            // Processes that have ended since the list was filled throw here and are skipped.
            foreach (int id in g.Pids) try { Process p = Process.GetProcessById(id); p.CloseMainWindow(); procs.Add(p); } catch { }
            // All processes share one deadline, so together they wait at most 5 seconds, not 5
            // each. If the first takes 3 s, the second gets at most 2 s. Without a window the
            // deadline is now, and WaitForExit(0) only checks.
            DateTime until = DateTime.Now.AddSeconds(g.HasWindow ? 5 : 0);
            var left = new List<Process>();
            // Once the deadline has passed, the remaining time is negative and is clamped to 0.
            foreach (Process p in procs) if (!p.WaitForExit(Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds))) left.Add(p);
            // Nothing is forced when everything has exited or the user says no.
            if (left.Count == 0 || !ask(string.Format(Tr.T("q_force"), g.Name))) return;
            // One that ended by itself while the question was open is no failure.
            foreach (Process p in left)
                try { p.Kill(); p.WaitForExit(3000); }
                catch { if (!p.HasExited) { MessageBox.Show(string.Format(Tr.T("close_fail"), g.Name), Program.AppName); return; } }
        }

        void Uninstall(AppGroup g) {
            // The key is lowercased, so this lowercase marker matches whatever case the path has.
            int store = g.Key.IndexOf("\\windowsapps\\");
            // The index passed on points just past the marker, where the package folder name
            // begins.
            if (store >= 0) { UninstallStoreApp(g, store + "\\windowsapps\\".Length); return; }
            string cmd = FindUninstaller(g.Key);
            if (cmd == null) {
                Say(string.Format(Tr.T("no_uninstaller"), g.Name));
                // Opens the Windows apps settings page instead. If that fails, the failure is
                // ignored.
                try { Process.Start("ms-settings:appsfeatures"); } catch { }
                return;
            }
            if (!Ask(string.Format(Tr.T("q_uninstall"), g.Name))) return;
            // The command is the uninstaller's path, quoted or ending in .exe, then its arguments.
            string file = cmd, args = "";
            int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) : cmd.ToLowerInvariant().IndexOf(".exe") + 4;
            // With no ".exe", IndexOf gives -1 and end is 3, so the whole command is started as
            // the file with no arguments.
            if (end > 3) { file = cmd.Substring(0, end).Trim('"'); args = cmd.Substring(end).TrimStart('"', ' '); }
            Process.Start(file, args);
        }

        // The package is the one installed in the folder right under WindowsApps.
        void UninstallStoreApp(AppGroup g, int start) {
            if (!Ask(string.Format(Tr.T("q_uninstall_store"), g.Name))) return;
            foreach (int id in g.Pids) try { Process.GetProcessById(id).Kill(); } catch { }
            // g.Path keeps its case, but ToLowerInvariant keeps the length, so the index found in
            // the key still fits. C:\Program Files\WindowsApps\Pkg_1.0__x\app.exe gives C:\Program
            // Files\WindowsApps\Pkg_1.0__x.
            int slash = g.Path.IndexOf('\\', start);
            string folder = slash < 0 ? g.Path : g.Path.Substring(0, slash);
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"Get-AppxPackage | Where-Object { $_.InstallLocation -eq '"
                + folder + "' } | Remove-AppxPackage\"");
            // Redirecting requires UseShellExecute to be false. The error text is read back as the
            // failure message.
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardError = true;
            try {
                using (Process p = Process.Start(psi)) {
                    // Reading stderr to its end before WaitForExit keeps PowerShell from blocking
                    // on a full pipe.
                    string err = p.StandardError.ReadToEnd().Trim(); p.WaitForExit();
                    // A nonzero exit code or any error text counts as a failure.
                    if (p.ExitCode != 0 || err != "") throw new Exception(err);
                }
                Say(string.Format(Tr.T("uninstall_done"), g.Name));
            } catch (Exception ex) { Say(string.Format(Tr.T("uninstall_fail"), g.Name, ex.Message)); }
            // Runs after success and after failure alike, so the list shows what is still running.
            Fill();
        }

        // The Uninstall entry whose InstallLocation holds the file, or whose DisplayIcon is the file.
        static string FindUninstaller(string file) {
            // Three places are searched: native HKLM, the 32-bit view under WOW6432Node, then the
            // current user. The first match wins.
            RegistryKey[] roots = { Registry.LocalMachine, Registry.LocalMachine, Registry.CurrentUser };
            string[] paths = { Uninstaller.Key, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", Uninstaller.Key };
            // An exception anywhere under one root ends the search of that root only. The next
            // root is still searched.
            for (int i = 0; i < roots.Length; i++)
                try {
                    using (RegistryKey k = roots[i].OpenSubKey(paths[i])) {
                        if (k == null) continue;
                        foreach (string name in k.GetSubKeyNames())
                            using (RegistryKey e = k.OpenSubKey(name)) {
                                string cmd = e.GetValue("UninstallString") as string;
                                // Quotes, a trailing separator and case are removed so the
                                // location compares against the lowercase key.
                                string loc = (e.GetValue("InstallLocation") as string ?? "").Trim('"', ' ').TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
                                // DisplayIcon may be quoted and carry an icon index: "C:\App\app.exe",0
                                string icon = (e.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim('"', ' ').ToLowerInvariant();
                                // The added separator stops C:\app from matching C:\app2\x.exe.
                                // Entries without an UninstallString are skipped.
                                if (!string.IsNullOrEmpty(cmd) && ((loc != "" && file.StartsWith(loc + Path.DirectorySeparatorChar)) || icon == file)) return cmd;
                            }
                    }
                } catch { }
            return null;
        }
    }
}
