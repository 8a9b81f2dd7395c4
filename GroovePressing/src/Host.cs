/*
 * Hosts a local web UI in a WinForms window with an embedded WebView2 browser. For a local URL
 * whose server does not answer, it launches the bundled server process hidden and polls until it
 * responds or about 30 seconds pass. On a normal run (no debugging port) it also adds desktop and
 * Start-menu shortcuts. WebView2 starts once the window is shown. After the window closes, it
 * kills the server only if this host started it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class Host {
    static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Matches the flag case-insensitively and returns the token after it. The loop stops one short
    /// of the end, so a flag given as the last argument falls back to def.
    /// </summary>
    static string Arg(string[] args, string name, string def) {
        for (int i = 0; i < args.Length - 1; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return def;
    }
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string port = Arg(args, "--port", "8790");
        string url = Arg(args, "--url", "http://127.0.0.1:" + port + "/");
        string title = Arg(args, "--title", "Groove Pressing · Suno 曲库下载器");
        string icon = Arg(args, "--icon", Path.Combine(Dir, "app.ico"));
        // int.Parse throws on a non-numeric width or height before any window exists.
        int width = int.Parse(Arg(args, "--width", "1400"));
        int height = int.Parse(Arg(args, "--height", "900"));
        string cdpPort = Arg(args, "--cdp-port", "");
        string prof = Arg(args, "--user-data-dir", "");
        string serv = Arg(args, "--server", Path.Combine(Dir, "GrooveServer.exe"));
        string servArgs = Arg(args, "--server-args", "--no-gui --no-browser --port " + port);

        if (prof == "") prof = Path.Combine(Dir, "_webview");
        Directory.CreateDirectory(prof);

        // 本地服务：没在跑就自个起
        Process svc = null;
        // Local detection is a plain substring test on the URL.
        bool local = url.Contains("127.0.0.1") || url.Contains("localhost");
        if (local && serv != "" && File.Exists(serv)) {
            if (!Alive(url)) {
                // Output and error are redirected so no console window appears.
                svc = Process.Start(new ProcessStartInfo(serv) { Arguments = servArgs, WorkingDirectory = Path.GetDirectoryName(serv), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true });
                // 输出得一直读走，管道满了服务就卡住
                svc.BeginOutputReadLine(); svc.BeginErrorReadLine();
                // Up to 120 polls, 250 ms apart, plus each probe's own timeout. The window opens
                // even if the server never answers.
                for (int i = 0; i < 120 && !Alive(url); i++) Thread.Sleep(250);
            }
        }
        // A run with a debugging port skips shortcut creation.
        if (cdpPort == "") EnsureShortcuts();

        Form form = new Form();
        form.Text = title;
        form.Width = width; form.Height = height;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = System.Drawing.Color.FromArgb(11, 3, 7);
        form.MinimumSize = new System.Drawing.Size(900, 600);
        try { if (File.Exists(icon)) form.Icon = new System.Drawing.Icon(icon); } catch { }

        WebView2 view = new WebView2();
        view.Dock = DockStyle.Fill;
        form.Controls.Add(view);

        string cdpArgs = "";
        // These switches go to the embedded browser process, exposing the DevTools protocol on the
        // given port for any origin.
        if (cdpPort != "") cdpArgs = " --remote-debugging-port=" + cdpPort + " --remote-allow-origins=* --window-position=200,110 --window-size=1180,820 --no-first-run --no-default-browser-check";

        // Initialization waits for Shown so the control has a window handle. Errors are caught
        // here because an async event handler has no caller to report them to.
        form.Shown += async (s, e) => {
            try {
                var options = new CoreWebView2EnvironmentOptions(cdpArgs, null, null, false, null);
                // The profile folder keeps cookies and storage between runs.
                var env = await CoreWebView2Environment.CreateAsync(null, prof, options);
                await view.EnsureCoreWebView2Async(env);
                // F12 / 右键菜单里的“检查”随时可用
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.Settings.AreDevToolsEnabled = true;
                view.CoreWebView2.Navigate(url);
                form.Activate();
            } catch (Exception ex) {
                // Logging failures are swallowed so the message box still appears.
                try { File.AppendAllText(Path.Combine(Dir, "_host.log"), DateTime.Now.ToString("HH:mm:ss") + "  WebView2 初始化失败：" + ex + "\r\n"); } catch { }
                MessageBox.Show("界面组件初始化失败：\r\n" + ex.Message + "\r\n\r\n可以先用浏览器打开 " + url, title);
            }
        };

        form.Show();
        Application.Run(form);
        // A server that was already running before launch is left untouched.
        if (svc != null) { try { if (!svc.HasExited) svc.Kill(); } catch { } }
    }

    // 桌面 + 开始菜单快捷方式（双击就开程序）
    static void EnsureShortcuts() {
        try {
            string exe = Path.Combine(Dir, "GroovePressing.exe");
            if (!File.Exists(exe)) return;
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string prog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Groove Pressing");
            Directory.CreateDirectory(prog);
            string[] lnks = new string[] { Path.Combine(desk, "Groove Pressing.lnk"), Path.Combine(prog, "Groove Pressing.lnk") };
            // Returns only when both shortcuts exist. Otherwise only the missing ones are created.
            if (File.Exists(lnks[0]) && File.Exists(lnks[1])) return;
            // Uses the WScript.Shell COM object through late binding and silently gives up if it
            // is not registered.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic sh = Activator.CreateInstance(t);
            foreach (string lnk in lnks) {
                if (File.Exists(lnk)) continue;
                dynamic sc = sh.CreateShortcut(lnk);
                sc.TargetPath = exe;
                sc.WorkingDirectory = Dir;
                sc.IconLocation = Path.Combine(Dir, "app.ico");
                sc.Description = "Groove Pressing · Suno 曲库下载器";
                sc.Save();
            }
        } catch { }
    }

    static bool Alive(string url) {
        try {
            // Drops a hash marker after a slash before probing the server.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url.Replace("/#", "/"));
            r.Timeout = 1200;
            // Only status 200 counts as alive. Error statuses, timeouts and refused connections
            // throw and yield false.
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) return resp.StatusCode == HttpStatusCode.OK;
        } catch { return false; }
    }
}
