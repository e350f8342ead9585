/*
 * Builds the three modal windows a launch goes through: a confirmation form, a progress pane that
 * talks to the gateway, and a password prompt. LaunchDialog reads the item JSON and the user JSON
 * to show recording notices, client choices, a keyboard layout and the session's permissions, and
 * exposes the chosen keyboard tag and client once Connect is clicked. LaunchProgress takes a
 * keyboard tag, acknowledgement flag and client name and keeps posting launch requests until it
 * gets a final answer. That answer can be a result, a need for acknowledgement, or an error. When
 * the gateway asks for a password, LaunchProgress opens PasswordPrompt mid-loop. The saved
 * keyboard choice lives in Settings.Keyboard, which the confirmation form reads to preselect a
 * layout and writes back on Connect.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorroBex;

/// What is about to happen, and with whom. Also the place every compliance banner appears.
public sealed class LaunchDialog : Window
{
    /// <summary>
    /// Set only by the Connect handler; an empty string means the desktop's default layout.
    /// </summary>
    public string? Keyboard { get; private set; }
    public string? Client { get; private set; }

    /// <summary>
    /// Each entry is a tag and its label. The first entry, with an empty tag, is the fallback
    /// selection when the saved tag matches none.
    /// </summary>
    private static readonly string[][] Layouts =
    {
        new[] { "", "Default of the desktop" },
        new[] { "en-us-qwerty", "English (US)" }, new[] { "en-gb-qwerty", "English (UK)" },
        new[] { "de-de-qwertz", "German" }, new[] { "de-ch-qwertz", "German (Switzerland)" },
        new[] { "fr-fr-azerty", "French" }, new[] { "fr-ch-qwertz", "French (Switzerland)" },
        new[] { "it-it-qwerty", "Italian" }, new[] { "es-es-qwerty", "Spanish" },
        new[] { "pt-br-qwerty", "Portuguese (Brazil)" }, new[] { "sv-se-qwerty", "Swedish" },
        new[] { "da-dk-qwerty", "Danish" }, new[] { "no-no-qwerty", "Norwegian" },
        new[] { "hu-hu-qwertz", "Hungarian" }, new[] { "tr-tr-qwerty", "Turkish" },
        new[] { "ja-jp-qwerty", "Japanese" },
    };

    public LaunchDialog(Window owner, JsonElement it, JsonElement me)
    {
        // The presence of a "session" key alone decides resume mode, which changes the title, the
        // subtitle suffix and the button label.
        var resume = Json.Has(it, "session");
        Title = (resume ? "Resume " : "Open ") + Json.Str(it, "name");
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = Brushes.White; FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"); FontSize = 14;

        var sp = new StackPanel { Margin = new Thickness(26) };
        var kind = Json.Str(it, "kind");
        sp.Children.Add(Ui.Text(Json.Str(it, "name"), 20, true, null, new Thickness(0, 0, 0, 2)));
        // For example, a desktop with osLabel "Windows 11" reads "Windows 11 desktop", and an app
        // with an empty description falls back to "App on Windows 11".
        var sub = (kind == "desktop" ? Json.Str(it, "osLabel") + " desktop" :
            "App on " + (Json.Str(it, "description").Length > 0 ? Json.Str(it, "description") : Json.Str(it, "osLabel")));
        if (resume)
            sub += Json.Str(Json.Obj(it, "session"), "state") == "disconnected"
                ? " · reconnects your session" : " · your session is running";
        sp.Children.Add(Ui.Text(sub, 13, false, Ui.Res("Mut"), new Thickness(0, 0, 0, 16)));

        var pol = Json.Obj(it, "policy");
        // A missing "recorded" key counts as recorded, so only an explicit false hides the
        // recording banner and shows the not-recorded note instead.
        var recorded = !Json.Has(pol, "recorded") || Json.Bool(pol, "recorded");
        var banner = Json.Str(me, "banner");
        // An empty banner in the user JSON falls back to this fixed sentence.
        if (banner.Length == 0) banner = "This session is recorded.";

        // A desktop or app that admin turned "record" off for says so in plain words. Admin is
        // configuring something for users to trust, so the row needs to state the boundary, not
        // just omit it quietly.
        if (!recorded)
        {
            var nb = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF6)),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14),
            };
            var nsp = new StackPanel();
            nsp.Children.Add(Ui.Text($"This {(kind == "app" ? "app" : "desktop")} is not recorded.", 14, true, null, new Thickness(0)));
            nsp.Children.Add(Ui.Text("Your administrator switched recording off for it.", 12, false, Ui.Res("Mut"), new Thickness(0, 4, 0, 0)));
            nb.Child = nsp;
            sp.Children.Add(nb);
        }

        var pbBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xEC, 0xEA)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 14),
        };
        var pb = new StackPanel();
        pb.Children.Add(Ui.Text("●  " + banner, 14, true, new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x18)), new Thickness(0)));
        pb.Children.Add(Ui.Text("The screen, sound and file transfers of this session are recorded for security and compliance.", 12, false, Ui.Res("Mut"), new Thickness(0, 4, 0, 0)));
        pbBorder.Child = pb;
        // The red banner is always built but added only when recorded, so exactly one of the two
        // notices appears.
        if (recorded) sp.Children.Add(pbBorder);

        CheckBox? ack = null;
        // The tick box exists only for recorded sessions whose user JSON demands it. While it
        // exists, the connect button starts disabled.
        if (recorded && Json.Bool(me, "ackRequired"))
        {
            ack = new CheckBox { Content = "I understand that this session is recorded", Margin = new Thickness(0, 0, 0, 12) };
            sp.Children.Add(ack);
        }

        // The policy lists the clients offered: HTML5, and RDP and SPICE where admin has switched
        // them on.
        var offered = Json.Arr(pol, "clients").Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!).Where(x => x is "html5" or "rdp" or "spice").ToList();
        // The filter drops non-strings and unknown names, and an empty result becomes html5. That
        // guarantees offered[0] exists for the Connect handler.
        if (offered.Count == 0) offered.Add("html5");
        var radios = new List<RadioButton>();
        // With a single client there is no choice to show, and the Connect handler uses that
        // client.
        if (offered.Count > 1)
        {
            sp.Children.Add(new TextBlock { Text = "Open with", Style = (Style)Application.Current.FindResource("Lbl") });
            // The keys are exactly the three names the filter keeps, so the lookup by client name
            // cannot miss.
            var why = new Dictionary<string, string[]>
            {
                ["html5"] = new[] { "Session window", "Opens here, nothing else to install." },
                ["rdp"] = new[] { "Remote Desktop Connection", "Windows' own client: all monitors, USB devices, smart cards." },
                ["spice"] = new[] { "SPICE viewer", "remote-viewer (virt-viewer for Windows) must be installed." },
            };
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
            foreach (var c in offered)
            {
                var item = new StackPanel();
                item.Children.Add(new TextBlock { Text = why[c][0], FontWeight = FontWeights.SemiBold });
                item.Children.Add(new TextBlock
                {
                    Text = why[c][1], FontSize = 12, Foreground = Ui.Res("Mut"), TextWrapping = TextWrapping.Wrap,
                });
                // Only the first radio is checked, because radios is still empty when it is
                // created.
                var rb = new RadioButton { Content = item, Tag = c, GroupName = "cli", IsChecked = radios.Count == 0, Margin = new Thickness(0, 0, 0, 8) };
                radios.Add(rb);
                box.Children.Add(rb);
            }
            sp.Children.Add(box);
        }

        sp.Children.Add(new TextBlock { Text = "Keyboard", Style = (Style)Application.Current.FindResource("Lbl") });
        var kb = new ComboBox();
        var cur = Settings.Keyboard;
        foreach (var l in Layouts)
        {
            var item = new ComboBoxItem { Content = l[1], Tag = l[0] };
            kb.Items.Add(item);
            // A saved tag of "" matches the first entry, so a stored desktop default is reselected
            // too.
            if (l[0] == cur) kb.SelectedItem = item;
        }
        if (kb.SelectedItem == null) kb.SelectedIndex = 0;
        sp.Children.Add(kb);

        // What the session this opens is actually allowed to do. Shown as plain words rather
        // than toggles, because this is information the user needs, not a preference.
        var rules = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var caps = new[] { new[] { "clipIn", "Paste into the desktop" }, new[] { "clipOut", "Copy from the desktop" },
            new[] { "upload", "Upload files" }, new[] { "download", "Download files" },
            new[] { "printing", "Print to PDF" }, new[] { "audioOut", "Sound" },
            new[] { "mic", "Microphone" }, new[] { "camera", "Camera" } };
        foreach (var c in caps)
        {
            // Each capability becomes a green tick chip when its policy flag is true and a grey
            // cross chip otherwise.
            var on = Json.Bool(pol, c[0]);
            rules.Children.Add(new Border
            {
                Background = new SolidColorBrush(on ? Color.FromRgb(0xE7, 0xF6, 0xEC) : Color.FromRgb(0xEE, 0xF1, 0xF6)),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock
                {
                    Text = (on ? "✓ " : "✕ ") + c[1], FontSize = 12,
                    Foreground = new SolidColorBrush(on ? Color.FromRgb(0x06, 0x76, 0x47) : Color.FromRgb(0x5F, 0x6B, 0x7E)),
                },
            });
        }
        sp.Children.Add(rules);
        var camNote = Json.Str(pol, "cameraNote");
        if (camNote.Length > 0) sp.Children.Add(Ui.Text(camNote, 12, false, Ui.Res("Mut")));

        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var go = new Button { Content = resume ? "Resume" : "Connect", IsDefault = true,
                              Style = (Style)Application.Current.FindResource("Pri"), IsEnabled = ack == null };
        if (ack != null)
        {
            ack.Checked += (_, _) => go.IsEnabled = true;
            ack.Unchecked += (_, _) => go.IsEnabled = false;
        }
        go.Click += (_, _) =>
        {
            // The tag is stored back to Settings.Keyboard, so the next dialog preselects the same
            // layout.
            Keyboard = ((ComboBoxItem)kb.SelectedItem).Tag as string ?? "";
            Settings.Keyboard = Keyboard;
            var sel = radios.FirstOrDefault(r => r.IsChecked == true);
            // With a single offered client no radios exist, sel is null, and that one client is
            // used.
            Client = sel != null ? (string)sel.Tag! : offered[0];
            DialogResult = true;
        };
        sp.Children.Add(Ui.Buttons(cancel, go));
        Content = sp;
    }
}

/// Busy pane with the retry loop the gateway expects: a wait with retryAfterSec is never an error
/// in this workspace.
public sealed class LaunchProgress : Window
{
    /// <summary>
    /// Holds the final launch response; it is set only on the path that finishes with true.
    /// </summary>
    public JsonElement Result { get; private set; }
    /// <summary>
    /// Set when the gateway demands an acknowledgement. The window then closes with false, so this
    /// flag is how a caller tells that case apart from a cancel.
    /// </summary>
    public bool NeedAck { get; private set; }
    private readonly TextBlock _status, _err;
    private readonly System.Windows.Controls.ProgressBar _bar;
    private bool _closed;

    /// <summary>
    /// The first call wins. Later calls from the loop, the cancel button or after closing are
    /// ignored, so DialogResult is assigned at most once.
    /// </summary>
    private void Finish(bool ok)
    {
        if (_closed) return;
        _closed = true;
        try { DialogResult = ok; } catch (InvalidOperationException) { /* owner already closed */ }
    }

    /// <summary>
    /// Cancelled by both the Cancel button and the Closed handler, and passed to each launch
    /// request and retry delay so waits end promptly.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    public LaunchProgress(Window owner, GatewayClient gw, JsonElement it, string kbd, bool ack, string client)
    {
        Title = "Connecting"; Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = Brushes.White; FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"); FontSize = 14;

        var sp = new StackPanel { Margin = new Thickness(26) };
        sp.Children.Add(Ui.Text("Connecting to " + Json.Str(it, "name"), 18, true, null));
        _status = Ui.Text("Assigning a " + (Json.Str(it, "kind") == "desktop" ? "desktop" : "host") + "...", 13, false, Ui.Res("Mut"), null);
        sp.Children.Add(_status);
        _bar = new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 8) };
        sp.Children.Add(_bar);
        _err = Ui.Text("", 13, false, Ui.Res("Err"));
        _err.Visibility = Visibility.Collapsed;
        sp.Children.Add(_err);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => { _cts.Cancel(); Finish(false); };
        sp.Children.Add(Ui.Buttons(cancel));
        Content = sp;
        // The wait loop runs on the dispatcher after each await, so it can still be looping
        // when the window is already shut - cancel it so it never calls DialogResult on a
        // window that is down.
        Closed += (_, _) => { _closed = true; _cts.Cancel(); };

        // The requests start from Loaded rather than the constructor, so they only run once the
        // window is on screen.
        Loaded += async (_, _) =>
        {
            // Only a profile name goes over the wire; the measurement never leaves the machine.
            var net = "";
            // A null client counts as html5. Only html5 with the "auto" network profile is
            // measured, and otherwise net stays empty.
            if ((client ?? "html5") == "html5" && Json.Str(Json.Obj(it, "policy"), "netProfile") == "auto")
            {
                _status.Text = "Measuring your connection...";
                net = await MeasureNet(gw);
            }
            await Run(gw, it, kbd, ack, null, client ?? "html5", net);
        };
    }

    /// Three cheap session requests; the median round trip picks the network profile.
    private static async Task<string> MeasureNet(GatewayClient gw)
    {
        // Failed requests are simply skipped, so zero to three samples remain.
        var samples = new List<double>();
        for (int i = 0; i < 3; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { await gw.Me(); samples.Add(sw.Elapsed.TotalMilliseconds); }
            catch (GatewayException) { }
        }
        if (samples.Count == 0) return "wan";  // no answer, fall back to the default profile
        samples.Sort();
        // For example, samples 12, 35 and 90 ms sort to index 1, giving 35. With two samples the
        // larger one is taken.
        var med = samples[samples.Count / 2];
        // Under 20 ms gives "lan", under 80 ms gives "wan", and 80 ms or more gives "low", so a 35
        // ms median yields "wan".
        return med < 20 ? "lan" : med < 80 ? "wan" : "low";
    }

    private async Task Run(GatewayClient gw, JsonElement it, string kbd, bool ack, string? password,
                           string client, string net)
    {
        // Counts wait responses, so the status shows an attempt number from the second wait on.
        int tries = 0;
        while (!_cts.IsCancellationRequested)
        {
            // The body is rebuilt on each pass, so a password appears only in the request right
            // after the prompt.
            var body = new Dictionary<string, object?>
            {
                ["poolId"] = Json.Str(it, "poolId"), ["appId"] = Json.Str(it, "appId"),
                ["ack"] = ack, ["kbd"] = kbd ?? "",
                ["client"] = client, ["net"] = net ?? "",
            };
            if (password != null) body["password"] = password;
            JsonElement res;
            // A gateway error shows its message in place of the bar and ends the loop. The window
            // stays open until the user presses Cancel.
            try { res = await gw.Launch(body, _cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (GatewayException e)
            {
                _bar.Visibility = Visibility.Collapsed;
                _status.Text = "";
                _err.Text = e.Message;
                _err.Visibility = Visibility.Visible;
                break;
            }
            // The password is used once; later retries after a wait go without it.
            password = null;
            // If cancellation arrived during the await, the loop returns without touching the
            // window.
            if (_cts.IsCancellationRequested) return;
            if (Json.Bool(res, "needAck"))
            {
                // Recorded session somewhere the user has not been warned - collect the tick, never skip it.
                NeedAck = true;
                Finish(false);
                return;
            }
            if (Json.Bool(res, "needPassword"))
            {
                // The prompt is modal over this window while the loop is suspended. Cancelling it
                // closes the progress window with false.
                var p = PasswordPrompt.Ask(this, "Your desktop signs you in with your company account. Enter your password once more (the gateway keeps it only in memory while you are signed in).");
                if (p == null) { Finish(false); return; }
                // Loops straight back and resends the same request with the password attached.
                password = p;
            }
            else if (Json.Bool(res, "wait"))
            {
                tries++;
                // For example, a third wait with no message shows "Your desktop is being
                // prepared... (3)".
                _status.Text = Json.Str(res, "message", "Your desktop is being prepared...") + (tries > 1 ? " (" + tries + ")" : "");
                // The gateway's delay is honoured but floored at 2 seconds, with 5 when the key is
                // missing. A retryAfterSec of 0 therefore waits 2 seconds.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, Json.Int(res, "retryAfterSec", 5))), _cts.Token); }
                catch (OperationCanceledException) { break; }
            }
            else
            {
                // Any response that is not an acknowledgement, password or wait request counts as
                // success.
                Result = res;
                Finish(true);
                return;
            }
        }
    }
}

public static class PasswordPrompt
{
    /// <summary>
    /// Returns the typed password, or null when the user cancels or closes the window.
    /// </summary>
    public static string? Ask(Window owner, string lead)
    {
        var win = Ui.Dialog(owner, "Confirm your password", 440);
        var sp = new StackPanel { Margin = new Thickness(26) };
        sp.Children.Add(Ui.Text("Confirm your password", 18, true, null));
        sp.Children.Add(Ui.Text(lead, 13, false, Ui.Res("Mut"), new Thickness(0, 0, 0, 14)));
        var pw = new System.Windows.Controls.PasswordBox();
        sp.Children.Add(pw);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var go = new Button { Content = "Continue", IsDefault = true, Style = (Style)Application.Current.FindResource("Pri") };
        string? result = null;
        // An empty box makes Continue do nothing. Otherwise the text is copied out, the box is
        // cleared and the dialog closes with true.
        go.Click += (_, _) => { if (pw.SecurePassword.Length == 0) return; result = pw.Password; pw.Clear(); win.DialogResult = true; };
        sp.Children.Add(Ui.Buttons(cancel, go));
        win.Content = sp;
        win.Loaded += (_, _) => pw.Focus();
        return win.ShowDialog() == true ? result : null;
    }
}
