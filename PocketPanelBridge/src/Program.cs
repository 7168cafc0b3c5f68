/*
 * Reads command-line flags, optionally waits up to 20 seconds for a named process to exit, and
 * forces invariant culture before creating one BridgeEngine. A SocketException from the engine
 * constructor is treated as another copy already running. In that case it quits silently with 0
 * when started by the simulator, and otherwise shows a notice and returns 1. Window and console
 * modes both start the engine, run until told to stop, then stop it, and the using block disposes
 * it afterwards.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

static class Program
{
    public const string UpdatedArgument = "--updated";
    public const string WaitPidArgument = "--wait-pid";

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [STAThread]
    static int Main(string[] args)
    {
        var waitIndex = Array.IndexOf(args, WaitPidArgument);
        // With "--wait-pid 1234" it waits on process 1234, while a missing or non-numeric value
        // skips waiting.
        if (waitIndex >= 0 && waitIndex + 1 < args.Length && int.TryParse(args[waitIndex + 1], out var waitPid))
        {
            // Errors are ignored, so a process that has already exited does not block startup.
            try { System.Diagnostics.Process.GetProcessById(waitPid).WaitForExit(20000); } catch { }
        }

        var updated = args.Contains(UpdatedArgument);
        // This covers threads created later as well as the current one.
        CultureInfo.DefaultThreadCurrentCulture   = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture                = CultureInfo.InvariantCulture;
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        bool console      = args.Contains("--console", StringComparer.OrdinalIgnoreCase);
        bool startedByMsfs = args.Contains(ExeXml.StartedByMsfsArgument, StringComparer.OrdinalIgnoreCase);

        // Console mode skips Windows Forms setup and the updater cleanup.
        if (!console)
        {
            ApplicationConfiguration.Initialize();
            Updater.CleanUp();
        }

        BridgeEngine engine;
        try
        {
            engine = new BridgeEngine();
        }
        catch (SocketException)
        {
            if (startedByMsfs)
                return 0;

            if (console)
            {
                AllocConsole();
                Console.WriteLine(Texts.AlreadyRunning);
                Console.ReadKey();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Texts.AlreadyRunning, "PocketPanel Bridge",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            return 1;
        }

        using (engine)
        {
            return console ? RunConsole(engine) : RunWindow(engine, startedByMsfs, updated, args);
        }
    }

    private static int RunWindow(BridgeEngine engine, bool startedByMsfs, bool updated, string[] args)
    {
        // The flag passed second is true only when started by the simulator and not right after an
        // update.
        var form = new MainForm(engine, startedByMsfs && !updated, updated, args);
        if (startedByMsfs)
            engine.SimClosed += () => form.BeginInvoke(new Action(form.ExitBridge));

        engine.Start();
        System.Windows.Forms.Application.Run(form);
        engine.Stop();
        return 0;
    }

    private static int RunConsole(BridgeEngine engine)
    {
        AllocConsole();
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.Title = "PocketPanel Bridge";

        bool stop = false;
        // Setting Cancel keeps the process alive, so the loop ends and Stop still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };

        try { Console.CursorVisible = false; } catch { }
        Console.Clear();
        engine.Start();

        while (!stop)
        {
            ConsoleView.Draw(engine);
            Thread.Sleep(500);
        }

        engine.Stop();
        try { Console.CursorVisible = true; } catch { }
        Console.WriteLine();
        Console.WriteLine("Bridge stopped.");
        return 0;
    }
}
