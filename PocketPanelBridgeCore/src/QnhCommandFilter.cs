/*
 * Decides whether a pressure command should reach the simulator by checking two conditions in
 * order: whether the simulator already shows the value, and whether the same value was sent within
 * RepeatWindow. Only an accepted value updates the remembered value and time.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Puhelin lähettää QNH-komentoa toistuvasti säädön aikana. Komento ohitetaan, jos
/// simulaattorin QNH on jo sama tai sama arvo lähetettiin juuri.
/// </summary>
public sealed class QnhCommandFilter
{
    /// <summary>Ero hehtopascaleina, jota pienemmät arvot katsotaan samoiksi.</summary>
    public const double SameValueToleranceHpa = 0.05;

    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(1);

    private DateTime _lastSentUtc = DateTime.MinValue;
    private double? _lastHpa;

    public bool ShouldSend(double hpa, double? simQnhHpa, DateTime nowUtc)
    {
        // Example: a request of 1013.2 with the simulator at 1013.22 differs by 0.02 and is
        // skipped; this check changes no state.
        if (simQnhHpa is double current && Math.Abs(current - hpa) < SameValueToleranceHpa)
        {
            return false;
        }

        // The window counts from the last accepted send, because skipped calls do not update
        // _lastSentUtc; a null simulator value skips the first check.
        if (_lastHpa is double last && Math.Abs(last - hpa) < SameValueToleranceHpa && nowUtc - _lastSentUtc < RepeatWindow)
        {
            return false;
        }

        _lastHpa = hpa;
        _lastSentUtc = nowUtc;
        return true;
    }
}
