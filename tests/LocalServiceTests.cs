/*
 * Tests the LocalService lifecycle: start, readiness, a request answered with the token, a
 * requested stop that raises no Crashed, and a killed process that raises Crashed with its exit
 * code. Each test moves a fresh AppPaths to its own temporary folder and deletes it afterwards.
 * The assembly attribute runs every test in this assembly one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DermaOS.Tests
{
    public class LocalServiceTests : IDisposable
    {
        readonly AppPaths paths = AppPaths.Resolve();

        public LocalServiceTests()
        {
            // The stand-in copied beside the tests runs in a folder of its own, with its data in data/.
            paths.AppDir = Path.Combine(Path.GetTempPath(), "dermaos-svc-" + Guid.NewGuid().ToString("N"));
            paths.DataDir = Path.Combine(paths.AppDir, "data");
            Directory.CreateDirectory(paths.AppDir);
        }

        public void Dispose() { try { Directory.Delete(paths.AppDir, true); } catch { } }

        [Fact]
        public void StartsAnswersWithTheTokenAndStopsOnRequest()
        {
            var svc = new LocalService(paths);
            int crashed = 0;
            svc.Crashed += c => crashed++;
            svc.Start();
            // A result of 0 from WaitReady means the service came up within 30 seconds.
            Assert.Equal(0, svc.WaitReady(30));
            Assert.Equal(200, svc.Request("GET", "/api/auth/status", null, 5000).Key);
            // The first start creates the database in the temporary data folder.
            Assert.True(File.Exists(Path.Combine(paths.DataDir, "dermaos.db")));
            Assert.Equal(0, svc.Stop(30));
            // Waiting half a second lets a late Crashed from the stopped process be counted.
            Thread.Sleep(500);
            Assert.Equal(0, crashed);
        }

        [Fact]
        public void AnUnrequestedExitRaisesCrashedWithItsCode()
        {
            var svc = new LocalService(paths);
            var got = new ManualResetEventSlim();
            int code = 0;
            svc.Crashed += c => { code = c; got.Set(); };
            svc.Start();
            Assert.Equal(0, svc.WaitReady(30));
            // The private proc field is read by reflection so the process can be killed without
            // Stop.
            var proc = (Process)typeof(LocalService).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
            proc.Kill();
            Assert.True(got.Wait(10000));
            Assert.Equal(proc.ExitCode, code);
            // A killed process exits with a non-zero code.
            Assert.NotEqual(0, code);
        }
    }
}
