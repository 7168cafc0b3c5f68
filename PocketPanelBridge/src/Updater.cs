/*
 * Checks a signed manifest for a newer version, downloads the file next to the running program and
 * swaps it in by renaming. CheckAsync yields the UpdateInfo that InstallAsync needs. Restart
 * starts whatever file is at ExePath, so it runs the new version only after InstallAsync has
 * swapped it in. CleanUp removes the .old and .new leftovers.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

// Finding, fetching and swapping in a newer bridge. The manifest must be signed, and the file must
// match its size and SHA-256, or nothing is changed.
public static class Updater
{
    private const string ManifestUrl = "https://downloads.example/pocketpanel/bridge-latest.json";
    private const string ManifestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3R8rhA/oXtoFjFFXnfxQneqAQP6bVzbwyNwyMm3HK5VuK8CJDn+YsFkQvdRlHPuvxWGT93EEO/2/NXbQgY1Gnw==";

    public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    // A test manifest elsewhere, for trying an update without publishing one.
    private static readonly string? TestUrl = Environment.GetEnvironmentVariable("POCKETPANEL_UPDATE_URL");

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The five-minute limit covers downloads; CheckAsync cuts its own request off after 20
        // seconds.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PocketPanelBridge/" + Current.ToString(3));
        return client;
    }

    private static string ExePath => MsfsAutostart.ExePath;
    private static string OldPath => ExePath + ".old";
    private static string NewPath => ExePath + ".new";

    // Null when this is already the newest. The hour in the address keeps caches from answering for too long.
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // The stamp changes once an hour in UTC, so checks within the same hour share one address;
        // a test address is used as given, with no stamp.
        var url = TestUrl ?? $"{ManifestUrl}?h={DateTime.UtcNow:yyyyMMddHH}";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var json = await Http.GetStringAsync(url, timeout.Token).ConfigureAwait(false);
        // The third argument tells Verify whether the test address is in use; a null result
        // becomes an exception rather than "no update".
        var info = UpdateManifest.Verify(json, ManifestPublicKey, TestUrl != null)
            ?? throw new InvalidDataException(Texts.UpdateBadSignature);
        return UpdateManifest.IsNewer(info, Current) ? info : null;
    }

    // The running file is moved aside, not deleted - Windows lets a running program be renamed.
    public static async Task InstallAsync(UpdateInfo info, IProgress<int> progress, CancellationToken ct = default)
    {
        TryDelete(NewPath);
        // The response and the file are closed at the end of this block, so the length and hash
        // below are read from the finished file.
        using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var target = File.Create(NewPath);
            var buffer = new byte[81920];
            long done = 0;
            var lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // Checked before the division below, so a Size of 0 throws on the first bytes
                // instead of dividing by zero. A throw here leaves the partial .new file, which
                // the next install or CleanUp deletes.
                if (done > info.Size) throw new InvalidDataException(Texts.UpdateBadFile);
                // Example: Size 2,000,000 with 163,840 bytes done gives 8; since done only grows,
                // each whole percent is reported at most once.
                var percent = (int)(done * 100 / info.Size);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress.Report(percent);
                }
            }
        }

        try
        {
            if (new FileInfo(NewPath).Length != info.Size ||
                !string.Equals(UpdateManifest.Sha256Of(NewPath), info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Texts.UpdateBadFile);

            TryDelete(OldPath);
            // If the second move fails, the first is undone so the program's file is back in place
            // before the error is rethrown.
            File.Move(ExePath, OldPath);
            try
            {
                File.Move(NewPath, ExePath);
            }
            catch
            {
                File.Move(OldPath, ExePath);
                throw;
            }
        }
        catch
        {
            // Any failure from the size check on removes the .new file before rethrowing.
            TryDelete(NewPath);
            throw;
        }
    }

    // Starts the new file with the same arguments, telling it to wait for this process to end.
    public static void Restart(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(ExePath) { UseShellExecute = false };
        var arguments = args.ToList();
        var wait = arguments.IndexOf(Program.WaitPidArgument);
        // Drops the first --wait-pid and the value after it (only the flag when it is last), then
        // every --updated, so relaunches do not pile them up. Example: "-x --wait-pid 12
        // --updated" becomes "-x --updated --wait-pid" plus this process id.
        if (wait >= 0) arguments.RemoveRange(wait, Math.Min(2, arguments.Count - wait));
        arguments.RemoveAll(a => a == Program.UpdatedArgument);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(Program.UpdatedArgument);
        start.ArgumentList.Add(Program.WaitPidArgument);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        Process.Start(start);
    }

    public static void CleanUp()
    {
        TryDelete(OldPath);
        TryDelete(NewPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
