/*
 * Hosts the web front end of a local service in an embedded WebView2 window and handles the few
 * actions the page cannot do itself. On Load the form creates a WebView2 environment and locks
 * down the browser settings. It adds the launch token header to every request to the service
 * origin and keeps all navigation on that origin, offering https links to the system browser
 * instead. The page asks for update checks and installs by web message. An install downloads the
 * installer and checks its size, hash and signature, then asks the service for a backup before
 * closing. Closing stops the service first, and a self-test mode runs probes after the first
 * navigation and writes the results to a JSON file on shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DermaOS
{
    /// <summary>
    /// Main window: a WebView2 view onto the local DermaOS service.
    /// </summary>
    sealed class MainForm : Form
    {
        readonly AppPaths paths;
        readonly LocalService svc;
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// When non-null, the form is in self-test mode: it opens at normal size, dialogs are
        /// skipped, probe results go into selftest, and those results are written to this path on
        /// shutdown.
        /// </summary>
        readonly string selftestOut;
        readonly bool devtools;
        /// <summary>
        /// Gates OnFormClosing: while false, the next Close is cancelled and turned into a service
        /// stop; when true, the form actually closes.
        /// </summary>
        bool allowClose;
        /// <summary>
        /// Set by InstallUpdate and started by the second closing pass only after the service has
        /// stopped.
        /// </summary>
        ProcessStartInfo installer;
        /// <summary>
        /// Crashes handled in this session; the first three restart the service, and the fourth
        /// closes the window.
        /// </summary>
        int crashes;
        /// <summary>
        /// Self-test results keyed by probe name, serialized as one JSON object by WriteSelfTest.
        /// </summary>
        readonly Dictionary<string, object> selftest = new Dictionary<string, object>();

        /// <summary>
        /// Raised on the first completed navigation only, then cleared.
        /// </summary>
        public event Action Ready;

        public MainForm(AppPaths p, LocalService s, bool devtools, string selftestOut)
        {
            paths = p; svc = s; this.devtools = devtools; this.selftestOut = selftestOut;
            Text = "TELBEZO DermaOS";
            Icon = AppIcon.Get();
            MinimumSize = new Size(1024, 680);
            Size = new Size(1360, 860);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = selftestOut == null ? FormWindowState.Maximized : FormWindowState.Normal;
            BackColor = Brand.Indigo;
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = System.Drawing.Color.White;
            Controls.Add(web);
            svc.Crashed += OnServiceCrashed;
            // WebView2 setup waits for Load and runs asynchronously from the event handler.
            Load += async (a, b) => await InitWebView();
        }

        async Task InitWebView()
        {
            try
            {
                // The user data folder comes from paths.WebViewData; the arguments and Language
                // pin the browser UI to en-GB, which the date_locale self-test probe reads back.
                var env = await CoreWebView2Environment.CreateAsync(null, paths.WebViewData,
                    new CoreWebView2EnvironmentOptions {
                        AdditionalBrowserArguments = "--disable-features=msWebOOUI,msPdfOOUI --lang=en-GB",
                        Language = "en-GB" });
                var opts = env.CreateCoreWebView2ControllerOptions();
                opts.ScriptLocale = "en-GB";
                // Throws WebView2RuntimeNotFoundException when no runtime is installed, which is
                // handled below.
                await web.EnsureCoreWebView2Async(env, opts);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Log.Write("WebView2 runtime not found");
                if (selftestOut != null)
                {
                    selftest["webview2_runtime"] = "missing";
                    // In self-test mode the close still goes through the stop pass, so
                    // service_exit_code is recorded and the results file is written.
                    allowClose = false;
                    Close();
                    return;
                }
                MessageBox.Show("Microsoft Edge WebView2 Runtime غير مثبت.\nMicrosoft Edge WebView2 Runtime is required.\n\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // With allowClose already true, OnFormClosing closes at once without the
                // service-stop pass.
                allowClose = true; Close();
                return;
            }
            var cw = web.CoreWebView2;
            var cfg = cw.Settings;
            cfg.AreDevToolsEnabled = devtools;
            cfg.AreBrowserAcceleratorKeysEnabled = devtools;
            cfg.IsStatusBarEnabled = false;
            // Host objects are off, so the only page-to-host channel is the web message bridge
            // enabled below and handled by OnWebMessage.
            cfg.AreHostObjectsAllowed = false;
            cfg.IsPasswordAutosaveEnabled = false;
            cfg.IsGeneralAutofillEnabled = false;
            cfg.IsSwipeNavigationEnabled = false;
            cfg.IsBuiltInErrorPageEnabled = true;
            cfg.IsWebMessageEnabled = true;

            // every request to the local service carries the launch token
            cw.AddWebResourceRequestedFilter(svc.Origin + "/*", CoreWebView2WebResourceContext.All);
            cw.WebResourceRequested += (s, e) =>
            {
                // The ordinal prefix check requires a '/' after the origin, so the token header is
                // added only to paths on the service origin.
                if (e.Request.Uri.StartsWith(svc.Origin + "/", StringComparison.Ordinal))
                    e.Request.Headers.SetHeader("X-DermaOS-Launch", svc.Token);
            };
            // nothing outside localhost, ever (external links go to the browser)
            cw.NavigationStarting += (s, e) => GuardNavigation(e.Uri, () => e.Cancel = true);
            // Subframes get the same guard, so an embedded frame cannot load an outside page
            // either.
            cw.FrameNavigationStarting += (s, e) => GuardNavigation(e.Uri, () => e.Cancel = true);
            // No popup ever opens a WebView2 window; an https target may instead be offered to the
            // system browser by OpenExternal.
            cw.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // Every permission request is denied without a prompt.
            cw.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            cw.ProcessFailed += (s, e) =>
            {
                Log.Write("webview process failed: " + e.ProcessFailedKind);
                // Only a renderer exit or hang triggers a reload, marshalled to the UI thread with
                // any exception swallowed; other failure kinds are only logged.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    BeginInvoke((Action)(() => { try { web.CoreWebView2.Reload(); } catch { } }));
            };
            cw.WebMessageReceived += OnWebMessage;
            cw.NavigationCompleted += async (s, e) =>
            {
                if (Ready != null) { Ready(); Ready = null; }
                // Sent after every completed navigation, reloads included, so the page always
                // learns the build version and whether an update manifest URL is set.
                PostToPage(new Dictionary<string, object>{{"type","host-info"},
                    {"version", BuildInfo.Version}, {"updates_configured", paths.UpdateManifestUrl.Length>0}});
                // RunSelfTest checks for its navigation_ok key, so its probes run only once even
                // though this handler fires on every navigation.
                if (selftestOut != null) { await RunSelfTest(e.IsSuccess); }
            };
            cw.Navigate(svc.Origin + "/");
        }

        void GuardNavigation(string uri, Action cancel)
        {
            // A URI passes only if the origin is followed by '/'. For example, the origin text
            // followed directly by ".other.host" fails and is cancelled. Blob URLs must come from
            // that origin, and any data: URL passes.
            if (uri.StartsWith(svc.Origin + "/", StringComparison.Ordinal)
                || uri == "about:blank"
                || uri.StartsWith("blob:" + svc.Origin + "/", StringComparison.Ordinal)
                || uri.StartsWith("data:", StringComparison.Ordinal)) return;
            cancel();
            Log.Write("blocked navigation to " + uri);
            // In self-test mode the blocked URI is recorded instead of being offered to the
            // browser.
            if (selftestOut != null) selftest["blocked_navigation"] = uri;
            else OpenExternal(uri);
        }

        void OpenExternal(string uri)
        {
            Uri u;
            // Only absolute https URIs go further; http, mailto, file and unparsable strings are
            // dropped silently.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || u.Scheme != "https") return;
            if (selftestOut != null) { selftest["external_link"] = uri; return; }
            // The prompt shows just the host; Yes hands the parsed AbsoluteUri to the shell, which
            // opens it in the default browser.
            if (MessageBox.Show(this, "فتح الرابط في المتصفح؟ / Open this link in your browser?\n\n" + u.Host,
                    "TELBEZO DermaOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(u.AbsoluteUri){ UseShellExecute = true });
        }

        void PostToPage(Dictionary<string, object> msg)
        {
            // Any failure to serialize or post is swallowed, so that message is simply lost.
            try { web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(msg)); }
            catch { }
        }

        async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // This is an async void event handler. Only pages on the service origin are heard, and
            // the message must be a JSON object with a type member; unknown types are ignored.
            if (!e.Source.StartsWith(svc.Origin + "/", StringComparison.Ordinal)) return;
            Dictionary<string, object> msg;
            try { msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            object t;
            if (msg == null || !msg.TryGetValue("type", out t)) return;
            if ((string)t == "update-check")
                PostToPage(await Task.Run(() => CheckForUpdate()));
            else if ((string)t == "update-install")
                await InstallUpdate();
        }

        /// <summary>
        /// Builds an update-status reply. With no manifest URL it returns configured false.
        /// Otherwise it fetches the manifest, has the local service verify it, and merges the
        /// service's JSON answer into the reply, including the valid, newer, version, url, size,
        /// sha256 and signer fields that InstallUpdate reads. Any exception gives valid false and
        /// the innermost message.
        /// </summary>
        Dictionary<string, object> CheckForUpdate()
        {
            var res = new Dictionary<string, object> { {"type","update-status"}, {"current", BuildInfo.Version} };
            if (paths.UpdateManifestUrl.Length == 0) { res["configured"] = false; return res; }
            res["configured"] = true;
            try
            {
                Uri u = new Uri(paths.UpdateManifestUrl);
                // The host is lower-cased before the allow-list lookup; any other host, or plain
                // http, ends in the catch with valid false.
                if (u.Scheme != "https" || !paths.UpdateHosts.Contains(u.Host.ToLowerInvariant()))
                    throw new InvalidOperationException("update URL must be https on an TELBEZO host");
                string body;
                using (var http = new System.Net.Http.HttpClient()) {
                    http.Timeout = TimeSpan.FromSeconds(20);
                    // .Result blocks, which is acceptable only because callers run this method on
                    // the thread pool.
                    body = http.GetStringAsync(u).Result; }
                // The 16384 limit counts characters of the decoded string, not bytes on the wire.
                if (body.Length > 16384) throw new InvalidDataException("manifest too large");
                var r = svc.Request("POST", "/api/updates/verify",
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"manifest", body}}), 15000);
                var chk = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Value);
                // Keys in the service's answer overwrite same-named defaults such as type, current
                // or configured.
                foreach (var kv in chk) res[kv.Key] = kv.Value;
                res["manifest"] = body;
            }
            catch (Exception ex) { res["valid"] = false; res["error"] = ex.GetBaseException().Message; }
            return res;
        }

        async Task InstallUpdate()
        {
            string ver = null, error = null, file = null;
            // The whole check runs again here rather than relying on anything the page sent
            // earlier.
            var chk = await Task.Run(() => CheckForUpdate());
            object valid, newer;
            // Proceeds only if valid is a real boolean true and newer is true; otherwise the
            // status goes back to the page unchanged.
            if (!chk.TryGetValue("valid", out valid) || !(valid is bool) || !(bool)valid
                || !chk.TryGetValue("newer", out newer) || !(bool)newer)
            { PostToPage(chk); return; }
            ver = Convert.ToString(chk["version"]);
            // Declining returns without posting anything to the page.
            if (MessageBox.Show(this,
                $"تثبيت تحديث TELBEZO DermaOS {ver}؟\nسيتم إنشاء نسخة احتياطية كاملة والتحقق منها أولًا، ثم يُغلق البرنامج.\n\nInstall TELBEZO DermaOS {ver}?\nA verified full backup is created first; DermaOS will then close.",
                "TELBEZO DermaOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Task.Run(() =>
            {
                try
                {
                    string dir = Path.Combine(Path.GetTempPath(), "TELBEZO-DermaOS-Update");
                    Directory.CreateDirectory(dir);
                    // The file name includes the version, so downloading the same version again
                    // overwrites the earlier file in this fixed temp folder.
                    file = Path.Combine(dir, "TELBEZO-DermaOS-Setup-" + ver + ".exe");
                    long size = Convert.ToInt64(chk["size"]);
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        http.Timeout = TimeSpan.FromMinutes(20);
                        Uri u = new Uri(Convert.ToString(chk["url"]));
                        using (var s = http.GetStreamAsync(u).Result)
                        using (var f = File.Create(file))
                        {
                            byte[] buf = new byte[65536]; long got = 0; int n;
                            // Reads in 64 KiB chunks and throws as soon as the running total
                            // passes the manifest size. For example, with size 100000, the first
                            // read brings 65536, and a second full read brings the total to 131072
                            // and throws before writing. A short download fails the exact check
                            // after the loop.
                            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                                got += n; if (got > size) throw new InvalidDataException("download larger than manifest size");
                                f.Write(buf, 0, n); }
                            if (got != size) throw new InvalidDataException("download size mismatch");
                        }
                    }
                    using (var f = File.OpenRead(file))
                    using (var h = SHA256.Create())
                    {
                        // The hash is lowercase hex with no dashes and is compared exactly, so the
                        // manifest's sha256 must use the same form.
                        string got = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                        if (got != Convert.ToString(chk["sha256"])) throw new InvalidDataException("SHA-256 mismatch");
                    }
                    // the installer's Authenticode signature is the OTA trust anchor
                    string signer = Convert.ToString(chk["signer"]);
                    // A non-empty signer must be accepted by Trust.IsValidlySigned; an empty one
                    // is allowed only when paths.AllowUnsignedUpdates is set.
                    if (signer.Length > 0)
                    {
                        string subject; if (!Trust.IsValidlySigned(file, signer, out subject))
                            throw new InvalidDataException("installer signature invalid or wrong publisher");
                    }
                    else if (!paths.AllowUnsignedUpdates)
                        throw new InvalidDataException("unsigned updates are disabled");
                    // snapshot before replacing the app; if this fails the update is aborted
                    var bk = svc.Request("POST", "/api/system/pre-update-backup", "{}", 1800000);
                    if (bk.Key != 200) throw new InvalidOperationException("pre-update backup failed: " + bk.Value);
                    Log.Write("update " + ver + " verified; pre-update backup " + bk.Value);
                }
                catch (Exception ex) { error = ex.GetBaseException().Message; }
            });
            // On abort the downloaded file stays in the temp folder; no installer is started and
            // the form stays open.
            if (error != null)
            {
                Log.Write("update aborted: " + error);
                MessageBox.Show(this, "تم إلغاء التحديث — لم يتغير شيء.\nUpdate cancelled — nothing was changed.\n\n" + error,
                    "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The switches ask the installer to run without dialogs or a reboot; UseShellExecute
            // hands the start to the shell.
            var psi = new ProcessStartInfo(file,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH");
            psi.UseShellExecute = true;
            // With allowClose false, the service is stopped before the form closes, and only then
            // is the installer started, so it does not replace files the service still holds.
            installer = psi;
            allowClose = false; Close();
        }

        void OnServiceCrashed(int code)
        {
            // All handling is marshalled onto the UI thread.
            BeginInvoke((Action)(() =>
            {
                crashes++;
                if (crashes > 3)
                {
                    MessageBox.Show(this, "توقفت خدمة DermaOS بشكل متكرر. راجع السجلات:\nThe DermaOS service stopped repeatedly. Logs:\n"
                        + Path.Combine(paths.DataDir, "logs"), "TELBEZO DermaOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Past three crashes the form closes with allowClose true, skipping the stop
                    // pass.
                    allowClose = true; Close(); return;
                }
                Log.Write("restarting service after crash #" + crashes);
                svc.Start();
                // If WaitReady does not return 0, the page is left as it is until the next crash.
                if (svc.WaitReady(45) == 0)
                {
                    // The filter is registered for the current svc.Origin. The request handler
                    // reads svc.Origin and svc.Token on each request, so it picks up any new
                    // values without being re-registered.
                    web.CoreWebView2.AddWebResourceRequestedFilter(svc.Origin + "/*", CoreWebView2WebResourceContext.All);
                    web.CoreWebView2.Navigate(svc.Origin + "/");
                }
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing starts as a two-pass sequence. The first pass cancels the close and stops
            // the service on a worker thread with a 60-second limit. It then posts a second Close
            // with allowClose set, so the form closes, and an installer left by InstallUpdate
            // starts, only after the service has stopped.
            if (allowClose) { base.OnFormClosing(e); return; }
            e.Cancel = true;
            Text = "TELBEZO DermaOS — جارٍ الإغلاق الآمن… / Closing safely…";
            // Disabling the form blocks input while the worker waits up to 60 seconds for the
            // service to stop.
            Enabled = false;
            Task.Run(() =>
            {
                int code = svc.Stop(60);
                // WriteSelfTest runs here, so the results file includes the service's exit code
                // and is written only after the stop.
                if (selftestOut != null) { selftest["service_exit_code"] = code; WriteSelfTest(); }
                // Mono ignores WM_CLOSE on a disabled form, so the form is enabled again first.
                BeginInvoke((Action)(() => { allowClose = true; Enabled = true; if (installer != null) Process.Start(installer); Close(); }));
            });
        }

        async Task RunSelfTest(bool navOk)
        {
            // The navigation_ok key doubles as a run-once flag.
            if (!selftest.ContainsKey("navigation_ok"))
            {
                selftest["navigation_ok"] = navOk;
                selftest["version"] = BuildInfo.Version;
                try
                {
                    selftest["title"] = ScriptString(
                        await web.CoreWebView2.ExecuteScriptAsync("document.title"));
                    const string jsApi =
                        "(async()=>{const r=await fetch('/api/auth/status');const j=await r.json();return r.status+'|'+j.version})()";
                    // The fetch promise's value is parked in window.__st and polled up to 50
                    // times, 100 ms apart, giving about 5 seconds. The poll ends once the value is
                    // no longer the JSON text "null".
                    await web.CoreWebView2.ExecuteScriptAsync("window.__st=null;" + jsApi + ".then(v=>window.__st=v)");
                    string api = "null";
                    for (int i = 0; i < 50 && api == "null"; i++) {
                        await Task.Delay(100);
                        api = await web.CoreWebView2.ExecuteScriptAsync("window.__st"); }
                    // Holds "status|version" from /api/auth/status, or null if polling timed out.
                    selftest["webview_api"] = ScriptString(api);
                    // Stored as raw JSON text, "true" or "false".
                    selftest["webview_bridge"] = await web.CoreWebView2.ExecuteScriptAsync("!!(window.chrome&&window.chrome.webview)");
                    const string locProbe = "(()=>{const d=document.createElement('div');d.id='__dt';d.style.cssText='position:fixed;top:0;left:0;right:0;z-index:99999;background:#fff;padding:24px;font:16px Segoe UI';d.innerHTML='<label>Date field test: <input type=\"date\" value=\"2026-11-08\" style=\"font-size:18px;padding:8px\"></label>';document.body.appendChild(d)})()";
                    // Records the default locale and a sample date formatted by the page, to check
                    // the en-GB settings made in InitWebView.
                    selftest["date_locale"] = ScriptString(
                        await web.CoreWebView2.ExecuteScriptAsync("new Intl.DateTimeFormat().resolvedOptions().locale + ' ' + new Date(2026,10,8).toLocaleDateString()"));
                    // Adds an overlay holding a date input, waits 400 ms, captures the view as a
                    // PNG next to the results file, then removes the overlay.
                    await web.CoreWebView2.ExecuteScriptAsync(locProbe);
                    await Task.Delay(400);
                    using (var png = File.Create(selftestOut + ".datefield.png"))
                        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                    await web.CoreWebView2.ExecuteScriptAsync("document.getElementById('__dt').remove()");
                    // no token => rejected; must not authenticate
                    var req = (HttpWebRequest)WebRequest.Create(svc.Origin + "/api/auth/status");
                    req.Proxy = null;
                    try { using (var r = (HttpWebResponse)req.GetResponse()) selftest["no_secret_status"] = (int)r.StatusCode; }
                    catch (WebException we) { selftest["no_secret_status"] = we.Response == null ? -1 :
                        (int)((HttpWebResponse)we.Response).StatusCode; }
                    // guard probes
                    await web.CoreWebView2.ExecuteScriptAsync("location.href='http://example.com/'");
                    await Task.Delay(800);
                    await web.CoreWebView2.ExecuteScriptAsync("window.open('https://www.product-site.example/')");
                    await Task.Delay(800);
                    // True if the page is still on the service origin after both probes.
                    selftest["still_on_app"] = web.CoreWebView2.Source.StartsWith(svc.Origin);
                    selftest["autofill_disabled"] = !web.CoreWebView2.Settings.IsGeneralAutofillEnabled;
                    selftest["devtools_disabled"] = !web.CoreWebView2.Settings.AreDevToolsEnabled;
                }
                catch (Exception ex) { selftest["error"] = ex.ToString(); }
                // Enters OnFormClosing's first pass, which stops the service and writes the
                // results file.
                Close();
            }
        }

        // A script's result is JSON; Mono's serializer refuses a bare "null", so that one is read here.
        static string ScriptString(string json)
        {
            // Anything but "null" must be a JSON string literal; for example "\"a\\\"b\"" gives
            // a"b.
            return json == "null" ? null : new JavaScriptSerializer().Deserialize<string>(json);
        }

        void WriteSelfTest()
        {
            // Write failures are swallowed so that shutdown continues.
            try { File.WriteAllText(selftestOut, new JavaScriptSerializer().Serialize(selftest), Encoding.UTF8); }
            catch { }
        }
    }
}
