using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Localization;
using PiHeadTracker.Core;

namespace App.Security;

/// <summary>
/// Runs a background thread that looks for the tracker device, fuses its orientation samples into a head
/// pose, applies per-axis smoothing, response curves and gains, and forwards the result to the output.
/// </summary>
public sealed class HeadTracker : IDisposable
{
    /// <summary>
    /// Fusion output is ignored for the first second after connecting; the filter runs with a gain
    /// of 5.0 until then and drops to 0.5 afterwards.
    /// </summary>
    private const double WarmupSeconds = 1.0;
    private const double DegToRad = Math.PI / 180.0;
    /// <summary>
    /// Auto-centering only acts while both yaw and pitch stay within this many degrees of center.
    /// </summary>
    private const double AutoCenterRangeDegrees = 25.0;
    private readonly AppSettings _settings;

    private readonly GameDetector? _output;

    private readonly Thread _thread;
    private readonly OrientationTracker _filter = new();
    private readonly LowPassFilter _yawSmoother = new();
    private readonly LowPassFilter _pitchSmoother = new();
    private readonly LowPassFilter _rollSmoother = new();

    private readonly object _lock = new();

    private volatile bool _running = true;

    private volatile bool _resetRequested = true;

    private volatile bool _zeroRequested;

    private volatile bool _paused;

    private string _statusText = App.Security.Localizer.Translate(StringTable.Text363());

    private TrackerConnection? _device;

    private HeadPose _finalPose;
    private HeadPose _rawPose;
    private HeadPose _smoothedPose;

    private Vector3 _neckOffset;

    private readonly CenterReference _center = new();

    private ConnectionState _state;

    private double _sampleRate;

    private Vector3 _sensorForward;

    private Vector3 _sensorSide;

    private Vector3 _sensorUp;

    private Vector3 _worldForward;

    private Vector3 _worldSide;

    private Vector3 _worldUp = Vector3.UnitZ;

    private bool _referenceReady;

    private Vector3 _smoothedDirection;

    private double _motionLevel;

    private double _gravityScale;

    private Vector3 _gyroBias;

    private CenterReference.Mode _centerMode;

    private ScanResult _scanResult;

    private string? _scanPort;

    private int _connectionCount;

    private DateTime _connectedSince;

    private int _deviceVersion;

    private bool _firmwareSupported;

    private bool _calibrating;

    /// <summary>
    /// Pending firmware flash request, set on the UI thread and consumed by the tracking thread.
    /// </summary>
    private FirmwareBundle? _pendingFirmware;

    private FirmwareStatus _firmwareStatus = new(false, 0.0, StringTable.Text94(), null);

    private string? _deviceDescription;

    /// <summary>
    /// Indexed by the auto-center level 1..3; the 0.0 entry is never divided by because level 0
    /// returns early. Larger values turn the heading more slowly.
    /// </summary>
    private static readonly double[] AutoCenterTimeConstants = { 0.0, 180.0, 60.0, 20.0 };

    /// <summary>
    /// The pivot point the neck offset is computed around; the offset is the pivot's rotated
    /// position minus the pivot itself, so a zero pose gives a zero offset.
    /// </summary>
    private static readonly Vector3 NeckPivot = new(0f, 100f, 90f);

