/*
 * Keeps user preferences as public fields of Settings, written as key=value lines by reflection
 * and read back the same way, and holds the English/Bangla text table. Load decides which of two
 * settings.ini files to read and remembers it as the write target. Save writes there, and if that
 * write fails it switches to the per-user copy for the rest of the session. Tr.T looks a key up in
 * a table filled once by the static constructor, choosing the column from Tr.Lang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace SpeedMeter
{
    // Holds every saved choice. Saved as a small text file next to the .exe
    // (so the whole thing works from a folder on a USB stick).
    class Settings
    {
        // Where the on-screen tab sits. Int32.MinValue means "not set yet".
        public int X = int.MinValue;
        /// <summary>
        /// X and Y stay at int.MinValue until a position is saved. Load does not range-check them.
        /// </summary>
        public int Y = int.MinValue;

        public bool ShowUp = true;
        public bool ShowDown = true;
        public bool ShowCpu = true;
        public bool ShowRam = true;
        public bool ShowGpu = true;

        public bool HideFullscreen = true;   // game / video / presentation
        public bool Colorful = true;
        public bool Bold = true;
        public bool Outline = true;          // dark halo, so it stays readable
        public bool Locked;                  // locked in place

        /// <summary>
        /// Load resets any size outside 6 - 30 to 9.
        /// </summary>
        public int  FontSize = 9;            // in points
        public bool TextAuto = true;         // let Windows pick the text color
        public Color TextColor = Color.White;
        public Color BackColor = Color.Black;
        /// <summary>
        /// Load resets any value outside 0 - 100 to 0.
        /// </summary>
        public int  BgOpacity;               // 0 = clear glass (default), 100 = solid

        public bool Bits;                    // right values in bits/s
        public bool OneRow;                  // put the two speeds on one line
        /// <summary>
        /// Load turns any value other than bn into en.
        /// </summary>
        public string Lang = "en";           // "en" or "bn"
        public bool FirstRun = true;         // show the welcome text once

        // Updates
        public bool AutoUpdate = true;
        public string SkipVersion = "";
        public string UpdateUrl = "";
        public long UsageDown, UsageUp;      // bytes, today
        public string UsageDate = "";        // yyyy-MM-dd

        // Two copies of the file: one next to the .exe (used by the portable
        // copy on a USB stick) and one under %APPDATA% (used when the tab is
        // installed somewhere Windows protects, like Program Files, where
        // writing to the application folder is not allowed).
        private string path;

        /// <summary>
        /// Folder of the running exe, where the portable settings.ini lives.
        /// </summary>
        internal static string ExeDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>
        /// Per-user fallback file in a Speed Meter folder under the roaming application data
        /// folder. That folder is only created when Save falls back to it.
        /// </summary>
        internal static string AppDataFile
        {
            get
            {
                return Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Speed Meter"), "settings.ini");
            }
        }

        /// <summary>
        /// Reads the file next to the .exe first, then the one under %APPDATA%; the latter also when
        /// the former can't be written. When neither
        /// exists, defaults are returned and the next Save writes next to the .exe.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            string local = Path.Combine(ExeDir, "settings.ini");
            string roaming = AppDataFile;
            string read = File.Exists(local) ? local : (File.Exists(roaming) ? roaming : null);
            // Save moves to %APPDATA% when the file next to the .exe can't be written, so that
            // copy is the one to read from then on.
            if (read == local && File.Exists(roaming))
            {
                // File.OpenWrite opens without truncating, so this probe does not change the file;
                // it only fails when the file or folder can't be written. Example: both files
                // exist and the exe sits under Program Files, so the probe throws and the per-user
                // copy is read.
                try { File.OpenWrite(local).Dispose(); }
                catch { read = roaming; }
            }
            // When only the exe-side file exists, it stays the target even if it is read-only, and
            // Save's fallback handles that on the first write.
            s.path = read != null ? read : local;        // default write target
            // With no file found, defaults are returned without the range checks, which they
            // already pass.
            if (read == null) return s;

            try
            {
                // A failure in ReadAllLines or elsewhere in the loop is caught as a whole, leaving
                // whatever fields were already set.
                foreach (string line in File.ReadAllLines(read))
                {
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips blank lines, the ; header that Save writes, and lines with
                    // nothing before the =.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // Keys must match a public instance field name exactly, case included. Unknown
                    // keys are skipped without error.
                    FieldInfo f = typeof(Settings).GetField(key, BindingFlags.Instance | BindingFlags.Public);
                    if (f == null) continue;
                    // A value that fails to parse leaves that field at its default, and reading
                    // goes on with the next line.
                    try
                    {
                        // Only int, long, bool, string and Color fields are read back; a field of
                        // any other type is written by Save but ignored here. For bools, any text
                        // other than true, in any case, reads as false.
                        if (f.FieldType == typeof(int))
                            f.SetValue(s, int.Parse(val, CultureInfo.InvariantCulture));
                        else if (f.FieldType == typeof(long))
                            f.SetValue(s, long.Parse(val, CultureInfo.InvariantCulture));
                        else if (f.FieldType == typeof(bool))
                            f.SetValue(s, val.ToLowerInvariant() == "true");
                        else if (f.FieldType == typeof(string))
                            f.SetValue(s, val);
                        else if (f.FieldType == typeof(Color))
                            f.SetValue(s, Color.FromArgb(int.Parse(val, NumberStyles.HexNumber)));
                    }
                    catch { }
                }
            }
            catch { }

            // Range checks run after parsing, so a hand-edited or damaged file can't set an
            // unusable font size, opacity or language.
            if (s.FontSize < 6 || s.FontSize > 30) s.FontSize = 9;
            if (s.BgOpacity < 0 || s.BgOpacity > 100) s.BgOpacity = 0;
            if (s.Lang != "bn") s.Lang = "en";
            return s;
        }

        /// <summary>
        /// Writes every public instance field, so a new public field of a supported type is saved
        /// and loaded with no other change.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("; Speed Meter settings");
            foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = f.GetValue(this);
                string text;
                // Colors are written as eight hex digits of the ARGB value, so opaque black
                // becomes FF000000. Load parses that back with HexNumber into the same negative
                // int.
                if (v is Color)
                    text = ((Color)v).ToArgb().ToString("X8");
                else if (v is bool)
                    text = (bool)v ? "true" : "false";
                else
                    text = Convert.ToString(v, CultureInfo.InvariantCulture);
                // Each field becomes one Name=value line. Ints and longs use invariant digits, so
                // Load parses them the same way under any system locale.
                sb.Append(f.Name).Append('=').AppendLine(text);
            }
            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Install folder is not writable (e.g. Program Files): move
                // the file to the per-user area so the choices still stick.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AppDataFile));
                    // path is switched before writing, so this Save and every later one in the
                    // session go straight to the per-user file. Load then prefers that copy
                    // whenever the exe-side file can't be written.
                    path = AppDataFile;
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    // Two languages: English and Bangla. Anything that is not shown straight
    // to the user stays in English on purpose (the file format, the startup
    // entry name, etc.).
    static class Tr
    {
        /// <summary>
        /// Separate from Settings.Lang. T shows Bangla only when this is exactly bn, and English
        /// for anything else.
        /// </summary>
        public static string Lang = "en";    // "en" or "bn"

        /// <summary>
        /// Maps each key to a two-item array: English at index 0, Bangla at index 1.
        /// </summary>
        private static readonly Dictionary<string, string[]> map = new Dictionary<string, string[]>();

        /// <summary>
        /// Assigning through the indexer means a repeated key keeps the last pair instead of
        /// throwing.
        /// </summary>
        private static void A(string k, string en, string bn) { map[k] = new[] { en, bn }; }

        /// <summary>
        /// Runs once before the first use of Tr, so the table is full by the time T is called.
        /// </summary>
        static Tr()
        {
            A("title", "Speed Meter - Settings", "স্পিড মিটার - সেটিংস");

            A("live",   "Live status", "লাইভ অবস্থা");
            A("upload", "Upload", "আপলোড");
            A("download", "Download", "ডাউনলোড");
            A("cpu", "CPU", "CPU");
            A("ram", "RAM", "RAM");
            A("gpu", "GPU", "GPU");
            A("today", "Data used today", "আজকের ডাটা খরচ");

            A("show", "Show on the meter", "মিটারে যা দেখাবে");
            A("look", "Appearance", "দেখতে কেমন হবে");
            A("fontsize", "Text size", "লেখার সাইজ");
            A("bold", "Bold text", "মোটা লেখা");
            A("outline", "Outline (readable on dark and light)", "আউটলাইন (ডার্ক ও লাইট দুই জায়গাতেই দেখা যাবে)");
            A("textcolor", "Text color", "লেখার রং");
            A("auto", "Auto", "অটো");
            A("bgcolor", "Background color", "ব্যাকগ্রাউন্ডের রং");
            A("opacity", "Background opacity", "ব্যাকগ্রাউন্ড কতটা গাঢ়");
            A("layout", "Layout", "সাজানো");
            A("tworows", "Two rows", "দুই লাইনে");
            A("onerow", "One row", "এক লাইনে");
            A("units", "Speed unit", "স্পিডের একক");
            A("colorful", "Colorful (high usage turns red)", "রঙিন (বেশি ব্যবহার হলে লাল হবে)");

            A("behavior", "Behavior", "কাজের ধরন");
            A("lock", "Lock position", "জায়গা লক করো");
            A("startup", "Start with Windows", "Windows চালু হলেই নিজে চালু হবে");
            A("hidefs", "Hide during full-screen games and videos", "ফুল-স্ক্রিন গেম/ভিডিওর সময় লুকাও");
            A("lang", "Language", "ভাষা");
            A("reset", "Reset position", "জায়গা রিসেট করো");
            A("close", "Close", "বন্ধ করো");

            A("settings", "Settings", "সেটিংস");
            A("showmeter", "Show meter", "মিটার দেখাও");
            A("exit", "Exit", "বন্ধ করো (Exit)");
            A("na", "Not available", "পাওয়া যায়নি");
            A("hint", "Tip: drag the meter with the mouse to any place on the taskbar or screen. "
                 + "It stays there, even after restart. Right-click the meter for this menu.",
                      "টিপস: মাউস দিয়ে মিটারটা টেনে টাস্কবার বা স্ক্রিনের যেকোনো জায়গায় রাখুন। "
                 + "ওখানেই থেকে যাবে, কম্পিউটার রিস্টার্ট দিলেও। মেনুর জন্য মিটারে রাইট-ক্লিক করুন।");

            // Updates
            A("autoupd", "Check for updates automatically", "আপডেট নিজে থেকে চেক করো");
            A("checknow", "Check for updates now", "এখনই আপডেট চেক করো");
            A("upd_title", "Update available", "নতুন আপডেট এসেছে");
            // Entries with {0} and {1} carry numbered placeholders, so both languages take the
            // same arguments in the same positions.
            A("upd_text", "A new version is available: {0}  (you have {1})", "নতুন ভার্সন এসেছে: {0}  (আপনার আছে {1})");
            A("upd_whatsnew", "What's new:", "নতুন যা আছে:");
            A("upd_now", "Update now", "এখনই আপডেট করো");
            A("upd_later", "Later", "পরে");
            A("upd_skip", "Skip this version", "এই ভার্সন বাদ দাও");
            A("upd_page", "Open download page", "ডাউনলোড পেজ খোলো");
            A("upd_portable", "This is the portable copy, so it cannot update itself. Download the new version from the website.",
                              "এটা পোর্টেবল কপি, তাই নিজে আপডেট হতে পারে না। ওয়েবসাইট থেকে নতুন ভার্সন ডাউনলোড করুন।");
            A("upd_downloading", "Downloading... {0}%", "ডাউনলোড হচ্ছে... {0}%");
            A("upd_installing", "Installing the update. Speed Meter will restart by itself.",
                                "আপডেট ইনস্টল হচ্ছে। Speed Meter নিজে থেকে আবার চালু হবে।");
            A("upd_badfile", "The downloaded file did not pass the safety check, so it was deleted. Please try again later.",
                             "ডাউনলোড করা ফাইলটা নিরাপত্তা যাচাইয়ে পাস করেনি, তাই মুছে ফেলা হয়েছে। পরে আবার চেষ্টা করুন।");
            A("upd_latest", "You have the latest version ({0}).", "আপনার কাছে সর্বশেষ ভার্সনই আছে ({0})।");
            A("upd_fail", "Could not check for updates. Check the internet connection.\n\n{0}",
                          "আপডেট চেক করা গেল না। ইন্টারনেট কানেকশন দেখুন।\n\n{0}");

            A("credit", "Developed by Alex Rowan (Founder, Rowan Studio)",
                        "তৈরি করেছেন: অ্যালেক্স রোয়ান (প্রতিষ্ঠাতা, রোয়ান স্টুডিও)");

            A("apps_title", "Speed Meter - Apps using RAM", "স্পিড মিটার - কোন অ্যাপ কত RAM নিচ্ছে");
            A("apps_menu", "Apps using RAM...", "কোন অ্যাপ কত RAM নিচ্ছে...");
            A("apps_btn", "See which apps use RAM", "কোন অ্যাপ কত RAM নিচ্ছে দেখো");
            A("col_app", "App", "অ্যাপ");
            A("col_pct", "% of RAM", "RAM-এর %");
            A("col_count", "Processes", "প্রসেস");
            A("showbg", "Show Windows system processes too", "Windows-এর নিজের প্রসেসগুলোও দেখাও");
            // The Bangla text names {1} before {0}, but both are filled from the same argument
            // positions as the English, so only the wording order differs.
            A("total", "RAM used: {0} of {1} GB ({2}%)", "RAM ব্যবহার: {1} GB-এর মধ্যে {0} GB ({2}%)");
            A("close_app", "Close app", "অ্যাপ বন্ধ করো");
            A("uninstall_app", "Uninstall...", "আনইনস্টল...");
            A("openloc", "Open file location", "ফাইলের জায়গা খোলো");
            A("apps_hint", "Select an app, then Close or Uninstall. Closing frees its RAM right away. Grey items are part of Windows and are protected.",
                           "একটা অ্যাপ সিলেক্ট করে 'বন্ধ করো' বা 'আনইনস্টল' চাপুন। বন্ধ করলেই ওর RAM খালি হয়ে যায়। ধূসর লেখাগুলো Windows-এর অংশ, ওগুলো সুরক্ষিত।");
            A("protected", "This is part of Windows (or Speed Meter itself), so it cannot be closed or uninstalled here.",
                           "এটা Windows-এর (বা Speed Meter-এর নিজের) অংশ, তাই এখান থেকে বন্ধ বা আনইনস্টল করা যাবে না।");
            A("q_close", "Close {0}?\n\nIf you have unsaved work in it, save it first.", "{0} বন্ধ করবেন?\n\nএতে সেভ না করা কোনো কাজ থাকলে আগে সেভ করে নিন।");
            A("q_force", "{0} did not close by itself.\n\nForce close it now? Unsaved work in it will be lost.",
                         "{0} নিজে থেকে বন্ধ হয়নি।\n\nজোর করে বন্ধ করবেন? এতে সেভ না করা কাজ হারিয়ে যাবে।");
            A("close_fail", "Could not close {0}. It may need administrator rights.", "{0} বন্ধ করা গেল না। এর জন্য হয়তো Administrator পারমিশন লাগবে।");
            A("q_uninstall", "Uninstall {0}?\n\nIts own uninstaller will open. Follow its steps to finish.",
                             "{0} আনইনস্টল করবেন?\n\nওর নিজের আনইনস্টলার খুলবে, ওখানের ধাপগুলো শেষ করুন।");
            A("q_uninstall_store", "Uninstall {0}?\n\nThis is a Microsoft Store app. It will be closed and removed.",
                                   "{0} আনইনস্টল করবেন?\n\nএটা Microsoft Store-এর অ্যাপ। এটা বন্ধ করে মুছে ফেলা হবে।");
            A("no_uninstaller", "Could not find the uninstaller for {0}.\n\nWindows 'Installed apps' will open now. Find it there and uninstall.",
                                "{0}-এর আনইনস্টলার খুঁজে পাওয়া যায়নি।\n\nএখন Windows-এর 'Installed apps' খুলবে, ওখানে খুঁজে আনইনস্টল করুন।");
            A("uninstall_done", "{0} has been uninstalled.", "{0} আনইনস্টল হয়ে গেছে।");
            A("uninstall_fail", "Could not uninstall {0}:\n{1}", "{0} আনইনস্টল করা গেল না:\n{1}");
            A("uninstall_q", "Remove Speed Meter from this computer?", "এই কম্পিউটার থেকে Speed Meter মুছে ফেলবেন?");
            A("self_removed", "Speed Meter has been removed.", "Speed Meter মুছে ফেলা হয়েছে।");
        }

        /// <summary>
        /// A missing key returns the key itself, so a mistyped key shows up as raw text on screen
        /// instead of throwing.
        /// </summary>
        public static string T(string key)
        {
            string[] pair;
            if (!map.TryGetValue(key, out pair)) return key;
            return Lang == "bn" ? pair[1] : pair[0];
        }
    }
}
