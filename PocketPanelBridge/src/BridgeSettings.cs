/*
 * Keeps the update-check choice in a JSON file under the user's local app data. Load gives the
 * defaults when the file is missing or unreadable, and Save writes the whole object back.
 */
using System.IO;
using System.Text.Json;

namespace PocketPanel.Bridge;

// The few choices the window remembers. A missing or broken file is the defaults.
public sealed class BridgeSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketPanel", "bridge-settings.json");

    public bool CheckForUpdates { get; set; } = true;

    public static BridgeSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<BridgeSettings>(File.ReadAllText(FilePath)) ?? new BridgeSettings();
        }
        catch { }
        return new BridgeSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Errors are swallowed, so after a failed save the next Load falls back to what is
            // already on disk or to the defaults.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