    /// <summary>
    /// Creates the service and starts the background tracking thread.
    /// </summary>
    /// <param name="settings">Live app settings (mounting axis, gains, curves, filter, ...).</param>
    /// <param name="output">Downstream consumer of the fused angles; null disables forwarding.</param>
    public HeadTracker(AppSettings settings, GameDetector? output)
    {
        _settings = settings;
        _output = output;
        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = StringTable.Text518()
        };
        _thread.Start();
    }

    /// <summary>
    /// The pose after smoothing, curves and gains, as it is sent to the output.
    /// </summary>
    public HeadPose FinalPose()
    {
        lock (_lock) return _finalPose;
    }

    /// <summary>
    /// The fused angles before any smoothing or mapping.
    /// </summary>
    public HeadPose RawPose()
    {
        lock (_lock) return _rawPose;
    }

    public Vector3 NeckOffset()
    {
        lock (_lock) return _neckOffset;
    }

    /// <summary>
    /// The fused angles after per-axis smoothing but before curves and gains.
    /// </summary>
    public HeadPose CurvedPose()
    {
        lock (_lock) return _smoothedPose;
    }

    /// <summary>
    /// Human-readable connection status line for the UI.
    /// </summary>
    public string StatusText()
    {
        lock (_lock) return _statusText;
    }

    public ConnectionState CurrentConnectionState()
    {
        lock (_lock) return _state;
    }

    /// <summary>
    /// Observed update rate in Hz, counted over half-second windows; 0 whenever not connected.
    /// </summary>
    public double SampleRate()
    {
        lock (_lock) return _sampleRate;
    }

    public string? DeviceDescription
    {
        get => _deviceDescription;
        private set => _deviceDescription = value;
    }

    public Vector3 SmoothedDirection()
    {
        lock (_lock) return _smoothedDirection;
    }

    public double Localizer()
    {
        lock (_lock) return _motionLevel;
    }

    public bool IsPaused() => _paused;

    public void SetPaused(bool paused) => _paused = paused;

    public TrackerStatus GetSnapshot()
    {
        lock (_lock)
        {
            bool connected = _state == ConnectionState.Connected;
            // The reconnect count excludes the first connection, and uptime and the firmware and
            // calibration flags read as zero or false unless currently connected.
            return new TrackerStatus(_state, _scanResult, _scanPort, _sampleRate, _deviceVersion, _gravityScale,
                _gyroBias, _centerMode, Math.Max(0, _connectionCount - 1),
                connected ? DateTime.UtcNow - _connectedSince : TimeSpan.Zero, _paused,
                connected && _firmwareSupported, connected && _calibrating);
        }
    }

    public bool CanUpdateFirmware()
    {
        lock (_lock) return _firmwareSupported;
    }

    public int DeviceVersion()
    {
        lock (_lock) return _state == ConnectionState.Connected ? _deviceVersion : 0;
    }

    /// <summary>
    /// The progress and outcome of the current firmware update.
    /// </summary>
    public FirmwareStatus CurrentStatus()
    {
        lock (_lock) return _firmwareStatus;
    }

    /// <summary>
    /// Queues <paramref name="bundle"/> for the tracking thread to install. Refused while disconnected,
    /// while an update is already in flight, or when the device does not support updates.
    /// </summary>
    public bool StartFirmwareUpdate(FirmwareBundle bundle)
    {
        lock (_lock)
        {
            // _firmwareStatus.IsInProgress() is checked so a second bundle cannot be queued while one is
            // already flagged in progress.
            if (_state != ConnectionState.Connected || _firmwareStatus.IsInProgress() || !_firmwareSupported) return false;

            // The tracking thread reads and clears this field outside the lock, so only one
            // pending bundle is held at a time and a later assignment replaces it.
            _pendingFirmware = bundle;
            _firmwareStatus = new FirmwareStatus(true, 0.0, App.Security.Localizer.Translate(StringTable.Text519()), null);
            return true;
        }
    }

    /// <summary>
    /// Request a re-seed of the reference frame at the current pose.
    /// </summary>
    public void RequestRecenter()
    {
        _resetRequested = true;

        Sounds.Play(FormatKind.Empty);
    }

    public void CurveMapper()
    {
        _zeroRequested = true;
    }

    /// <summary>
    /// The tracking loop, run on its own background thread for the service's lifetime. Looks for a device,
    /// connects, then streams and fuses until the device goes away, at which point it resumes scanning.
    /// </summary>
    private void RunLoop()
    {
        while (_running)
        {
            SetState(ConnectionState.Searching, App.Security.Localizer.Translate(StringTable.Text363()));
            _device = FindDevice();
            // With no device found, the loop sleeps before sweeping the ports again, so an
            // unplugged tracker does not spin the thread.
            if (_device is null)
            {
                Thread.Sleep(1000); // brief backoff before the next scan
                continue;
            }

            string port = _device.PortName;

            DeviceDescription = App.Security.Localizer.TranslateFormat(StringTable.Text520(), _device.DeviceId, _device.ProtocolVersion, port);
            lock (_lock)
            {
                _connectionCount++;
                _connectedSince = DateTime.UtcNow;
                _deviceVersion = _device.ProtocolVersion;
                _firmwareSupported = _device.IsVerified;
                _calibrating = false;

                // A successful connection clears the previous scan failure so the UI stops
                // reporting a busy or silent port.
                _scanResult = ScanResult.NotScanned;
                _scanPort = null;
            }

            SetState(ConnectionState.Connected, _device.IsVerified ? App.Security.Localizer.Translate(StringTable.Text522()) : App.Security.Localizer.Translate(StringTable.Text521()));
            ErrorLog.LogInfo(StringTable.Text523() + DeviceDescription + StringTable.Text417() + _device.IsVerified);

            try
            {
                Track(_device);
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(StringTable.Text524() + ex.Message);
            }

            ErrorLog.LogInfo(StringTable.Text525());
            // Output is told to stop before the device is released, whether tracking ended
            // normally or threw.
            _output?.Stop();
            _device.Dispose();
            _device = null;
            DeviceDescription = null;
        }
    }

    /// <summary>
    /// Tries each candidate port in turn and returns the first device that answers. When none does, records
    /// why, so the UI can tell a busy port from a silent one.
    /// </summary>
    private TrackerConnection? FindDevice()
    {
        ScanResult result = ScanResult.NoPicoPort;
        string? resultPort = null;
        foreach (string? port in TrackerConnection.ListPortNames(out HashSet<string?> candidates))
        {
            if (!_running) return null; // service shutting down — stop mid-sweep
            bool marked = candidates.Contains(port);
            TrackerConnection? device = TrackerConnection.OpenDevice(port, marked, out KeyUsage usage);
            if (device is not null) return device;

            // Only marked candidates affect the reported reason; unmarked ports that fail are
            // skipped silently.
            if (!marked) continue;
            // A busy port takes priority: once PortBusy is recorded, a later silent port does not
            // overwrite it.
            if (usage == KeyUsage.Alternate) (result, resultPort) = (ScanResult.PortBusy, port);
            else if (result != ScanResult.PortBusy) (result, resultPort) = (ScanResult.NoResponse, port);
        }

        lock (_lock) (_scanResult, _scanPort) = (result, resultPort);
        return null;
    }

    /// <summary>
    /// Runs the fusion loop for one connected device until the port goes away or a firmware update takes over.
    /// </summary>
    private void Track(TrackerConnection device)
    {
        // Filter, smoothers and bias reference are reset per connection, and a rebase is forced so
        // the first pose after warm-up seeds the reference frame.
        _filter.Reset();
        _filter.ProportionalGain = 5.0;
        _yawSmoother.Reset();
        _pitchSmoother.Reset();
        _rollSmoother.Reset();
        _center.Reset();
        _referenceReady = false;
        _resetRequested = true;

        double elapsed = 0.0;
        double windowTime = 0.0;
        int windowCount = 0;
        int misses = 0;

        double scale = device.GyroScale;

        while (_running)
        {
            if (_zeroRequested)
            {
                _zeroRequested = false;
                _center.Reset();
                device.SendLine(StringTable.Text526());
            }

            // The pending bundle is taken once and cleared; after the update attempt the loop
            // breaks, so the device is disposed and rescanned either way.
            FirmwareBundle? firmwareBundle = _pendingFirmware;
            if (firmwareBundle is not null)
            {
                _pendingFirmware = null;
                UpdateFirmware(device, firmwareBundle);
                break;
            }

            OrientationSample? next = device.ReadSample();
            if (device.IsCalibrating != _calibrating)
            {
                lock (_lock) _calibrating = device.IsCalibrating;
                SetState(ConnectionState.Connected, device.IsCalibrating ? App.Security.Localizer.Translate(StringTable.Text527()) : _firmwareSupported ? App.Security.Localizer.Translate(StringTable.Text522()) : App.Security.Localizer.Translate(StringTable.Text521()));
            }

            if (next is not OrientationSample sample)
            {
                // Missing samples while the device is calibrating are expected and never count
                // toward a disconnect.
                if (device.IsCalibrating) { misses = 0; continue; }

                // Up to six consecutive empty reads are tolerated; the seventh ends tracking for
                // this device.
                if (++misses <= 6) continue;
                break;
            }
            misses = 0;

            // dt is clamped to 0.5..50 ms so a stalled or duplicated timestamp cannot blow up
            // integration, rate windows or smoothing.
            double dt = Math.Clamp(sample.Dt(), 0.0005, 0.05);
            elapsed += dt;
            windowTime += dt;
            windowCount++;
            if (windowTime >= 0.5)
            {
                // Rate is samples over summed sample time, e.g. 250 samples in 0.5 s gives 500 Hz.
                lock (_lock) _sampleRate = windowCount / windowTime;
                windowTime = 0.0;
                windowCount = 0;
            }

            Vector3 gyro = new Vector3((float)sample.GyroX(), (float)sample.GyroY(), (float)sample.GyroZ()) / (float)scale;
            // The raw rate is fed to the bias estimator first, then the current bias is subtracted
            // and converted from degrees to radians.
            _center.Add(gyro);
            Vector3 rate = (gyro - _center.Bias()) * (float)DegToRad;
            UpdateDiagnostics(sample, gyro - _center.Bias());
            if (elapsed > WarmupSeconds)
            {
                _filter.ProportionalGain = 0.5;
            }

            _filter.Update(rate.X, rate.Y, rate.Z, sample.AccelX(), sample.AccelY(), sample.AccelZ(), dt);
            // Samples during warm-up still feed the filter so it converges, but no pose is
            // produced.
            if (elapsed < WarmupSeconds)
            {
                continue;
            }

            Quaternion orientation = _filter.GetOrientation;
            // Rebase runs before the flag is cleared so a request arriving mid-rebase is not lost.
            if (_resetRequested)
            {
                Rebase(orientation);
                _resetRequested = false;
            }

            // Nothing is published until a reference frame exists.
            if (_referenceReady)
            {
                ProcessOrientation(orientation, dt);
            }
        }
    }

    /// <summary>
    /// Installs a firmware bundle on the tracking thread, publishing progress and the outcome.
    /// </summary>
    private void UpdateFirmware(TrackerConnection device, FirmwareBundle bundle)
    {
        _output?.Stop();
        try
        {
            // The progress callback runs under the lock so readers of CurrentStatus always see a
            // consistent snapshot.
            device.UploadFirmware(bundle, (progress, text) =>
            {
                lock (_lock)
                {
                    _firmwareStatus = new FirmwareStatus(true, progress, text, null);
                }
            });
            lock (_lock)
            {
                _firmwareStatus = new FirmwareStatus(false, 1.0, App.Security.Localizer.TranslateFormat(StringTable.Text528(), bundle.Version), true);
            }
            ErrorLog.LogInfo(StringTable.Text529() + bundle.Version + StringTable.Text530());
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _firmwareStatus = new FirmwareStatus(false, 0.0, App.Security.Localizer.Translate(StringTable.Text531()) + ex.Message, false);
            }
            ErrorLog.LogException(StringTable.Text532(), ex);
        }
    }

    /// <summary>
    /// Updates the diagnostic figures: gravity magnitude, gyro bias, smoothed gravity direction and motion level.
    /// </summary>
    private void UpdateDiagnostics(OrientationSample sample, Vector3 correctedRate)
    {
        Vector3 accel = new((float)sample.AccelX(), (float)sample.AccelY(), (float)sample.AccelZ());
        // Near-zero accelerometer readings are skipped because normalizing them would yield NaN.
        if (accel.LengthSquared() < 1f)
        {
            return;
        }

        // Assumes 16384 counts per g, so a sensor at rest reads about 1.0.
        double gravity = accel.Length() / 16384.0;
        accel = Vector3.Normalize(accel);
        lock (_lock)
        {
            // The first reading seeds the average; afterwards it moves 1% toward each new value.
            _gravityScale = _gravityScale == 0.0 ? gravity : _gravityScale + (gravity - _gravityScale) * 0.01;
            _gyroBias = _center.Bias();
            _centerMode = _center.CurrentMode();
            _smoothedDirection = _smoothedDirection == Vector3.Zero
                ? accel
                : Vector3.Normalize(Vector3.Lerp(_smoothedDirection, accel, 0.05f));
            // Exponential average of corrected angular rate with weight 0.05 per sample.
            _motionLevel += (correctedRate.Length() - _motionLevel) * 0.05;
        }
    }

    /// <summary>
    /// Establishes the reference frame from the current orientation: the sensor's up and forward axes, and
    /// the level forward heading the head angles are measured against.
    /// </summary>
    private void Rebase(Quaternion q)
    {
        Quaternion conjugate = Quaternion.Conjugate(q);
        // Sensor-frame up is world +Z rotated back through the current orientation.
        _sensorUp = Vector3.Normalize(Vector3.Transform(Vector3.UnitZ, conjugate));

        float[]? fv = _settings.ForwardVector;
        // An explicit three-component forward vector overrides the named axis; either is flattened
        // onto the plane perpendicular to up.
        Vector3 vector = ProjectOnPlane(fv is { Length: 3 } ? new Vector3(fv[0], fv[1], fv[2]) : AxisFromName(_settings.ForwardAxis), _sensorUp);
        if (vector.Length() < 0.3f)
        {
            // The configured axis is (almost) aligned with gravity, so it can't define a head-facing heading.
            // Fall back to the axis most orthogonal to gravity instead.
            vector = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ }
                .Select(axis => ProjectOnPlane(axis, _sensorUp))
                .OrderByDescending(x => x.Length())
                .First();
        }

        _sensorForward = Vector3.Normalize(vector);
        // Side is up x forward, giving a right-handed frame that ProcessOrientation projects
        // against.
        _sensorSide = Vector3.Cross(_sensorUp, _sensorForward);

        Vector3 vector2 = Vector3.Transform(_sensorForward, q);
        // The world heading is flattened to horizontal, so the head's pitch at recenter time does
        // not tilt the yaw reference.
        vector2.Z = 0f;
        _worldForward = Vector3.Normalize(vector2);
        _worldUp = Vector3.UnitZ;
        _worldSide = Vector3.Cross(_worldUp, _worldForward);

        // Smoothers are reset so the jump in angles from the new reference is not smoothed across.
        _yawSmoother.Reset();
        _pitchSmoother.Reset();
        _rollSmoother.Reset();

        _referenceReady = true;
    }

    /// <summary>
    /// Converts the fused orientation into yaw, pitch and roll, smooths them per axis, applies curves, gains
    /// and inversion, and publishes the result to the output.
    /// </summary>
    private void ProcessOrientation(Quaternion q, double dt)
    {
        Vector3 forward = Vector3.Transform(_sensorForward, q);
        Vector3 side = Vector3.Transform(_sensorSide, q);
        Vector3 up = Vector3.Transform(_sensorUp, q);
        double forwardAlong = Vector3.Dot(forward, _worldForward);
        double forwardAcross = Vector3.Dot(forward, _worldSide);
        double forwardUp = Vector3.Dot(forward, _worldUp);
        double sideUp = Vector3.Dot(side, _worldUp);
        double upUp = Vector3.Dot(up, _worldUp);
        // Yaw is negated so a positive Atan2 toward the world side reads as negative yaw.
        double yaw = (0.0 - Math.Atan2(forwardAcross, forwardAlong)) / DegToRad;
        // The dot product is clamped because float rounding can push it just past 1, where Asin
        // returns NaN.
        double pitch = Math.Asin(Math.Clamp(forwardUp, -1.0, 1.0)) / DegToRad;
        double roll = Math.Atan2(sideUp, upUp) / DegToRad;
        HeadPose raw = new HeadPose(yaw, pitch, roll);
        // Auto-center sees the raw angles, before smoothing and gains.
        AutoCenter(yaw, pitch, dt);
        // Smoothing setting 0 maps to 6.0 and 1 maps to 0.25; out-of-range settings are clamped
        // first.
        double smoothing = Lerp(6.0, 0.25, _settings.Smoothing);
        LowPassFilter[] array = new LowPassFilter[3] { _yawSmoother, _pitchSmoother, _rollSmoother };
        foreach (LowPassFilter smoother in array)
        {
            smoother.MinCutoff = smoothing;
            smoother.Beta = 0.03;
        }
        yaw = _yawSmoother.Filter(yaw, dt);
        pitch = _pitchSmoother.Filter(pitch, dt);
        roll = _rollSmoother.Filter(roll, dt);
        HeadPose smoothed = new HeadPose(yaw, pitch, roll);
        yaw = CurvePresets.EvaluateCurve(_settings.YawCurve, yaw);
        pitch = CurvePresets.EvaluateCurve(_settings.PitchCurve, pitch);
        roll = CurvePresets.EvaluateCurve(_settings.RollCurve, roll);
        // Gain and inversion follow the curve; results are clamped to ±180 for yaw and ±90 for
        // pitch and roll.
        HeadPose mapped = new HeadPose(Math.Clamp(yaw * _settings.YawGain * (_settings.InvertYaw ? -1 : 1), -180.0, 180.0),
                           Math.Clamp(pitch * _settings.PitchGain * (_settings.InvertPitch ? -1 : 1), -90.0, 90.0),
                           Math.Clamp(roll * _settings.RollGain * (_settings.InvertRoll ? -1 : 1), -90.0, 90.0));
        Vector3 neck = _settings.NeckModel ? ComputeNeckOffset(mapped, _settings.NeckModelInvert) : Vector3.Zero;
        lock (_lock)
        {
            _finalPose = mapped;
            _rawPose = raw;
            _smoothedPose = smoothed;
            _neckOffset = neck;
        }

        // While paused or on unsupported firmware, a zero pose is still sent so the output keeps
        // receiving frames; the internal poses stay current for the UI.
        if (_paused || !_firmwareSupported) { _output?.Publish(default(HeadPose), default(HeadPose), default(Vector3)); return; }

        _output?.Publish(mapped, raw, neck);
    }

    /// <summary>
    /// Slowly turns the yaw reference toward the current heading while the head stays near center, at the
    /// rate chosen by the auto-center setting.
    /// </summary>
    private void AutoCenter(double yaw, double pitch, double dt)
    {
        int level = _settings.AutoCenter;
        if (level <= 0
            || level > 3
            || _paused)
        {
            return;
        }

        if (Math.Abs(yaw) > AutoCenterRangeDegrees || Math.Abs(pitch) > AutoCenterRangeDegrees)
        {
            return;
        }

        // A first-order pull: e.g. yaw 10°, dt 0.01 s, constant 20 gives 0.005° of rotation for
        // this sample.
        double angle = (0.0 - yaw) * DegToRad * dt / AutoCenterTimeConstants[level];
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        // Rotating forward toward side, then rebuilding side from up, keeps the reference frame
        // orthonormal.
        _worldForward = Vector3.Normalize(cos * _worldForward + sin * _worldSide);
        _worldSide = Vector3.Cross(_worldUp, _worldForward);
    }

    /// <summary>
    /// Converts yaw/pitch/roll angles (degrees) into the positional offset of the head around the neck pivot.
    /// </summary>
    public static Vector3 ComputeNeckOffset(HeadPose o, bool neckModelInvert)
    {
        double yaw = o.Yaw() * DegToRad;
        double pitch = o.Pitch() * DegToRad;
        // Angles are applied roll, then pitch, then yaw, with roll and pitch negated.
        Matrix4x4 rotation = Matrix4x4.CreateRotationZ((float)(0.0 - o.Roll() * DegToRad)) * Matrix4x4.CreateRotationX((float)(0.0 - pitch)) * Matrix4x4.CreateRotationY((float)yaw);
        Vector3 vector = Vector3.Transform(NeckPivot, rotation) - NeckPivot;
        if (!neckModelInvert) return vector;

        // Inversion mirrors X and Z and leaves Y unchanged.
        return new Vector3(0f - vector.X, vector.Y, 0f - vector.Z);
    }

    /// <summary>
    /// Assumes v is unit length; otherwise the projection is scaled wrongly.
    /// </summary>
    private static Vector3 ProjectOnPlane(Vector3 w, Vector3 v) => w - Vector3.Dot(w, v) * v;

    private static double Lerp(double q, double r, double s) => q + (r - q) * Math.Clamp(s, 0.0, 1.0);

    /// <summary>
    /// Maps the configured forward-axis name onto a sensor axis; anything unrecognised is +X.
    /// </summary>
    private static Vector3 AxisFromName(string fwdAxis)
    {
        if (fwdAxis == StringTable.Text533()) return -Vector3.UnitX;
        if (fwdAxis == StringTable.Text534()) return Vector3.UnitY;
        if (fwdAxis == StringTable.Text535()) return -Vector3.UnitY;
        if (fwdAxis == StringTable.Text536()) return Vector3.UnitZ;
        if (fwdAxis == StringTable.Text537()) return -Vector3.UnitZ;
        return Vector3.UnitX;
    }

    /// <summary>
    /// Publishes the connection-health state and the accompanying status text.
    /// </summary>
    private void SetState(ConnectionState state, string msg)
    {
        lock (_lock)
        {
            _state = state;
            _statusText = msg;
            if (state != ConnectionState.Connected)
            {
                _sampleRate = 0.0;
                _gravityScale = 0.0;
            }
        }
    }

    /// <summary>
    /// Signals the tracking thread to exit, waits briefly for it, and releases the device.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        _thread.Join(3000);
        _device?.Dispose();
    }
}
