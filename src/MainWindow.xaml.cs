/*
 * Runs the client's main window: it connects to a gateway, takes the user through sign-in,
 * two-step verification or enrolment, then lists desktop and app tiles and opens session windows.
 * Control flows from Loaded to ConnectGateway, which fetches Me(); Route then picks a view from
 * the "state" field of that response. Each successful step (login, code check, enrolment window
 * closing) re-reads Me() and routes again. The fields _gw and _me are shared by every step. Tile
 * data lives in _items, and Render rebuilds the workspace from it using the chip filter and the
 * search text. A 30-second timer handles idle sign-out and periodic tile refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace DorroBex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a connection succeeds. It is replaced only after the new client's Me() call
    /// returns, so a failed connect leaves the previous client in use.
    /// </summary>
    private GatewayClient? _gw;
    /// <summary>
    /// Last Me() response. It drives routing, branding, names, the idle limit and demo hints. It is
    /// a default JsonElement before the first successful connect.
    /// </summary>
    private JsonElement _me;
    /// <summary>
    /// True while the code box expects a recovery code instead of a six-digit authenticator code;
    /// it also turns off auto-submit.
    /// </summary>
    private bool _recovery;
    private List<JsonElement> _items = new();
    /// <summary>
    /// One of the chip keys built in Chips: "all", "desktop", "app" or "fav".
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Search text, trimmed and lower-cased, so Render can match it as a substring of lower-cased
    /// tile text.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Each tick runs Tick, which acts only while the workspace view is visible.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Updated by mouse and key input and when sessions open or close; Tick compares it with the
    /// gateway's idle limit.
    /// </summary>
    private DateTime _lastInput = DateTime.UtcNow;
    /// <summary>
    /// Starts at MinValue so the first Activated or Tick check always finds tiles stale.
    /// </summary>
    private DateTime _lastTiles = DateTime.MinValue;
    /// <summary>
    /// Open session windows. Launch adds each one and its Closed handler removes it, so the count
    /// tells Tick and MainClosing whether desktops are in use.
    /// </summary>
    internal readonly List<SessionWindow> Sessions = new();

    public MainWindow()
    {
        InitializeComponent();

        // Handlers are async lambdas, so gateway calls run without blocking the UI thread and
        // resume on it.
        bGw.Click += async (_, __) => await ConnectGateway(tGw.Text);
        bIn.Click += async (_, __) => await SignIn();
        bTotp.Click += async (_, __) => await Verify();
        bRec.Click += (_, __) => { _recovery = !_recovery; ShowTotp(); };
        bToOut.Click += async (_, __) => await SignOut();
        bEnOut.Click += async (_, __) => await SignOut();
        bEnrol.Click += (_, __) => Enrol();
        bChGw.Click += (_, __) => ShowGateway();
        bRefresh.Click += async (_, __) => await LoadTiles(spinner: true);
        bWho.Click += (_, __) => UserMenu();
        tCode.TextChanged += async (_, __) =>
        {
            if (_recovery) return;
            // Auto-submits once six digits are present, counting digits only, so "123 456" also
            // triggers. The IsEnabled check stops a second submit while one is in flight.
            if (tCode.Text.Count(char.IsDigit) == 6 && bTotp.IsEnabled)
                await Verify();
        };
        // Every keystroke re-renders from the cached items; no gateway call is made.
        tQ.TextChanged += (_, __) => { _q = tQ.Text.Trim().ToLowerInvariant(); tQph.Visibility = tQ.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Render(); };
        PreviewMouseMove += (_, __) => _lastInput = DateTime.UtcNow;
        PreviewKeyDown += (_, __) => _lastInput = DateTime.UtcNow;
        // Refreshes tiles when the window regains focus, but only if the last load started more
        // than 20 seconds ago.
        Activated += async (_, __) => { if (vWs.Visibility == Visibility.Visible && (DateTime.UtcNow - _lastTiles).TotalSeconds > 20) await LoadTiles(spinner: false); };
        _timer.Tick += async (_, __) => await Tick();
        _timer.Start();
        Closing += MainClosing;

        // With no saved gateway the address view is shown; otherwise the saved address is tried at
        // once.
        Loaded += async (_, __) =>
        {
            var gw = Settings.Gateway;
            if (string.IsNullOrWhiteSpace(gw)) ShowGateway();
            else await ConnectGateway(gw);
        };
    }

    private void Show(FrameworkElement v)
    {
        // Exactly one of the six views is visible after each call.
        foreach (var x in new FrameworkElement[] { vGw, vIn, vTotp, vEnrol, vBusy, vWs })
            x.Visibility = x == v ? Visibility.Visible : Visibility.Collapsed;
    }
    private static void Msg(Border b, TextBlock t, string? text)
    {
        // A null or empty text hides the banner, so Msg(…, null) is the standard way to clear an
        // error.
        b.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        t.Text = text ?? "";
    }
    private void Busy(string text) { busyT.Text = text; Show(vBusy); }

    // ---- Gateway -------------------------------------------------------

    private void ShowGateway(string? error = null)
    {
        // A locked gateway can't be changed once connected, so the view opens only when there is
        // an error to show or no client yet.
        if (Settings.GatewayLocked && _gw != null && string.IsNullOrEmpty(error))
        {
            MessageBox.Show(this, "The gateway address is set by your IT department.", AppInfo.Name);
            return;
        }
        // Pre-fills scheme and host of the live client, falling back to the saved setting.
        tGw.Text = _gw?.Base.GetLeftPart(UriPartial.Authority) ?? Settings.Gateway;
        tGw.IsReadOnly = Settings.GatewayLocked;
        Msg(gwErr, gwErrT, error);
        Show(vGw);
        tGw.Focus();
        tGw.SelectAll();
    }

    private async Task ConnectGateway(string text)
    {
        // Normalize returns null and a reason for unusable input; the reason is shown in the
        // gateway view.
        var u = GatewayClient.Normalize(text, out var why);
        if (u == null) { ShowGateway(why); return; }
        Busy("Connecting to " + u.Host + "...");
        var gw = new GatewayClient(u);
        try
        {
            // The new client must answer Me() before it replaces the old one; on failure it is
            // disposed and the old client stays.
            var me = await gw.Me();
            _gw?.Dispose();
            _gw = gw;
            _me = me;
            // Saves scheme and host, plus the path only when it differs from "/vdi/". A URI whose
            // path is /vdi/ is stored without it, while any other path is kept.
            if (!Settings.GatewayLocked) Settings.Gateway = u.GetLeftPart(UriPartial.Authority) + (u.AbsolutePath == "/vdi/" ? "" : u.AbsolutePath);
            Route();
        }
        catch (GatewayException gx)
        {
            gw.Dispose();
            ShowGateway(gx.Message);
        }
    }

    // ---- Routing -------------------------------------------------------

    private void Brand()
    {
        // Missing brand fields fall back to defaults: title "Workspace", no accent, no logo.
        var brand = Json.Obj(_me, "brand");
        var title = Json.Str(brand, "title", "Workspace");
        inTitle.Text = title;
        wsTitle.Text = title;
        Title = title + " - " + AppInfo.Name;
        inGw.Text = _gw!.Base.Host;
        wsGw.Text = _gw.Base.Host + "  |  " + AppInfo.Name + " " + AppInfo.Version;
        var accent = Json.Str(brand, "accent", "");
        // Only an exact "#" plus six hex digits is accepted. The brush goes into the application
        // resource "Acc", which later tile and header lookups use. Otherwise the brush already in
        // that resource is left as it is.
        if (Regex.IsMatch(accent ?? "", @"^#[0-9a-fA-F]{6}$"))
        {
            var br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent)!);
            br.Freeze();
            Application.Current.Resources["Acc"] = br;
            inLogoB.Background = br;
            wsLogoB.Background = br;
        }
        // A valid logo replaces the accent-coloured square behind it with a transparent one.
        var logo = DataImage(Json.Str(brand, "logo", ""));
        if (logo != null)
        {
            inLogo.Source = logo;
            wsLogo.Source = logo;
            inLogoB.Background = Brushes.Transparent;
            wsLogoB.Background = Brushes.Transparent;
        }
        var banner = Json.Str(_me, "banner", "This session is recorded.");
        // An empty banner from the gateway falls back to the same default text as a missing one.
        wsBanner.Text = string.IsNullOrEmpty(banner) ? "This session is recorded." : banner;
    }

    private void Route(string? note = null)
    {
        Brand();
        // Any state other than ok, totp or enrol, including a missing one, leads to the sign-in
        // view.
        var state = Json.Str(_me, "state");
        if (state == "ok") { ShowWs(); return; }
        if (state == "totp") { _recovery = false; ShowTotp(); return; }
        if (state == "enrol") { Msg(enErr, enErrT, null); Show(vEnrol); return; }
        ShowSignIn(note);
    }

    private void ShowSignIn(string? note)
    {
        // Session windows are closed whenever sign-in is shown, since the gateway state no longer
        // allows them.
        CloseAllSessions();
        Msg(inNote, inNoteT, note);
        Msg(inErr, inErrT, null);
        bChGw.Visibility = Settings.GatewayLocked ? Visibility.Collapsed : Visibility.Visible;
        // Demo mode lists the invented users from demoUsers and the shared password in the note
        // area.
        if (Json.Bool(_me, "demo") && Json.Has(_me, "demoUsers"))
        {
            var users = string.Join(", ", Json.Arr(_me, "demoUsers").Select(u => Json.Str(u, "user")));
            Msg(inDemo, inDemoT, "Demo mode - invented users: " + users + ". Password " + Json.Str(_me, "demoPassword") + ", authenticator code 000000.");
        }
        else inDemo.Visibility = Visibility.Collapsed;
        // The last user name is filled in only into an empty box. Focus then goes to the password
        // when a name is known.
        if (string.IsNullOrEmpty(tUser.Text)) tUser.Text = Settings.LastUser;
        tPw.Clear();
        bIn.IsEnabled = true;
        Show(vIn);
        if (string.IsNullOrEmpty(tUser.Text)) tUser.Focus(); else tPw.Focus();
    }

    private async Task SignIn()
    {
        var u = tUser.Text.Trim();
        // SecurePassword.Length checks for emptiness without reading the plain password.
        if (u.Length == 0 || tPw.SecurePassword.Length == 0) { Msg(inErr, inErrT, "Enter your user name and password."); return; }
        bIn.IsEnabled = false;
        Msg(inErr, inErrT, null);
        // The password is copied once and the box cleared before the request, so it isn't left in
        // the control while waiting.
        var pw = tPw.Password;
        tPw.Clear();
        try
        {
            // On success the button stays disabled until ShowSignIn enables it again;
            // GatewayException re-enables it below.
            await _gw!.Login(u, pw);
            pw = null;
            Settings.LastUser = u;
            _me = await _gw.Me();
            Route();
        }
        catch (GatewayException gx)
        {
            pw = null;
            bIn.IsEnabled = true;
            Msg(inErr, inErrT, gx.Message);
            tPw.Focus();
        }
    }

    // ---- Two-step verification / enrolment -----------------------------

    private void ShowTotp()
    {
        // Falls back to the user name when no display name is given.
        toWho.Text = Json.Str(_me, "display", Json.Str(_me, "user"));
        toHead.Text = _recovery ? "Recovery code" : "Two-step verification";
        toLead.Text = _recovery
            ? "Enter one of your recovery codes (each works once)."
            : "Open your authenticator app and enter the 6-digit code for " + Json.Str(Json.Obj(_me, "brand"), "title", "this workspace") + ".";
        bRec.Content = _recovery ? "Use the authenticator app" : "Lost your phone? Use a recovery code";
        // The remember-device box appears only when the gateway reports trustedDevice.
        cRem.Visibility = Json.Bool(_me, "trustedDevice") ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the box fires TextChanged with zero digits, so no auto-submit happens.
        tCode.Text = "";
        Msg(toErr, toErrT, null);
        bTotp.IsEnabled = true;
        Show(vTotp);
        tCode.Focus();
    }

    private async Task Verify()
    {
        // Guards against double submission from the button and from auto-submit.
        if (!bTotp.IsEnabled) return;
        var code = tCode.Text.Trim();
        if (code.Length == 0) return;
        bTotp.IsEnabled = false;
        Msg(toErr, toErrT, null);
        try
        {
            var data = await _gw!.Totp(code, cRem.IsChecked == true);
            // -1 means the field is absent. The warning fires only in recovery mode with 0–2 codes
            // left: 2 warns, 3 or -1 does not.
            var left = Json.Int(data, "recoveryLeft", -1);
            if (_recovery && left >= 0 && left < 3)
                MessageBox.Show(this, "Only " + left + " recovery codes are left - ask your IT department to reset your authenticator.",
                                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            _me = await _gw.Me();
            Route();
        }
        catch (GatewayException gx)
        {
            bTotp.IsEnabled = true;
            Msg(toErr, toErrT, gx.Message);
            tCode.Focus();
            tCode.SelectAll();
        }
    }

    private void Enrol()
    {
        // Enrolment opens a SessionWindow with default item and result. It is not added to
        // Sessions, so CloseAllSessions and the idle check ignore it.
        var w = new SessionWindow(this, _gw!, default, default, null) { Owner = this };
        w.Closed += async (_, __) =>
        {
            // After the enrolment window closes, Me() is read again so Route shows the next step;
            // a failure stays on the enrolment view with the error.
            try { _me = await _gw!.Me(); Route(); } catch (GatewayException ge) { Msg(enErr, enErrT, ge.Message); }
        };
        w.Show();
    }

    private async Task SignOut(string? note = null)
    {
        CloseAllSessions();
        // Local sign-out continues even without a client. Me() is then re-read so Route gets the
        // gateway's signed-out state. If that call fails, the old _me is kept for the brand and
        // sign-in is shown, because its state would route back to the signed-in views.
        if (_gw != null) await _gw.Logout();
        // Clearing the tiles makes the next workspace load show the spinner instead of the
        // previous user's items.
        _items.Clear();
        note ??= "You are signed out.";
        try { _me = await _gw!.Me(); } catch (GatewayException) { ShowSignIn(note); return; }
        Route(note);
    }

    /// <summary>
    /// Iterates over a copy because each Close runs the Closed handler that removes the window from
    /// Sessions. Exceptions are swallowed so one window can't stop the rest.
    /// </summary>
    private void CloseAllSessions() { foreach (var s in Sessions.ToArray()) { try { s.Close(); } catch { } } }

    private void MainClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Asks only when session windows are open; Cancel keeps the main window open.
        if (Sessions.Count > 0 && MessageBox.Show(this, Sessions.Count + " session window(s) are open. Close them? Your desktops keep running - you can resume them later.",
            AppInfo.Name, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        { e.Cancel = true; return; }
        CloseAllSessions();
    }

    private async Task Tick()
    {
        if (_gw == null || vWs.Visibility != Visibility.Visible) return;
        // The idle limit comes from the gateway in minutes, defaulting to 30. With idleMin 30 and
        // last input 31 minutes ago, sign-out runs, but only when no session window is open.
        var idle = Json.Int(_me, "idleMin", 30);
        if (Sessions.Count == 0 && (DateTime.UtcNow - _lastInput).TotalMinutes > idle)
        { await SignOut("You were signed out after a period of inactivity."); return; }
        // Periodic refresh happens only while this window is active and the last load started over
        // 60 seconds ago.
        if (IsActive && (DateTime.UtcNow - _lastTiles).TotalSeconds > 60) await LoadTiles(spinner: false);
    }

    // ---- Workspace -----------------------------------------------------

    private void ShowWs()
    {
        var name = Json.Str(_me, "display", Json.Str(_me, "user"));
        // Drops any prefix up to the last backslash, so "DOM\a b" shows as "a b". The greeting
        // uses the first word, "a".
        var plain = name.Contains('\\') ? name[(name.LastIndexOf('\\') + 1)..] : name;
        wsNm.Text = plain;
        wsAv.Text = Initials(plain);
        var h = DateTime.Now.Hour;
        // Local hour decides the greeting: 0–11 morning, 12–17 afternoon, 18–23 evening.
        wsHi.Text = (h < 12 ? "Good morning" : h < 18 ? "Good afternoon" : "Good evening") + ", " + plain.Split(' ')[0];
        Chips();
        Show(vWs);
        // Resets the idle clock so the timeout counts from arrival in the workspace.
        _lastInput = DateTime.UtcNow;
        // Not awaited, so the view appears at once and the tiles fill in when loaded.
        _ = LoadTiles(spinner: true);
    }

    private void Chips()
    {
        // All chips are rebuilt on each click so only the chip matching _filter is checked.
        wsChips.Children.Clear();
        foreach (var (key, label) in new[] { ("all", "All"), ("desktop", "Desktops"), ("app", "Apps"), ("fav", "Favourites") })
        {
            var b = new System.Windows.Controls.Primitives.ToggleButton { Content = label, Style = (Style)FindResource("Chip"), IsChecked = _filter == key, Tag = key };
            b.Click += (_, __) => { _filter = (string)b.Tag; Chips(); Render(); };
            wsChips.Children.Add(b);
        }
    }

    internal async Task LoadTiles(bool spinner)
    {
        if (_gw == null) return;
        // Stamped before the request, so Activated and Tick won't start another load within their
        // 20- and 60-second windows.
        _lastTiles = DateTime.UtcNow;
        // The spinner replaces the body only when nothing is cached; otherwise old tiles stay
        // until new ones arrive.
        if (spinner && _items.Count == 0)
        {
            wsBody.Children.Clear();
            wsBody.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 4, Margin = new Thickness(0, 60, 0, 0) });
        }
        try
        {
            var data = await _gw.Tiles();
            _items = Json.Arr(data, "items").ToList();
            Msg(wsErr, wsErrT, null);
            Render();
        }
        catch (GatewayException gx)
        {
            // A 401 means the sign-in has lapsed. Me() is re-read (failure ignored) so Route shows
            // the right view with a note.
            if (gx.Status == 401) { try { _me = await _gw.Me(); } catch (GatewayException) { } Route("Your sign-in has expired - sign in again."); return; }
            Msg(wsErr, wsErrT, gx.Message);
            // Removes a lone spinner on failure; cached tiles stay visible beside the error.
            if (_items.Count == 0) wsBody.Children.Clear();
        }
    }

    private void Render()
    {
        // Skips rebuilding while the workspace is hidden, unless the body is empty.
        if (vWs.Visibility != Visibility.Visible && wsBody.Children.Count > 0) return;
        // Search matches a substring of name, description and osLabel joined and lower-cased.
        var shown = _items.Where(x => _q.Length == 0 || (Json.Str(x, "name") + " " + Json.Str(x, "description") + " " + Json.Str(x, "osLabel")).ToLowerInvariant().Contains(_q)).ToList();
        var nd = _items.Count(x => Json.Str(x, "kind") == "desktop");
        var na = _items.Count - nd;
        // Counts use all items, not the filtered list. Every non-desktop counts as an app: 1
        // desktop and 3 others gives "1 desktop and 3 apps available to you".
        wsSub.Text = _items.Count > 0 ? nd + " desktop" + (nd == 1 ? "" : "s") + " and " + na + " app" + (na == 1 ? "" : "s") + " available to you" : "";
        wsBody.Children.Clear();

        // Resume and Favourites groups appear only for "all" with no search text. An item can then
        // show up in several groups.
        if (_filter == "all" && _q.Length == 0) Group("Resume", shown.Where(x => Json.Has(x, "session")));
        if ((_filter == "all" && _q.Length == 0) || _filter == "fav") Group("Favourites", shown.Where(x => Json.Bool(x, "fav")));
        if (_filter == "all" || _filter == "desktop") Group("Desktops", shown.Where(x => Json.Str(x, "kind") == "desktop"));
        if (_filter == "all" || _filter == "app") Group("Apps", shown.Where(x => Json.Str(x, "kind") == "app"));

        // The empty message tells "nothing assigned" apart from "filter or search hides
        // everything".
        if (wsBody.Children.Count == 0)
            wsBody.Children.Add(new TextBlock { Text = _items.Count > 0 ? "Nothing matches." : "No desktops or apps are assigned to you yet - ask your IT department.", Foreground = (Brush)FindResource("Mut"), Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
    }

    private void Group(string title, IEnumerable<JsonElement> list)
    {
        var items = list.ToList();
        // Empty groups add no header.
        if (items.Count == 0) return;
        var head = new TextBlock { Margin = new Thickness(0, 18, 0, 10), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Mut") };
        head.Inlines.Add(title.ToUpperInvariant() + "  ");
        head.Inlines.Add(new System.Windows.Documents.Run(items.Count.ToString()) { Foreground = (Brush)FindResource("Acc") });
        wsBody.Children.Add(head);
        var row = new WrapPanel();
        foreach (var it in items) row.Children.Add(Tile(it));
        wsBody.Children.Add(row);
    }

    private static uint Hash(string s)
    {
        uint h = 0;
        // Wrapping multiply-by-31 hash, stable across runs unlike string.GetHashCode in .NET Core.
        // "ab" gives 97*31+98 = 3105, and 3105 % 8 = 1 picks Grad[1].
        foreach (var c in s ?? "") h = unchecked(h * 31 + c);
        return h;
    }

    private FrameworkElement TileIcon(JsonElement it, double size)
    {
        var kind = Json.Str(it, "kind");
        var os = Json.Str(it, "os");
        // Desktops get a colour pair by os. Apps get one of the Grad pairs chosen by a hash of the
        // name, so the same app keeps its colour.
        var pal = (kind == "desktop"
            ? (os == "linux" ? "#f97316,#c2410c" : os == "win11" ? "#0ea5e9,#2563eb" : "#2563eb,#1e3a8a")
            : Grad[Hash(Json.Str(it, "name")) % Grad.Length]).Split(',');
        var ic = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(pal[0])!, (Color)ColorConverter.ConvertFromString(pal[1])!, 45);
        var box = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = ic };
        var img = DataImage(Json.Str(it, "icon", ""));
        // A gateway-supplied icon replaces the gradient with a white box and an inset image.
        if (img != null)
        {
            box.Background = Brushes.White;
            box.Child = new Image { Source = img, Margin = new Thickness(size / 8) };
            return box;
        }
        // Desktops get an icon-font glyph chosen by os; apps without an icon get their name's
        // initials.
        var glyph = kind == "desktop" ? (os == "linux" ? "\uE756" : "\uE7F4") : null;
        if (glyph != null)
            box.Child = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = size * 0.45, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        else
            box.Child = new TextBlock { Text = Initials(Json.Str(it, "name")), FontSize = size * 0.36, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return box;
    }

    private UIElement Tile(JsonElement it)
    {
        // A tile is dimmed when inWindow is false. Dimmed tiles get no launch click, key, hover or
        // context menu, but their star button still works.
        bool dim = !Json.Bool(it, "inWindow");
        var sess = Json.Obj(it, "session");
        var kind = Json.Str(it, "kind");
        var card = new Border
        {
            Width = 250, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12), Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
            Cursor = dim ? Cursors.Arrow : Cursors.Hand, Opacity = dim ? 0.6 : 1,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.06 },
            Focusable = true,
        };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = TileIcon(it, 46);
        g.Children.Add(icon);

        var sp = new StackPanel { Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = Json.Str(it, "name"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = Json.Str(it, "name") });
        string desc = kind == "desktop"
            ? Json.Str(it, "osLabel") + (Json.Bool(it, "multi") ? " · shared" : " · personal")
            : (Json.Str(it, "description").Length > 0 ? Json.Str(it, "description") : Json.Str(it, "osLabel"));
        sp.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = (Brush)FindResource("Mut"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(sp, 1);
        g.Children.Add(sp);

        bool fav = Json.Bool(it, "fav");
        var star = new Button
        {
            Style = (Style)FindResource("Link"),
            Content = fav ? "★" : "☆", FontSize = 18,
            Foreground = fav ? new SolidColorBrush(Color.FromRgb(245, 158, 11)) : (Brush)FindResource("Mut"),
            ToolTip = fav ? "Remove from favourites" : "Add to favourites",
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The card's mouse-up handler skips clicks whose source is a text block inside a button
        // template, which is how the star click is kept from launching.
        star.Click += async (_, e) => { e.Handled = true; await ToggleFav(it); };
        Grid.SetColumn(star, 2);
        g.Children.Add(star);

        var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // A session object gives a Running or Disconnected badge. Otherwise a dimmed tile shows
        // the gateway's "why" text or a default.
        if (sess.ValueKind == JsonValueKind.Object)
        {
            var disc = Json.Str(sess, "state") == "disconnected";
            foot.Children.Add(Badge(disc ? "Disconnected" : "Running", disc ? "#FEF6E7" : "#E7F6EC", disc ? "#B54708" : "#067647"));
        }
        else if (dim)
            foot.Children.Add(Badge(Json.Str(it, "why", "not available now"), "#EEF1F6", "#5F6B7E"));
        if (!dim)
        {
            // Inserted first and docked right, so the badge added earlier fills the remaining
            // space on the left.
            var go = new TextBlock { Text = (sess.ValueKind == JsonValueKind.Object ? "Resume" : "Open") + " →", Foreground = (Brush)FindResource("Acc"), FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(go, Dock.Right);
            foot.Children.Insert(0, go);
        }
        Grid.SetRow(foot, 1);
        Grid.SetColumnSpan(foot, 3);
        g.Children.Add(foot);

        card.Child = g;
        if (!dim)
        {
            card.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource is TextBlock tb && tb.TemplatedParent is Button) return; Launch(it); };
            card.KeyDown += (s, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Launch(it); } };
            card.MouseEnter += (s, e) => card.BorderBrush = (Brush)FindResource("Acc");
            card.MouseLeave += (s, e) => card.BorderBrush = (Brush)FindResource("Line");
            var menu = new ContextMenu();
            var open = new MenuItem { Header = sess.ValueKind == JsonValueKind.Object ? "Resume" : "Open" };
            open.Click += (s, e) => Launch(it);
            menu.Items.Add(open);
            var f = new MenuItem { Header = fav ? "Remove from favourites" : "Add to favourites" };
            f.Click += async (s, e) => await ToggleFav(it);
            menu.Items.Add(f);
            card.ContextMenu = menu;
        }
        // Screen readers announce the card by the item name.
        SetAutomationName(card, Json.Str(it, "name"));
        return card;
    }

    private static void SetAutomationName(UIElement e, string name) => AutomationProperties.SetName(e, name);

    private Border Badge(string text, string bg, string fg) => new()
    {
        CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left,
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)!),
        Child = new TextBlock { Text = text, FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg)!) },
    };

    /// <summary>
    /// The tile's JsonElement isn't updated locally. The inverse of its fav flag is sent, then
    /// tiles are reloaded to show the new state.
    /// </summary>
    private async Task ToggleFav(JsonElement it)
    {
        try { await _gw!.Fav(Json.Str(it, "key"), !Json.Bool(it, "fav")); await LoadTiles(spinner: false); }
        catch (GatewayException gx) { Msg(wsErr, wsErrT, gx.Message); }
    }

    // ---- User menu + history -------------------------------------------

    private void UserMenu()
    {
        // The menu is built on each click, so items reflect the current user and lock setting.
        var cm = new ContextMenu { PlacementTarget = bWho, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        cm.Items.Add(new MenuItem { Header = Json.Str(_me, "display", Json.Str(_me, "user")) + "  (" + Json.Str(_me, "user") + ")", IsEnabled = false });
        cm.Items.Add(new Separator());
        var hist = new MenuItem { Header = "Recent sign-ins" };
        hist.Click += async (s, e) => await History();
        cm.Items.Add(hist);
        if (!Settings.GatewayLocked)
        {
            var gwi = new MenuItem { Header = "Change gateway..." };
            // Signs out first, so changing gateway never leaves a session bound to the old one.
            gwi.Click += async (s, e) => { await SignOut(); ShowGateway(); };
            cm.Items.Add(gwi);
        }
        var ab = new MenuItem { Header = "About" };
        ab.Click += (s, e) => MessageBox.Show(this, AppInfo.Name + " " + AppInfo.Version + "\n\nGateway: " + _gw?.Base + "\n\nEvery session is recorded by the gateway for security and compliance.", AppInfo.Name);
        cm.Items.Add(ab);
        cm.Items.Add(new Separator());
        var so = new MenuItem { Header = "Sign out" };
        so.Click += async (s, e) => await SignOut();
        cm.Items.Add(so);
        cm.IsOpen = true;
    }

    /// <summary>
    /// Maps gateway event codes to labels; unknown codes are shown raw by History.
    /// </summary>
    private static readonly Dictionary<string, string> EventLabels = new()
    {
        ["login"] = "Signed in",
        ["password-ok"] = "Password accepted",
        ["refused"] = "Refused",
        ["locked"] = "Locked",
        ["enrolled"] = "Authenticator set up",
        ["enrol-start"] = "Authenticator set-up started",
        ["launch"] = "Session started",
        ["logout"] = "Signed out",
        ["session-end"] = "Session ended",
        ["logoff"] = "Logged off",
        ["totp-reset"] = "Authenticator reset",
    };

    private async Task History()
    {
        try
        {
            var data = await _gw!.Events();
            // Shows at most the first 25 events. Times that parse are converted to local short
            // date and time; others are shown as sent.
            var lines = Json.Arr(data, "events").Take(25).Select(x =>
            {
                var when = DateTime.TryParse(Json.Str(x, "at"), out var d) ? d.ToLocalTime().ToString("g") : Json.Str(x, "at");
                var ev = Json.Str(x, "ev");
                var label = EventLabels.TryGetValue(ev, out var l) ? l : ev;
                // The detail and address parts are appended only when non-empty.
                return when + "   " + label + (Json.Str(x, "detail").Length > 0 ? " - " + Json.Str(x, "detail") : "") + (Json.Str(x, "ip").Length > 0 ? "  (" + Json.Str(x, "ip") + ")" : "");
            });
            var body = string.Join("\n", lines);
            MessageBox.Show(this, body.Length > 0 ? body : "No activity yet.", "Recent sign-ins", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (GatewayException gx) { Msg(wsErr, wsErrT, gx.Message); }
    }

    // ---- Launching -----------------------------------------------------

    private void Launch(JsonElement it)
    {
        var key = Json.Str(it, "key");
        // One window per item key: a second launch restores and focuses the existing window
        // instead of opening another.
        var existing = Sessions.FirstOrDefault(s => s.Key == key);
        if (existing != null)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        // Both dialogs are modal; cancelling either one returns without creating a window.
        var ask = new LaunchDialog(this, it, _me) { Owner = this };
        if (ask.ShowDialog() != true) return;
        var prog = new LaunchProgress(this, _gw!, it, ask.Keyboard, true, ask.Client) { Owner = this };
        if (prog.ShowDialog() != true || prog.Result.ValueKind != JsonValueKind.Object)
        {
            // When progress reports NeedAck, the whole flow restarts from the launch dialog.
            if (prog.NeedAck) Launch(it);
            return;
        }
        if (Json.Has(prog.Result, "native"))
        {
            // Native results go to NativeLauncher; no window is tracked, so only input time and
            // tiles are updated.
            NativeLauncher.Open(this, prog.Result);
            _lastInput = DateTime.UtcNow;
            _ = LoadTiles(spinner: false);
            return;
        }
        var win = new SessionWindow(this, _gw!, it, prog.Result, ask.Keyboard);
        Sessions.Add(win);
        // The Closed handler removes the window from Sessions and reloads tiles so session badges
        // update.
        win.Closed += async (s, __) =>
        {
            Sessions.Remove(win);
            _lastInput = DateTime.UtcNow;
            await LoadTiles(spinner: false);
        };
        win.Show();
    }

    internal void SessionSignedOut()
    {
        // Runs on the dispatcher so it can be called from another thread. The Me() failure is
        // ignored and Route uses whatever state _me then holds.
        Dispatcher.InvokeAsync(async () =>
        {
            try { _me = await _gw!.Me(); } catch (GatewayException) { }
            Route("Your sign-in has expired - sign in again.");
        });
    }

    // ---- Helpers -------------------------------------------------------

    internal static string Initials(string n)
    {
        // Dots and underscores split words. "ab_cd" gives "AC", a single word gives one letter,
        // and null or empty gives "?".
        var parts = (n ?? "?").Replace('.', ' ').Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var a = parts.Length > 0 ? parts[0][..1] : "?";
        var b = parts.Length > 1 ? parts[1][..1] : "";
        return (a + b).ToUpperInvariant();
    }

    /// <summary>Decode a data: URI as returned by the gateway (icons, logos).
    /// SVG and oversized or malformed input is refused, not guessed at.</summary>
    internal static BitmapImage? DataImage(string? uri)
    {
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return null;
        if (uri.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase)) return null;
        // The payload starts right after ";base64,", which is 8 characters long.
        var at = uri.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(uri[(at + 8)..]);
            // Decoded images over 2 MiB are refused.
            if (bytes.Length > 2 * 1024 * 1024) return null;
            var b = new BitmapImage();
            using var m = new MemoryStream(bytes);
            b.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // afterwards. Freeze lets the bitmap be shared.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.DecodePixelWidth = 128;   // logos are drawn small; never hold a 4K bitmap
            b.StreamSource = m;
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }

    /// <summary>
    /// Eight colour pairs for app icons, indexed by Hash(name) % 8.
    /// </summary>
    private static readonly string[] Grad = {
        "#2563eb,#7c3aed", "#0ea5e9,#2563eb", "#16a34a,#0d9488", "#f59e0b,#ef4444",
        "#db2777,#9333ea", "#0891b2,#4f46e5", "#ea580c,#db2777", "#4d7c0f,#15803d" };
}
