/*
 * Starts the desktop host and returns an exit code: 0 for a normal exit or a hand-off, 1 for
 * missing program files, 4 for no data-folder access, 2 for a failed service start. A named mutex
 * and event allow one host per session, and the same name serves as the hand-off signal. Start-up
 * runs in a fixed order: install and access checks, first-run setup, the local service, then the
 * main window. With --selftest <path>, the first-run step is skipped and start-up errors are
 * written to that path instead of being shown.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DermaOS
{
    internal static class BuildInfo
    {
        public const string Version = "1.1.0";
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Limits outgoing HTTPS connections for the whole process to TLS 1.2 and 1.3, set
            // before any network code runs.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool useDevTools = Array.IndexOf(args, "--devtools") >= 0;
            int stIdx = Array.IndexOf(args, "--selftest");
            // The self-test output path is the argument after --selftest; if the flag is the last
            // argument, selftest stays null and the host runs in normal mode.
            string selftest = (stIdx >= 0 && stIdx + 1 < args.Length) ? Path.GetFullPath(args[stIdx + 1]) : null;

            AppPaths paths = AppPaths.Resolve();
            Log.FilePath = Path.Combine(paths.LogDir, "host.log");
            Log.Write("host " + BuildInfo.Version + " starting; app=" + paths.AppDir + " data=" + paths.DataDir);

            var runningMutex = new Mutex(false, @"TELBEZO-DermaOS-Host-Running");
            Mutex globalGuard = null;
            // Creating the Global\ mutex can fail, so the failure is ignored and globalGuard stays
            // null.
            try { globalGuard = new Mutex(false, @"Global\TELBEZO-DermaOS-Host-Running"); } catch { /* best effort */ }

            bool first;
            // Self-test uses its own name, so a self-test run and a normal instance do not block
            // each other.
            string activateName = selftest == null ? "Local\\TELBEZO-DermaOS-Host" : "Local\\TELBEZO-DermaOS-SelfTest";
            // first is true only when this process created the mutex, and only then does it own
            // it.
            var sessionMutex = new Mutex(true, activateName, out first);
            var activate = new EventWaitHandle(false, EventResetMode.AutoReset, activateName + "-Activate");
            if (!first)
            {
                // A later launch in the same session signals the first instance's event and exits
                // with 0 without starting anything.
                activate.Set();
                return 0;
            }
            if (!File.Exists(paths.Python) || !File.Exists(paths.ServerPy))
            {
                MessageBox.Show("ملفات البرنامج ناقصة — أعد التثبيت.\nProgram files are missing — please reinstall.\n" + paths.AppDir,
                    "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            if (Directory.Exists(paths.DataDir))
            {
                // Writing and deleting a uniquely named file checks write access; only
                // UnauthorizedAccessException is turned into the icacls dialog.
                string probe = Path.Combine(paths.DataDir, ".access-" + Guid.NewGuid().ToString("N"));
                try { File.WriteAllText(probe, ""); File.Delete(probe); }
                catch (UnauthorizedAccessException)
                {
                    Log.Write("no access to data folder for " + Environment.UserName);
                    MessageBox.Show("حساب Windows الحالي ليس له صلاحية على بيانات العيادة.\n" +
                        "This Windows account has no access to the clinic data folder:\n" + paths.DataDir +
                        "\n\nاطلب من مسؤول الجهاز تشغيل الأمر التالي (كمسؤول) / Ask an administrator to run (as administrator):\n\n" +
                        "icacls \"" + paths.DataDir + "\" /grant \"" + Environment.UserDomainName + "\\" + Environment.UserName + "\":(OI)(CI)M /T",
                        "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 4;
                }
            }

            // First-run flow (installed product) before anything else starts.
            if (selftest == null && !FirstRun.Run(paths)) return 0;

            var svc = new LocalService(paths);
            var splash = new SplashForm();
            splash.Show();
            splash.SetStatus("جارٍ تشغيل الخدمة المحلية… / Starting local service…");
            Application.DoEvents();

            int ready = -1;
            // Start and WaitReady(60) run off the UI thread, while the loop pumps messages every
            // 30 ms so the splash stays responsive.
            var starter = new Thread(() => { svc.Start(); ready = svc.WaitReady(60); });
            starter.Start();
            while (starter.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(30);
            }
            if (ready != 0)
            {
                splash.Close();
                // A code of 3 means the data folder is held by another instance and -1 is treated
                // as a timeout; any other code is shown as a number.
                string why = ready == 3
                    ? "بيانات العيادة مفتوحة بواسطة نسخة أخرى من DermaOS.\nThe clinic data folder is in use by another DermaOS instance."
                    : ready == -1
                        ? "انتهت مهلة تشغيل الخدمة.\nThe local service did not start in time."
                        : "تعذّر تشغيل الخدمة (رمز " + ready + ").\nThe local service failed to start (code " + ready + ").";
                Log.Write("startup failed: " + ready + " " + svc.LastStderr);
                svc.Stop(5);
                if (selftest != null)
                    File.WriteAllText(selftest, "{\"startup_error\":" + ready + "}");
                else
                    MessageBox.Show(why + "\n\n" + svc.LastStderr, "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }

            splash.SetStatus("جارٍ فتح الواجهة… / Opening workspace…");
            var form = new MainForm(paths, svc, useDevTools, selftest);
            form.Ready += () => { if (!splash.IsDisposed) splash.Close(); form.Activate(); };

            var watcher = new Thread(() =>
            {
                // bring is built once and reused; the AutoReset event lets each Set wake exactly
                // one wait.
                Action bring = null;
                while (true)
                {
                    activate.WaitOne();
                    try
                    {
                        if (bring == null) bring = () =>
                        {
                            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                            form.Activate(); form.BringToFront();
                        };
                        // BeginInvoke moves the restore onto the UI thread; any exception is
                        // ignored and the loop keeps waiting.
                        form.BeginInvoke(bring);
                    }
                    catch { }
                }
            }) { IsBackground = true };
            watcher.Start();

            Application.Run(form);
            Log.Write("host exit");
            // Keeping the mutexes reachable until Application.Run returns stops the GC from
            // finalizing them early and releasing their names.
            GC.KeepAlive(sessionMutex);
            GC.KeepAlive(runningMutex);
            GC.KeepAlive(globalGuard);
            return 0;
        }
    }
}
