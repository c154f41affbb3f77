/*
 * Turns winmm joystick state into press events identified by the device's ids and a bit index. A
 * JoystickInput starts a background thread on construction. That thread re-enumerates the 16 winmm
 * slots about every three seconds, reads 32 button bits plus four hat bits per device, and raises
 * Activity for bits that go from released to pressed. JoyButton stores such a binding as text and
 * builds a display name through GetDeviceName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Localization;
using Microsoft.Win32;

namespace App.Security;

/// <summary>
/// Identifies a controller button: the device's manufacturer and product ids
/// plus the button index within the device.
/// </summary>
public readonly record struct JoyButton(ushort VendorId, ushort ProductId, int Index)
{
    /// <summary>
    /// Indices from here on are hat directions rather than plain buttons.
    /// </summary>
    public const int AlphaStart = 32;

    /// <summary>
    /// A default instance has both ids zero and counts as unbound; ToString and ToDisplayString
    /// then return a fixed string.
    /// </summary>
    public bool IsSet => VendorId != 0 || ProductId != 0;

    public override string ToString()
    {
        if (!IsSet) return StringTable.Text94();
        return VendorId.ToString(StringTable.Text270()) + StringTable.Text271() +
               ProductId.ToString(StringTable.Text270()) + StringTable.Text271() + Index;
    }

    /// <summary>
    /// Expects three ':'-separated fields: vendor and product in hex, then a decimal index from 0
    /// to 35. Malformed input gives the unbound default.
    /// </summary>
    public static JoyButton Parse(string? text)
    {
        var parts = (text ?? StringTable.Text94()).Split(':');
        if (parts.Length != 3) return default;

        var style = System.Globalization.NumberStyles.HexNumber;
        if (!ushort.TryParse(parts[0], style, null, out var vendor) ||
            !ushort.TryParse(parts[1], style, null, out var product) ||
            !int.TryParse(parts[2], out var index) ||
            index < 0 || index >= 36)
            return default;

        return new JoyButton(vendor, product, index);
    }

    public string ToDisplayString()
    {
        if (!IsSet) return StringTable.Text94();

        string device = JoystickInput.GetDeviceName(VendorId, ProductId);

        string axisLabel;
        // Plain buttons are shown 1-based, so index 0 displays as 1. Hat indices 32 to 35 pick a
        // character of a string-table entry at offset 0 to 3.
        if (Index < AlphaStart)
            axisLabel = Localizer.TranslateFormat(StringTable.Text272(), Index + 1);
        else
            axisLabel = StringTable.Text273() + StringTable.Text274()[Index - AlphaStart];

        return device + StringTable.Text76() + axisLabel;
    }
}

/// <summary>
/// Enumerates connected game controllers through winmm and raises
/// <see cref="Activity"/> whenever a button or hat direction is newly pressed.
/// </summary>
public sealed class JoystickInput : IDisposable
{
    private const int MAX_JOYSTICKS = 16;
    private const uint JOY_RETURNBUTTONS = 0x080;
    private const uint JOY_RETURNPOV = 0x040;
    private const uint JOY_RETURNPOVCTS = 0x200;
    private const int JOYERR_NOERROR = 0;

    /// <summary>
    /// Field order and sizes must match the native winmm structures, since they are marshaled
    /// sequentially and Size tells the API how much to fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JoyInfoEx
    {
        public uint Size;
        public uint Flags;
        public uint XPos;
        public uint YPos;
        public uint ZPos;
        public uint RPos;
        public uint UPos;
        public uint VPos;
        public uint Buttons;
        public uint ButtonNumber;
        public uint Pov;
        public uint Reserved1;
        public uint Reserved2;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JoyCapsW
    {
        public ushort ManufacturerId;
        public ushort ProductId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ProductName;
        public uint XMin;
        public uint XMax;
        public uint YMin;
        public uint YMax;
        public uint ZMin;
        public uint ZMax;
        public uint NumButtons;
        public uint PeriodMin;
        public uint PeriodMax;
        public uint RMin;
        public uint RMax;
        public uint UMin;
        public uint UMax;
        public uint VMin;
        public uint VMax;
        public uint Caps;
        public uint MaxAxes;
        public uint NumAxes;
        public uint MaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string RegKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string OemVxd;
    }

    [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")]
    private static extern int JoyGetPosEx(int joyId, ref JoyInfoEx info);

    [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int JoyGetDevCaps(nint joyId, ref JoyCapsW caps, int size);

    /// <summary>
    /// Shared by all instances. The polling thread writes it while GetDeviceName may read it from
    /// another thread, so every access locks it.
    /// </summary>
    private static readonly Dictionary<(ushort, ushort), string> DeviceNames = new();

    /// <summary>
    /// Volatile so the loop sees Dispose's write without a lock.
    /// </summary>
    private volatile bool _running = true;

    public event Action<JoyButton>? Activity;

    /// <summary>
    /// RefreshDevices replaces this list as a whole rather than mutating it, so DeviceCount can
    /// read it from other threads.
    /// </summary>
    private List<DeviceEntry> _devices = new();
    private readonly System.Threading.Thread _thread;

    public JoystickInput()
    {
        _thread = new System.Threading.Thread(PollLoop)
        {
            IsBackground = true,
            Name = StringTable.Text278(),
            Priority = System.Threading.ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    public int DeviceCount => _devices.Count;

    private void PollLoop()
    {
        // MinValue makes the first pass enumerate immediately.
        DateTime lastRefresh = DateTime.MinValue;

        while (_running)
        {
            // Re-enumerate roughly every 3 seconds so hot-plugged devices
            // appear.
            if ((DateTime.UtcNow - lastRefresh).TotalSeconds > 3)
            {
                lastRefresh = DateTime.UtcNow;
                try { RefreshDevices(); }
                catch { /* device enumeration can fail transiently; try next cycle */ }
            }

            foreach (var device in _devices)
                Poll(device);

            System.Threading.Thread.Sleep(_devices.Count > 0 ? 15 : 200);
        }
    }

    private void RefreshDevices()
    {
        // Keyed by winmm slot id, so already-known devices keep their last button state and held
        // buttons do not fire again.
        var existing = _devices.ToDictionary(d => d.index);
        var next = new List<DeviceEntry>();

        for (int id = 0; id < MAX_JOYSTICKS; id++)
        {
            // A button-only position read serves as the attached test; any error code drops the
            // slot.
            var info = new JoyInfoEx { Size = (uint)Marshal.SizeOf<JoyInfoEx>(), Flags = JOY_RETURNBUTTONS };
            bool attached = JoyGetPosEx(id, ref info) == JOYERR_NOERROR;

            if (attached)
            {
                if (existing.TryGetValue(id, out var keep))
                {
                    next.Add(keep);
                }
                else
                {
                    var caps = new JoyCapsW();
                    if (JoyGetDevCaps(id, ref caps, Marshal.SizeOf<JoyCapsW>()) == JOYERR_NOERROR)
                    {
                        var device = new DeviceEntry
                        {
                            index = id,
                            vendorId = caps.ManufacturerId,
                            productId = caps.ProductId,
                        };
                        // Seeds the state with buttons already held so that they are not reported
                        // as presses on the first poll. If the read fails, the state starts at
                        // zero.
                        device.buttons = ReadButtons(id).GetValueOrDefault();

                        lock (DeviceNames)
                        {
                            // TryAdd keeps the first name seen for an id pair.
                            DeviceNames.TryAdd((caps.ManufacturerId, caps.ProductId), caps.ProductName?.Trim() ?? StringTable.Text94());
                        }

                        next.Add(device);
                    }
                }
            }
        }

        _devices = next;
    }

    /// <summary>
    /// Button bits 0..31 come straight from the device; bits 32..35 are the
    /// four hat directions derived from the POV angle.
    /// </summary>
    private static ulong? ReadButtons(int joyId)
    {
        var info = new JoyInfoEx { Size = (uint)Marshal.SizeOf<JoyInfoEx>(), Flags = JOY_RETURNBUTTONS | JOY_RETURNPOV | JOY_RETURNPOVCTS };
        if (JoyGetPosEx(joyId, ref info) != JOYERR_NOERROR) return null;

        ulong pressed = info.Buttons;
        // POV angles are in hundredths of a degree. A centered hat reports a value outside this
        // range, so it sets no hat bit.
        if (info.Pov <= 36000)
        {
            int pov = (int)info.Pov;
            // Each direction covers a 90-degree band with shared edges. A diagonal such as 4500
            // sets bits 32 and 33; 9000 sets only bit 33.
            if (pov >= 31500 || pov <= 4500) pressed |= 1UL << 32;
            if (pov >= 4500 && pov <= 13500) pressed |= 1UL << 33;
            if (pov >= 13500 && pov <= 22500) pressed |= 1UL << 34;
            if (pov >= 22500 && pov <= 31500) pressed |= 1UL << 35;
        }
        return pressed;
    }

    private void Poll(DeviceEntry device)
    {
        ulong? state = ReadButtons(device.index);
        if (!state.HasValue) return;

        ulong buttons = state.Value;
        // Keeps bits set now but clear before. For example, previous 0b01 and current 0b11 give
        // 0b10, which fires index 1 once; releases raise nothing.
        ulong newlyPressed = buttons & ~device.buttons;
        device.buttons = buttons;
        if (newlyPressed == 0) return;

        for (int bit = 0; bit < 36; bit++)
        {
            if ((newlyPressed & (1UL << bit)) != 0)
            {
                // Raised on the polling thread, so UI handlers must marshal to their own thread.
                Activity?.Invoke(new JoyButton(device.vendorId, device.productId, bit));
            }
        }
    }

    public static string GetDeviceName(ushort vendorId, ushort productId)
    {
        string keyPath = StringTable.Text279() + vendorId.ToString(StringTable.Text270()) +
                         StringTable.Text280() + productId.ToString(StringTable.Text270());

        // Checks the current-user hive before the machine hive. Registry errors fall through to
        // the next source.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(keyPath);
                if (key?.GetValue(StringTable.Text281()) is string name && name.Trim().Length > 0)
                    return name.Trim();
            }
            catch { }
        }

        lock (DeviceNames)
        {
            if (DeviceNames.TryGetValue((vendorId, productId), out var cached) &&
                cached.Length > 0 &&
                !cached.StartsWith(StringTable.Text282()))
                return cached;
        }

        // Last resort: the two ids, formatted as in JoyButton.ToString.
        return vendorId.ToString(StringTable.Text270()) + StringTable.Text271() + productId.ToString(StringTable.Text270());
    }

    public void Dispose()
    {
        _running = false;
        // Waits at most 500 ms, which may be less than a sleep plus an enumeration pass. The
        // thread is a background thread, so it does not block process exit.
        _thread.Join(500);
    }

    private sealed class DeviceEntry
    {
        public int index;
        public ushort vendorId;
        public ushort productId;
        public ulong buttons;
    }
}
