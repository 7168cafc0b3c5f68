/*
 * Tracks which phones are currently sending, keyed by IP address, behind one lock so Seen and
 * Active calls do not interleave. Seen records or replaces a phone's latest sighting. Active
 * removes phones silent longer than Timeout and returns the rest as a sorted copy.
 */
using System.Net;

namespace PocketPanel.Bridge.Core;

/// <summary>
/// Tunnettujen puhelinten kirjanpito: kunkin osoitteen viimeisin elonmerkki.
/// Puhelin poistuu listalta, kun sitä ei ole nähty <see cref="Timeout"/>-ajan kuluessa.
/// </summary>
public sealed class PhoneRegistry
{
    /// <summary>Aika, jonka jälkeen puhelin katsotaan poistuneeksi.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);
    private readonly object _lock = new();
    private readonly Dictionary<IPAddress, ConnectedPhone> _phones = new();

    /// <summary>
    /// Onko yhtään puhelinta nähty tämän käynnistyksen aikana.
    /// </summary>
    public bool AnyPhoneEverSeen { get; private set; }

    public void Seen(IPAddress address, string name, DateTime nowUtc)
    {
        lock (_lock)
        {
            // A later packet from the same address replaces the entry, so its name and time follow
            // the newest sighting.
            _phones[address] = new ConnectedPhone(name, address, nowUtc);
            AnyPhoneEverSeen = true;
        }
    }

    public IReadOnlyList<ConnectedPhone> Active(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Only entries strictly older than Timeout expire: a phone last seen exactly six
            // seconds ago stays listed.
            foreach (var expired in _phones.Values.Where(p => nowUtc - p.LastSeenUtc > Timeout).ToList())
            {
                _phones.Remove(expired.Address);
            }

            // Returns a new list sorted by name, ignoring case, so callers can use it after the
            // lock is released.
            return _phones.Values
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}

/// <summary>Puhelin ja sen viimeisin elonmerkki.</summary>
public sealed record ConnectedPhone(string Name, IPAddress Address, DateTime LastSeenUtc);
