/*
 * The status window and the notification-area icon. A one-second timer refreshes the sim, phone,
 * network and firewall lines from the engine. Closing the window hides it to the tray; ExitBridge
 * (the tray's Exit, or the sim closing when it started the bridge) ends the program. Update checks
 * run in the background when the user allows them, at start and once a day, and an update is only
 * installed after the user says yes.
 */
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

public sealed class MainForm : Form
{
    /// <summary>
    /// Once a check starts, RefreshStatus moves _nextUpdateCheck forward by this much. The day is
    /// therefore counted from when a check starts, not from when its result arrives.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromDays(1);

    private readonly BridgeEngine _engine;
    private readonly string[] _args;
    /// <summary>
    /// Loaded while the fields are set up, before the constructor body runs. The constructor reads
    /// it for both the checkbox and the first update check.
    /// </summary>
    private readonly BridgeSettings _settings = BridgeSettings.Load();
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Application, Text = "PocketPanel Bridge" };
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    private readonly Label _sim = Line(), _phone = Line(), _network = Line(), _firewall = Line();
    private readonly Label _autostartNote = Line(), _update = Line();
    private readonly Button _firewallButton = new() { Text = Texts.FirewallButton, AutoSize = true };
    private readonly CheckBox _autostart = new() { Text = Texts.Autostart, AutoSize = true };
    private readonly CheckBox _checkAuto = new() { Text = Texts.UpdateCheckAuto, AutoSize = true };
    private readonly Button _whatsNew = new() { Text = Texts.UpdateWhatsNew, AutoSize = true, Visible = false };
    private readonly Button _updateNow = new() { Text = Texts.UpdateNow, AutoSize = true, Visible = false };
    private readonly Button _detailsButton = new() { Text = Texts.ShowDetails, AutoSize = true };
    private readonly TextBox _details = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Visible = false,
        Font = new Font(FontFamily.GenericMonospace, 8.5f), Height = 320, Dock = DockStyle.Fill,
    };
    /// <summary>
    /// Used up by the first SetVisibleCore call, so later Show calls work as usual.
    /// </summary>
    private bool _startHidden;
    /// <summary>
    /// Set only by ExitBridge. OnFormClosing uses it to let that Close go through instead of hiding
    /// the window.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// The "still running" balloon appears on the first hide to the tray only, once per run.
    /// </summary>
    private bool _balloonShown;
    /// <summary>
    /// Read once in the constructor and replaced only by AllowThroughFirewall. RefreshStatus uses
    /// this cached value and does not ask the firewall on every tick.
    /// </summary>
    private bool _ruleExists;
    /// <summary>
    /// Result of the latest update check: null when nothing is offered or the check failed. It
    /// controls the What's new and Update now buttons and is what InstallUpdateAsync installs.
    /// </summary>
    private UpdateInfo? _available;
    /// <summary>
    /// MaxValue means no check is scheduled. Setting it to UtcNow makes the next timer tick (within
    /// a second) start one.
    /// </summary>
    private DateTime _nextUpdateCheck = DateTime.MaxValue;

    public MainForm(BridgeEngine engine, bool hideToTray, bool updated, string[] args)
    {
        _engine = engine;
        _args = args;
        _startHidden = hideToTray;
        Text = "PocketPanel Bridge";
        Icon = SystemIcons.Application;
        ClientSize = new Size(640, 520);

        // The first column fits the bold captions and the second takes the remaining width.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds two controls, and the table fills left to right. So each Row is one table
        // row, and the order of the calls is the order on screen.
        void Row(string caption, params Control[] controls)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 6, 12, 6) });
            var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            cell.Controls.AddRange(controls);
            layout.Controls.Add(cell);
        }
        var subtitle = Line();
        subtitle.Text = Texts.Subtitle;
        layout.Controls.Add(subtitle);
        layout.SetColumnSpan(subtitle, 2);
        Row(Texts.Sim, _sim);
        Row(Texts.Phone, _phone);
        Row(Texts.Network, _network);
        Row(Texts.Firewall, _firewall, _firewallButton);
        Row(Texts.Sim, _autostart, _autostartNote);
        // The empty caption keeps the update controls in the second column.
        Row("", _checkAuto, _update, _whatsNew, _updateNow);
        layout.Controls.Add(_detailsButton);
        layout.SetColumnSpan(_detailsButton, 2);
        layout.Controls.Add(_details);
        layout.SetColumnSpan(_details, 2);
        Controls.Add(layout);

        _tray.ContextMenuStrip = new ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add(Texts.TrayOpen, null, (_, _) => ShowWindow());
        // The task is not awaited. CheckForUpdatesAsync catches failures of the check itself and
        // shows them in the label.
        _tray.ContextMenuStrip.Items.Add(Texts.TrayCheckUpdates, null, (_, _) => _ = CheckForUpdatesAsync(manual: true));
        _tray.ContextMenuStrip.Items.Add(Texts.TrayExit, null, (_, _) => ExitBridge());
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => ShowWindow();
        _tray.Visible = true;

        _firewallButton.Click += (_, _) => AllowThroughFirewall();
        // Click, not CheckedChanged: ShowAutostart sets Checked from code, which would raise
        // CheckedChanged and call SetEnabled again. Click is raised only by the user.
        _autostart.Click += (_, _) => ChangeAutostart();
        // Set before the handler below is attached, so loading the saved value does not save it
        // back or schedule a check.
        _checkAuto.Checked = _settings.CheckForUpdates;
        _checkAuto.CheckedChanged += (_, _) =>
        {
            _settings.CheckForUpdates = _checkAuto.Checked;
            _settings.Save();
            // Turning the option on schedules a check for the next tick. Turning it off cancels
            // only a pending check; one already running still finishes and updates the label.
            _nextUpdateCheck = _checkAuto.Checked ? DateTime.UtcNow : DateTime.MaxValue;
        };
        _whatsNew.Click += (_, _) =>
        {
            // Does nothing when no update is on offer.
            if (_available is { } info) MessageBox.Show(UpdateManifest.Notes(info, Texts.Norwegian), Texts.UpdateWhatsNew);
        };
        // InstallUpdateAsync handles its own failures, so this async handler does not let an
        // exception escape.
        _updateNow.Click += async (_, _) => await InstallUpdateAsync();
        _detailsButton.Click += (_, _) =>
        {
            _details.Visible = !_details.Visible;
            _detailsButton.Text = _details.Visible ? Texts.HideDetails : Texts.ShowDetails;
            // Refreshes at once, so the details box is filled when it appears instead of up to a
            // second later.
            RefreshStatus();
        };

        // After a restart into a new version, the label names the version now running instead of
        // the usual note.
        _update.Text = updated ? Texts.UpdateDone(Updater.Current.ToString(3)) : Texts.UpdateCheckNote;
        if (_settings.CheckForUpdates) _nextUpdateCheck = DateTime.UtcNow;
        _ruleExists = Firewall.RuleExists();
        // null: there are no problems from a change to report yet, only the current state.
        ShowAutostart(null);
        RefreshStatus();
        _refresh.Tick += (_, _) => RefreshStatus();
        // Started after the first RefreshStatus, so the window already shows real values when it
        // first appears.
        _refresh.Start();
    }

    private static Label Line() => new() { AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 6, 3, 6) };

    /// <summary>Ends the program: the icon goes, and Application.Run returns to Program.</summary>
    public void ExitBridge()
    {
        // Must be set before Close, or OnFormClosing would cancel the close and only hide the
        // window.
        _exiting = true;
        _refresh.Stop();
        _tray.Visible = false;
        // Disposed so the icon is removed from the notification area at exit and does not linger.
        _tray.Dispose();
        Close();
        Application.Exit();
    }

    /// <summary>
    /// Application.Run shows the main form through this method. When the bridge starts hidden, only
    /// that first call is turned into "stay hidden".
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Started hidden: the handle is still made, so BeginInvoke from the engine works.
        if (_startHidden)
        {
            _startHidden = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user becomes a hide. Other reasons, such as Windows shutting down or
        // Application.Exit, close the form for real.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_balloonShown)
            {
                _balloonShown = true;
                _tray.ShowBalloonTip(5000, "PocketPanel Bridge", Texts.TrayStillRunning, ToolTipIcon.Info);
            }
        }
        // The base method is still called, so FormClosing handlers run and see e.Cancel.
        base.OnFormClosing(e);
    }

    private void ShowWindow()
    {
        Show();
        // Restores the window if it was minimized; Activate then brings it to the front.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Runs on every timer tick, and also after the details toggle and the firewall button. The
    /// WinForms timer ticks on the UI thread, so the labels can be set directly. A single `now` is
    /// used for both the phone list and the update schedule.
    /// </summary>
    private void RefreshStatus()
    {
        var now = DateTime.UtcNow;
        var sim = _engine.Sim.Latest;
        // Counts as connected only if the client is connected and a sample has arrived. The `sim!`
        // below relies on connected meaning sim is non-null.
        var connected = _engine.Sim.IsConnected && sim != null;
        _sim.Text = connected ? Texts.SimConnected(sim!.AircraftTitle) + (sim.Paused ? Texts.SimPaused : "") : Texts.SimWaiting;

        var phones = _engine.Phones.Active(now);
        _phone.Text = phones.Count > 0 ? Texts.PhonesConnected(string.Join(", ", phones.Select(p => p.Name))) : Texts.PhoneWaiting;

        var networks = UdpBroadcaster.LocalNetworks();
        _network.Text = networks.Count == 0
            ? Texts.NoNetwork
            : string.Join(Environment.NewLine, networks.Select(n => $"{n.Address}  ({n.AdapterName})")) + Environment.NewLine + Texts.NetworkHint;

        var phoneSeen = _engine.Phones.AnyPhoneEverSeen;
        // A phone having been seen wins over the rule. The button shows only while neither is
        // known, so it disappears for good once either one is.
        _firewall.Text = phoneSeen ? Texts.FirewallOkPhone : _ruleExists ? Texts.FirewallOkRule : Texts.FirewallUnknown;
        _firewallButton.Visible = !phoneSeen && !_ruleExists;

        var trayText = $"PocketPanel Bridge – {Texts.TraySim(connected)}, {Texts.TrayPhones(phones.Count)}";
        // NotifyIcon.Text throws for text longer than 63 characters on .NET Framework, so the
        // tooltip is cut to that length.
        _tray.Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText;

        // Built only while the box is shown. Replace turns bare \n into CR LF, which a multiline
        // TextBox needs to break lines.
        if (_details.Visible) _details.Text = ConsoleView.BuildText(_engine).Replace("\n", Environment.NewLine);

        // Example: checks are allowed at start, so the constructor set _nextUpdateCheck to the
        // start time. The first tick then moves it to now plus one day and starts an automatic
        // check.
        if (now >= _nextUpdateCheck)
        {
            _nextUpdateCheck = now + UpdateCheckInterval;
            _ = CheckForUpdatesAsync(manual: false);
        }
    }

    private void AllowThroughFirewall()
    {
        // A failed AddRule leaves _ruleExists false, so the button stays visible for another try.
        _ruleExists = Firewall.AddRule();
        if (!_ruleExists) MessageBox.Show(Texts.FirewallFailed, Texts.Firewall, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        RefreshStatus();
    }

    private void ChangeAutostart()
    {
        // ShowAutostart reads the state back from the sim's files instead of trusting the
        // checkbox, so a change that failed shows as unchecked along with its problems.
        var problems = MsfsAutostart.SetEnabled(_autostart.Checked);
        ShowAutostart(problems);
    }

    private void ShowAutostart(List<string>? problems)
    {
        var installs = MsfsAutostart.FindInstalls();
        _autostart.Enabled = installs.Count > 0;
        _autostart.Text = Texts.Autostart + (installs.Count == 0 ? Texts.AutostartNoSim : "");
        _autostart.Checked = MsfsAutostart.IsEnabled();
        // Problems from a change take precedence over the list of found installs. With no installs
        // and no problems, the note is empty.
        _autostartNote.Text = problems is { Count: > 0 }
            ? Texts.AutostartProblem + ":" + Environment.NewLine + string.Join(Environment.NewLine, problems)
            : installs.Count > 0 ? Texts.AutostartFound(string.Join(", ", installs.Select(i => i.Name))) : "";
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        string message;
        try
        {
            // The await resumes on the UI thread (the WinForms synchronization context), so the
            // fields and labels below are set there.
            _available = await Updater.CheckAsync();
            message = _available is { } info
                ? Texts.UpdateAvailable(info.Version, Updater.Current.ToString(3))
                : Texts.UpdateNone(Updater.Current.ToString(3));
        }
        catch (Exception e)
        {
            _available = null;
            message = Texts.UpdateCheckFailed(e.Message);
        }
        _update.Text = message;
        _whatsNew.Visible = _updateNow.Visible = _available != null;
        // Hidden window with an update offered: a balloon only, even for a manual check.
        // Otherwise, a manual check opens the window with a message box, while an automatic check
        // with the window open only changes the label.
        if (_available != null && !Visible)
            _tray.ShowBalloonTip(10000, "PocketPanel Bridge", Texts.UpdateBalloon(_available.Version), ToolTipIcon.Info);
        else if (manual)
        {
            ShowWindow();
            MessageBox.Show(message, "PocketPanel Bridge");
        }
    }

    private async Task InstallUpdateAsync()
    {
        // The update is taken from _available once, so a check that finishes during the download
        // does not change what gets installed.
        if (_available is not { } info) return;
        if (MessageBox.Show(Texts.UpdateAsk, Texts.UpdateAskTitle(info.Version), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Disabled so a second click cannot start a second install. It is re-enabled only if the
        // install fails.
        _updateNow.Enabled = false;
        try
        {
            // Progress<int> is created on the UI thread, so each percentage is posted back to it
            // before the label is set.
            await Updater.InstallAsync(info, new Progress<int>(percent => _update.Text = Texts.UpdateDownloading(percent)));
            // Restart gets the same command-line arguments, so the new instance starts in the same
            // mode; ExitBridge then ends this one.
            Updater.Restart(_args);
            ExitBridge();
        }
        catch (Exception e)
        {
            _updateNow.Enabled = true;
            // Puts the offer back in the label in place of the last download percentage.
            _update.Text = Texts.UpdateAvailable(info.Version, Updater.Current.ToString(3));
            MessageBox.Show(Texts.UpdateFailed(e.Message), "PocketPanel Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
