/*
 * Unit tests for the bridge's rules: parsing and cleaning of phone command packets, the QNH send
 * filter, per-phone deduplication, phone timeouts, the fly-to heading controller, and conversion
 * of simulator autopilot and nav readings into app values. The time-dependent rules get explicit
 * timestamps from a fixed start rather than the clock, so each timing can be traced step by step
 * without waiting.
 */
using System.Net;
using System.Text;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge.Core.Tests;

public class CommandRulesTests
{
    /// <summary>
    /// Encodes the JSON as UTF-8 because TryParse takes raw datagram bytes; a null result means the
    /// packet was rejected.
    /// </summary>
    private static CommandPacket? Parse(string json) => CommandPacket.TryParse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void TryParseKeepsOnlyValidCommands()
    {
        // This is the shared valid envelope. The cases below vary only the command part, except
        // the last two, which change the version or the casing of the type.
        const string head = "\"v\":1,\"type\":\"pocketpanel.command\",\"seq\":1,\"t\":0";
        Assert.NotNull(Parse($"{{{head},\"cmd\":\"setQnh\",\"qnh\":1013.2}}"));
        // A QNH given as a string, a value of 1100.1 and a missing QNH are all refused, so the
        // value must be a number and 1100.1 is out of range. Latitude 91 is refused too, and so is
        // an unknown command.
        Assert.Null(Parse($"{{{head},\"cmd\":\"setQnh\",\"qnh\":\"1013\"}}"));
        Assert.Null(Parse($"{{{head},\"cmd\":\"setQnh\",\"qnh\":1100.1}}"));
        Assert.Null(Parse($"{{{head},\"cmd\":\"setQnh\"}}"));
        Assert.Null(Parse($"{{{head},\"cmd\":\"flyTo\",\"lat\":91,\"lon\":10}}"));
        Assert.Null(Parse($"{{{head},\"cmd\":\"reboot\"}}"));
        Assert.Null(Parse("{\"v\":2,\"type\":\"pocketpanel.command\",\"cmd\":\"hello\",\"seq\":1,\"t\":0}"));
        Assert.Null(Parse("{\"v\":1,\"type\":\"PocketPanel.command\",\"cmd\":\"hello\",\"seq\":1,\"t\":0}"));
    }

    [Fact]
    public void FlyToIdentAndAltitudeAreCleaned()
    {
        // Builds a packet with FlyTo and parses it back, so the cleaning is checked on what a
        // phone would send. Only letters and digits are kept, upper-cased and cut to eight
        // characters, giving KSFO28LO.
        var packet = CommandPacket.TryParse(CommandPacket.FlyTo(1, DateTimeOffset.UtcNow, 60, 10, "k-sfo 28 long", altitudeMeters: 3048))!;
        Assert.Equal("KSFO28LO", packet.CleanIdent);
        // 3048 m / 0.3048 = 10000 ft, checked to six decimals.
        Assert.Equal(10000, packet.TargetAltitudeFeet!.Value, 6);
        // An ident with no letters or digits falls back to WPT, and an altitude of 18301 m gives
        // no target altitude.
        Assert.Equal("WPT", (packet with { Ident = "--" }).CleanIdent);
        Assert.Null((packet with { AltitudeMeters = 18301 }).TargetAltitudeFeet);
    }

    [Fact]
    public void QnhFilterSkipsWhatTheSimShowsAndQuickRepeats()
    {
        // All calls share one filter, so each assertion depends on the ones before it.
        var filter = new QnhCommandFilter();
        var now = new DateTime(2026, 1, 1);
        // A request for 1013.2 is skipped because the sim already shows 1013.22; a request for
        // 1000 while the sim shows 1013.2 is sent and remembered.
        Assert.False(filter.ShouldSend(1013.2, 1013.22, now));
        Assert.True(filter.ShouldSend(1000, 1013.2, now));
        // With no sim value, the same 1000 again after 900 ms is dropped as a repeat. A different
        // value, 1001, at that same moment is sent, and 1000 is sent again after 2 s.
        Assert.False(filter.ShouldSend(1000, null, now.AddMilliseconds(900)));
        Assert.True(filter.ShouldSend(1001, null, now.AddMilliseconds(900)));
        Assert.True(filter.ShouldSend(1000, null, now.AddSeconds(2)));
    }

