/*
 * Steers toward a destination by calculation alone. Start stores the target and clears per-target
 * state. Update is called repeatedly with aircraft readings and returns a new heading-bug value
 * only when one should be set. Stop records why guidance ended. In each Update, the code first
 * checks whether the panel bug has moved away from the last value set. It then computes
 * great-circle distance and true bearing with the static helpers, converts the bearing to
 * magnetic, adds smoothed drift and applies the change and rate limits. The state carried between
 * calls is the last set bug, the time it was set and the drift estimate.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// <c>FLYTO</c>-suunnanohjaus — puhtaasti laskeva logiikka, ei SimConnectia.
/// Luokka tietää valitun kohteen, etäisyyden ja suunnan sinne sekä sen, minkä
/// suunnanvalitsinlukeman Bridge viimeksi asetti.
///
/// Jos pilotti kääntää suunnanvalitsinta Bridgen asetuksen jälkeen, ohjaus päättyy
/// (<see cref="FlyToEnd.PilotTookOver"/>).
/// </summary>
public sealed class FlyToController
{
    /// <summary>
    /// Etäisyys kohteesta meripeninkulmina, jonka alittuessa ohjaus päättyy saapumiseen.
    /// </summary>
    public const double ArrivalNm = 2.0;

    /// <summary>
    /// Mean Earth radius in nautical miles; the haversine angle in radians times this gives the
    /// distance, so one degree of latitude comes to about 60.04 nm.
    /// </summary>
    private const double EarthRadiusNm = 3440.065;


    /// <summary>
    /// Suunnanvalitsinta käännetään enintään kerran tämän ajan välein.
    /// </summary>
    private static readonly TimeSpan MinSetInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Kuinka kauan asetuksen jälkeen odotetaan, ennen kuin paneelin lukemaa verrataan
    /// asetettuun. SimConnectin luku voi tulla viiveellä.
    /// </summary>
    private static readonly TimeSpan SetSettleTime = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Pienin ohjaussuunnan muutos asteina, jonka vuoksi suunnanvalitsinta käännetään.
    /// </summary>
    private const double MinChangeDegrees = 2.0;

    /// <summary>
    /// Kuinka paljon paneelin suunnanvalitsin saa poiketa Bridgen asettamasta, ennen kuin
    /// pilotin katsotaan ottaneen ohjauksen.
    /// </summary>
    private const double TakeOverDegrees = 2.0;
    /// <summary>
    /// Caps a single drift reading before smoothing, so a reading that differs from the heading by
    /// 90° enters the average as 30°.
    /// </summary>
    private const double MaxDriftDegrees = 30.0;


    /// <summary>
    /// Guidance is running exactly while an ident is held; Stop clears it.
    /// </summary>
    public bool Active => Ident is not null;
    public string? Ident { get; private set; }
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }

    public bool Engage { get; private set; }

    /// <summary>Liikutetaanko ohjaamossa näkyvää suunnanvalitsinta.</summary>
    public bool SetsBug { get; private set; }

    /// <summary>Kohdekorkeus jalkoina, tai <c>null</c>.</summary>
    public double? TargetAltitudeFeet { get; private set; }

    /// <summary>
    /// Publicly settable; inside this class only Start touches it, resetting it to false for each
    /// new target.
    /// </summary>
    public bool AltitudeCaptured { get; set; }

    /// <summary>Viimeisimmän päivityksen laskema ohjaussuunta.</summary>
    public double? SteerHeading { get; private set; }

    /// <summary>
    /// Null until the first Update after Start computes a distance; it keeps its last value after
    /// Stop.
    /// </summary>
    public double? DistanceNm { get; private set; }
    /// <summary>
    /// Stop fills these three; Start clears only LastEnd, so the ident and time of the previous end
    /// stay readable.
    /// </summary>
    public FlyToEnd? LastEnd { get; private set; }
    public string? LastEndIdent { get; private set; }
    public DateTime LastEndUtc { get; private set; }

    /// <summary>
    /// Last bug value returned by Update, or null when none has been set since Start or Stop; while
    /// null, the takeover, small-change and interval checks are all skipped.
    /// </summary>
    private double? _lastSetBug;
    /// <summary>
    /// Time of that set; it is only compared while _lastSetBug has a value.
    /// </summary>
    private DateTime _lastSetUtc;

    /// <summary>
    /// Tasoitettu sortoarvio: magneettisen ohjaussuunnan ja maasuunnan erotus asteina.
    /// Tasoitetaan, ettei yksittäinen lukema heiluta ohjaussuuntaa.
    /// </summary>
    private double? _drift;

    /// <summary>
    /// Clears drift and bug history so a new target starts fresh; because _lastSetBug becomes null,
    /// the first Update that passes the arrival check can return a bug value without waiting for
    /// the minimum interval.
    /// </summary>
    public void Start(string ident, double latitude, double longitude, bool engage = true, bool setsBug = true, double? targetAltitudeFeet = null)
    {
        Ident = ident;
        Latitude = latitude;
        Longitude = longitude;
        Engage = engage;
        SetsBug = setsBug;
        TargetAltitudeFeet = targetAltitudeFeet;
        AltitudeCaptured = false;
        DistanceNm = null;
        SteerHeading = null;
        _lastSetBug = null;
        _drift = null;
        LastEnd = null;
    }

    /// <summary>
    /// Does nothing when guidance is not running, so a second Stop does not overwrite the first end
    /// reason.
    /// </summary>
    public void Stop(FlyToEnd reason, DateTime nowUtc)
    {
        if (Ident is null)
        {
            return;
        }

        LastEnd = reason;
        LastEndIdent = Ident;
        LastEndUtc = nowUtc;
        Ident = null;
        _lastSetBug = null;
    }

    /// <summary>Yksi päivitys koneen lukemilla.</summary>
    /// <returns>Uusi suunnanvalitsin, jos Bridgen olisi syytä kääntää sitä.</returns>
    public double? Update(double aircraftLat, double aircraftLon, double headingMagnetic, double? headingTrue, double? groundTrackMagnetic, double? currentBug, DateTime nowUtc)
    {
        if (Ident is null)
        {
            return null;
        }

        // Jos paneelin suunnanvalitsin poikkeaa asetetusta vielä asettumisajan jälkeen,
        // pilotti on kääntänyt sitä itse.
        if (SetsBug && _lastSetBug is double lastSet && currentBug is double onPanel &&
            nowUtc - _lastSetUtc > SetSettleTime &&
            Math.Abs(Conversions.NormalizeSigned(onPanel - lastSet)) >= TakeOverDegrees)
        {
            Stop(FlyToEnd.PilotTookOver, nowUtc);
            return null;
        }

        // Distance is stored before the arrival test, so callers still see the final distance when
        // this update ends guidance.
        var distance = DistanceNmTo(aircraftLat, aircraftLon, Latitude, Longitude);
        DistanceNm = distance;

        // Example: at 1.9 nm this stops with Arrived and returns null; at exactly 2.0 nm guidance
        // continues.
        if (distance < ArrivalNm)
        {
            Stop(FlyToEnd.Arrived, nowUtc);
            return null;
        }

        var bearingTrue = BearingTrue(aircraftLat, aircraftLon, Latitude, Longitude);

        // Eranto saadaan magneettisen ja todellisen suunnan erosta; ilman todellista
        // suuntaa erantoa ei huomioida.
        var variation = headingTrue is double ht ? Conversions.NormalizeSigned(headingMagnetic - ht) : 0;
        // Example: a true bearing of 090, a magnetic heading of 100 and a true heading of 095 give
        // an offset of +5 and a computed heading of 095.
        var computedHeading = Conversions.Normalize360(bearingTrue + variation);

        if (groundTrackMagnetic is double gt)
        {
            // Drift is magnetic heading minus magnetic ground track, limited to plus or minus
            // MaxDriftDegrees.
            var driftMeasured = Math.Clamp(Conversions.NormalizeSigned(headingMagnetic - gt), -MaxDriftDegrees, MaxDriftDegrees);
            // Exponential smoothing with weight 0.2: a previous estimate of 10 and a new reading
            // of 20 give 12; the first reading is taken as is.
            _drift = _drift is double d ? d + (driftMeasured - d) * 0.2 : driftMeasured;
        }

        // Sortokorjaus: ohjaussuunta on kohteen suunta plus arvioitu sorto.
        var effectiveComputedHeading = Conversions.Normalize360(computedHeading + (_drift ?? 0));
        // SteerHeading is updated even when the bug will not be moved, so it is available without
        // SetsBug.
        SteerHeading = effectiveComputedHeading;

        if (!SetsBug)
        {
            return null;
        }

        // Pientä muutosta ei käännetä.
        if (_lastSetBug is double last && Math.Abs(Conversions.NormalizeSigned(effectiveComputedHeading - last)) < MinChangeDegrees)
        {
            // Example: with 090 last set, a new heading of 091.5 differs by 1.5°, below
            // MinChangeDegrees, so nothing is returned.
            return null;
        }

        // Ei käännetä uudelleen ennen kuin edellisestä asetuksesta on kulunut minimiväli.
        if (_lastSetBug is not null && nowUtc - _lastSetUtc < MinSetInterval)
        {
            // The change test runs first, so even a large change waits here until three seconds
            // have passed since the previous set.
            return null;
        }

        // Rounds to whole degrees and wraps 360 to 0: 359.6 rounds to 360 and is stored as 0.
        _lastSetBug = Math.Round(effectiveComputedHeading) % 360;
        _lastSetUtc = nowUtc;
        return _lastSetBug;
    }

    /// <summary>
    /// Haversine great-circle distance; the clamp keeps rounding error from pushing the Asin
    /// argument past 1.
    /// </summary>
    public static double DistanceNmTo(double lat1, double lon1, double lat2, double lon2)
    {
        var phi1 = Rad(lat1);
        var phi2 = Rad(lat2);
        var dPhi = Rad(lat2 - lat1);
        var dLambda = Rad(lon2 - lon1);

        var a = Math.Sin(dPhi / 2) * Math.Sin(dPhi / 2) +
                Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(dLambda / 2) * Math.Sin(dLambda / 2);

        var c = 2 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
        return EarthRadiusNm * c;
    }

    /// <summary>
    /// Initial great-circle bearing in true degrees from point 1 to point 2: a target due north
    /// gives y = 0 and x &gt; 0, so 0°, and a target due east along the equator gives 90°.
    /// </summary>
    public static double BearingTrue(double lat1, double lon1, double lat2, double lon2)
    {
        var phi1 = Rad(lat1);
        var phi2 = Rad(lat2);
        var dLambda = Rad(lon2 - lon1);

        var y = Math.Sin(dLambda) * Math.Cos(phi2);
        var x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLambda);

        return Conversions.Normalize360(Math.Atan2(y, x) * 180.0 / Math.PI);
    }

    private static double Rad(double deg) => deg * Math.PI / 180.0;
}

/// <summary>
/// Syy, jolla FLYTO päättyi.
/// </summary>
public enum FlyToEnd
{
    Arrived,
    TargetInvalid,
    Stopped,
    PilotTookOver,
}
