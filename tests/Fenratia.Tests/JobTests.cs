/*
 * Drives MainWindow in a real Windows Forms message loop and checks how it starts, titles itself,
 * toggles full screen, handles new-window links and falls back to an offline screen. A loopback
 * HttpListener answers each request on a background thread and records the user agent it saw. Each
 * instance points XDG_DATA_HOME at its own temporary folder, so the app's profile lands there and
 * is deleted afterwards. Every test must create the window through Open or AnswerStart, because
 * Dispose disposes it unconditionally. Pump spins the message loop, which is how posted navigation
 * results and window manager changes get applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static System.Windows.Forms.FormBorderStyle;
using static System.Windows.Forms.FormWindowState;
using Timer = System.Windows.Forms.Timer;

// Windows Forms under Mono wants one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job of ../shared/jobs.md. Pages come from 127.0.0.1: the path is the page's text,
// ?title= its title; "error" answers 500.
public sealed class JobTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string root = "http://127.0.0.1:" + FreePort() + "/";
    readonly HttpListener site = new HttpListener();
    /// <summary>
    /// Written by the Serve thread and read by the test thread.
    /// </summary>
    volatile string userAgent;
    MainWindow window;
    WebView2 web;

    public JobTests()
    {
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Environment variables are process-wide, so a value left by an earlier test would
        // otherwise make environment creation look for a runtime folder.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        site.Prefixes.Add(root);
        site.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        site.Close();
        window.Dispose();
        Directory.Delete(data, true);
    }

    [Fact]
    public void StartOpensMaximizedWithProfileAndTaggedUserAgent()
    {
        CoreWebView2 cw = Open();
        Assert.Equal("Fenratia", window.Text);
        Assert.Equal(Maximized, window.WindowState);
        Assert.True(Directory.Exists(Path.Combine(data, "Fenratia")));
        // The user agent is only known once a request has reached the server, so a page is loaded
        // before it is checked.
        Load(cw, "page");
        Assert.EndsWith(" FenratiaApp-Windows/1.1.0", userAgent);
    }

    [Fact]
    public void StartFailureAsksForRuntimeOrTellsTheErrorThenCloses()
    {
        // A folder that does not exist makes environment creation throw the runtime-not-found
        // exception, so the box offering the runtime is expected; answering No must close the
        // window.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(data, "missing"));
        Assert.Contains("needs the Microsoft Edge WebView2 Runtime", AnswerStart(DialogResult.No));

        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        string file = Path.Combine(data, "file");
        File.WriteAllText(file, "");
        // A data home that is a file makes creating the profile folder beneath it fail, so the
        // generic error box is expected instead.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        Assert.StartsWith("Fenratia couldn't start:\n\n", AnswerStart(DialogResult.OK));
    }

    [Fact]
    public void FullScreenTogglesAndRestoresTheEarlierState()
    {
        CoreWebView2 cw = Open();
        // F11 pressed in the browser control reaches the window by key preview.
        Action f11 = () => typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(web, new object[] { Message.Create(web.Handle, 0x100, (IntPtr)Keys.F11, IntPtr.Zero) });

        f11();
        // A message that is not a string must be ignored; the state checked next comes from F11
        // alone.
        cw.PagePostsMessage(11);
        Expect(None, Maximized);
        // The page asking for the full screen F11 already gave changes nothing.
        cw.PageSetsFullScreen(true);
        cw.PageSetsFullScreen(false);
        Expect(Sizable, Maximized);

        // Starting from Normal shows that leaving full screen restores the earlier state rather
        // than always maximizing.
        window.WindowState = Normal;
        Expect(Sizable, Normal);
        cw.PagePostsMessage("f11");
        Expect(None, Maximized);
        f11();
        Expect(Sizable, Normal);
    }

    [Fact]
    public void NewWindowLinksOpenInTheAppOnlyForOurHttpsSite()
    {
        CoreWebView2 cw = Open();
        foreach (string ours in new[] { "https://fenratia.com/a", "https://sub.fenratia.com/b" })
        {
            Assert.True(cw.PageOpensWindow(ours));
            Assert.Equal(ours, cw.Source);
        }
        // These are also reported handled, so no popup opens, yet Source stays on the last page of
        // our site, so they are not opened in the app either.
        foreach (string other in new[] { "http://fenratia.com/c", "https://notfenratia.com/d", "mailto:a@fenratia.com",
            "tg://resolve?domain=fenratia", "not a link", "ftp://fenratia.com/e" })
        {
            Assert.True(cw.PageOpensWindow(other));
            Assert.Equal("https://sub.fenratia.com/b", cw.Source);
        }
    }

    [Fact]
    public void WindowTitleFollowsThePage()
    {
        CoreWebView2 cw = Open();
        Load(cw, "a?title=Inbox");
        Assert.Equal("Inbox - Fenratia", window.Text);
        // An empty title, or one already containing the app name in any case, gives the bare app
        // name.
        Load(cw, "b?title=");
        Assert.Equal("Fenratia", window.Text);
        Load(cw, "c?title=Hello+FENRATIA");
        Assert.Equal("Fenratia", window.Text);
    }

    [Fact]
    public void OfflineScreenReplacesOnlyNavigationsWithNoAnswer()
    {
        CoreWebView2 cw = Open();
        // A newly found free port has no listener, so the request gets no response at all, which
        // is the one case meant to show the offline screen.
        string closed = "http://127.0.0.1:" + FreePort() + "/";
        cw.Navigate(closed);
        Assert.True(Pump(() => web.Text.StartsWith("Can't reach Fenratia")), web.Text);

        // A 500 still has a response, so its page text stays; the fixed wait gives any late
        // replacement time to appear.
        Load(cw, "error");
        Pump(() => false, 500);
        Assert.Equal("error", web.Text);

        // This navigation is overtaken by the next, so it completes as cancelled and must not
        // bring up the offline screen.
        cw.Navigate(closed);
        Load(cw, "after");
        Pump(() => false, 500);
        Assert.Equal("after", web.Text);
    }

    CoreWebView2 Open()
    {
        window = new MainWindow();
        web = window.Controls.OfType<WebView2>().Single();
        window.Show();
        // Environment creation yields before finishing, so the loop must run until the control
        // exists and the window is maximized.
        Pump(() => web.CoreWebView2 != null && window.WindowState == Maximized);
        return web.CoreWebView2;
    }

    // Runs the window as FenratiaApp.Main does, answers the message box of its start and returns
    // the box's text once the window has closed.
    string AnswerStart(DialogResult answer)
    {
        string text = null;
        int ticks = 0;
        window = new MainWindow();
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                // After 100 ticks of 100 ms, about ten seconds, the loop is ended so a window that
                // never closes fails the test instead of hanging it.
                if (++ticks == 100) Application.ExitThread();
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window);
                if (box == null) return;
                // The box's text is read through its non-public msgbox_text field; setting
                // DialogResult then closes the modal box with that answer.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = answer;
            };
            timer.Start();
            Application.Run(window);
        }
        Assert.True(ticks < 100, "the window stayed open");
        return text;
    }

    // Waits for the window manager to apply what the window asked for; until it answers, Mono
    // reads the old state back.
    void Expect(FormBorderStyle border, FormWindowState state)
    {
        // The unconditional wait keeps the old state, still read back until the window manager
        // answers, from passing the check at once.
        Pump(() => false, 500);
        Pump(() => window.FormBorderStyle == border && window.WindowState == state, 3000);
        Assert.Equal(border, window.FormBorderStyle);
        Assert.Equal(state, window.WindowState);
    }

    void Load(CoreWebView2 cw, string page)
    {
        cw.Navigate(root + page);
        // The server echoes the path as the page text, so "a?title=Inbox" is shown once the text
        // equals "a".
        Assert.True(Pump(() => web.Text == page.Split('?')[0]), page);
    }

    static bool Pump(Func<bool> done, int milliseconds = 10000)
    {
        // The condition is evaluated once more on return, so one met during the last sleep still
        // counts.
        int end = Environment.TickCount + milliseconds;
        while (!done() && Environment.TickCount < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // listener to use.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    void Serve()
    {
        // GetContext throws once Dispose closes the listener, which ends this loop.
        try
        {
            while (true)
            {
                HttpListenerContext context = site.GetContext();
                string path = context.Request.Url.AbsolutePath.Trim('/');
                userAgent = context.Request.UserAgent;
                // For "a?title=Inbox" this sends "<head><title>Inbox</title></head>a", giving the
                // title "Inbox" and the page text "a"; "+" in the query is decoded as a space.
                byte[] page = Encoding.UTF8.GetBytes("<head><title>" + context.Request.QueryString["title"] + "</title></head>" + path);
                context.Response.StatusCode = path == "error" ? 500 : 200;
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }
        catch (Exception) { } // closed
    }
}
