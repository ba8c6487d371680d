using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SpeedMeter.Tests
{
    public class AppsTests : IDisposable
    {
        // A program of its own, so that no other process on the machine joins its group.
        readonly string exe = Path.Combine(Path.GetTempPath(), "speedmeter-test-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        public AppsTests() { File.Copy("/bin/sleep", exe, true); }

        Process Start()
        {
            Process p = Process.Start(exe, "60");
            started.Add(p);
            return p;
        }

        static AppGroup GroupOf(List<AppGroup> groups, int pid)
        {
            return groups.Find(delegate(AppGroup g) { return g.Pids.Contains(pid); });
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                if (!p.HasExited) p.Kill();
                p.WaitForExit();
            }
            File.Delete(exe);
        }

        [Fact]
        public void ProcessesOfOneProgramMakeOneProtectedOrOpenGroup()
        {
            Process a = Start(), b = Start();
            using (var pr = new ProcRam())
            {
                List<AppGroup> groups = AppsForm.Groups(pr, true);
                AppGroup g = GroupOf(groups, a.Id);
                Assert.Equal(new[] { a.Id, b.Id }, g.Pids.ToArray());
                Assert.False(g.Protected);
                Dictionary<int, long> ram = pr.Read();
                Assert.True(ram[a.Id] > 0);
                Assert.Equal(ram[a.Id] + ram[b.Id], g.Ram);

                Assert.True(GroupOf(groups, Process.GetCurrentProcess().Id).Protected);
                Assert.Null(GroupOf(AppsForm.Groups(pr, false), Process.GetCurrentProcess().Id));
            }
        }

        [Fact]
        public void CloseAppEndsTheProgram()
        {
            Process p = Start();
            AppGroup g;
            using (var pr = new ProcRam()) g = GroupOf(AppsForm.Groups(pr, false), p.Id);
            AppsForm.CloseApp(g, delegate(string q) { return true; });
            Assert.True(p.WaitForExit(5000));
        }
    }
}
