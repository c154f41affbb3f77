// A stand-in for the tracker's sensor board, for the tests only (the board is a device and is not
// rebuilt). It serves a pseudo-terminal that appears as the USB serial port /dev/ttyACM<n> inside
// the mount namespace stubs/run-tests.sh sets up, and speaks TrackerConnection's protocol with the
// same StringTable placeholders: frames computed from a head motion the test sets, ID and version
// lines, "no signature" to the signature request, a calibration spell after the zero command, the
// reset writes and the firmware upload exchange. It answers only what it is sent.
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Localization;

namespace PiHeadTracker.Tests;

public sealed class TrackerDeviceStub : IDisposable
{
    public sealed class ReceivedFile
    {
        public int Length;
        public string Iv = "", Mac = "";
        public readonly List<byte> Bytes = new();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events, Revents; }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int poll(ref PollFd fds, nuint count, int timeoutMs);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

    private const int ReadWrite = 2, NoCtty = 0x100, NonBlock = 0x800;
    private const double FramePeriod = 0.005;
    private static readonly string[] Commands =
    [
        StringTable.Text314(), StringTable.Text317(), StringTable.Text318(), StringTable.Text312(),
        StringTable.Text313(), StringTable.Text322(), StringTable.Text333(), StringTable.Text337()
    ];
    private static readonly string[] LineStarts = [StringTable.Text325(), StringTable.Text526()];

    private readonly int _master, _slave;
    private readonly string _sysDir;
    private readonly Thread _thread;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StringBuilder _input = new();
    private volatile bool _running = true, _plugged = true, _streaming;
    private bool _resetArmed;
    private double _frameTime, _calibrateUntil, _targetYaw, _headYaw;
    private ReceivedFile? _file;
    private long _frames;

    public string PortName { get; }
    /// <summary>0: six-field frames; 1: a time field too; 2 and later: a version line as well.</summary>
    public int ProtocolVersion { get; set; } = 1;
    /// <summary>The accelerometer reading in g, in the sensor frame; turns go about this axis.</summary>
    public Vector3 Gravity { get; set; } = Vector3.UnitZ;
    /// <summary>Added to every gyro reading, in deg/s.</summary>
    public Vector3 GyroBias { get; set; }
    public double TurnRate { get; set; } = 90;
    public double CalibrationSeconds { get; set; } = 1.5;
    public volatile int ZeroCommands, SignatureRequests;
    public volatile bool Finished, Aborted;
    public List<ReceivedFile> Files { get; } = new();

    public double HeadYaw => Volatile.Read(ref _headYaw);
    public long Frames => Interlocked.Read(ref _frames);
    public bool Calibrating => _clock.Elapsed.TotalSeconds < Volatile.Read(ref _calibrateUntil);

