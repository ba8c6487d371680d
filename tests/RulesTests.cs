/*
 * Tests settings round trips, the handling of bad or out-of-range values, formatting of speeds,
 * sizes and percents, and text lookup by language. Settings.Load reads settings.ini beside the exe
 * and a file under app data. LoadFrom deletes the app data file and writes the given lines to the
 * local file, so only those lines are loaded.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace SpeedMeter.Tests
{
    public class RulesTests
    {
        static string Local { get { return Path.Combine(Settings.ExeDir, "settings.ini"); } }

        static Settings LoadFrom(params string[] lines)
        {
            File.Delete(Settings.AppDataFile);
            File.WriteAllLines(Local, lines);
            return Settings.Load();
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            File.Delete(Local);
            File.Delete(Settings.AppDataFile);
            Settings s = Settings.Load();
            // A negative X checks that signed values survive, and 5000000000 exceeds the int
            // range, so UsageDown must round-trip as a long.
            s.X = -40; s.FontSize = 14; s.Bits = true; s.Lang = "bn"; s.UsageDown = 5000000000L;
            s.TextColor = Color.FromArgb(255, 10, 20, 30); s.SkipVersion = "2.0.0";
            s.Save();
            Settings back = Settings.Load();
            Assert.Equal(-40, back.X);
            // Y is never set, so it is expected to come back as int.MinValue.
            Assert.Equal(int.MinValue, back.Y);
            Assert.Equal(14, back.FontSize);
            Assert.True(back.Bits);
            Assert.Equal("bn", back.Lang);
            Assert.Equal(5000000000L, back.UsageDown);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), back.TextColor.ToArgb());
            Assert.Equal("2.0.0", back.SkipVersion);
        }

        [Fact]
        public void ChoicesSavedUnderAppDataAreReadBackWhileTheExeFolderFileCannotBeWritten()
        {
            Settings s = LoadFrom("FontSize=12");
            // Held open for reading only, the file can't be written, as in a protected install folder.
            using (new FileStream(Local, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                s.FontSize = 14;
                s.Save();
                // The local file still holds 12, so 14 can only come from the app data file that
                // Save wrote.
                Assert.Equal(14, Settings.Load().FontSize);
            }
            // Removing it keeps later tests from loading this saved value.
            File.Delete(Settings.AppDataFile);
        }

        [Fact]
        public void OutOfRangeValuesAreClampedAndBadOnesKeepTheirDefault()
        {
            // The test expects FontSize=40 to give 9, the same value the unparsable "big" gives
            // below, BgOpacity=150 to give 0, and an unknown language to give "en".
            Settings s = LoadFrom("FontSize=40", "BgOpacity=150", "Lang=fr");
            Assert.Equal(9, s.FontSize);
            Assert.Equal(0, s.BgOpacity);
            Assert.Equal("en", s.Lang);

            // A comment line, an unknown key and unparsable values are skipped, while valid lines
            // that follow them still apply.
            s = LoadFrom("; Speed Meter settings", "FontSize=big", "TextColor=zz", "Nothing=1", "Bits=true", "BgOpacity=30");
            Assert.Equal(9, s.FontSize);
            Assert.Equal(Color.White.ToArgb(), s.TextColor.ToArgb());
            Assert.True(s.Bits);
            Assert.Equal(30, s.BgOpacity);
            File.Delete(Local);
        }

        [Fact]
        public void SpeedsBytesAndPercentsAreFormatted()
        {
            // 12.3 KB keeps a decimal, 150 KB does not, and 1000 KB already shows as 1.0 MB.
            Assert.Equal("12.3 KB/s", Fmt.Speed(12.3 * 1024, false));
            Assert.Equal("150 KB/s", Fmt.Speed(150 * 1024, false));
            Assert.Equal("1.0 MB/s", Fmt.Speed(1000 * 1024, false));
            Assert.Equal("2.0 GB/s", Fmt.Speed(2048.0 * 1024 * 1024, false));
            // Bit rates multiply bytes by 8 and use steps of 1000: 1250000 × 8 = 10,000,000, shown
            // as 10.0 Mbps; 100000 × 8 = 800,000, shown as 800 Kbps.
            Assert.Equal("10.0 Mbps", Fmt.Speed(1250000, true));
            Assert.Equal("800 Kbps", Fmt.Speed(100000, true));
            Assert.Equal("1.0 Gbps", Fmt.Speed(125000000, true));
            // Sizes use steps of 1024: 512000 / 1024 = 500 KB. GB values show two decimals.
            Assert.Equal("500 KB", Fmt.Bytes(512000));
            Assert.Equal("5.0 MB", Fmt.Bytes(5 * 1024 * 1024));
            Assert.Equal("3.00 GB", Fmt.Bytes(3L * 1024 * 1024 * 1024));
            // Percents are rounded to whole numbers, so 12.6 becomes 13%.
            Assert.Equal("13%", Fmt.Pct(12.6));
        }

        [Fact]
        public void TextsFollowTheLanguage()
        {
            // Tr.Lang is shared static state, so the finally block puts English back for the other
            // tests.
            try
            {
                Tr.Lang = "bn";
                Assert.Equal("সেটিংস", Tr.T("settings"));
                Assert.Equal("RAM ব্যবহার: 8 GB-এর মধ্যে 2.5 GB (31%)", string.Format(Tr.T("total"), "2.5", "8", "31"));
                // An unsupported language falls back to the English texts, and an unknown key
                // comes back as the key itself.
                Tr.Lang = "fr";
                Assert.Equal("Settings", Tr.T("settings"));
                Assert.Equal("no_such_text", Tr.T("no_such_text"));
            }
            finally { Tr.Lang = "en"; }
        }
    }
}
