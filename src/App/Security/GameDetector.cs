using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using Microsoft.Win32;

namespace App.Security;

/// <summary>
/// Publishes the head pose to the shared-memory block that games read through the interface's client
/// library, and tells which game has that library loaded. Publish and Stop run on the tracking thread,
/// everything else on the UI thread.
/// </summary>
public sealed class GameDetector : IDisposable
{
    // Block layout, little-endian: 0 frame counter (uint), 4/8 camera width/height (int),
    // 12..32 yaw, pitch, roll (radians), x, y, z (mm) as floats, 36..56 the same six raw,
    // 60..88 eight point floats; 92 game id written by the client, 96..103 table, 104 second game id.
    private const string MapName = "FT_SharedMem";
    private const string MutexName = "FT_Mutext";
    private const int BlockSize = 108;
    private const int FrameSize = 60;
    private const int GameIdOffset = 92;
    private const string ClientLibrary32 = "FreeTrackClient.dll";
    private const string ClientLibrary64 = "FreeTrackClient64.dll";
    private const string ClientKey = @"Software\Freetrack\FreeTrackClient";
    private const int MutexWaitMs = 50;
    /// <summary>A detected game is dropped after this many ticks without its process.</summary>
    private const int DropAfterTicks = 3;
    /// <summary>Held values below this (degrees or mm) snap to zero while decaying.</summary>
    private const double SnapBelow = 0.01;
    private const double DegToRad = Math.PI / 180.0;

    private readonly object _lock = new();
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly Mutex _mutex;
    private readonly byte[] _frame = new byte[FrameSize];
    private uint _counter;
    private bool _running;
    private HeadPose _mapped;
    private HeadPose _raw;
    private Vector3 _neck;
    private string? _gameName;
    private int _misses;

    /// <summary>Throws where named shared memory is not available.</summary>
    public GameDetector()
    {
        _map = MemoryMappedFile.CreateOrOpen(MapName, BlockSize);
        _view = _map.CreateViewAccessor(0, BlockSize);
        _mutex = new Mutex(false, MutexName);
    }

    public string? GameName { get { lock (_lock) return _gameName; } }

    public string? LastError { get; private set; }

    public void Publish(HeadPose mapped, HeadPose raw, Vector3 neck)
    {
        lock (_lock)
        {
            _running = true;
            _mapped = mapped;
            _raw = raw;
            _neck = neck;
            WriteHeld();
        }
    }

    /// <summary>Stops publishing; the block keeps the last pose until TickHoldDecay eases it to centre.</summary>
    public void Stop()
    {
        lock (_lock) _running = false;
    }

    public bool IsRunning()
    {
        lock (_lock) return _running;
    }

    public int CurrentGameId()
    {
        lock (_lock) return _view.ReadInt32(GameIdOffset);
    }

    /// <summary>
    /// Once a second: eases a held pose toward centre while stopped, and updates the detected game.
    /// </summary>
    public void TickHoldDecay()
    {
        lock (_lock)
        {
            if (!_running && !(IsZero(_mapped) && IsZero(_raw) && _neck == Vector3.Zero))
            {
                _mapped = Decay(_mapped);
                _raw = Decay(_raw);
                _neck = Decay(_neck);
                WriteHeld();
            }
        }
        DetectGame();
    }

    public bool LibraryPresent() =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, ClientLibrary32))
        && File.Exists(Path.Combine(AppContext.BaseDirectory, ClientLibrary64));

    /// <summary>Whether the per-user client entry that games follow names this program's folder.</summary>
    public bool InjectPluginEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ClientKey);
            return key?.GetValue("Path") is string path
                && string.Equals(FullDir(path), FullDir(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _view.Dispose();
            _map.Dispose();
            _mutex.Dispose();
        }
    }

    /// <summary>
    /// Writes counter, angles in radians, raw angles and the neck offset as position (mm). The block
    /// counts yaw and roll as positive to the left, the tracker to the right, so both are negated.
    /// </summary>
    internal static void WriteFrame(Span<byte> frame, uint counter, HeadPose mapped, HeadPose raw, Vector3 neck)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(frame, counter);
        ReadOnlySpan<float> values =
        [
            (float)(-mapped.Yaw() * DegToRad), (float)(mapped.Pitch() * DegToRad), (float)(-mapped.Roll() * DegToRad),
            neck.X, neck.Y, neck.Z,
            (float)(-raw.Yaw() * DegToRad), (float)(raw.Pitch() * DegToRad), (float)(-raw.Roll() * DegToRad),
            0f, 0f, 0f,
        ];
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(frame[(12 + 4 * i)..], values[i]);
    }

    internal static HeadPose Decay(HeadPose pose) => new(Decay(pose.Yaw()), Decay(pose.Pitch()), Decay(pose.Roll()));

    internal static Vector3 Decay(Vector3 v) => new((float)Decay(v.X), (float)Decay(v.Y), (float)Decay(v.Z));

    private static double Decay(double value) => Math.Abs(value) < SnapBelow ? 0 : value / 2;

    private static bool IsZero(HeadPose pose) => pose.Yaw() == 0 && pose.Pitch() == 0 && pose.Roll() == 0;

    private static string FullDir(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Caller holds _lock.</summary>
    private void WriteHeld()
    {
        WriteFrame(_frame, ++_counter, _mapped, _raw, _neck);
        WithMutex(() => _view.WriteArray(0, _frame, 0, FrameSize));
    }

    /// <summary>Runs a write under the named mutex; a frame is skipped if the mutex stays busy.</summary>
    private void WithMutex(Action write)
    {
        try
        {
            // An abandoned mutex (a game died holding it) is still ours once this throws.
            try { if (!_mutex.WaitOne(MutexWaitMs)) return; }
            catch (AbandonedMutexException) { }
            try { write(); }
            finally { _mutex.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Scans for the process with the client library loaded while the block holds a game id or a game
    /// is shown; once that process has been gone for DropAfterTicks ticks, name and id are cleared.
    /// </summary>
    private void DetectGame()
    {
        if (CurrentGameId() == 0 && GameName == null) return;
        var name = FindClientProcess();
        lock (_lock)
        {
            if (name != null)
            {
                _gameName = name;
                _misses = 0;
            }
            else if (++_misses >= DropAfterTicks)
            {
                _gameName = null;
                _misses = 0;
                WithMutex(() => _view.Write(GameIdOffset, 0));
            }
        }
    }

    private static string? FindClientProcess()
    {
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    foreach (ProcessModule module in process.Modules)
                        if (string.Equals(module.ModuleName, ClientLibrary32, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(module.ModuleName, ClientLibrary64, StringComparison.OrdinalIgnoreCase))
                            return process.ProcessName;
                }
                catch (Exception)
                {
                    // Access denied, exited meanwhile, or other bitness: skipped.
                }
            }
            return null;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }
}