    public TrackerDeviceStub()
    {
        _master = posix_openpt(ReadWrite | NoCtty | NonBlock);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0) { throw new IOException("no pseudo-terminal"); }
        string slavePath = Marshal.PtrToStringAnsi(ptsname(_master))!;
        // Held open so the master never sees a hang-up while the program closes and reopens it.
        _slave = open(slavePath, ReadWrite | NoCtty);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        int n = 0;
        while (File.Exists("/dev/ttyACM" + n) || new FileInfo("/dev/ttyACM" + n).LinkTarget != null || Directory.Exists("/sys/class/tty/ttyACM" + n)) { n++; }
        PortName = "/dev/ttyACM" + n;
        _sysDir = "/sys/class/tty/ttyACM" + n;
        Directory.CreateDirectory(_sysDir + "/device/tty");
        File.CreateSymbolicLink(PortName, slavePath);
        _thread = new Thread(Run) { IsBackground = true, Name = "tracker stand-in" };
        _thread.Start();
    }

    /// <summary>Turns the head about the vertical by this many degrees at TurnRate.</summary>
    public void Turn(double degrees) => Volatile.Write(ref _targetYaw, Volatile.Read(ref _targetYaw) + degrees);

    /// <summary>Goes silent as if unplugged: no frames, no answers, input dropped.</summary>
    public void Unplug() { _plugged = false; _streaming = false; }

    public void Plug() => _plugged = true;

    private void Run()
    {
        var buffer = new byte[4096];
        while (_running)
        {
            var fd = new PollFd { Fd = _master, Events = 1 };
            if (poll(ref fd, 1, 2) > 0)
            {
                nint count = read(_master, buffer, buffer.Length);
                if (count > 0 && _plugged) { _input.Append(Encoding.ASCII.GetString(buffer, 0, (int)count)); Handle(); }
            }
            if (!_plugged) { _input.Clear(); }
            double now = _clock.Elapsed.TotalSeconds;
            if (!_streaming || now < _calibrateUntil) { _frameTime = now; continue; }
            while (_frameTime + FramePeriod <= now) { SendFrame(); }
        }
    }

    private void SendFrame()
    {
        _frameTime += FramePeriod;
        double step = Math.Clamp(Volatile.Read(ref _targetYaw) - _headYaw, -TurnRate * FramePeriod, TurnRate * FramePeriod);
        Volatile.Write(ref _headYaw, _headYaw + step);
        float scale = ProtocolVersion >= 1 ? 65.5f : 131f;
        Vector3 gyro = (Vector3.Normalize(Gravity) * (float)(step / FramePeriod) + GyroBias) * scale;
        Vector3 accel = Gravity * 16384f;
        string frame = FormattableString.Invariant($"${gyro.X:0},{gyro.Y:0},{gyro.Z:0},{accel.X:0},{accel.Y:0},{accel.Z:0}");
        if (ProtocolVersion >= 1) { frame += FormattableString.Invariant($",{(long)(_frameTime * 1e6)}"); }
        Send(frame + "#");
        Interlocked.Increment(ref _frames);
    }

    /// <summary>Takes every complete command and line off the front of the input.</summary>
    private void Handle()
    {
        string end = StringTable.Text293();
        while (_input.Length > 0)
        {
            string text = _input.ToString();
            string? command = Commands.FirstOrDefault(c => text.StartsWith(c, StringComparison.Ordinal));
            if (command != null) { _input.Remove(0, command.Length); Command(command); continue; }
            if (_file != null || LineStarts.Any(p => text.StartsWith(p, StringComparison.Ordinal)))
            {
                int lineEnd = text.IndexOf(end, StringComparison.Ordinal);
                if (lineEnd < 0) { return; }
                _input.Remove(0, lineEnd + end.Length);
                Line(text[..lineEnd]);
                continue;
            }
            if (Commands.Concat(LineStarts).Any(c => c.StartsWith(text, StringComparison.Ordinal))) { return; }
            _input.Remove(0, 1);
        }
    }

    private void Command(string command)
    {
        if (command == StringTable.Text314()) { _streaming = true; }
        else if (command == StringTable.Text317() && _streaming)
        {
            if (ProtocolVersion >= 2) { Send(StringTable.Text316() + ProtocolVersion); }
            Send(StringTable.Text315() + "stub01");
        }
        else if (command == StringTable.Text318()) { SignatureRequests++; Send(StringTable.Text320()); }
        else if (command == StringTable.Text312()) { _resetArmed = true; }
        else if (command == StringTable.Text313() && _resetArmed) { _resetArmed = false; _streaming = false; }
        else if (command == StringTable.Text322()) { _streaming = false; Send(StringTable.Text323()); }
        else if (command == StringTable.Text333()) { Finished = true; Send(StringTable.Text329() + StringTable.Text334()); }
        else if (command == StringTable.Text337()) { Aborted = true; _file = null; }
    }

    private void Line(string line)
    {
        if (_file != null)
        {
            _file.Bytes.AddRange(Convert.FromBase64String(line));
            if (_file.Bytes.Count < _file.Length) { return; }
            Send(StringTable.Text329() + (_file.Bytes.Count == _file.Length ? StringTable.Text330() : "length mismatch"));
            _file = null;
        }
        else if (line.StartsWith(StringTable.Text325(), StringComparison.Ordinal))
        {
            string[] parts = line[StringTable.Text325().Length..].Split(StringTable.Text61());
            _file = new ReceivedFile { Length = int.Parse(parts[0]), Iv = parts[1], Mac = parts[2] };
            Files.Add(_file);
            Send(StringTable.Text326());
        }
        else if (line == StringTable.Text526())
        {
            ZeroCommands++;
            Send(StringTable.Text526());
            Volatile.Write(ref _calibrateUntil, _clock.Elapsed.TotalSeconds + CalibrationSeconds);
        }
    }

    private void Send(string line)
    {
        // The master is non-blocking: when nobody reads the port, what does not fit is dropped.
        byte[] bytes = Encoding.ASCII.GetBytes(line + StringTable.Text293());
        write(_master, bytes, bytes.Length);
    }

    public void Dispose()
    {
        _running = false;
        _thread.Join();
        close(_slave);
        close(_master);
        File.Delete(PortName);
        Directory.Delete(_sysDir, true);
    }
}
