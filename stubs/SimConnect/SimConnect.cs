/*
 * STAND-IN for the simulator's managed SimConnect API (Microsoft.FlightSimulator.SimConnect), which
 * no package registry serves and which only works with Microsoft Flight Simulator running. It does
 * no flight modelling and has only the members that SimConnectClient calls.
 *
 * The "sim" is a plain text file of `SIMVAR NAME = value` lines (TITLE is text, `Pause = 1` pauses),
 * named by the environment variable POCKETPANEL_SIM_STATE. No file: the constructor throws
 * COMException, as when the sim is not running. The file removed: OnRecvQuit (the sim closed).
 * Every data request is answered from the file, read afresh each frame (about 30 a second), in the
 * order of its AddToDataDefinition calls and filled into the struct registered for it; a simvar
 * that the file lacks is answered as 0. Mapped client events change the simvars they name in memory
 * (these win over the file) and each is written as a line to the log file beside the state file
 * (same name, extension .log); an event that was never mapped gets OnRecvException. Messages are signalled through the constructor's wait handle.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256 }
public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }
[Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1 }
[Flags] public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0, GROUPID_IS_PRIORITY = 16 }
public enum SIMCONNECT_EXCEPTION : uint { NONE, ERROR, UNRECOGNIZED_ID }

public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; public uint dwIndex; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID; public uint dwData; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID; public object[] dwData = []; }

public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const string StateFileVariable = "POCKETPANEL_SIM_STATE";
    private const double HpaPerInHg = 33.8638866667;
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(33);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
    public event RecvEventEventHandler? OnRecvEvent;

    private sealed class Request
    {
        public uint Id;
        public uint Definition;
        public SIMCONNECT_PERIOD Period;
        public SIMCONNECT_DATA_REQUEST_FLAG Flags;
        public DateTime Due;
        public byte[]? LastSent;
    }

    private readonly string _statePath;
    private readonly string _logPath;
    private readonly EventWaitHandle _signal;
    private readonly Timer _frames;
    private readonly Dictionary<uint, List<(string name, SIMCONNECT_DATATYPE type)>> _definitions = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private readonly List<Request> _requests = new();
    private readonly Dictionary<uint, string> _clientEvents = new();
    private readonly Dictionary<string, uint> _systemEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _changed = new(StringComparer.OrdinalIgnoreCase);
    private bool _openSent;
    private bool _quitSent;
    private uint _pauseSent;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        _statePath = Environment.GetEnvironmentVariable(StateFileVariable) ?? "";
        if (!File.Exists(_statePath))
            throw new COMException("Flight Simulator is not running.", unchecked((int)0x80004005));
        _logPath = Path.ChangeExtension(_statePath, ".log");
        _signal = (EventWaitHandle)hEventHandle;
        _frames = new Timer(_ => _signal.Set(), null, TimeSpan.Zero, FrameInterval);
    }

    /// <summary>
    /// UnitsName, fEpsilon and DatumID are ignored: each value goes out exactly as written in the
    /// state file. The real API converts each datum to the units requested.
    /// </summary>
    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        var id = Convert.ToUInt32(DefineID);
        if (!_definitions.TryGetValue(id, out var items)) _definitions[id] = items = new();
        items.Add((DatumName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[Convert.ToUInt32(dwID)] = typeof(T);

    /// <summary>
    /// ObjectID, origin, interval and limit are ignored, and every period but SECOND is answered on
    /// each ReceiveMessage call, ONCE and NEVER included. The real API sends ONCE a single time and
    /// stops on NEVER.
    /// </summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        var id = Convert.ToUInt32(RequestID);
        _requests.RemoveAll(r => r.Id == id);
        _requests.Add(new Request { Id = id, Definition = Convert.ToUInt32(DefineID), Period = Period, Flags = Flags });
    }

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) => _systemEvents[SystemEventName] = Convert.ToUInt32(EventID);

    public void MapClientEventToSimEvent(Enum EventID, string EventName) => _clientEvents[Convert.ToUInt32(EventID)] = EventName;

    /// <summary>
    /// ObjectID, GroupID and Flags are ignored. An unmapped event raises OnRecvException at once,
    /// inside this call. The real API reports it as a message handed out by ReceiveMessage.
    /// </summary>
    public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        => Apply(EventID, dwData, "");

    public void TransmitClientEvent_EX1(uint ObjectID, Enum EventID, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags,
        uint dwData0, uint dwData1, uint dwData2, uint dwData3, uint dwData4)
        => Apply(EventID, dwData0, $" {dwData1} {dwData2} {dwData3} {dwData4}");

    /// <summary>What a mapped client event does to the simvars.</summary>
    private void Apply(Enum eventId, uint value, string moreData)
    {
        if (!_clientEvents.TryGetValue(Convert.ToUInt32(eventId), out var name))
        {
            OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID, dwIndex = 2 });
            return;
        }
        File.AppendAllText(_logPath, $"{name} {value}{moreData}{Environment.NewLine}");
        void Set(string simvar, double v) => _changed[simvar] = v.ToString("R", CultureInfo.InvariantCulture);
        switch (name)
        {
            case "KOHLSMAN_SET": Set("KOHLSMAN SETTING HG", value / 16.0 / HpaPerInHg); break;
            case "HEADING_BUG_SET": Set("AUTOPILOT HEADING LOCK DIR", value % 360); break;
            case "AUTOPILOT_ON": Set("AUTOPILOT MASTER", 1); break;
            case "AUTOPILOT_OFF": Set("AUTOPILOT MASTER", 0); break;
            case "AP_HDG_HOLD_ON": Set("AUTOPILOT HEADING LOCK", 1); break;
            case "TOGGLE_GPS_DRIVES_NAV1": Set("GPS DRIVES NAV1", Number(ReadState(), "GPS DRIVES NAV1") > 0.5 ? 0 : 1); break;
            case "AP_ALT_VAR_SET_ENGLISH": Set("AUTOPILOT ALTITUDE LOCK VAR", value); break;
            case "AP_ALT_HOLD_ON": Set("AUTOPILOT ALTITUDE LOCK", 1); break;
            case "AP_VS_VAR_SET_ENGLISH": Set("AUTOPILOT VERTICAL HOLD VAR", unchecked((int)value)); break;
            case "AP_VS_ON": Set("AUTOPILOT VERTICAL HOLD", 1); break;
        }
    }

    public void ReceiveMessage()
    {
        if (_quitSent) return;
        if (!File.Exists(_statePath))
        {
            _quitSent = true;
            OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
            return;
        }
        if (!_openSent)
        {
            _openSent = true;
            OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN());
        }

        Dictionary<string, string> state;
        try { state = ReadState(); }
        catch (IOException) { return; }

        if (_systemEvents.TryGetValue("Pause", out var pauseId) && (uint)Number(state, "Pause") is var pause && pause != _pauseSent)
        {
            _pauseSent = pause;
            OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = pauseId, dwData = pause });
        }

        var now = DateTime.UtcNow;
        foreach (var request in _requests.ToList())
        {
            if (now < request.Due || !_definitions.TryGetValue(request.Definition, out var items)) continue;
            request.Due = request.Period == SIMCONNECT_PERIOD.SECOND ? now.AddSeconds(1) : now;
            var bytes = Fill(items, state);
            if (request.Flags.HasFlag(SIMCONNECT_DATA_REQUEST_FLAG.CHANGED) && request.LastSent != null && request.LastSent.SequenceEqual(bytes))
                continue;
            request.LastSent = bytes;
            var data = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request.Id, dwData = [ToStruct(bytes, _structs[request.Definition])] };
            OnRecvSimobjectData?.Invoke(this, data);
        }
    }

    /// <summary>The values in definition order, laid out as the sim sends them: 8 bytes per FLOAT64, 256 for STRING256.</summary>
    private static byte[] Fill(List<(string name, SIMCONNECT_DATATYPE type)> items, Dictionary<string, string> state)
    {
        var bytes = new List<byte>();
        foreach (var (name, type) in items)
        {
            if (type == SIMCONNECT_DATATYPE.STRING256)
            {
                var text = Encoding.Default.GetBytes(state.TryGetValue(name, out var s) ? s : "");
                bytes.AddRange(text.Take(255).Concat(new byte[256 - Math.Min(255, text.Length)]));
            }
            else bytes.AddRange(BitConverter.GetBytes(Number(state, name)));
        }
        return bytes.ToArray();
    }

    private static object ToStruct(byte[] bytes, Type type)
    {
        var buffer = Marshal.AllocHGlobal(Math.Max(bytes.Length, Marshal.SizeOf(type)));
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return Marshal.PtrToStructure(buffer, type)!;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private Dictionary<string, string> ReadState()
    {
        var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(_statePath))
        {
            var equals = line.IndexOf('=');
            if (equals > 0) state[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        foreach (var change in _changed) state[change.Key] = change.Value;
        return state;
    }

    private static double Number(Dictionary<string, string> state, string name)
        => state.TryGetValue(name, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public void Dispose() => _frames.Dispose();
}