    [Fact]
    public void DeduplicatorActsOncePerPhoneAndSequenceForAMinute()
    {
        var once = new CommandDeduplicator();
        var now = new DateTime(2026, 1, 1);
        // Entries are keyed by phone and sequence. A repeat 30 s later is dropped, the same number
        // from phone B counts as new, and after 61 s the entry for A has expired.
        Assert.True(once.FirstTime("A", 7, now));
        Assert.False(once.FirstTime("A", 7, now.AddSeconds(30)));
        Assert.True(once.FirstTime("B", 7, now));
        Assert.True(once.FirstTime("A", 7, now.AddSeconds(61)));
    }

    [Fact]
    public void PhonesSilentLongerThanTheTimeoutDropOut()
    {
        var phones = new PhoneRegistry();
        var now = new DateTime(2026, 1, 1);
        phones.Seen(IPAddress.Parse("10.0.0.2"), "pixel", now);
        phones.Seen(IPAddress.Parse("10.0.0.3"), "Galaxy", now.AddSeconds(1));
        // pixel was seen at 0 s and Galaxy at 1 s. At 6 s, pixel has been silent for exactly 6 s
        // and still counts; at 6.5 s it is dropped, while Galaxy (silent 5.5 s) stays. Galaxy is
        // expected before pixel.
        Assert.Equal(["Galaxy", "pixel"], phones.Active(now.AddSeconds(6)).Select(p => p.Name));
        Assert.Equal(["Galaxy"], phones.Active(now.AddSeconds(6.5)).Select(p => p.Name));
        Assert.True(phones.AnyPhoneEverSeen);
    }
}

public class GuidanceRulesTests
{
    private static readonly DateTime T0 = new(2026, 1, 1);

    [Fact]
    public void FlyToSteersCorrectsForVariationAndDriftAndArrives()
    {
        // Update returns a heading bug to set, or null when nothing should be sent now.
        var flyTo = new FlyToController();
        flyTo.Start("ENGM", 61, 10);
        // Target due north (true 0), variation 2° east (magnetic 358), tracking 4° left of heading.
        Assert.Equal(2, flyTo.Update(60, 10, 358, 0, 354, null, T0));
        // Being one degree of latitude south of the target gives about 60.04 nm.
        Assert.Equal(60.04, flyTo.DistanceNm!.Value, 2);
        // A change under 2° is not worth a turn; a big one waits three seconds after the last set.
        Assert.Null(flyTo.Update(60, 10, 358, 0, 353, 2, T0.AddSeconds(1)));
        Assert.Null(flyTo.Update(60, 10.5, 358, 0, 354, 2, T0.AddSeconds(1)));
        Assert.NotNull(flyTo.Update(60, 10.5, 358, 0, 354, 2, T0.AddSeconds(4)));

        // At lat 60.98 the target is 0.02° away, about 1.2 nm, which counts as arrival: no bug is
        // returned, the controller goes inactive and it records the reason and the ident.
        Assert.Null(flyTo.Update(60.98, 10, 358, 0, 354, null, T0.AddSeconds(10)));
        Assert.False(flyTo.Active);
        Assert.Equal(FlyToEnd.Arrived, flyTo.LastEnd);
        Assert.Equal("ENGM", flyTo.LastEndIdent);
    }

