/*
 * Holds each text the user sees as an English and a Norwegian version and picks between them with
 * one flag, set once from the Windows display language when the class is first used. Most members
 * are properties that choose each time they are read; some take counts, names or versions and
 * build the sentence around them. A few strings, such as the sim name, are the same in both
 * languages.
 */
using System.Globalization;

namespace PocketPanel.Bridge;

// Everything the window and the tray say, in English or - on a Norwegian Windows - in Norwegian.
public static class Texts
{
    /// <summary>
    /// Set only in the static constructor, so a change of display language while running is not
    /// seen until the program starts again.
    /// </summary>
    private static readonly bool No;

    static Texts()
    {
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Bokmål, Nynorsk and the general Norwegian code all count; every other language gets
        // English.
        No = language == "nb" || language == "nn" || language == "no";
    }

    /// <summary>
    /// Each text is written as a pair and this picks one, e.g. T("Exit", "Avslutt") gives "Avslutt"
    /// on a Norwegian Windows.
    /// </summary>
    private static string T(string en, string no) => No ? no : en;

    public static string Subtitle => T(
        "Shows Microsoft Flight Simulator on the PocketPanel app on your phone. You can close this window – the bridge keeps running by the clock (notification area).",
        "Viser Microsoft Flight Simulator i PocketPanel-appen på telefonen. Du kan lukke vinduet – bridgen fortsetter å kjøre ved klokka (systemstatusfeltet).");

    public static string TrayOpen => T("Open PocketPanel Bridge", "Åpne PocketPanel Bridge");
    public static string TrayExit => T("Exit", "Avslutt");
    public static string TrayStillRunning => T("Still running here. Right-click the icon to exit.", "Kjører fortsatt her. Høyreklikk på ikonet for å avslutte.");

    /// <summary>
    /// The connected text is the same in both languages; only the waiting text is translated.
    /// </summary>
    public static string TraySim(bool connected) => connected ? "MSFS ✓" : T("MSFS: waiting", "MSFS: venter");

    /// <summary>
    /// Zero and one get their own wording; any other count, negatives included, falls to the last
    /// arm, so 3 gives "3 phones" or "3 telefoner".
    /// </summary>
    public static string TrayPhones(int count) => count switch
    {
        0 => T("no phone", "ingen telefon"),
        1 => T("1 phone", "1 telefon"),
        _ => T($"{count} phones", $"{count} telefoner"),
    };

    public static string Sim => "Flight Simulator";
    public static string SimConnected(string aircraft) => T("Connected – " + aircraft, "Tilkoblet – " + aircraft);
    /// <summary>
    /// The leading space lets it follow another text directly.
    /// </summary>
    public static string SimPaused => T(" (paused)", " (pause)");
    public static string SimWaiting => T(
        "Waiting for MSFS. Start the sim and load a flight (sit in the cockpit).",
        "Venter på MSFS. Start simmen og last inn en flytur (sitt i cockpit).");

    public static string Phone => T("Phone", "Telefon");
    public static string PhonesConnected(string names) => T("Connected – " + names, "Tilkoblet – " + names);
    public static string PhoneWaiting => T(
        "No phone yet. On the phone: open PocketPanel → menu → Connect to MSFS. Phone and PC must be on the same Wi-Fi/network.",
        "Ingen telefon ennå. På telefonen: åpne PocketPanel → menyen → Koble til MSFS. Telefon og PC må være på samme Wi-Fi/nett.");

    public static string Network => T("This PC", "Denne PC-en");
    public static string NoNetwork => T("Not connected to any network.", "Ikke koblet til noe nettverk.");
    public static string NetworkHint => T(
        "The phone normally finds the PC by itself. If not, type one of these addresses in the app.",
        "Telefonen finner normalt PC-en selv. Hvis ikke, skriv inn en av disse adressene i appen.");

    public static string Firewall => T("Firewall", "Brannmur");
    public static string FirewallOkPhone => T("OK – the phone gets through.", "OK – telefonen kommer gjennom.");
    public static string FirewallOkRule => T("Allowed for PocketPanel (local network).", "Tillatt for PocketPanel (lokalt nett).");
    public static string FirewallUnknown => T(
        "Not set up. Needed for the phone to show as connected and to set QNH in the sim.",
        "Ikke satt opp. Trengs for at telefonen skal vises som tilkoblet og for å stille QNH i simmen.");
    public static string FirewallButton => T("Allow …", "Tillat …");
    public static string FirewallFailed => T(
        "The firewall was not changed (administrator rights are needed – click Yes when Windows asks).",
        "Brannmuren ble ikke endret (det trengs administratorrettigheter – trykk Ja når Windows spør).");

