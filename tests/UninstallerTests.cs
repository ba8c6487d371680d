/*
 * Creates everything an install leaves behind and then checks that Uninstaller.Remove clears it:
 * the startup entry, settings.ini in both places, and the uninstall key under both CurrentUser and
 * LocalMachine. Writing under LocalMachine needs a run with administrator rights.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SpeedMeter.Tests
{
    public class UninstallerTests
    {
        [Fact]
        public void RemoveLeavesNoStartupEntrySettingsOrUninstallEntry()
        {
            Autostart.Set(true);
            string local = Path.Combine(Settings.ExeDir, "settings.ini");
            File.WriteAllText(local, "Lang=en");
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.AppDataFile));
            File.WriteAllText(Settings.AppDataFile, "Lang=en");
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey k = root.CreateSubKey(Uninstaller.Entry)) k.SetValue("DisplayName", Program.AppName);
            // This confirms the setup took effect, so the false result after Remove means
            // something.
            Assert.True(Autostart.IsSet());

            Uninstaller.Remove();

            Assert.False(Autostart.IsSet());
            // Reads the Run key directly rather than relying only on Autostart.IsSet.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue(Program.AppName));
            Assert.False(File.Exists(local));
            Assert.False(File.Exists(Settings.AppDataFile));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstaller.Entry));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstaller.Entry));
        }
    }
}
