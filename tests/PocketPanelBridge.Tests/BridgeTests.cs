/*
 * Integration tests that run the engine, the window, the console mode and the autostart and
 * firewall helpers against the file-driven SimConnect in stubs. SimFixture copies the example sim
 * state into a temporary folder and points the state, config, data and firewall variables there,
 * with stubs/bin first on PATH. Phone plays the app over loopback UDP. Tests run one at a time
 * because they share process-wide environment variables and fixed ports. Deleting the state file
 * stands for the sim closing, and each BridgeTests constructor puts it back.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using PocketPanel.Bridge;
using PocketPanel.Bridge.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PocketPanel.Bridge.Tests;

/// <summary>A temporary folder with the example sim state, named for the SimConnect stand-in.</summary>
public sealed class SimFixture : IDisposable
{
    /// <summary>
    /// Five levels up from the test output folder to the repository root. This depends on the build
    /// output layout.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "pp-test-" + Guid.NewGuid().ToString("N"));
    public string State => Path.Combine(Folder, "sim-state.txt");
    public string Log => Path.Combine(Folder, "sim-state.log");

    public SimFixture()
    {
        Directory.CreateDirectory(Folder);
        Reset();
        // Environment variables are process-wide, so whichever fixture was created last decides
        // them for every test after it.
        Environment.SetEnvironmentVariable("POCKETPANEL_SIM_STATE", State);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("POCKETPANEL_FIREWALL_FILE", Path.Combine(Folder, "firewall-rules"));
        // The ":" separator is the Unix one. Commands the code starts are looked up in stubs/bin
        // before anywhere else.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The sim running again with the example state, and an empty log.</summary>
    public void Reset()
    {
        // Copied only when missing. Tests here end the sim by deleting the file and never edit it,
        // so the copy always holds the example state.
        if (!File.Exists(State)) File.Copy(Path.Combine(Root, "stubs", "sim-state.txt"), State);
        // Emptied so that LogLines counts only the events sent during the current test.
        File.Delete(Log);
    }

    public string[] LogLines() => File.Exists(Log) ? File.ReadAllLines(Log) : [];

    /// <summary>
    /// Polls every 20 ms and returns false once the time is up while the condition is still false.
    /// With the default, a condition that never holds gives false after about 5 s.
    /// </summary>
    public static bool Until(Func<bool> condition, int milliseconds = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch { }
    }
}

/// <summary>The phone app: sends commands to the bridge and reads its telemetry on loopback.</summary>
public sealed class Phone : IDisposable
{
    /// <summary>
    /// Bound to loopback on the telemetry port, so this fails if something else already holds that
    /// port.
    /// </summary>
    private readonly UdpClient _telemetry = new(new IPEndPoint(IPAddress.Loopback, Protocol.Port));
    private readonly UdpClient _commands = new();
    private long _sequence;

    /// <summary>
    /// Receive then throws SocketException after 3 s with no packet, which ends Next before its 5 s
    /// loop.
    /// </summary>
    public Phone() => _telemetry.Client.ReceiveTimeout = 3000;

    /// <summary>
    /// Every Send takes a new sequence number. SendRaw sends bytes unchanged, which lets a test
    /// send one packet twice.
    /// </summary>
    public void Send(Func<long, DateTimeOffset, byte[]> build) => SendRaw(build(++_sequence, DateTimeOffset.UtcNow));

    public void SendRaw(byte[] bytes) => _commands.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, Protocol.CommandPort));

    /// <summary>The first packet that passes the test, within a few seconds.</summary>
    public FlightPacket Next(Func<FlightPacket, bool> test)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < end)
        {
            IPEndPoint? from = null;
            // Packets that fail to parse, or that parse but fail the test, are skipped while the
            // time lasts.
            if (PacketCodec.TryParse(_telemetry.Receive(ref from)) is { } packet && test(packet)) return packet;
        }
        throw new TimeoutException("no such packet");
    }

    public void Dispose()
    {
        _telemetry.Dispose();
        _commands.Dispose();
    }
}

/// <summary>
/// xUnit builds a new instance for each test, so the constructor's Reset runs before every test in
/// this class.
/// </summary>
public class BridgeTests : IClassFixture<SimFixture>
{
    private readonly SimFixture _sim;

    public BridgeTests(SimFixture sim)
    {
        _sim = sim;
        sim.Reset();
    }

    [Fact]
    public void EngineStreamsTheSimAndCarriesOutPhoneCommands()
    {
        using var engine = new BridgeEngine();
        using var phone = new Phone();
        var closed = false;
        engine.SimClosed += () => closed = true;
        engine.Start();

        phone.Send((seq, now) => CommandPacket.Hello(seq, now, "Pixel"));
        var packet = phone.Next(p => p.Aircraft != null);
        // Expected values come from stubs/sim-state.txt. For example, 54.02 m/s is the file's 105
        // knots (as the client test below reads it) at 0.514444 m/s per knot.
        Assert.Equal("Cessna Skyhawk G1000", packet.Aircraft);
        Assert.Equal(54.02, packet.IndicatedAirspeedMps);
        Assert.Equal(1013.21, packet.QnhHpa);
        Assert.Equal("NAV1", packet.CourseSource);
        Assert.Equal("TO", packet.ToFrom);
        Assert.Contains("Pixel (127.0.0.1)", ConsoleView.BuildText(engine));

        phone.Send((seq, now) => CommandPacket.SetQnh(seq, now, 1000));
        // The stub's KOHLSMAN_SET divides by 16, so the 16000 counted below is 1000 hPa times 16.
        Assert.Equal(1000, phone.Next(p => p.QnhHpa != 1013.21).QnhHpa);
        phone.Send((seq, now) => CommandPacket.SetQnh(seq, now, 1000));
        // One packet with fixed sequence 99, sent twice. The single TOGGLE_GPS_DRIVES_NAV1 line
        // required below means the repeat must not reach the sim.
        var toggle = CommandPacket.Simple("toggleCdi", 99, DateTimeOffset.UtcNow);
        phone.SendRaw(toggle);
        phone.SendRaw(toggle);
        Assert.Equal("GPS", phone.Next(p => p.CourseSource == "GPS").CourseSource);
        // Gives the engine time to write its last events before the log is counted.
        Thread.Sleep(300);
        Assert.Equal(3, _sim.LogLines().Count(l => l.StartsWith("KOHLSMAN_SET 16000")));
        Assert.Single(_sim.LogLines(), l => l.StartsWith("TOGGLE_GPS_DRIVES_NAV1"));
        Assert.Contains("GPS ↔ NAV1", engine.LastCommand);

        File.Delete(_sim.State);
        Assert.True(SimFixture.Until(() => closed));
        // After the sim goes, telemetry must keep flowing with SimConnected false.
        Assert.False(phone.Next(p => !p.SimConnected).SimConnected);
    }

    [Fact]
    public void FlyToSteersWithTheAutopilotAndStops()
    {
        using var engine = new BridgeEngine();
        using var phone = new Phone();
        engine.Start();
        phone.Send((seq, now) => CommandPacket.Hello(seq, now, "Pixel"));
        phone.Next(p => p.Aircraft != null);

        // Due north of the aircraft, 3000 m (9843 ft) up: heading hold on, climb to it.
        phone.Send((seq, now) => CommandPacket.FlyTo(seq, now, 60.5, 10.6, "engm", engage: true, altitudeMeters: 3000));
        var flying = phone.Next(p => p.FlyToIdent != null);
        Assert.Equal("ENGM", flying.FlyToIdent);
        Assert.Equal("ap", flying.FlyToMode);
        Assert.Equal(3000, flying.FlyToAltitudeMeters);
        Assert.True(flying.FlyToDistanceNm > 30);
        var log = _sim.LogLines();
        Assert.Contains("AUTOPILOT_ON 0", log);
        Assert.Contains("AP_HDG_HOLD_ON 0", log);
        Assert.Contains("AP_ALT_VAR_SET_ENGLISH 9843", log);
        Assert.Contains("AP_VS_VAR_SET_ENGLISH 500", log);
        Assert.Contains("AP_VS_ON 0", log);
        // True bearing 0, magnetic = true - 2 here: the bug goes to 358 (drift from track adds 2 more).
        Assert.Contains(log, l => l.StartsWith("HEADING_BUG_SET 0") || l.StartsWith("HEADING_BUG_SET 358"));

        phone.Send((seq, now) => CommandPacket.Simple("flyToStop", seq, now));
        // After flyToStop, the end packet carries the reason and the target's ident, and no active
        // target.
        var stopped = phone.Next(p => p.FlyToEnd != null);
        Assert.Equal("stopped", stopped.FlyToEnd);
        Assert.Equal("ENGM", stopped.FlyToEndIdent);
        Assert.Null(stopped.FlyToIdent);
    }

    [Fact]
    public void ClientConnectsSetsQnhAndNoticesTheSimGoing()
    {
        using var client = new SimConnectClient();
        // The client does nothing on its own: each poll calls Pump for 50 ms until a first sample
        // arrives.
        Assert.True(SimFixture.Until(() => { client.Pump(TimeSpan.FromMilliseconds(50)); return client.Latest != null; }));
        Assert.True(client.IsConnected);
        Assert.Equal(105, client.Latest!.IndicatedAirspeedKnots);
        Assert.Equal(28, client.BestBusVolts);
        Assert.False(client.VoltsFromBattery);

        Assert.True(client.SetQnh(1013.25));
        // 1013.25 hPa times 16 is 16212 after truncation to a whole number.
        Assert.Contains("KOHLSMAN_SET 16212", _sim.LogLines());
        // The stub stores the change in memory, so the reading becomes 1013.25 / 33.8638866667 ≈
        // 29.92 inHg within 0.001.
        Assert.True(SimFixture.Until(() => { client.Pump(TimeSpan.FromMilliseconds(50)); return Math.Abs(client.Latest!.KohlsmanInHg - 1013.25 / 33.8638866667) < 0.001; }));

        File.Delete(_sim.State);
        Assert.True(SimFixture.Until(() => { client.Pump(TimeSpan.FromMilliseconds(50)); return !client.IsConnected; }));
        Assert.Null(client.Latest);
        Assert.False(client.SetQnh(1000));
        // Waits a little over five seconds, so the test expects a reconnect attempt by then. That
        // attempt fails with the stub constructor's "not running" message.
        Thread.Sleep(5100);
        client.Pump(TimeSpan.FromMilliseconds(50));
        Assert.Contains("not running", client.LastError);
    }

    [Fact]
    public void SecondBridgeGetsSocketException()
    {
        using var first = new BridgeEngine();
        // The first engine still holds the command port, so binding it again must throw. The first
        // engine is disposed when the test ends.
        Assert.ThrowsAny<SocketException>(() => new BridgeEngine());
    }

    [Fact]
    public void WindowShowsTheSimAndThePhone()
    {
        using var engine = new BridgeEngine();
        using var phone = new Phone();
        // The form lives on the test thread, and the Application.DoEvents calls in the wait below
        // pump its messages, including the timer ticks.
        var form = new MainForm(engine, false, false, []);
        form.Show();
        engine.Start();
        phone.Send((seq, now) => CommandPacket.Hello(seq, now, "Pixel"));

        string Texts() => string.Join("\n", All(form).Select(c => c.Text));
        Assert.True(SimFixture.Until(() => { Application.DoEvents(); return Texts().Contains("Connected – Cessna Skyhawk G1000") && Texts().Contains("Connected – Pixel"); }, 8000), Texts());
        // Removes the tray icon and closes the form, so nothing lingers for later tests.
        form.ExitBridge();
    }

    /// <summary>
    /// Depth first, with each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void ConsoleModeShowsTheSimAndStopsOnCtrlC()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PocketPanelBridge.exe");
        // script gives mono a terminal, stty sets it to 120 columns, and timeout sends SIGINT
        // after 4 s in place of Ctrl+C. The output comes back through script's stdout.
        var start = new ProcessStartInfo("script", $"-qec \"stty cols 120; timeout --foreground -s INT 4 mono '{exe}' --console\" /dev/null")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Connected to MSFS : YES", output);
        Assert.Contains("Cessna Skyhawk G1000", output);
        Assert.Contains("Bridge stopped.", output);
    }
}

/// <summary>
/// Has no Reset, because these tests use only the fixture's folders and environment, not the sim
/// state.
/// </summary>
public class SystemTests : IClassFixture<SimFixture>
{
    private readonly SimFixture _sim;

    public SystemTests(SimFixture sim) => _sim = sim;

    [Fact]
    public void AutostartAddsAndRemovesTheBridgeInExeXml()
    {
        // Nothing has been created yet under the fixture's XDG_CONFIG_HOME, so no install is
        // found.
        Assert.Empty(MsfsAutostart.FindInstalls());
        Assert.False(MsfsAutostart.IsEnabled());

        var folder = Path.Combine(_sim.Folder, "config", "Microsoft Flight Simulator");
        Directory.CreateDirectory(folder);
        var exeXml = Path.Combine(folder, "exe.xml");
        // The file starts with another add-on in Windows-1252. The test then checks that this
        // entry survives both enabling and disabling, and that a backup is made.
        File.WriteAllText(exeXml, "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\n<SimBase.Document Type=\"Launch\" version=\"1,0\"><Launch.Addon><Name>Other</Name><Path>other.exe</Path></Launch.Addon></SimBase.Document>", Encoding.GetEncoding(1252));

        Assert.Empty(MsfsAutostart.SetEnabled(true));
        Assert.True(MsfsAutostart.IsEnabled());
        var text = File.ReadAllText(exeXml);
        Assert.Contains("<Name>Other</Name>", text);
        Assert.Contains("<CommandLine>--started-by-msfs</CommandLine>", text);
        Assert.True(File.Exists(exeXml + ".pocketpanel-backup"));

        Assert.Empty(MsfsAutostart.SetEnabled(false));
        Assert.False(MsfsAutostart.IsEnabled());
        Assert.Contains("<Name>Other</Name>", File.ReadAllText(exeXml));
    }

    [Fact]
    public void FirewallRuleIsAddedAndThenSeen()
    {
        // The firewall file is in the fixture's new folder, so no rule exists at the start.
        Assert.False(Firewall.RuleExists());
        Assert.True(Firewall.AddRule());
        Assert.True(Firewall.RuleExists());
    }
}
