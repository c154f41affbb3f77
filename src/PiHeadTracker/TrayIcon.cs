using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Security;

namespace PiHeadTracker;

/// <summary>
/// The notification-area icon and its menu. The icon's colour shows the tracker state.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon = new();
    private readonly ToolStripMenuItem _pauseItem;
    private readonly ToolStripMenuItem _startupItem;
    private readonly Dictionary<HashKind, Icon> _icons = new()
    {
        [HashKind.Unspecified] = Dot(Color.Gray),      // not connected
        [HashKind.Sha1Like] = Dot(Color.LimeGreen),    // live
        [HashKind.Sha2Like] = Dot(Color.Orange),       // paused
        [HashKind.Sha3Like] = Dot(Color.DodgerBlue),   // connected, not verified
    };

    public event Action? ShowRequested;
    public event Action? RecenterRequested;
    public event Action? PauseToggled;
    public event Action<bool>? StartupToggled;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        _pauseItem = new ToolStripMenuItem(Localizer.Translate("Pause"), null, (_, _) => PauseToggled?.Invoke());
        _startupItem = new ToolStripMenuItem(Localizer.Translate("Start with Windows"), null,
            (_, _) => StartupToggled?.Invoke(!_startupItem!.Checked));
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localizer.Translate("Show"), null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add(Localizer.Translate("Recenter"), null, (_, _) => RecenterRequested?.Invoke());
        menu.Items.Add(_pauseItem);
        menu.Items.Add(_startupItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localizer.Translate("Exit"), null, (_, _) => ExitRequested?.Invoke());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        _icon.Icon = _icons[HashKind.Unspecified];
        _icon.Visible = true;
    }

    public void SetStatus(string text, bool paused, bool startWithWindows, HashKind state)
    {
        // NotifyIcon.Text throws past 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
        _pauseItem.Checked = paused;
        _startupItem.Checked = startWithWindows;
        _icon.Icon = _icons[state];
    }

    public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }

    private static Icon Dot(Color color)
    {
        using var bitmap = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(color))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 1, 1, 14, 14);
        }
        // The handle stays alive with the Icon for the program's lifetime (four icons).
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
