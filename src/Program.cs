/*
 * Sets DPI awareness and visual styles, then hands a leading /uninstall argument to
 * Uninstaller.Run before any instance check. Only the process that created the named mutex goes on
 * to run MeterForm; any other launch sets the named show-settings event and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace SpeedMeter
{
    static class Program
    {
        public const string AppName = "Speed Meter";
        public const string Version = "1.1.0";
        public const string Author = "Alex Rowan";
        public const string Website = "rowanstudio.example";

        // One copy only. A second launch just tells the first one to show its
        // settings window instead of stacking another meter on the taskbar.
        public const string MutexName = "SpeedMeter_SingleInstance_7F3A";
        public const string ShowEventName = "SpeedMeter_ShowSettings_7F3A";

        [STAThread]
        static void Main(string[] args)
        {
            try { Native.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only args[0] is checked, after trimming and lowercasing, so at most one start-up
            // flag takes effect.
            if (args.Length > 0 && args[0].Trim().ToLowerInvariant() == "/uninstall")
            {
                Uninstaller.Run();
                return;
            }

            bool created;
            // The mutex stays owned until Application.Run returns and the using block disposes it.
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                if (!created)
                {
                    try
                    {
                        // If the event can't be opened, the error is ignored and this copy still
                        // exits without a window.
                        using (var ev = EventWaitHandle.OpenExisting(ShowEventName))
                            ev.Set();
                    }
                    catch { }
                    return;
                }
                bool openSettings = args.Length > 0
                                    && args[0].Trim().ToLowerInvariant() == "/settings";
                // These static flags are set before the form is constructed, so they are already
                // in place when it starts.
                MeterForm.OpenAppsOnStart = args.Length > 0
                                            && args[0].Trim().ToLowerInvariant() == "/apps";
                MeterForm.CheckUpdateOnStart = args.Length > 0
                                            && args[0].Trim().ToLowerInvariant() == "/checkupdate";
                Application.Run(new MeterForm(openSettings));
            }
        }
    }
}
