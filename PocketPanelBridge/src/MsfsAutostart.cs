/*
 * Adds this program to, or removes it from, the exe.xml start list of each Flight Simulator
 * install on the PC, and reports whether it is listed in all of them. FindInstalls decides which
 * files count. IsEnabled reads them and SetEnabled rewrites them through ExeXml, both matching
 * against ExePath, the same path the firewall rule and the updater use.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

// How MSFS finds its add-ons.
public sealed record SimInstall(string Name, string ExeXmlPath);

public static class MsfsAutostart
{
    /// <summary>
    /// Used for both reading and writing, so a file is written back in the code page it was read
    /// with.
    /// </summary>
    private static Encoding FileEncoding => Encoding.GetEncoding(1252);

    public static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    public static IReadOnlyList<SimInstall> FindInstalls()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Of the four fixed candidates, each is kept when its folder exists, even without exe.xml,
        // so SetEnabled can create the file there.
        return new[]
        {
            new SimInstall("MSFS 2024 (Microsoft Store)", Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "exe.xml")),
            new SimInstall("MSFS 2024 (Steam)", Path.Combine(roaming, "Microsoft Flight Simulator 2024", "exe.xml")),
            new SimInstall("MSFS 2020 (Microsoft Store)", Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "exe.xml")),
            new SimInstall("MSFS 2020 (Steam)", Path.Combine(roaming, "Microsoft Flight Simulator", "exe.xml")),
        }.Where(c => Directory.Exists(Path.GetDirectoryName(c.ExeXmlPath))).ToList();
    }

    // Ticked only if it is ticked everywhere there is something to start it - no install, nothing ticked.
    public static bool IsEnabled()
    {
        var installs = FindInstalls();
        return installs.Count > 0 && installs.All(i =>
        {
            try
            {
                if (!File.Exists(i.ExeXmlPath)) return false;
                var document = ExeXml.Parse(File.ReadAllText(i.ExeXmlPath, FileEncoding));
                // An entry that points at another copy of the program counts as off; the path
                // match ignores case.
                return ExeXml.Contains(document) && string.Equals(ExeXml.PathOf(document), ExePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        });
    }

    // Whatever went wrong for an install is said, but it never stops the rest being done.
    public static List<string> SetEnabled(bool enabled)
    {
        var problems = new List<string>();
        foreach (var install in FindInstalls())
        {
            try
            {
                var exists = File.Exists(install.ExeXmlPath);
                // Disabling with no file has nothing to remove; enabling goes on and hands null to
                // Parse to start a new document.
                if (!exists && !enabled) continue;
                var document = ExeXml.Parse(exists ? File.ReadAllText(install.ExeXmlPath, FileEncoding) : null);

                if (enabled) ExeXml.Add(document, ExePath);
                else ExeXml.Remove(document);

                // Keeps the file as it was for Microsoft, once.
                var backup = install.ExeXmlPath + ".pocketpanel-backup";
                // The copy is taken before the write, so it holds the file as it was read; an
                // existing backup is never overwritten, and a newly created file gets none.
                if (exists && !File.Exists(backup)) File.Copy(install.ExeXmlPath, backup);

                File.WriteAllText(install.ExeXmlPath, ExeXml.ToText(document), FileEncoding);
            }
            catch (Exception ex) { problems.Add(install.Name + ": " + ex.Message); }
        }
        return problems;
    }
}