    public static string Autostart => T("Start automatically with Microsoft Flight Simulator", "Start automatisk sammen med Microsoft Flight Simulator");
    public static string AutostartNoSim => T(" (no MSFS found on this PC)", " (fant ingen MSFS på denne PC-en)");
    public static string AutostartFound(string names) => T(
        "Found: " + names + ". The bridge then also closes when the sim closes.",
        "Fant: " + names + ". Bridgen lukkes da også når simmen lukkes.");
    public static string AutostartProblem => T("Could not change the MSFS start list", "Kunne ikke endre startlisten til MSFS");

    /// <summary>
    /// Lets other code read the language choice without reaching the private flag.
    /// </summary>
    public static bool Norwegian => No;

    /// <summary>
    /// Both versions arrive as text, so how they are formatted is up to the caller.
    /// </summary>
    public static string UpdateAvailable(string version, string current) => T(
        $"PocketPanel Bridge {version} is available (you have {current}).",
        $"PocketPanel Bridge {version} er klar (du har {current}).");
    public static string UpdateWhatsNew => T("What's new?", "Hva er nytt?");
    public static string UpdateNow => T("Update now", "Oppdater nå");
    /// <summary>
    /// Takes the whole percent that Updater.InstallAsync reports, which stays between 0 and 100.
    /// </summary>
    public static string UpdateDownloading(int percent) => T($"Downloading … {percent} %", $"Laster ned … {percent} %");
    /// <summary>
    /// Gives the same words in both languages; only the version varies.
    /// </summary>
    public static string UpdateAskTitle(string version) => T("PocketPanel Bridge " + version, "PocketPanel Bridge " + version);
    public static string UpdateAsk => T(
        "Update now? The bridge restarts by itself in a few seconds (the phone just pauses meanwhile).",
        "Oppdatere nå? Bridgen starter på nytt av seg selv om noen sekunder (telefonen tar bare en kort pause).");
    public static string UpdateBalloon(string version) => T(
        "Version " + version + " is available. Click to see what's new.",
        "Versjon " + version + " er klar. Klikk for å se hva som er nytt.");
    public static string UpdateDone(string version) => T("Updated to version " + version + ".", "Oppdatert til versjon " + version + ".");
    public static string UpdateNone(string version) => T("You have the newest version (" + version + ").", "Du har nyeste versjon (" + version + ").");
    /// <summary>
    /// The reason is inserted untranslated, on a line of its own after the heading.
    /// </summary>
    public static string UpdateCheckFailed(string why) => T(
        "Could not check for updates:\n" + why,
        "Fikk ikke sjekket om det finnes oppdateringer:\n" + why);
    /// <summary>
    /// Blank lines split the heading, the reason and the download note into three paragraphs.
    /// </summary>
    public static string UpdateFailed(string why) => T(
        "The update failed – nothing was changed.\n\n" + why + "\n\nYou can also download the bridge from downloads.example/pocketpanel.",
        "Oppdateringen feilet – ingenting er endret.\n\n" + why + "\n\nDu kan også laste ned bridgen fra downloads.example/pocketpanel.");
    /// <summary>
    /// Updater.CheckAsync throws this text as the exception message when the manifest fails
    /// verification.
    /// </summary>
    public static string UpdateBadSignature => T(
        "The update information is not signed by ZenneMex and was ignored.",
        "Oppdateringsinformasjonen er ikke signert av ZenneMex og ble ignorert.");
    /// <summary>
    /// Updater.InstallAsync throws this text when the download grows past the announced size or its
    /// length or hash disagrees.
    /// </summary>
    public static string UpdateBadFile => T(
        "The downloaded file did not match (size or SHA-256) and was deleted.",
        "Den nedlastede filen stemte ikke (størrelse eller SHA-256) og ble slettet.");
    public static string UpdateCheckAuto => T("Check for updates automatically", "Se etter oppdateringer automatisk");
    public static string UpdateCheckNote => T(
        "Asks downloads.example once a day. Nothing is installed until you say yes.",
        "Spør downloads.example én gang i døgnet. Ingenting installeres før du sier ja.");
    public static string TrayCheckUpdates => T("Check for updates", "Se etter oppdateringer");

    public static string ShowDetails => T("Show details", "Vis detaljer");
    public static string HideDetails => T("Hide details", "Skjul detaljer");

    public static string AlreadyRunning => T(
        "PocketPanel Bridge is already running – click its icon by the clock (you may have to click ^ first).",
        "PocketPanel Bridge kjører allerede – klikk på ikonet ved klokka (kanskje du må trykke ^ først).");
}
