/*
 * Checks that a tick of MeterForm replaces its Stats and adds that tick's bytes to the day's usage
 * counters, and that a stored date from another day makes the counters restart. Both settings
 * files are deleted first, so the form starts without saved settings.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

// The tests share settings.ini, the registry and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedMeter.Tests
{
    public class MeterTests
    {
        [Fact]
        public void TickTakesAReadingAndCountsTodaysUse()
        {
            File.Delete(Path.Combine(Settings.ExeDir, "settings.ini"));
            File.Delete(Settings.AppDataFile);
            using (var m = new MeterForm(false))
            {
                Stats before = m.St;
                // Today's date in the stored format makes the tick count as the same day, so 500
                // and 700 are kept and added to.
                m.S.UsageDate = DateTime.Now.ToString("yyyy-MM-dd");
                m.S.UsageDown = 500;
                m.S.UsageUp = 700;
                m.Tick();
                Assert.NotSame(before, m.St);
                Assert.True(m.St.RamTotalGB > 0);
                Assert.Equal(500 + m.St.DownBytes, m.S.UsageDown);
                Assert.Equal(700 + m.St.UpBytes, m.S.UsageUp);

                // An older date makes the tick reset both counters to this tick's bytes alone and
                // store today's date.
                m.S.UsageDate = "2000-01-01";
                m.Tick();
                Assert.Equal(m.St.DownBytes, m.S.UsageDown);
                Assert.Equal(m.St.UpBytes, m.S.UsageUp);
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), m.S.UsageDate);
            }
        }
    }
}
