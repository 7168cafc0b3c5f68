/*
 * Checks for and creates one inbound Windows Firewall rule through netsh, letting UDP on port
 * 47432 reach this program from the local subnet. AddRule runs elevated and then confirms its work
 * by calling RuleExists.
 */
using System.Diagnostics;
using static PocketPanel.Bridge.Core.Protocol;

namespace PocketPanel.Bridge;

// Allowing the app's port for this program. Without it the phone is not shown as connected and
// cannot set the altimeter in the sim.
// Only asked for, never done as a side effect - it changes the computer.
public static class Firewall
{
    public const string RuleName = "PocketPanel Bridge";

    public static bool RuleExists()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true,
            })!;
            // Output is drained before waiting so a full pipe cannot keep netsh from exiting; if
            // it is still running after five seconds, reading ExitCode throws and the catch
            // returns false.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    public static bool AddRule()
    {
        var program = MsfsAutostart.ExePath;

        // The rule is replaced rather than added to, and the old ones by name first: people upgrade,
        // they do not reinstall.
        var command =
            $"netsh advfirewall firewall delete rule name=all program=\"{program}\" & " +
            $"netsh advfirewall firewall delete rule name=\"{RuleName}\" & " +
            $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{program}\" " +
            $"protocol=UDP localport={CommandPort} remoteip=localsubnet profile=any enable=yes " +
            "description=\"PocketPanel app on your phone -> this bridge (local network only)\"";
        try
        {
            // One window for both commands, and a window for this computer's yes/no on top of it.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/s /c \"" + command + "\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            process.WaitForExit(15000);
            return RuleExists();
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // Pressed no at Windows' question
    }
}
