/*
 * Checks that processes of one program are grouped together with their RAM summed, and that
 * closing a group ends its processes. Each test instance copies /bin/sleep to a temp file with a
 * unique name. Start launches that copy for 60 seconds, records it in `started` and waits until
 * its RAM reading settles. Dispose kills whatever is still running and deletes the copy. The
 * grouping test also checks the test process's own group: it is flagged protected when the second
 * argument of Groups is true, and absent when it is false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SpeedMeter.Tests
{
    public class AppsTests : IDisposable
    {
        // A program of its own, so that no other process on the machine joins its group.
        readonly string exe = Path.Combine(Path.GetTempPath(), "speedmeter-test-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test runs its own copy; true
        /// overwrites a leftover file of the same name.
        /// </summary>
        public AppsTests() { File.Copy("/bin/sleep", exe, true); }

        Process Start()
        {
            Process p = Process.Start(exe, "60");
            started.Add(p);
            // Just started, it still loads and its RAM grows; wait until two reads agree, as the tests compare reads.
            using (var pr = new ProcRam())
            {
                long last = -1, now = 0;
                // Loops at most 50 times, about 5 seconds, and ends once a positive reading equals
                // the one before. For example, reads of 1200 then 1200 stop after the second read.
                // A pid missing from the read counts as 0, so the loop keeps waiting.
                for (int i = 0; i < 50 && (now <= 0 || now != last); i++)
                {
                    last = now;
                    Thread.Sleep(100);
                    if (!pr.Read().TryGetValue(p.Id, out now)) now = 0;
                }
            }
            return p;
        }

        static AppGroup GroupOf(List<AppGroup> groups, int pid)
        {
            // Find gives null when no group holds the pid, which the assertion on Groups(pr,
            // false) depends on.
            return groups.Find(delegate(AppGroup g) { return g.Pids.Contains(pid); });
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                if (!p.HasExited) p.Kill();
                // Waiting after Kill makes sure the process has ended before its program file is
                // deleted below.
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
                // Expects exactly the two started pids, in start order.
                Assert.Equal(new[] { a.Id, b.Id }, g.Pids.ToArray());
                Assert.False(g.Protected);
                Dictionary<int, long> ram = pr.Read();
                Assert.True(ram[a.Id] > 0);
                // Holds only because Start waited for stable readings, so these reads match the
                // ones Groups summed.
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
            // The callback returns true for any string CloseApp passes it.
            AppsForm.CloseApp(g, delegate(string q) { return true; });
            Assert.True(p.WaitForExit(5000));
        }
    }
}
