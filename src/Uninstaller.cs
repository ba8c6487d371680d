using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpeedMeter
{
    // /uninstall: takes Speed Meter and all it left behind off this computer.
    static class Uninstaller
    {
        // Windows' list of installed programs; the setup adds the "Speed Meter" entry under it.
        public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string Entry = Key + "\\" + Program.AppName;

        public static void Run()
        {
            Tr.Lang = Settings.Load().Lang;
            if (MessageBox.Show(Tr.T("uninstall_q"), Program.AppName, MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question) != DialogResult.Yes) return;
            Remove();
            MessageBox.Show(Tr.T("self_removed"), Program.AppName);
        }

        internal static void Remove()
        {
            string exe = Application.ExecutablePath;
            // The other meters go first, so none of them writes its settings back afterwards.
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                if (p.Id == me) continue;
                try
                {
                    p.CloseMainWindow();
                    if (!p.WaitForExit(3000)) p.Kill();
                }
                catch { }
            }
            Autostart.Set(false);
            foreach (string file in new[] { Path.Combine(Settings.ExeDir, "settings.ini"), Settings.AppDataFile })
            {
                try { File.Delete(file); } catch { }
            }
            // Directory.Delete refuses a folder that is not empty, which leaves anything else in it alone.
            try { Directory.Delete(Path.GetDirectoryName(Settings.AppDataFile)); } catch { }
            // Removing the HKLM entry needs administrator rights, so it may fail.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try { root.DeleteSubKeyTree(Entry, false); } catch { }
            }
            // A running exe cannot delete itself: a hidden cmd.exe waits for this process to end, then deletes
            // the exe, and its folder if nothing else is in it.
            var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak > nul & del /f /q \"" + exe
                                           + "\" & rmdir \"" + Settings.ExeDir + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            try { Process.Start(psi); } catch { }
        }
    }
}
