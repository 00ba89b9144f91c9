/*
 * Tests MainForm in two ways. Some tests run the built DermaOS.exe under mono in --selftest mode
 * and read the JSON report it writes. Others build a MainForm directly and call its private
 * GuardNavigation and CheckForUpdate by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

namespace DermaOS.Tests
{
    public class MainFormTests
    {
        static object Call(MainForm form, string name, params object[] args)
        {
            // The method is looked up as a non-public instance method by name. Invoke wraps any
            // exception it throws in a TargetInvocationException.
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        /// <summary>
        /// Runs the self-test with the given flags and waits up to two minutes. It checks the exit
        /// code, and that a date-field PNG beside the report exists only when the exit code is 0,
        /// then returns the parsed report.
        /// </summary>
        static Dictionary<string, object> SelfTest(string flags, int exitCode)
        {
            string report = Path.Combine(Path.GetTempPath(), "dermaos-selftest-" + Guid.NewGuid().ToString("N") + ".json");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DermaOS.exe");
            // The exe and report paths are quoted so that paths with spaces stay single arguments.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --selftest \"" + report + "\" " + flags) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(exitCode, p.ExitCode);
            }
            Assert.Equal(exitCode == 0, File.Exists(report + ".datefield.png"));
            // The values come back boxed: numbers as int and flags as bool, which is why the
            // asserts compare them with literals such as 401 and true.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        }

        [Fact]
        public void SelfTestReportsAGuardedWorkspaceAndDevToolsFollowTheFlag()
        {
            var r = SelfTest("", 0);
            Assert.Equal(true, r["navigation_ok"]);
            // The status 401 is recorded under no_secret_status.
            Assert.Equal(401, r["no_secret_status"]);
            Assert.Equal(true, r["still_on_app"]);
            Assert.Equal(true, r["autofill_disabled"]);
            Assert.Equal(true, r["devtools_disabled"]);
            Assert.Equal(0, r["service_exit_code"]);
            // With the --devtools flag the report says devtools are not disabled.
            Assert.Equal(false, SelfTest("--devtools", 0)["devtools_disabled"]);
        }

        [Fact]
        public void ASecondHostFindsTheClinicDataInUseAndExits2()
        {
            // A service already runs on the default paths, so the self-test host must exit with 2
            // and report startup_error 3.
            var first = new LocalService(AppPaths.Resolve());
            first.Start();
            try
            {
                Assert.Equal(0, first.WaitReady(30));
                Assert.Equal(3, SelfTest("", 2)["startup_error"]);
            }
            finally { first.Stop(30); }
        }

        [Fact]
        public void GuardLetsOnlyTheServiceOriginThrough()
        {
            var svc = new LocalService(AppPaths.Resolve()) { Port = 5000 };
            using (var form = new MainForm(AppPaths.Resolve(), svc, false, "report.json"))
            {
                int cancels = 0;
                Action cancel = () => cancels++;
                // The same origin, about:blank, a blob URL of that origin and a data URL all pass
                // without a cancel.
                foreach (var ok in new[] { "http://127.0.0.1:5000/patients", "about:blank", "blob:http://127.0.0.1:5000/1f2e", "data:text/plain,x" })
                    Call(form, "GuardNavigation", ok, cancel);
                Assert.Equal(0, cancels);
                // Port 50001 begins with the same characters as 5000 but is another origin, so the
                // guard must compare the whole origin and call cancel once.
                Call(form, "GuardNavigation", "http://127.0.0.1:50001/", cancel);
                Assert.Equal(1, cancels);
                var selftest = (Dictionary<string, object>)typeof(MainForm).GetField("selftest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal("http://127.0.0.1:50001/", selftest["blocked_navigation"]);
            }
        }

        [Fact]
        public void UpdateCheckRefusesUnconfiguredPlainHttpAndForeignHosts()
        {
            var paths = AppPaths.Resolve();
            using (var form = new MainForm(paths, new LocalService(paths), false, "report.json"))
            {
                var res = (Dictionary<string, object>)Call(form, "CheckForUpdate");
                // With no manifest URL set, the result reports configured as false.
                Assert.Equal(false, res["configured"]);
                // A loopback listener on a free port; Pending being false at the end shows neither
                // refused URL opened a connection.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Plain http on an allowed host, then https on a host that isn't allowed.
                paths.UpdateHosts.Add("127.0.0.1");
                foreach (var url in new[] { "http://127.0.0.1:" + port + "/m.json", "https://localhost:" + port + "/m.json" })
                {
                    paths.UpdateManifestUrl = url;
                    res = (Dictionary<string, object>)Call(form, "CheckForUpdate");
                    Assert.Equal(false, res["valid"]);
                    // Both cases give the same error text.
                    Assert.Equal("update URL must be https on an TELBEZO host", res["error"]);
                }
                Assert.False(listener.Pending());
                listener.Stop();
            }
        }
    }
}
