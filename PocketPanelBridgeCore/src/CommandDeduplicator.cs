/*
 * Remembers each phone and sequence pair for one minute so a repeated datagram is acted on once.
 * Each call first drops entries older than a minute, then tries to add the new key.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Puhelin lähettää tärkeät komennot sekvenssinumerolla ja toistaa saman datagramin
/// muutaman kerran. Tässä muistetaan minuutin ajan nähdyt sekvenssit puhelinkohtaisesti,
/// jotta toisto ei suorita komentoa kahdesti.
/// </summary>
public sealed class CommandDeduplicator
{
    private readonly Dictionary<string, DateTime> _seen = new();

    /// <param name="phone">Puhelimen laitenimi.</param>
    /// <param name="sequence">Paketin sekvenssinumero.</param>
    /// <returns><c>true</c>, jos tämä sekvenssi nähtiin ensimmäistä kertaa.</returns>
    public bool FirstTime(string phone, long sequence, DateTime nowUtc)
    {
        foreach (var key in _seen.Where(kv => nowUtc - kv.Value > TimeSpan.FromMinutes(1)).Select(kv => kv.Key).ToList())
        {
            _seen.Remove(key);
        }

        // Phone A with sequence 7 gives the key A#7; TryAdd keeps the first-seen time, so the
        // minute counts from the first arrival.
        return _seen.TryAdd($"{phone}#{sequence}", nowUtc);
    }
}
