/*
 * Talks line by line to a serial device: lists candidate ports, opens one and handshakes for its
 * id and protocol version, then turns '$'…'#' frames into OrientationSamples and can upload
 * firmware. The constructor is private and OpenDevice returns an instance only after Handshake
 * succeeds, so DeviceId and ProtocolVersion are set before ReadSample, SendLine or UploadFirmware
 * run. All reads share one port and its 500 ms read timeout, which each reader turns into its own
 * retry or give-up rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Localization;
using Microsoft.Win32;
using PiHeadTracker.Core;

namespace App.Security;

public sealed class TrackerConnection : IDisposable
{
    private const string VendorId = "VID_2E8A";
    private readonly SerialPort _port;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastTimestamp = -1;

    public string PortName => _port.PortName;
    public string? DeviceId { get; private set; }
    public int ProtocolVersion { get; private set; }
    public bool IsVerified { get; private set; }
    /// <summary>
    /// Set while the device recalibrates its gyro after the zero command: it acknowledges the
    /// command with a line that repeats it, and its next frame ends the calibration.
    /// </summary>
    public bool IsCalibrating { get; private set; }

    public double GyroScale => ProtocolVersion >= 1 ? 65.5 : 131.0;

    private TrackerConnection(string portName)
    {
        // The 500 ms timeouts make ReadLine throw TimeoutException, which each reader below treats
        // as no line rather than an error.
        _port = new SerialPort(portName, 115200)
        {
            NewLine = StringTable.Text293(),
            ReadTimeout = 500,
            WriteTimeout = 500,
            DtrEnable = true,
            RtsEnable = true
        };
    }

    /// <summary>
    /// Returns each port name once, ignoring case, with those found under the registry device key
    /// first; knownPorts may also hold registry names not currently listed. Registry errors are
    /// swallowed, keeping whatever names were read before the failure.
    /// </summary>
    public static List<string> ListPortNames(out HashSet<string> knownPorts)
    {
        var ports = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var enumKey = Registry.LocalMachine.OpenSubKey(StringTable.Text308());
            foreach (var deviceName in enumKey?.GetSubKeyNames() ?? [])
            {
                if (!deviceName.StartsWith(StringTable.Text309(), StringComparison.OrdinalIgnoreCase)) { continue; }
                using var deviceKey = enumKey!.OpenSubKey(deviceName);
                foreach (var instanceName in deviceKey?.GetSubKeyNames() ?? [])
                {
                    using var parametersKey = deviceKey!.OpenSubKey(instanceName + StringTable.Text310());
                    var portName = parametersKey?.GetValue(StringTable.Text311()) as string;
                    if (portName != null) { known.Add(portName); }
                }
            }
        }
        catch
        {
        }
        knownPorts = known;
        return ports.OrderByDescending(p => known.Contains(p)).ToList();
    }

    /// <summary>
    /// status reports the outcome: None on success, Alternate when opening throws
    /// UnauthorizedAccessException, Secondary on any other exception, and Primary when no exception
    /// occurred but no handshake succeeded.
    /// </summary>
    public static TrackerConnection? OpenDevice(string portName, bool allowReset, out KeyUsage status)
    {
        var connection = new TrackerConnection(portName);
        status = KeyUsage.Primary;
        try
        {
            try
            {
                connection._port.Open();
            }
            catch (UnauthorizedAccessException)
            {
                status = KeyUsage.Alternate;
                // Rethrown so control reaches the shared cleanup below with Alternate kept.
                throw;
            }
            if (connection.Handshake(1500)) { status = KeyUsage.None; return connection; }
            // The reset writes two commands 200 ms apart, then retries the handshake with a longer
            // 5 s window.
            if (allowReset)
            {
                connection._port.Write(StringTable.Text312());
                Thread.Sleep(200);
                connection._port.Write(StringTable.Text313());
                if (connection.Handshake(5000)) { status = KeyUsage.None; return connection; }
            }
        }
        catch
        {
            if (status != KeyUsage.Alternate) { status = KeyUsage.Secondary; }
        }
        connection.Dispose(); return null;
    }

    /// <summary>
    /// Succeeds once a frame and a device id have been seen; it stops early when the version is
    /// also known or the frame has exactly six fields, and otherwise reads until timeoutMs.
    /// </summary>
    private bool Handshake(int timeoutMs)
    {
        _port.DiscardInBuffer();
        _port.Write(StringTable.Text314());
        var watch = Stopwatch.StartNew();
        var sawFrame = false; int fieldCount = 0;
        long lastIdRequest = 0;
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            string line;
            try { line = _port.ReadLine().Trim(); }
            catch (TimeoutException) { line = StringTable.Text94(); }
            if (line.StartsWith(StringTable.Text315())) { DeviceId = line[5..]; }
            else if (line.StartsWith(StringTable.Text316()) && int.TryParse(line[4..], out int version)) { ProtocolVersion = version; }
            else if (line.StartsWith('$') && line.EndsWith('#'))
            { sawFrame = true; fieldCount = line.Count(c => c == ',') + 1; }
            // While only frames arrive, the id is requested again every 400 ms; because
            // lastIdRequest starts at 0, the first request goes out once 400 ms have passed.
            if (sawFrame && DeviceId == null && watch.ElapsedMilliseconds - lastIdRequest > 400) { _port.Write(StringTable.Text317()); lastIdRequest = watch.ElapsedMilliseconds; }
            if (sawFrame && DeviceId != null && (ProtocolVersion > 0 || fieldCount == 6)) { break; }
        }
        if (!sawFrame || DeviceId == null) { return false; }
        // With no version line, a frame of seven or more fields implies version 1, which also
        // switches GyroScale to 65.5.
        if (ProtocolVersion == 0 && fieldCount >= 7) { ProtocolVersion = 1; }
        // A failed verification leaves IsVerified false but does not fail the handshake.
        if (ProtocolVersion >= 2) { IsVerified = VerifyDevice(); }
        return true;
    }

    private bool VerifyDevice()
    {
        _port.Write(StringTable.Text318());
        var reply = WaitForLine(StringTable.Text319(), 1500);
        if (reply == null || reply == StringTable.Text320()) { return false; }
        // Splitting at most twice on ':' lets the signature part contain colons; it must name the
        // same DeviceId and pass SignatureVerifier.VerifyTagged.
        var parts = reply.Split(':', 3);
        return parts.Length == 3 && parts[1] == DeviceId && SignatureVerifier.VerifyTagged(parts[1], parts[2]);
    }

    /// <summary>
    /// Skips lines without the prefix and returns the whole matching line, prefix included. The
    /// deadline is checked only between reads, so it can overrun by up to one 500 ms read timeout.
    /// </summary>
    private string? WaitForLine(string prefix, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            string line;
            try { line = _port.ReadLine().Trim(); }
            catch (TimeoutException) { continue; }
            if (line.StartsWith(prefix, StringComparison.Ordinal)) { return line; }
        }
        return null;
    }

    /// <summary>
    /// Each file is announced with its decoded length, Iv and Mac, acknowledged, sent as Base64
    /// lines and confirmed; a final command and reply end the upload, and progress stays at or
    /// below 0.95 until then.
    /// </summary>
    public void UploadFirmware(FirmwareBundle bundle, Action<double, string> progress)
    {
        int total = bundle.Files.Sum(f => Convert.FromBase64String(f.Data).Length), sent = 0;
        progress(0, Localizer.Translate(StringTable.Text321()));
        _port.DiscardInBuffer();
        _port.Write(StringTable.Text322());
        // This wait is outside the try, so a missing start acknowledgement throws without the
        // catch's extra write.
        if (WaitForLine(StringTable.Text323(), 5000) == null) { throw new IOException(Localizer.Translate(StringTable.Text324())); }
        try
        {
            int fileIndex = 0;
            foreach (var file in bundle.Files)
            {
                fileIndex++;
                var data = Convert.FromBase64String(file.Data);
                _port.Write(StringTable.Text325() + data.Length + StringTable.Text61() + file.Iv + StringTable.Text61() + file.Mac + StringTable.Text293());
                if (WaitForLine(StringTable.Text326(), 5000) == null) { throw new IOException(Localizer.TranslateFormat(StringTable.Text327(), new object[] { fileIndex })); }
                // 57 bytes encode to exactly 76 Base64 characters with no padding; a 130-byte file
                // goes out as 57, 57 and 16 bytes.
                for (int offset = 0; offset < data.Length; offset += 57)
                {
                    int length = Math.Min(57, data.Length - offset);
                    _port.Write(Convert.ToBase64String(data, offset, length) + StringTable.Text293());
                    sent += length;
                    progress(Math.Min(0.95, (double)sent / total), Localizer.Translate(StringTable.Text328()));
                }
                var result = WaitForLine(StringTable.Text329(), 10000);
                if (result != StringTable.Text330()) { throw new IOException(Localizer.TranslateFormat(StringTable.Text331(), new object[] { fileIndex, result ?? Localizer.Translate(StringTable.Text332()) })); }
            }
            _port.Write(StringTable.Text333());
            var finalResult = WaitForLine(StringTable.Text329(), 10000);
            if (finalResult != StringTable.Text334()) { throw new IOException(Localizer.Translate(StringTable.Text335()) + (finalResult ?? Localizer.Translate(StringTable.Text332()))); }
            progress(1, Localizer.Translate(StringTable.Text336()));
        }
        catch
        {
            // Any failure sends one more command, ignoring errors from that write so the original
            // exception is the one rethrown.
            try { _port.Write(StringTable.Text337()); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads one line and returns its frame as a sample, or null on a timeout or a line that is no
    /// frame. dt comes from the frame's time field (microseconds, 7th field) when it has one, and
    /// from the stopwatch otherwise.
    /// </summary>
    public OrientationSample? ReadSample()
    {
        string line;
        try { line = _port.ReadLine().Trim(); }
        catch (TimeoutException) { return null; }
        if (line.StartsWith(StringTable.Text526(), StringComparison.Ordinal)) { IsCalibrating = true; return null; }
        if (!line.StartsWith('$') || !line.EndsWith('#')) { return null; }
        var fields = line[1..^1].Split(',');
        // Only the first seven fields are parsed and extra ones are ignored; fewer than six, or
        // any unparsable one, rejects the line.
        var values = new double[Math.Min(fields.Length, 7)];
        if (values.Length < 6) { return null; }
        for (int i = 0; i < values.Length; i++)
        {
            if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) { return null; }
        }
        IsCalibrating = false;
        double dt = _clock.Elapsed.TotalSeconds;
        // The stopwatch restarts on each accepted frame, so its dt is the time since the previous
        // accepted frame, or since construction for the first.
        _clock.Restart();
        if (values.Length == 7)
        {
            // The first timed frame only records its timestamp and keeps the stopwatch dt; after
            // that, 1,020,000 then 1,030,000 gives 0.01 s.
            if (_lastTimestamp >= 0) { dt = (values[6] - _lastTimestamp) / 1e6; }
            _lastTimestamp = values[6];
        }
        return new OrientationSample(values[0], values[1], values[2], values[3], values[4], values[5], dt);
    }

    public void SendLine(string line)
    {
        // Write failures are swallowed, so the caller gets no sign that the line was not sent.
        try { _port.Write(line + StringTable.Text293()); } catch { }
    }

    public void Dispose()
    {
        try { _port.Close(); } catch { }
        _port.Dispose();
    }
}
