using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpeedMeter {
    // What the update file says. It holds one Name=value a line, as settings.ini does; Notes may repeat.
    internal class UpdateInfo { public string Version = "", Url = "", Sha256 = "", Page = "", Notes = ""; }

    // The update check, and the dialog that offers a newer version.
    internal class Updater : Form {
        private readonly MeterForm m;
        private readonly UpdateInfo u;
        private readonly Label status = new Label();
        private readonly Button now = new Button();

        /// <summary>
        /// The file is read on a thread of its own so the meter keeps ticking; the answer comes back on the meter's thread.
        /// </summary>
        public static void Check(MeterForm m, bool manual) {
            string address = m.S.UpdateUrl != "" ? m.S.UpdateUrl : "https://" + Program.Website + "/update.txt";
            Thread t = new Thread(delegate() {
                UpdateInfo u = null; string err = null;
                try { u = Fetch(address); } catch (Exception ex) { err = ex.Message; }
                m.BeginInvoke(new Action(delegate() {
                    if (u == null) { if (manual) MessageBox.Show(string.Format(Tr.T("upd_fail"), err), Program.AppName); }
                    else if (Offered(u, m.S, manual)) new Updater(m, u).Show();
                    else if (manual) MessageBox.Show(string.Format(Tr.T("upd_latest"), Program.Version), Program.AppName);
                }));
            });
            t.IsBackground = true; t.Start();
        }

        internal static UpdateInfo Fetch(string address) {
            string text;
            using (WebClient wc = new WebClient()) { wc.Encoding = Encoding.UTF8; text = wc.DownloadString(address); }
            UpdateInfo u = new UpdateInfo();
            foreach (string line in text.Split('\n')) {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                if (key == "Version") u.Version = val;
                else if (key == "Url") u.Url = val;
                else if (key == "Sha256") u.Sha256 = val;
                else if (key == "Page") u.Page = val;
                else if (key == "Notes") u.Notes += "• " + val + Environment.NewLine;
            }
            new Version(u.Version);     // a file without a readable version is a failed check
            return u;
        }

        // A skipped version is still offered when the user asks.
        internal static bool Offered(UpdateInfo u, Settings s, bool manual) {
            return new Version(u.Version) > new Version(Program.Version) && (manual || u.Version != s.SkipVersion);
        }

        /// <summary>
        /// Downloads the setup to file. A file whose SHA-256 is not the one the update file gives is deleted, and false
        /// comes back.
        /// </summary>
        internal static bool Download(UpdateInfo u, string file, Action<int> progress) {
            using (WebClient wc = new WebClient())
            using (Stream src = wc.OpenRead(u.Url))
            using (FileStream dst = File.Create(file)) {
                long length, done = 0; int n;
                long.TryParse(wc.ResponseHeaders[HttpResponseHeader.ContentLength], out length);
                byte[] buf = new byte[65536];
                while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); done += n; if (length > 0) progress((int)(done * 100 / length)); }
            }
            string hash;
            using (SHA256 sha = SHA256.Create()) using (FileStream f = File.OpenRead(file)) hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
            if (string.Equals(hash, u.Sha256, StringComparison.OrdinalIgnoreCase)) return true;
            File.Delete(file);
            return false;
        }

        // The setup writes the Uninstall entry and /uninstall removes it, so a copy without one is portable.
        static bool Installed() {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                try { using (RegistryKey k = root.OpenSubKey(Uninstaller.Entry)) if (k != null) return true; } catch { }
            return false;
        }

        Updater(MeterForm meter, UpdateInfo info) {
            m = meter; u = info; Tr.Lang = m.S.Lang;
            float k = SettingsForm.Scale();
            AutoScaleMode = AutoScaleMode.None; Font = SettingsForm.UiFont(m.S.Lang);
            Text = Tr.T("upd_title"); Icon = MeterForm.AppIcon(); StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size((int)(460 * k), (int)(300 * k)); Padding = new Padding((int)(12 * k));

            Label head = new Label(); head.Dock = DockStyle.Top; head.Height = (int)(28 * k); head.Font = new Font(Font, FontStyle.Bold);
            head.Text = string.Format(Tr.T("upd_text"), u.Version, Program.Version);
            Label whatsnew = new Label(); whatsnew.Dock = DockStyle.Top; whatsnew.Height = (int)(22 * k); whatsnew.Text = Tr.T("upd_whatsnew");
            TextBox notes = new TextBox(); notes.Multiline = true; notes.ReadOnly = true; notes.ScrollBars = ScrollBars.Vertical; notes.Dock = DockStyle.Fill;
            notes.Text = u.Notes;
            status.Dock = DockStyle.Bottom; status.Height = (int)(24 * k);
            FlowLayoutPanel row = new FlowLayoutPanel(); row.Dock = DockStyle.Bottom; row.AutoSize = true;
            now.Text = Tr.T("upd_now"); now.AutoSize = true; now.Click += delegate { UpdateNow(); };
            row.Controls.Add(now);
            Button later = new Button(); later.Text = Tr.T("upd_later"); later.AutoSize = true; later.Click += delegate { Close(); };
            row.Controls.Add(later); CancelButton = later;
            Button skip = new Button(); skip.Text = Tr.T("upd_skip"); skip.AutoSize = true;
            skip.Click += delegate { m.S.SkipVersion = u.Version; m.S.Save(); Close(); };
            row.Controls.Add(skip);
            Button page = new Button(); page.Text = Tr.T("upd_page"); page.AutoSize = true; page.Click += delegate { OpenPage(); };
            row.Controls.Add(page);
            // Docking goes from the last control added to the first, so the notes fill what the others leave.
            Controls.Add(notes); Controls.Add(status); Controls.Add(row); Controls.Add(whatsnew); Controls.Add(head);
            ActiveControl = now;
        }

        // Errors from opening the browser are ignored, as the credit link does.
        void OpenPage() { try { Process.Start(u.Page); } catch { } }

        void UpdateNow() {
            if (!Installed()) { MessageBox.Show(this, Tr.T("upd_portable"), Text); OpenPage(); return; }
            now.Enabled = false;
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(u.Url).LocalPath));
            Thread t = new Thread(delegate() {
                bool ok = false; string err = null;
                try {
                    ok = Download(u, file, delegate(int pct) {
                        BeginInvoke(new Action(delegate() { status.Text = string.Format(Tr.T("upd_downloading"), pct); }));
                    });
                } catch (Exception ex) { err = ex.Message; }
                BeginInvoke(new Action(delegate() { Downloaded(file, ok, err); }));
            });
            t.IsBackground = true; t.Start();
        }

        void Downloaded(string file, bool ok, string err) {
            status.Text = "";
            if (err != null) { MessageBox.Show(this, string.Format(Tr.T("upd_fail"), err), Text); now.Enabled = true; return; }
            if (!ok) { MessageBox.Show(this, Tr.T("upd_badfile"), Text); Close(); return; }
            try { Process.Start(file); } catch (Exception ex) { MessageBox.Show(this, string.Format(Tr.T("upd_fail"), ex.Message), Text); now.Enabled = true; return; }
            // The setup replaces the running copy and starts it again.
            MessageBox.Show(this, Tr.T("upd_installing"), Text);
            Application.Exit();
        }
    }
}
