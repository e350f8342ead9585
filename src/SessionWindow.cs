/*
 * Hosts the gateway's web page in a WebView2 control, either for a desktop session or, when item
 * is not a JSON object, for authenticator enrolment. Loaded runs Start, which gets the shared
 * browser environment, locks down browser settings, copies the gateway client's cookies, keeps
 * navigation and permissions on the gateway, and navigates. After that the page and the window
 * talk through web messages. The page sends ready, title, closed and signedout, and the window
 * answers ready with an open command and asks the page to leave when closing. During a session, a
 * timer pushes client network data into the page.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DorroBex;

public sealed class SessionWindow : Window
{
    /// <summary>
    /// Empty during enrolment, otherwise the item's "key" value.
    /// </summary>
    public string? Key { get; private set; }
    /// <summary>
    /// One creation task is shared by every window, so all of them use the same user data folder.
    /// </summary>
    private static Task<CoreWebView2Environment>? _env;

    private readonly MainWindow _main;
    private readonly GatewayClient _gw;
    private readonly JsonElement _item;
    private readonly JsonElement _launch;
    private readonly string _kbd;
    private readonly bool _enrol;
    private readonly WebView2 _web = new();
    private readonly TextBlock _msg = new() { Foreground = Brushes.White, FontSize = 15, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40) };
    /// <summary>
    /// Set once the open command is posted. Only after that does closing ask the page to
    /// disconnect.
    /// </summary>
    private bool _opened;
    private bool _pageClosed;       // the page already closed the session/enrolment
    private bool _closing;          // disconnect message sent, waiting for the page
    /// <summary>
    /// Current full-screen state. FullScreen ignores a request that matches it.
    /// </summary>
    private bool _full;
    private System.Windows.Threading.DispatcherTimer? _netTimer;
    /// <summary>
    /// These three fields hold what the window was before it entered full screen, and leaving full
    /// screen restores them.
    /// </summary>
    private WindowState _prevState;
    private WindowStyle _prevStyle;
    private ResizeMode _prevResize;

    public SessionWindow(MainWindow main, GatewayClient gw, JsonElement item, JsonElement launch, string kbd)
    {
        _main = main; _gw = gw; _item = item; _launch = launch; _kbd = kbd;
        // Any non-object element, such as a default or null one, selects enrolment mode.
        _enrol = item.ValueKind != JsonValueKind.Object;
        Key = _enrol ? "" : Json.Str(item, "key", "");
        Title = _enrol ? "Set up your authenticator app" : Json.Str(item, "name", "") + " - " + AppInfo.Name;
        // 90 % of the work area, capped. A 1920-wide work area gives 1600, and a 1366-wide one
        // gives 1229.4.
        Width = _enrol ? 640 : Math.Min(1600, SystemParameters.WorkArea.Width * 0.9);
        Height = _enrol ? 760 : Math.Min(1000, SystemParameters.WorkArea.Height * 0.9);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(11, 16, 24));
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/workspace.ico")); } catch { }
        var grid = new Grid();
        // Stays hidden until a navigation completes, so "Starting..." and any startup error show
        // in its place.
        _web.Visibility = Visibility.Hidden;
        grid.Children.Add(_web);
        grid.Children.Add(_msg);
        _msg.Text = "Starting...";
        Content = grid;
        Loaded += async (_, _) => await Start();
        Closing += OnClosing;
    }

    /// <summary>
    /// Caches the creation task, not its result, so windows opened together await the same
    /// creation.
    /// </summary>
    private static Task<CoreWebView2Environment> Env()
    {
        if (_env == null)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TRINITY", "Workspace", "WebView2");
            var opts = new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required"
            };
            // A null browser folder selects the installed WebView2 runtime.
            _env = CoreWebView2Environment.CreateAsync(null, folder, opts);
        }
        return _env;
    }

    /// <summary>
    /// True only for an absolute URI whose scheme, host and port match the gateway origin, ignoring
    /// case, and whose path starts with the gateway base path. On the same host, a different path
    /// fails.
    /// </summary>
    private bool SameOrigin(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && string.Equals(u.GetLeftPart(UriPartial.Authority), _gw.Origin, StringComparison.OrdinalIgnoreCase)
        && u.AbsolutePath.StartsWith(_gw.Base.AbsolutePath, StringComparison.OrdinalIgnoreCase);

    private async Task Start()
    {
        // If this fails, the reason stays in the overlay text and Start stops before any handlers
        // or navigation are set up.
        try { await _web.EnsureCoreWebView2Async(await Env()); }
        catch (WebView2RuntimeNotFoundException)
        {
            _msg.Text = "Microsoft Edge WebView2 Runtime is not installed on this computer. Ask your IT department to install it (it is part of Windows 11 and of current Windows 10), then try again.";
            return;
        }
        catch (Exception ex)
        {
            _msg.Text = "The session view could not start: " + ex.Message;
            return;
        }
        var core = _web.CoreWebView2;
        var st = core.Settings;
        st.AreDevToolsEnabled = false;
        st.AreDefaultContextMenusEnabled = false;
        st.IsStatusBarEnabled = false;
        st.IsZoomControlEnabled = false;
        st.IsPasswordAutosaveEnabled = false;
        st.IsGeneralAutofillEnabled = false;
        // Browser shortcuts are off so key combinations reach the session.
        st.AreBrowserAcceleratorKeysEnabled = false;
        st.IsBuiltInErrorPageEnabled = true;
        st.UserAgent = st.UserAgent + " " + AppInfo.Agent + "/" + AppInfo.Version;

        // Session cookies from the gateway client.
        foreach (Cookie c in _gw.Cookies())
        {
            // Each cookie is recreated for the gateway base host, with its path defaulting to "/"
            // and SameSite forced to Strict whatever the original was.
            var cc = core.CookieManager.CreateCookie(c.Name, c.Value, _gw.Base.Host, string.IsNullOrEmpty(c.Path) ? "/" : c.Path);
            cc.IsHttpOnly = c.HttpOnly;
            cc.IsSecure = c.Secure;
            cc.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            core.CookieManager.AddOrUpdateCookie(cc);
        }

        // Stay on the gateway; never follow external links inside this window.
        core.NavigationStarting += (_, e) => { if (!SameOrigin(e.Uri)) e.Cancel = true; };
        // Frames may also load about: pages, which SameOrigin alone would reject.
        core.FrameNavigationStarting += (_, e) => { if (!SameOrigin(e.Uri) && !e.Uri.StartsWith("about:", StringComparison.Ordinal)) e.Cancel = true; };
        // Marking the request handled without giving a new window means no popup opens at all.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Microphone, camera and clipboard for the session; nothing else.
        core.PermissionRequested += (_, e) =>
        {
            // Requests from other origins, any other permission kind, and every request during
            // enrolment are denied.
            bool ok = GatewayClient.OriginIs(e.Uri, _gw.Origin) && !_enrol
                      && (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                       || e.PermissionKind == CoreWebView2PermissionKind.Camera
                       || e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead);
            e.State = ok ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        // The window's full-screen state follows the page's full-screen element.
        core.ContainsFullScreenElementChanged += (_, _) => FullScreen(core.ContainsFullScreenElement);
        core.WebMessageReceived += OnMessage;
        // Report the client's network quality to the page every 30 seconds.
        if (!_enrol)
        {
            _netTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Failures inside the tick are swallowed by PushClientNet, so the timer keeps running.
            _netTimer.Tick += async (_, _) => await PushClientNet();
            _netTimer.Start();
        }
        core.NavigationCompleted += (_, e) =>
        {
            // The message overlay is hidden on success. On failure the view is hidden again and
            // the error status is shown in its place, except for a navigation cancelled above
            // (a link outside the gateway), which leaves the page already shown as it is.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && _web.Visibility == Visibility.Visible) return;
            _msg.Visibility = Visibility.Collapsed;
            _web.Visibility = Visibility.Visible;
            if (!e.IsSuccess)
            {
                _web.Visibility = Visibility.Hidden;
                _msg.Visibility = Visibility.Visible;
                _msg.Text = "The gateway page could not be loaded (" + e.WebErrorStatus + ").";
            }
        };
        // Resolved against Base: enrolment loads the base page itself, and a session adds the
        // query "?host=win".
        core.Navigate(new Uri(_gw.Base, _enrol ? "" : "?host=win").ToString());
    }

    /// <summary>
    /// Messages are accepted only from gateway pages, and unparsable ones are dropped.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!SameOrigin(e.Source)) return;
        JsonElement m;
        try { m = JsonDocument.Parse(e.WebMessageAsJson).RootElement; } catch { return; }
        var type = Json.Str(m, "type", "");
        // Handled once per window, and never during enrolment.
        if (type == "ready" && !_opened && !_enrol)
        {
            _opened = true;
            // The item and launch JSON are inserted raw, and kbd is serialized as a JSON string,
            // so de-DE is sent as "de-DE" in quotes with any quotes inside escaped.
            var cmd = "{\"type\":\"open\",\"item\":" + _item.GetRawText() + ",\"launch\":" + _launch.GetRawText()
                    + ",\"kbd\":" + JsonSerializer.Serialize(_kbd ?? "") + "}";
            _web.CoreWebView2.PostWebMessageAsJson(cmd);
        }
        else if (type == "title") Title = Json.Str(m, "text", "") + " - " + AppInfo.Name;
        else if (type == "closed")
        {
            _pageClosed = true;
            // Queued on the dispatcher so Close runs after this handler returns. OnClosing then
            // takes the free path because _pageClosed is set.
            Dispatcher.InvokeAsync(SafeClose);
        }
        else if (type == "signedout")
        {
            _pageClosed = true;
            // During enrolment a sign-out only marks the page closed and leaves the window open.
            if (!_enrol) { _main.SessionSignedOut(); Dispatcher.InvokeAsync(SafeClose); }
        }
    }

    private void FullScreen(bool on)
    {
        if (on == _full) return;
        _full = on;
        if (on)
        {
            _prevState = WindowState; _prevStyle = WindowStyle; _prevResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // A window that is already maximized is first restored, so it maximizes again under
            // the borderless style.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }
        else
        {
            Topmost = false;
            WindowStyle = _prevStyle; ResizeMode = _prevResize; WindowState = _prevState;
        }
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closes at once during enrolment, after the page has closed, before a session was opened,
        // or without a browser.
        if (_enrol || _pageClosed || !_opened || _web.CoreWebView2 == null)
        {
            Cleanup();
            return; // close freely
        }
        // Repeated close attempts while waiting for the page are cancelled.
        if (_closing) { e.Cancel = true; return; }
        // Ask the page to leave nicely (disconnect what it holds), then close.
        e.Cancel = true;
        _closing = true;
        try { _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"leave\",\"how\":\"disconnect\"}"); } catch { }
        // If the page answers "closed" within these 2.5 seconds, OnMessage has already closed the
        // window. Otherwise the flag is set here so the second Close passes through.
        await Task.Delay(2500);
        if (!_pageClosed) { _pageClosed = true; SafeClose(); }
    }

    private void SafeClose()
    {
        // Close throws InvalidOperationException when called while the window is already closing.
        // That exception is ignored here.
        try { Close(); } catch (InvalidOperationException) { }
    }

    private async Task PushClientNet()
    {
        try
        {
            // ClientNet.Json runs on the thread pool, and its result is assigned to a page global
            // as a script.
            var json = await Task.Run(ClientNet.Json);
            // Checked after the await because the window may have started closing in the meantime.
            if (_pageClosed || _closing || _web.CoreWebView2 == null) return;
            await _web.CoreWebView2.ExecuteScriptAsync("window.__wspClientNet=" + json + ";");
        }
        catch { }
    }

    private void Cleanup()
    {
        try { _netTimer?.Stop(); } catch { }
        try { _web.Dispose(); } catch { }
    }
}