    [Fact]
    public void TurningTheBugHandsTheAircraftBackToThePilot()
    {
        var flyTo = new FlyToController();
        flyTo.Start("ENGM", 61, 10);
        // The first update sets the bug, and its value is kept so the test can move it later as a
        // pilot would.
        var bug = flyTo.Update(60, 10, 0, 0, null, null, T0)!.Value;
        // Right after the set, the panel may still show the old bug.
        Assert.True(flyTo.Update(60, 10, 0, 0, null, 90, T0.AddSeconds(1)) is null && flyTo.Active);
        // Two seconds after the set, a bug 10° off the one sent is read as the pilot turning it,
        // and the controller ends with PilotTookOver.
        Assert.Null(flyTo.Update(60, 10, 0, 0, null, bug + 10, T0.AddSeconds(2)));
        Assert.Equal(FlyToEnd.PilotTookOver, flyTo.LastEnd);
        // A later Stop does not overwrite the end reason recorded first.
        flyTo.Stop(FlyToEnd.Stopped, T0.AddSeconds(3));
        Assert.Equal(FlyToEnd.PilotTookOver, flyTo.LastEnd);
    }
}

public class ConversionRulesTests
{
    /// <summary>
    /// Fills the positional SimAutopilot constructor with zeros, except master on and the modes
    /// named by the parameters.
    /// </summary>
    private static SimAutopilot Ap(double hdg = 0, double nav = 0, double alt = 0, double vs = 0, double vsFpm = 0, double gsArm = 0, double gps = 0)
        => new(1, 0, 0, hdg, nav, 0, 0, 0, alt, 0, vs, 0, 0, gsArm, 0, gps, 0, vsFpm, 0);

    [Fact]
    public void AutopilotModesFollowThePanelPrecedence()
    {
        // With the master off there is no app autopilot at all.
        Assert.Null(Conversions.ToApp(Ap() with { Master = 0 }));
        // With HDG and NAV both on, HDG wins and NAV shows as armed VOR, and a reading of 740 fpm
        // is expected back as 750. With 5000 and 3000 passed, a climb arms ALTS while a descent
        // leaves nothing armed.
        var hdgVs = Conversions.ToApp(Ap(hdg: 1, nav: 1, vs: 1, vsFpm: 740), 5000, 3000)!;
        Assert.Equal(("HDG", "VOR", "VS", "ALTS", (double?)750), (hdgVs.Lateral, hdgVs.LateralArmed, hdgVs.Vertical, hdgVs.VerticalArmed, hdgVs.VerticalSpeedFpm));
        var away = Conversions.ToApp(Ap(vs: 1, vsFpm: -500), 5000, 3000)!;
        Assert.Equal(("ROL", "VS", (string?)null), (away.Lateral, away.Vertical, away.VerticalArmed));
        // NAV with GPS drive shows GPS, and altitude hold with glideslope armed shows ALT with GP
        // armed.
        var gpsApproach = Conversions.ToApp(Ap(nav: 1, alt: 1, gsArm: 1, gps: 1))!;
        Assert.Equal(("GPS", "ALT", "GP"), (gpsApproach.Lateral, gpsApproach.Vertical, gpsApproach.VerticalArmed));
    }

    [Fact]
    public void NavNeedleNeedsASignalAndGpsShiftsToMagnetic()
    {
        // A 365° course is expected back as 5°.
        var nav = Conversions.ToApp(new SimNav(0, 0, 0, 0, 365, 127, 1, 2), 90, null)!;
        Assert.Equal(("NAV1", 5.0, false), (nav.Source, nav.CourseDegrees, nav.To));
        // Without a signal, the deviation and the to/from flag are null rather than zero.
        var noSignal = Conversions.ToApp(new SimNav(0, 0, 0, 0, 90, 50, 0, 1), 90, null)!;
        Assert.Null(noSignal.Deviation);
        Assert.Null(noSignal.To);
        // For GPS, 95 and 100 are passed: the course comes back as 95, and a cross-track of 0.5 nm
        // is expected as a deviation of -0.25.
        var gps = Conversions.ToApp(new SimNav(1, 1, 100, 0.5, 0, 0, 0, 0), 95, 100)!;
        Assert.Equal((95.0, -0.25, 0.5), (gps.CourseDegrees, gps.Deviation, gps.CrossTrackNm));
    }
}
