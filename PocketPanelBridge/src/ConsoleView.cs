/*
 * Builds a plain-text diagnostics report from a BridgeEngine and redraws it in place at the top of
 * the console. BuildText always writes the connection, network and phone status lines. Once the
 * sim has sent a snapshot, it adds two-column rows that put raw sim values beside the values
 * Conversions.ToApp produces. The extras, navigation, engine and airframe sections each print a
 * "none received yet" line while their own reading is null. Draw puts a title and a rule above
 * this text and passes it to Write, which overwrites the previous frame and uses _lastLineCount to
 * blank what remains of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

/// <summary>A live diagnostics screen: what it's connected to, what the sim returns, what it tells the app.</summary>
public static class ConsoleView
{
    /// <summary>
    /// Number of lines Write drew in the previous frame, kept between calls so a shorter frame can
    /// blank the rows the longer one left behind.
    /// </summary>
    private static int _lastLineCount;

    /// <summary>
    /// Only builds and returns the text and does not touch the console, so Write holds all the
    /// console handling.
    /// </summary>
    public static string BuildText(BridgeEngine engine)
    {
        SimConnectClient sim = engine.Sim;
        UdpBroadcaster udp = engine.Udp;
        var sb = new StringBuilder();

        sb.AppendLine($"Connected to MSFS : {(sim.IsConnected ? "YES" : "no")}");
        sb.AppendLine($"Packets sent      : {udp.PacketsSent}  ({engine.PacketsPerSecond:F0} per second)");
        sb.AppendLine($"Sending to        : {string.Join(", ", udp.Targets.Select(t => t.ToString()))}");
        if (udp.LastError != null) sb.AppendLine($"Network problem   : {udp.LastError}");
        sb.AppendLine($"Readings from sim : {sim.SnapshotsReceived}");
        // The current UTC time is passed in, and Active decides which phones count as still
        // connected.
        IReadOnlyList<ConnectedPhone> phones = engine.Phones.Active(DateTime.UtcNow);
        sb.AppendLine($"Phones            : {(phones.Count == 0 ? "—" : string.Join(", ", phones.Select(p => $"{p.Name} ({p.Address})")))}");
        // The port in the fallback hint is the protocol's command port and is not read from the
        // engine.
        sb.AppendLine($"Last phone command: {engine.LastCommand ?? $"— (listening on UDP {Protocol.CommandPort})"}");

        SimSnapshot? s = sim.Latest;
        sb.AppendLine($"Aircraft          : {(s == null ? "—" : s.AircraftTitle)}");
        sb.AppendLine($"Simulator         : {(s == null ? "—" : s.Paused ? "PAUSED" : "running")}");
        if (sim.LastError != null) sb.AppendLine($"Note              : {sim.LastError}");
        sb.AppendLine();

        if (s != null)
        {
            // Converting the same snapshot s keeps both columns of each row from one reading.
            AppFlightData a = Conversions.ToApp(s);   // what the app will actually receive, per metric
            // Row indents 2 characters and pads the name to 22, so the 24-wide blank header lines
            // up with the sim and app columns.
            sb.AppendLine($"{"",-24}{"from MSFS",-16}{"to the app",-16}");
            Row(sb, "Indicated airspeed", $"{s.IndicatedAirspeedKnots,8:F1} kt", $"{a.IndicatedAirspeedMps,8:F2} m/s");
            Row(sb, "Ground speed", $"{s.GroundSpeedKnots,8:F1} kt", $"{a.GroundSpeedMps,8:F2} m/s");
            Row(sb, "Indicated altitude", $"{s.IndicatedAltitudeFeet,8:F0} ft", $"{a.IndicatedAltitudeMeters,8:F1} m");
            Row(sb, "Altimeter setting", $"{s.KohlsmanInHg,8:F2} inHg", $"{a.QnhHpa,8:F1} hPa");
            Row(sb, "Pitch (AI)", $"{s.AttitudePitchDegrees,8:F1} °", $"{a.PitchDegrees,8:F1} °");
            Row(sb, "Bank (AI)", $"{s.AttitudeBankDegrees,8:F1} °", $"{a.RollDegrees,8:F1} °");
            Row(sb, "Heading indicator", $"{s.HeadingIndicatorDegrees,8:F1} °", $"{a.HeadingDegrees,8:F1} °");
            Row(sb, "Magnetic heading", $"{s.HeadingMagneticDegrees,8:F1} °", $"{a.MagneticHeadingDegrees,8:F1} °");
            Row(sb, "Vertical speed", $"{s.VerticalSpeedFeetPerMinute,8:F0} fpm", $"{a.VerticalSpeedMps,8:F2} m/s");
            Row(sb, "Turn rate", $"{s.TurnRateDegreesPerSecond,8:F2} °/s", $"{a.TurnRateDegreesPerSecond,8:F2} °/s");
            Row(sb, "Turn ball", $"{s.TurnBallPosition,8:F0} pos", $"{a.BallDegrees,8:F1} °");
            Row(sb, "G force", $"{s.GForce,8:F2} g", $"{a.LoadFactor,8:F2} g");

            SimExtras? x = sim.LatestExtras;
            if (x != null)
            {
                // The snapshot's ground speed is passed along, and a null GroundTrackDegrees in
                // the result is shown below as "(standing still)".
                AppExtras e = Conversions.ToApp(x, s.GroundSpeedKnots);   // every speed limit, in m/s
                sb.AppendLine();
                Row(sb, "Stall, landing (VS0)", $"{x.DesignVs0Knots,8:F0} kt", FmtSpeed(e.StallLandingMps));
                Row(sb, "Stall, clean (VS1)", $"{x.DesignVs1Knots,8:F0} kt", FmtSpeed(e.StallCleanMps));
                Row(sb, "Cruise (VC)", $"{x.DesignVcKnots,8:F0} kt", FmtSpeed(e.CruiseMps));
                Row(sb, "Red line (barber pole)", $"{x.BarberPoleKnots,8:F0} kt", FmtSpeed(e.MaxSpeedMps));
                // Numeric flags such as AutopilotMaster count as on when above 0.5, and the same
                // test is used for the navigation flags.
                Row(sb, "Autopilot", x.AutopilotMaster > 0.5 ? "      ON" : "     off", "");
                Row(sb, "Heading bug", $"{x.HeadingBugDegrees,8:F0} °", "");
                Row(sb, "Selected altitude", $"{x.AltitudeBugFeet,8:F0} ft", "");
                Row(sb, "Wind (true, from)", $"{x.WindDirectionDegrees,5:F0}/{x.WindKnots,2:F0} kt", "");
                Row(sb, "Outside air temp", $"{x.OutsideAirTempCelsius,8:F1} °C", "");
                Row(sb, "Ground track (mag)", $"{x.GroundTrackMagneticDegrees,8:F0} °", e.GroundTrackDegrees == null ? "  (standing still)" : "");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine("  Extras (speed limits, autopilot, wind): none received yet.");
            }

            var nav = sim.LatestNav;
            if (nav != null)
            {
                // The true heading comes from the extras and is null when none have arrived. A
                // null result prints "(no needle)" as the source and skips the course row.
                AppNav? n = Conversions.ToApp(nav, s.HeadingMagneticDegrees, sim.LatestExtras?.HeadingTrueDegrees);
                sb.AppendLine();
                Row(sb, "CDI source", nav.GpsDrivesNav1 > 0.5 ? "     GPS" : "    NAV1", n?.Source ?? "  (no needle)");
                Row(sb, "GPS desired track", $"{nav.GpsDesiredTrackDegrees,8:F0} °", nav.GpsActiveFlightPlan > 0.5 ? "" : "  (no flight plan)");
                Row(sb, "GPS cross track", $"{nav.GpsCrossTrackNm,8:F2} nm", "");
                Row(sb, "NAV1 course (OBS)", $"{nav.Nav1ObsDegrees,8:F0} °", nav.Nav1HasSignal > 0.5 ? "" : "  (no station)");
                Row(sb, "NAV1 needle", $"{nav.Nav1Cdi,8:F0}", "");
                // A null Deviation prints "(no signal)"; otherwise the signed value is labelled so
                // that positive means right.
                if (n != null) Row(sb, "→ course / needle", $"{n.CourseDegrees,8:F0} °", $"{(n.Deviation == null ? "  (no signal)" : $"{n.Deviation,8:F2} (+ = right)")}");
            }
            else
            {
                sb.AppendLine("  Course needle (NAV1/GPS): none received yet.");
            }

            SimEngine? eng = sim.LatestEngine;
            SimAirframe? air = sim.LatestAirframe;
            // ToApp is called even when either input is null, and each section below checks its
            // own input before printing.
            AppSystems systems = Conversions.ToApp(eng, air);
            sb.AppendLine();
            if (eng == null)
            {
                sb.AppendLine("  Engine: none received yet.");
            }
            else
            {
                Row(sb, "Engine type", $"{systems.EngineType,8}", "");
                Row(sb, "RPM / prop", FmtNum(systems.Rpm, "rpm"), FmtNum(systems.PropRpm, "rpm"));
                Row(sb, "N1 / torque", FmtNum(systems.N1, "%"), FmtNum(systems.Torque, "%"));
                Row(sb, "ITT / EGT", FmtNum(systems.Itt, "°C"), FmtNum(systems.Egt, "°C"));
                Row(sb, "Oil temp / press", FmtNum(systems.OilTemp, "°C"), FmtNum(systems.OilPressure, "psi"));
                // Manifold pressure and fuel flow use one decimal, where FmtNum rounds to whole
                // numbers.
                Row(sb, "Manifold", systems.Manifold is double mp ? $"{mp,8:F1} inHg" : "       —", "");
                Row(sb, "Fuel flow / total", systems.FuelFlowGph is double ff ? $"{ff,8:F1} gph" : "       —", FmtNum(systems.FuelGallons, "gal"));
            }
            if (air == null)
            {
                sb.AppendLine("  Flaps/gear/AoA: none received yet.");
            }
            else
            {
                Row(sb, "Flaps", systems.FlapsDegrees is double fl ? $"{fl,8:F0} °" : "       —", "gear " + systems.Gear);
                Row(sb, "AoA / stall AoA", systems.Alpha is double al ? $"{al,8:F1} °" : "       —", systems.StallAlpha is double sa ? $"{sa,8:F1} °" : "");
                // StallWarning is compared to true, so both null and false show "no".
                Row(sb, "Stall warning", systems.StallWarning == true ? "  STALL!" : "      no", "");
                Row(sb, "Main bus (plain)", $"{air.BusVolts,8:F1} V", "");
                // Each voltage reading gets its own row with the name padded to 34 characters, and
                // a null value prints a dash.
                foreach ((string name, double? volts) in sim.VoltageReadings)
                    sb.AppendLine($"  {name,-34}{(volts is double v ? $"{v,6:F1} V" : "     —")}");
                // BestBusVolts is shown separately from the raw readings as the value actually
                // used.
                Row(sb, "→ bus voltage used", sim.BestBusVolts is double bv ? $"{bv,8:F1} V" : "       —", "");
            }
        }
        else
        {
            sb.AppendLine("Waiting for data from MSFS … Start a flight (be in the cockpit, not in the menu).");
        }

        return sb.ToString();
    }

    public static void Draw(BridgeEngine engine)
    {
        // The title and the 72-character rule are the same on every frame, so the report always
        // starts at the same row.
        string text = "PocketPanel Bridge  –  MSFS → phone over Wi-Fi             Ctrl+C = stop\n"
            + new string('─', 72) + "\n" + BuildText(engine);
        Write(text);
    }

    private static void Row(StringBuilder sb, string name, string sim, string app) => sb.AppendLine($"  {name,-22}{sim,-16}{app}");

    /// <summary>
    /// Converts m/s back to knots for display (one knot is 0.51444… m/s), for example 30.87 m/s
    /// gives 60 kt, and null gives a dash of the same width.
    /// </summary>
    private static string FmtSpeed(double? mps) => mps is double v ? $"{v / Conversions.MetersPerSecondPerKnot,8:F0} kt" : "       —";

    /// <summary>
    /// A null value gives an 8-wide dash so the columns stay aligned.
    /// </summary>
    private static string FmtNum(double? v, string unit) => v is double d ? $"{d,8:F0} {unit}" : "       —";

    private static void Write(string text)
    {
        // Carriage returns and trailing newlines are removed first, so the split does not end with
        // an empty line.
        string[] lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
        int width;
        // WindowWidth can throw when there is no console window, so the width falls back to 100.
        // The minimum of 20 guards very narrow windows.
        try { width = Math.Max(20, Console.WindowWidth - 1); } catch { width = 100; }
        // Moving to the top-left corner makes each frame overwrite the previous one. When this
        // throws, frames simply follow one another.
        try { Console.SetCursorPosition(0, 0); } catch { /* redirected → plain sequential */ }
        // Padding every line to the full width clears what remains of a longer old line, and
        // truncation keeps each line to one row. For example, with width 99 a 30-character line
        // gets 69 trailing spaces.
        foreach (string line in lines) Console.WriteLine(line.Length > width ? line[..width] : line.PadRight(width));
        // If the previous frame had 40 lines and this one has 35, five blank lines erase the old
        // tail.
        for (int i = lines.Length; i < _lastLineCount; i++) Console.WriteLine(new string(' ', width));
        _lastLineCount = lines.Length;
    }
}
