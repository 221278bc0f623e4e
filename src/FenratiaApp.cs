/*
 * Runs one browser-hosting window per user session. Main hands off to an instance already running
 * in the same session, or else runs MainWindow. The MainWindow constructor builds a WebView2
 * control, and its Load event calls Start. Start creates the runtime environment with a per-user
 * data folder, tunes the settings, wires the event handlers and then navigates to Home. Full
 * screen is tracked in a single flag, and F11 from the form, F11 from page script and the page's
 * own full-screen requests all go through SetFullScreen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class FenratiaApp
{
    /// <summary>
    /// Start's last step navigates here, and the offline page's retry button holds the same address
    /// as a literal, so both must change together.
    /// </summary>
    public const string Home = "https://fenratia.com/app";
    /// <summary>
    /// Appended to the default user agent, so the served pages can recognise this host and its
    /// version.
    /// </summary>
    public const string Version = "1.1.0";

    [STAThread]
    static void Main()
    {
        // A Fenratia already running is put in front instead of a second one starting.
        Process me = Process.GetCurrentProcess();
        // Matching is by process name only. The first other process in the same session that has a
        // main window is brought forward, and this launch then ends without opening a window.
        foreach (Process p in Process.GetProcessesByName(me.ProcessName))
        {
            if (p.Id == me.Id || p.SessionId != me.SessionId) continue;
            // A process with no main window handle cannot be shown, so it is skipped and the
            // search goes on.
            if (p.MainWindowHandle == IntPtr.Zero) continue;
            if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9); // restore
            SetForegroundWindow(p.MainWindowHandle);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the window closes; WebView2 setup happens later, in Start, through the Load
        // event.
        Application.Run(new MainWindow());
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
}

class MainWindow : Form
{
    // Shown when the device is offline.
    const string OfflinePage = @"<!doctype html><html><head><meta charset='utf-8'><title>Fenratia</title><style>
html,body{height:100%;margin:0;background:#000;color:#ddd;font-family:'Segoe UI',sans-serif}
body{display:grid;place-items:center;text-align:center}
h1{color:#d2ba7a;font-weight:600;font-size:28px;margin:0 0 8px}p{color:#999;margin:0 0 24px;font-size:15px}
button{background:#d2ba7a;color:#000;border:0;border-radius:10px;padding:12px 28px;font:600 15px 'Segoe UI',sans-serif;cursor:pointer}
</style></head><body><div><h1>Can't reach Fenratia</h1><p>Check your internet connection, then try again.</p>
<button onclick=""location.href='https://fenratia.com/app'"">Try again</button></div></body></html>";

    /// <summary>
    /// Its CoreWebView2 property is read only after EnsureCoreWebView2Async in Start has completed.
    /// </summary>
    readonly WebView2 web;
    /// <summary>
    /// True while the window is borderless and maximized; SetFullScreen compares against it to
    /// ignore repeated requests.
    /// </summary>
    bool fullScreen;
    /// <summary>
    /// The window state to return to when full screen ends.
    /// </summary>
    FormWindowState before = FormWindowState.Maximized;

    public MainWindow()
    {
        Text = "Fenratia";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        BackColor = Color.Black;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 800);
        WindowState = FormWindowState.Maximized;

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        Controls.Add(web);

        Load += delegate { Start(); };
        // KeyPreview lets the form see F11 even when a child control has focus; key presses inside
        // the page are caught by the script injected in Start.
        KeyPreview = true;
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11) { SetFullScreen(!fullScreen); e.Handled = true; }
        };
    }

    /// <summary>
    /// Any failure inside the try block shows a message and closes the window, so the steps after
    /// it run only once the control is ready.
    /// </summary>
    async void Start()
    {
        try
        {
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            // Chooses the loader folder: ARM64 when the environment reports that architecture,
            // otherwise by process bitness. For example, a 32-bit process on x64 Windows reads
            // "X86" and gets win-x86.
            string rid = arch == "ARM64" ? "win-arm64" : Environment.Is64BitProcess ? "win-x64" : "win-x86";
            // Called before CreateAsync, because the environment is created through the loader
            // found in this folder.
            CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(here, "runtimes\\" + rid + "\\native"));

            string data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenratia");
            // Profile data such as cookies and saved passwords is kept under
            // %LocalAppData%\Fenratia, so sessions survive restarts.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data);
            // Binds the control to that environment, which makes web.CoreWebView2 usable from here
            // on.
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // When the runtime is missing, the user is offered the download page, and the window
            // closes whatever the answer.
            if (MessageBox.Show(
                "Fenratia needs the Microsoft Edge WebView2 Runtime, which is part of Windows 10 and 11 but is missing on this PC.\n\n" +
                "Open Microsoft's download page now? Install it, then open Fenratia again.",
                "Fenratia", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            }
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fenratia couldn't start:\n\n" + ex.Message, "Fenratia",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        CoreWebView2 cw = web.CoreWebView2;
        // Keeps the default agent string and adds the host token, giving an agent that ends in
        // "FenratiaApp-Windows/1.1.0".
        cw.Settings.UserAgent = cw.Settings.UserAgent + " FenratiaApp-Windows/" + FenratiaApp.Version;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.IsPasswordAutosaveEnabled = true;
        cw.Settings.IsGeneralAutofillEnabled = true;

        // F11 inside the page toggles full screen.
        await cw.AddScriptToExecuteOnDocumentCreatedAsync(
            "addEventListener('keydown',function(e){if(e.key==='F11'){e.preventDefault();window.chrome.webview.postMessage('f11');}},true);");
        // TryGetWebMessageAsString throws for a message that is not a string; m then stays null
        // and the message is ignored.
        cw.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string m = null;
            try { m = e.TryGetWebMessageAsString(); } catch { }
            if (m == "f11") SetFullScreen(!fullScreen);
        };

        // Follows the page's own full-screen requests, such as a video player's button; a call
        // that matches the current state does nothing.
        cw.ContainsFullScreenElementChanged += delegate { SetFullScreen(cw.ContainsFullScreenElement); };

        // Our site opens in the app; web, mail and Telegram links go to the browser.
        cw.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set first so that no popup window opens for any link. Links that fail to
            // parse, or that use any other scheme, are dropped.
            e.Handled = true;
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (OurSite(u)) { cw.Navigate(u.AbsoluteUri); }
            else if (u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "mailto" || u.Scheme == "tg") OpenOutside(u.AbsoluteUri);
        };

        cw.DocumentTitleChanged += delegate
        {
            // E.g. title "Inbox" shows "Inbox - Fenratia", while a title already containing
            // "Fenratia" is shown as just "Fenratia".
            Text = string.IsNullOrEmpty(cw.DocumentTitle) || cw.DocumentTitle.IndexOf("Fenratia", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Fenratia" : cw.DocumentTitle + " - Fenratia";
        };

        // A failed connection shows Fenratia's own screen instead of a browser error page.
        cw.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failures with no HTTP status, meaning no response was received, bring up the
            // offline page. Canceled and aborted navigations are left alone.
            if (!e.IsSuccess && e.HttpStatusCode == 0
                && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                && e.WebErrorStatus != CoreWebView2WebErrorStatus.ConnectionAborted)
            {
                cw.NavigateToString(OfflinePage);
            }
        };

        cw.Navigate(FenratiaApp.Home);
    }

    static bool OurSite(Uri u)
    {
        // Only https counts as our site; a plain http link to fenratia.com opens in the system
        // browser. EndsWith with the leading dot keeps hosts like "notfenratia.com" out.
        return u.Scheme == "https" && (u.Host == "fenratia.com" || u.Host.EndsWith(".fenratia.com"));
    }

    static void OpenOutside(string url)
    {
        // A failure to launch a handler, such as for a tg link with nothing registered, is
        // swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    void SetFullScreen(bool on)
    {
        // Returning early keeps the saved state in before from being overwritten when the same
        // mode is requested twice.
        if (on == fullScreen) return;
        fullScreen = on;
        // Mono's X11 backend drops a state request made before the window manager has answered the
        // last one, so there the window does not pass through Normal.
        bool mono = Type.GetType("Mono.Runtime") != null;
        if (on)
        {
            // A minimized window is recorded as Maximized, since restoring to Minimized would hide
            // the window when full screen ends.
            before = WindowState == FormWindowState.Minimized ? FormWindowState.Maximized : WindowState;
            // Passing through Normal makes the Maximized below a real state change, even when the
            // window was already maximized.
            if (!mono) WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            if (!mono) WindowState = FormWindowState.Normal;
            // Returns to the state saved on entry, which is either Normal or Maximized.
            WindowState = before;
        }
    }
}
