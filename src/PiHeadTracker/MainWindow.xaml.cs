/*
 * Connects the main window's controls to a single shared AppSettings instance, a HeadTracker, an
 * optional GameDetector, joystick input and the tray icon. The constructor fills the controls from
 * settings, builds the tracker, and starts three timers: a 600 ms save debounce, a one-second
 * status pass and an update check. It also hooks a per-frame render callback that draws the live
 * pose. Every handler writes into _settings and then saves it, directly or through the debounce.
 * The _loading flag makes handlers ignore control events raised while the code itself is filling
 * the controls. The _capturing and _capturingJoy fields turn key and joystick presses into new
 * bindings instead of actions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using App.Security;
using PiHeadTracker.Core;
using Brush = System.Windows.Media.Brush;

namespace PiHeadTracker;

public partial class MainWindow : Window
{
    // Last game id seen by the profile auto-switch, so a manual choice isn't
    // overridden while the same game keeps running.
    private int _lastGameId;
    // True while the active profile was picked by the auto-switch - leaving
    // the game then returns to the default profile.
    private bool _profileAutoSelected;

    /// <summary>
    /// Ids given to Hotkey register and unregister calls, and matched against wParam in WndProc, so
    /// the two global bindings can be told apart.
    /// </summary>
    private const int HotkeyRecenter = 1;
    private const int HotkeyPause = 2;
    /// <summary>
    /// Windows message number posted to the window when a registered global hotkey is pressed.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// Loaded once. Every handler changes this same object, and Save persists whatever it currently
    /// holds.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly TrayIcon _tray = new();
    private readonly HeadTracker _tracker;
    /// <summary>
    /// Null when the GameDetector constructor threw. Every use goes through ?. or an explicit null
    /// check.
    /// </summary>
    private readonly GameDetector? _output;
    private readonly JoystickInput _joystick = new();
    /// <summary>
    /// Save debounce: each change stops and restarts it, and its Tick stops it and saves once. A
    /// slider drag therefore writes settings once, 600 ms after the last movement.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer _slowTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// First fires 8 s after start. The Tick handler then changes the interval to 12 hours.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    private bool _exiting;
    private nint _hwnd;
    /// <summary>
    /// Starts true so that control events raised by the first LoadSettingsIntoUi are ignored.
    /// LoadSettingsIntoUi sets it back to false when it finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds a slot name (Actions.Recenter or Actions.Pause, taken from the button's Tag) while a
    /// keyboard binding is being recorded, and null otherwise. Starting a joystick capture clears
    /// this field, and starting a keyboard capture clears _capturingJoy, so at most one capture is
    /// active.
    /// </summary>
    private string? _capturing;
    private string? _capturingJoy;
    /// <summary>
    /// Game name seen on the previous slow tick, or null when there was none. Comparing against it
    /// detects a newly started game.
    /// </summary>
    private string? _lastGame;
    /// <summary>
    /// Slow-tick counter. The conflicting-app scan runs when it is a multiple of 5.
    /// </summary>
    private int _slowTicks;
    private List<string> _conflicts = [];
    private UpdateInfo? _availableUpdate;
    /// <summary>
    /// _updateBusy blocks new checks and a second download while the confirm dialog or a download
    /// is in progress. _updateNotified limits the update balloon to one per run.
    /// </summary>
    private bool _updateBusy, _updateNotified;
    /// <summary>
    /// The firmware panel shows the bootloader's final message until this time. It is set 8 s ahead
    /// when an update starts.
    /// </summary>
    private DateTime _fwMessageUntil;       // transient status message after an update
    /// <summary>
    /// Reference time for muting a connect sound during the first 5 s after launch.
    /// </summary>
    private DateTime _startedAt = DateTime.Now;
    private bool? _wasConnected;            // null = nothing observed yet (startup)
    /// <summary>
    /// The single open curve editor. It is cleared from the editor's Closed event, and a second
    /// click activates it instead of opening another.
    /// </summary>
    private CurveWindow? _curveWindow;
    /// <summary>
    /// _wizardOpen stops OpenWizard from running again while the wizard is open. _wizardOffered
    /// limits the automatic wizard offer to once per run.
    /// </summary>
    private bool _wizardOpen;
    private bool _wizardOffered;

    public MainWindow()
    {
        // LoadSettingsIntoUi runs before _output and _tracker are assigned. It does not use the
        // tracker, and UpdateBindButton treats the null _output as game id 0. _loading is still
        // true here, so control events fired by the filled controls change nothing.
        InitializeComponent();
        Localizer.Localize(this);
        LoadSettingsIntoUi();
        // Any exception from the detector constructor leaves _output null. The tracker and this
        // window then run without game detection.
        try { _output = new GameDetector(); } catch { _output = null; }
        _tracker = new HeadTracker(_settings, _output);
        // Needs _tracker, so it must come after the tracker is constructed.
        UpdatePauseUi();
        VersionText.Text = Localizer.L(L.VersionFmt, VersionInfo.GetVersionString());

        StartupRegistry.RefreshEntry();
        Sounds.SetEnabled(_settings.SoundFeedback);
        // Compares the stored LastVersion with the running version and may queue a balloon.
        NotifyIfUpdated();

        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _settings.Save(); };
        _slowTimer.Tick += (_, _) => SlowUpdate();
        _slowTimer.Start();
        // After the first tick the check repeats every 12 hours. The returned task is discarded,
        // so results arrive through the method's own UI updates.
        _updateTimer.Tick += (_, _) => { _updateTimer.Interval = TimeSpan.FromHours(12); _ = CheckForUpdateAsync(); };
        _updateTimer.Start();
        // Called once per rendered frame. OnRender returns at once while the window is hidden.
        CompositionTarget.Rendering += OnRender;

        // The window handle exists only once the source is initialized. WndProc is hooked there,
        // and RegisterHotkeys runs there because it returns early while _hwnd is still zero.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);
            RegisterHotkeys();
        };
        _tray.ShowRequested += ShowFromTray;
        _tray.RecenterRequested += () => _tracker.RequestRecenter();
        _tray.PauseToggled += TogglePause;
        _tray.StartupToggled += on =>
        {
            StartupRegistry.SetEnabled(on);
            // The checkbox is reread from the registry, so it shows what IsEnabled reports after
            // the change.
            StartupBox.IsChecked = StartupRegistry.IsEnabled();
        };
        _tray.ExitRequested += ExitApp;

        _joystick.Activity += OnJoyButton;
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // Unhook the Windows hotkeys and timers before tearing the window
            // down, so nothing fires into a half-disposed object graph.
            Hotkey.Unregister(_hwnd, HotkeyRecenter);
            Hotkey.Unregister(_hwnd, HotkeyPause);
            CompositionTarget.Rendering -= OnRender;
            _slowTimer.Stop();
            _joystick.Dispose();
            // Saving here also writes changes still waiting on the save debounce, because
            // _saveTimer is never stopped.
            _settings.Save();
            _tray.Dispose();
            _tracker.Dispose();
            _output?.Dispose();
            // Ends the application after the window and its helpers have been torn down.
            System.Windows.Application.Current.Shutdown();
        };
    }

    /// <summary>--minimized start: create the handle but keep the window hidden.</summary>
    public void StartHidden() => new WindowInteropHelper(this).EnsureHandle();

    public void ShowFromTray()
    {
        Show();
        // Restores a minimized window; otherwise Activate would leave it on the taskbar.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost to true and then false raises the window above others without leaving it
        // always on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing via X / Alt+F4 hides to tray when that option is on; Exit in
        // the tray menu sets _exiting to really quit.
        if (_exiting || !_settings.CloseToTray) return;
        // Cancelling keeps the window and its hooks alive. Hide only removes it from view, and the
        // tray stays active.
        e.Cancel = true;
        Hide();
        // TrayHintShown is saved, so this balloon appears only the first time the window is ever
        // hidden.
        if (!_settings.TrayHintShown)
        {
            _settings.TrayHintShown = true;
            _settings.Save();
            _tray.ShowBalloon(Localizer.L(L.StillRunning), Localizer.L(L.TrayHint));
        }
    }

    public void ExitApp()
    {
        _exiting = true;
        // Owned windows such as the curve editor and support window are closed first. Close then
        // passes through OnClosing because _exiting is set.
        foreach (Window owned in OwnedWindows) owned.Close();
        Close();
    }

    // --- Slow updates: tray tooltip, game detection, conflict badge ----------

    private void SlowUpdate()
    {
        // One snapshot is taken per tick, so every status field below comes from the same moment.
        var state = _tracker.GetSnapshot();
        var game = _output?.GameName;

        var status = state.Connection() == ConnectionState.Connected
            ? Localizer.L(L.TooltipFmt, state.ImuFps())
            : Localizer.L(L.TooltipDisconnected);
        if (state.Paused()) status += Localizer.L(L.TooltipPaused);
        if (game != null) status += $" · {game}";
        // Despite its name, this holds the tracker's connection state from the snapshot. It picks
        // the tray icon kind and drives the connect and disconnect cues.
        var gameConnected = state.Connection() == ConnectionState.Connected;
        // Tray kind is chosen in order: Unspecified when not connected, Sha2Like when paused,
        // Sha1Like when the IMU is present, otherwise Sha3Like.
        _tray.SetStatus(Localizer.L(L.AppTitle) + status, state.Paused(), StartupBox.IsChecked == true,
            !gameConnected ? HashKind.Unspecified
            : state.Paused() ? HashKind.Sha2Like
            : state.ImuPresent() ? HashKind.Sha1Like
            : HashKind.Sha3Like);

        ConnectionCues(gameConnected);

        // A newly detected game is worth a balloon while the window is hidden -
        // and a recenter, if asked and the tracker is connected.
        if (game != null && game != _lastGame)
        {
            if (!IsVisible) _tray.ShowBalloon(Localizer.L(L.GameStatusConnected), Localizer.L(L.BalloonFmt, game));
            // Recenters only when going from no game to a game. A direct switch from one game to
            // another (both names non-null) does not recenter.
            if (_lastGame == null && _settings.CenterOnGameStart && gameConnected) _tracker.RequestRecenter();
        }
        _lastGame = game;

        // Post-increment means the first tick (counter 0) scans at once. After that the scan
        // repeats on ticks 5, 10 and so on, about every five seconds, and the previous list is
        // reused in between.
        if (_slowTicks++ % 5 == 0) _conflicts = ReportBuilder.FindRunningApps();
        var recs = ReportBuilder.BuildChecklist(state, _settings, _output, _conflicts);
        // Recommendations whose level is CurveType.Dynamic count as errors, and CurveType.Fixed as
        // warnings. With 1 error and 2 warnings the dot uses Accent and the label shows 3. With
        // only warnings it uses Amber, and with none it uses Green and the plain support label.
        var errors = recs.Count(r => r.Level() == CurveType.Dynamic);
        var warnings = recs.Count(r => r.Level() == CurveType.Fixed);
        SupportDot.Fill = (Brush)FindResource(
            errors > 0 ? "Accent"
            : warnings > 0 ? "Amber"
            : "Green");
        SupportText.Text = errors + warnings > 0
            ? Localizer.L(L.RecsFmt, errors + warnings)
            : Localizer.L(L.SupportLabel);

        UpdateFirmwarePanel(state);
        // Called once per slow tick, so whatever TickHoldDecay counts advances in one-second
        // steps.
        _output?.TickHoldDecay();
        // Runs last, after the bind button and firmware panel have been updated for this tick.
        ProfileAutoSwitch();
    }

    // --- App updates ------------------------------------------------------------

    private async Task CheckForUpdateAsync()
    {
        // Does nothing when checking is turned off or a download is in progress.
        if (!_settings.CheckUpdates || _updateBusy) return;
        var update = await UpdateChecker.CheckForUpdateAsync(default);
        // A null result leaves the pill and any earlier result unchanged.
        if (update == null) return;

        _availableUpdate = update;
        UpdateText.Text = Localizer.L(L.UpdateAvailableFmt, update.Version);
        UpdatePill.Visibility = Visibility.Visible;
        // The balloon appears only while the window is hidden, and at most once per run.
        if (!IsVisible && !_updateNotified)
        {
            _updateNotified = true;
            _tray.ShowBalloon(Localizer.L(L.UpdateBalloonTitle), Localizer.L(L.UpdateBalloonFmt, update.Version));
        }
    }

    private async void UpdatePill_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a local so the whole click works on one update, even if a background check
        // replaces the field meanwhile.
        var update = _availableUpdate;
        if (update == null || _updateBusy) return;
        // Set before the dialog opens, so a second click or a scheduled check is ignored while the
        // user decides.
        _updateBusy = true;

        var notes = update.LocalNotes.Length != 0
            ? Localizer.L(L.UpdateNotesHeader) + string.Join(Localizer.L(L.UpdateNotesSeparator), update.LocalNotes)
            : L.KeyNone;
        // Size is divided by 1048576 (1024 × 1024), so 15728640 is shown as 15.0. Any answer other
        // than Yes clears the busy flag and leaves the pill usable.
        if (System.Windows.MessageBox.Show(this,
                Localizer.L(L.UpdateConfirmFmt, update.Version, update.Size / 1048576.0, notes) + Localizer.L(L.UpdateConfirmBody),
                Localizer.L(L.UpdateTitle), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            _updateBusy = false;
            return;
        }
        // Disabled for the download. On success the pill stays disabled and _updateBusy stays
        // true.
        UpdatePill.IsEnabled = false;

        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // ShowDownloadProgress can set control text directly.
            var progress = new Progress<double>(ShowDownloadProgress);
            var installer = await UpdateChecker.DownloadUpdateAsync(update, progress, default);
            UpdateText.Text = Localizer.L(L.UpdateStarting);
            UpdateChecker.OpenUrl(installer);
        }
        catch (Exception ex)
        {
            UpdateText.Text = Localizer.L(L.UpdateAvailableFmt, update.Version);
            UpdatePill.IsEnabled = true;
            _updateBusy = false;
            System.Windows.MessageBox.Show(this,
                Localizer.L(L.UpdateFailedPrefix) + ex.Message + Localizer.L(L.UpdateFailedSuffix),
                Localizer.L(L.UpdateTitle), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The reported value is multiplied by 100 before formatting, so 0.42 is passed as 42.
    /// </summary>
    private void ShowDownloadProgress(double progress) =>
        UpdateText.Text = Localizer.L(L.DownloadingFmt, progress * 100);

    // --- Firmware -----------------------------------------------------------------

    private void UpdateFirmwarePanel(TrackerStatus d)
    {
        // Checks run in a fixed order and the first match wins: write in progress, a recent
        // result, disconnected, firmware below 2, IMU missing, newer bundle, and finally up to
        // date.
        var bootloader = _tracker.CurrentStatus();
        var bundle = FirmwareBundle.Current;
        bool connected = d.Connection() == ConnectionState.Connected;

        // Hidden first, so only the newer-bundle branch can show the button.
        FwButton.Visibility = Visibility.Collapsed;
        if (bootloader.IsInProgress())
        {
            FwPanel.Visibility = Visibility.Visible;
            FwText.Text = Localizer.L(L.FwWriting, bootloader.Message(), bootloader.Progress() * 100);
            return;
        }
        // A finished write keeps its message only until _fwMessageUntil. After that the normal
        // status checks take over.
        if (bootloader.LastResult().HasValue && DateTime.Now < _fwMessageUntil)
        {
            FwPanel.Visibility = Visibility.Visible;
            FwText.Text = bootloader.Message();
            return;
        }
        if (!connected)
        {
            FwPanel.Visibility = Visibility.Collapsed;
            return;
        }
        FwPanel.Visibility = Visibility.Visible;
        if (d.FirmwareVersion() < 2)
        {
            FwText.Text = Localizer.L(L.FwImuWaiting, d.FirmwareVersion());
            return;
        }
        if (!d.ImuPresent())
        {
            FwText.Text = Localizer.L(L.FwImuMissing);
            return;
        }
        // Offered only when a bundle exists and its version is higher. For example, device
        // firmware 3 with bundle 4 shows the button, and 4 with bundle 4 falls through to the
        // current-version text.
        if (bundle != null && bundle.Version > d.FirmwareVersion())
        {
            FwText.Text = Localizer.L(L.FwUpdateAvailable, d.FirmwareVersion(), bundle.Version);
            FwButton.Visibility = Visibility.Visible;
            return;
        }
        FwText.Text = Localizer.L(L.FwCurrent, d.FirmwareVersion());
    }

    private void FwUpdate_Click(object sender, RoutedEventArgs e)
    {
        StartFirmwareUpdate();
    }

    private void StartFirmwareUpdate()
    {
        var bundle = FirmwareBundle.Current;
        if (bundle == null) return;

        var result = System.Windows.MessageBox.Show(this,
            Localizer.L(L.FwConfirmFmt, bundle.Version) + Localizer.L(L.FwConfirmBody),
            Localizer.L(L.FwConfirmTitle), MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (result != MessageBoxResult.Yes) return;

        // The result-message window starts only when the tracker accepts the update.
        if (_tracker.StartFirmwareUpdate(bundle)) _fwMessageUntil = DateTime.Now.AddSeconds(8);
    }

    // --- Global hotkeys -------------------------------------------------------

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages are left unhandled for normal processing.
        if (msg != WM_HOTKEY) return nint.Zero;
        switch (wParam.ToInt32())
        {
            // Setting handled stops further processing of the hotkey message. Unknown ids fall
            // through with handled left false.
            case HotkeyRecenter: _tracker.RequestRecenter(); handled = true; break;
            case HotkeyPause: TogglePause(); handled = true; break;
        }
        return nint.Zero;
    }

    private void RegisterHotkeys()
    {
        // Before SourceInitialized there is no handle. The hook calls this method again once the
        // handle exists.
        if (_hwnd == nint.Zero) return;
        // Both ids are released first, so registering the current settings does not collide with
        // this window's own earlier registration.
        Hotkey.Unregister(_hwnd, HotkeyRecenter);
        Hotkey.Unregister(_hwnd, HotkeyPause);

        var failed = new List<string>();
        var center = Hotkey.Parse(_settings.RecenterHotkey); var pause = Hotkey.Parse(_settings.PauseHotkey);
        // Bindings that fail IsValid are skipped silently. Any TryRegister that returns false adds
        // its combination to the warning shown below.
        if (center.IsValid() && !center.TryRegister(_hwnd, HotkeyRecenter)) failed.Add(center.ToString());
        if (pause.IsValid() && !pause.TryRegister(_hwnd, HotkeyPause)) failed.Add(pause.ToString());

        UpdateHotkeyLabels();
        if (failed.Count > 0)
            ShowHotkeyNote(Localizer.L(L.HotkeyFailed, string.Join(", ", failed)), warn: true);
    }

    private void UpdateHotkeyLabels()
    {
        var center = Hotkey.Parse(_settings.RecenterHotkey); var pause = Hotkey.Parse(_settings.PauseHotkey);
        CenterKeyRun.Text = center.IsValid() ? L.KeyJoin + center : L.KeyNone;
        PauseKeyRun.Text = pause.IsValid() ? L.KeyJoin + pause : L.KeyNone;
        // The button currently capturing keeps its prompt text rather than the saved binding.
        if (_capturing != Actions.Recenter) RecenterKeyButton.Content = center.IsValid() ? center.ToString() : Localizer.L(L.NotSet);
        if (_capturing != Actions.Pause) PauseKeyButton.Content = pause.IsValid() ? pause.ToString() : Localizer.L(L.NotSet);
    }

    private void ShowHotkeyNote(string text, bool warn = false)
    {
        HotkeyNote.Text = text;
        HotkeyNote.Foreground = (Brush)FindResource(warn ? "Amber" : "TextDim");
    }

    private void HotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Starting a keyboard capture cancels any joystick capture, so only one capture mode is
        // active.
        if (_capturingJoy != null)
        {
            _capturingJoy = null;
            UpdateJoyLabels();
        }

        _capturing = (string)((System.Windows.Controls.Button)sender).Tag;
        // Both global hotkeys are released during capture. Pressing an already-bound combination
        // then reaches this window as a key event instead of triggering its action.
        Hotkey.Unregister(_hwnd, HotkeyRecenter);
        Hotkey.Unregister(_hwnd, HotkeyPause);
        UpdateHotkeyLabels();
        ((System.Windows.Controls.Button)sender).Content = Localizer.L(L.PressKey);
        ShowHotkeyNote(Localizer.L(L.PressKeyHint));
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Joystick capture swallows keys: Esc cancels, Delete/Backspace clear.
        if (_capturingJoy != null)
        {
            e.Handled = true;
            // Alt combinations arrive as Key.System, with the real key in SystemKey.
            var jk = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Escape ends capture with a null value, keeping the old binding. Any other key is
            // swallowed and capture continues.
            if (jk == System.Windows.Input.Key.Escape) EndJoyCapture(null, Localizer.L(L.HotkeyCancelled));
            else if (jk is System.Windows.Input.Key.Delete or System.Windows.Input.Key.Back)
                EndJoyCapture(Hotkey.None, Localizer.L(L.JoyCleared));
            return;
        }

        // Keys pass through normally when neither capture mode is active.
        if (_capturing == null) return;

        e.Handled = true;
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        // Ignore modifier keys themselves - wait for the real key
        if (Hotkey.IsModifierKey(key)) return;

        // Despite its name, this holds the slot being captured. It is copied here because
        // _capturing is cleared before the slot is used to store the result.
        var otherSlot = _capturing;
        if (key == System.Windows.Input.Key.Escape)
        {
            // Cancelling re-registers the unchanged bindings that were released when capture
            // began.
            _capturing = null;
            ShowHotkeyNote(Localizer.L(L.HotkeyCancelled));
            RegisterHotkeys();
            return;
        }

        string text;
        // Bare Delete/Backspace clear the binding instead.
        if (key is System.Windows.Input.Key.Delete or System.Windows.Input.Key.Back
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            text = Hotkey.None;
        }
        else
        {
            var candidate = new Hotkey(System.Windows.Input.Keyboard.Modifiers, key);
            // An invalid combination keeps capture running and shows a warning, so the user can
            // try again without clicking the button.
            if (!candidate.IsValid())
            {
                ShowHotkeyNote(Localizer.L(L.HotkeyNeedsModifier), warn: true);
                return;
            }
            text = candidate.ToString();
            // Looks up the binding of the slot not being captured. A case-insensitive match is
            // rejected and capture stays active.
            var otherSlot2 = otherSlot == Actions.Recenter ? _settings.PauseHotkey : _settings.RecenterHotkey;
            if (string.Equals(text, otherSlot2, StringComparison.OrdinalIgnoreCase))
            {
                ShowHotkeyNote(Localizer.L(L.HotkeyDuplicate, text), warn: true);
                return;
            }
        }

        // The new text, or Hotkey.None when clearing, is stored, saved and registered again.
        if (otherSlot == Actions.Recenter) _settings.RecenterHotkey = text; else _settings.PauseHotkey = text;
        _capturing = null;
        _settings.Save();
        ShowHotkeyNote(text == Hotkey.None ? Localizer.L(L.HotkeyClearedNote) : Localizer.L(L.HotkeySaved));
        RegisterHotkeys();
    }

    // --- Joystick buttons ------------------------------------------------------

    /// <summary>Called on the joystick thread: recenter goes straight to the
    /// tracker, capture and pause run on the UI thread.</summary>
    private void OnJoyButton(JoyButton button)
    {
        // This check runs on the joystick thread without dispatching, so recenter does not wait
        // for the UI thread. It is skipped during capture so the press can be recorded instead.
        if (_capturingJoy == null && button == JoyButton.Parse(_settings.RecenterJoyButton))
        {
            _tracker.RequestRecenter();
            return;
        }

        // Capture and pause touch controls, so they are queued onto the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (_capturingJoy != null)
            {
                // Compares against the other slot's button. A match shows a duplicate warning and
                // keeps capture active.
                var boundTo = _capturingJoy == Actions.Recenter
                    ? _settings.PauseJoyButton : _settings.RecenterJoyButton;
                if (button == JoyButton.Parse(boundTo))
                    ShowHotkeyNote(Localizer.L(L.HotkeyDuplicate, button.ToDisplayString()), warn: true);
                else
                    EndJoyCapture(button.ToString(), Localizer.L(L.HotkeySaved));
            }
            else if (button == JoyButton.Parse(_settings.PauseJoyButton))
            {
                TogglePause();
            }
        });
    }

    private void JoyButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (System.Windows.Controls.Button)sender;
        // A keyboard capture in progress is cancelled, and the hotkeys it released are registered
        // again.
        if (_capturing != null)
        {
            _capturing = null;
            RegisterHotkeys();
        }
        _capturingJoy = (string)button.Tag;
        UpdateJoyLabels();
        // The prompt changes when no joystick device is counted, though capture still starts.
        ShowHotkeyNote(_joystick.DeviceCount > 0 ? Localizer.L(L.JoyPressPrompt) : Localizer.L(L.JoyNoDevice));
    }

    private void EndJoyCapture(string? value, string note)
    {
        // A null value means cancel: the stored binding is left alone. Hotkey.None is passed to
        // clear it.
        if (value != null)
        {
            if (_capturingJoy == Actions.Recenter)
                _settings.RecenterJoyButton = value;
            else
                _settings.PauseJoyButton = value;
            _settings.Save();
        }
        _capturingJoy = null;
        UpdateJoyLabels();
        ShowHotkeyNote(note);
    }

    private void UpdateJoyLabels()
    {
        SetJoyLabel(RecenterJoyButton, _settings.RecenterJoyButton, _capturingJoy == Actions.Recenter);
        SetJoyLabel(PauseJoyButton, _settings.PauseJoyButton, _capturingJoy == Actions.Pause);
    }

    private static void SetJoyLabel(System.Windows.Controls.Button button, string value, bool capturing)
    {
        var joy = JoyButton.Parse(value);
        var label = capturing ? Localizer.L(L.KeyPressed)
                  : joy.IsSet ? joy.ToDisplayString()
                  : Localizer.L(L.NotSet);
        // A TextBlock with character ellipsis keeps long device and button names inside the
        // button.
        button.Content = new System.Windows.Controls.TextBlock { Text = label, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        // The tooltip shows the full name only for a set binding that is not being captured.
        button.ToolTip = joy.IsSet && !capturing ? joy.ToDisplayString() : null;
    }

    // --- Auto-center during gameplay -------------------------------------------

    private void AutoCenter_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The radio button's Tag text is parsed as the auto-center mode number.
        _settings.AutoCenter = int.Parse((string)((System.Windows.Controls.RadioButton)sender).Tag);
        UpdateAutoCenterNote();
        _settings.Save();
    }

    /// <summary>
    /// Modes 0, 1 and 2 have their own note, and any other value, such as 3, uses the idle note.
    /// </summary>
    private void UpdateAutoCenterNote() => AutoCenterNote.Text = Localizer.L(_settings.AutoCenter switch
    {
        0 => L.AutoOff,
        1 => L.AutoNaturalExtremes,
        2 => L.AutoCenterRepeatedly,
        _ => L.AutoCenterIdle
    });

    // --- View mode ---------------------------------------------------------------

    private void View_Checked(object sender, RoutedEventArgs e)
    {
        var tag = (string)((System.Windows.Controls.RadioButton)sender).Tag;
        var threeD = tag == "3d";
        // Visibility is applied even while loading, so the shown view always matches the checked
        // button.
        Head3D.Visibility = threeD ? Visibility.Visible : Visibility.Collapsed;
        // View becomes Hidden rather than Collapsed, which keeps its layout size for
        // View_SizeChanged and OnRender.
        View.Visibility = threeD ? Visibility.Hidden : Visibility.Visible;
        // Saved only for a real change made by the user.
        if (_loading || _settings.ViewMode == tag) return;
        _settings.ViewMode = tag;
        _settings.Save();
    }

    // --- Language ---------------------------------------------------------------

    private void Lang_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var lang = (string)((System.Windows.Controls.RadioButton)sender).Tag;
        if (lang == Localizer.Language) return;
        // The question text is chosen by the target language.
        var question = lang == Localizer.Hu ? L.RestartToSwitchHu : L.RestartToSwitchEn;
        if (System.Windows.MessageBox.Show(this, question,
                L.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            // When the user declines, the pickers are reset to the current language. _loading is
            // set during that reset so restoring the old radio does not run this handler again.
            _loading = true;
            UpdatePickers();
            _loading = false;
            return;
        }
        _settings.Language = lang;
        _settings.Save();
        RestartApp();
    }

    private void RestartApp()
    {
        // The new instance is started first, minimized. If starting fails, the error is logged and
        // this instance keeps running instead of exiting.
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Args.Minimized) { UseShellExecute = false }); }
        catch (Exception ex) { ErrorLog.LogException(L.SetupFailed, ex); return; }
        ExitApp();
    }

    /// <summary>Reflects the bound settings (language, external changes) back onto the pickers.</summary>
    private void UpdatePickers()
    {
        foreach (System.Windows.Controls.RadioButton rb in AutoCenterPicker.Children)
            rb.IsChecked = (string)rb.Tag == _settings.AutoCenter.ToString();
        foreach (System.Windows.Controls.RadioButton rb in ViewPicker.Children)
            rb.IsChecked = (string)rb.Tag == (_settings.ViewMode == "tunnel" ? "tunnel" : "3d");
        foreach (System.Windows.Controls.RadioButton rb in LangPicker.Children)
            rb.IsChecked = (string)rb.Tag == Localizer.Language;
        UpdateAutoCenterNote();
    }

    private void TogglePause()
    {
        _tracker.SetPaused(!_tracker.IsPaused());
        // Pausing and resuming play different sounds, chosen by the state after the toggle.
        Sounds.Play(_tracker.IsPaused() ? FormatKind.Single : FormatKind.Pair);
        UpdatePauseUi();
    }

    private void ConnectionCues(bool connected)
    {
        // Only changes of connection state go past this line. Because _wasConnected starts null,
        // the first call always goes on and is recorded without a sound.
        if (connected == _wasConnected) return;
        var first = _wasConnected == null;
        _wasConnected = connected;
        if (first && connected) return;       // startup, already connected: stay quiet
        if (!connected && first) return;      // startup, game not running yet
        if (connected)
        {
            // A brief flap after startup shouldn't sound like a fresh connect.
            if ((DateTime.Now - _startedAt).TotalSeconds > 5) Sounds.Play(FormatKind.Triple);
        }
        else
        {
            // A disconnect after the first observation always sounds. It also shows a balloon when
            // the window is hidden.
            Sounds.Play(FormatKind.Many);
            if (!IsVisible)
                _tray.ShowBalloon(Localizer.L(L.GameStatusDisconnected), Localizer.L(L.DisconnectedBalloon));
        }
    }

    // --- Game options -------------------------------------------------------------

    private void GameOption_Changed(object sender, RoutedEventArgs e)
    {
        // One handler serves all four checkboxes, so every option is reread from its box each
        // time.
        if (_loading) return;
        _settings.CenterOnGameStart = CenterOnGameBox.IsChecked == true;
        _settings.SoundFeedback = SoundBox.IsChecked == true;
        _settings.NeckModel = NeckBox.IsChecked == true;
        _settings.NeckModelInvert = NeckInvertBox.IsChecked == true;
        Sounds.SetEnabled(_settings.SoundFeedback);
        // A sample plays only when the sound box was just turned on, after SetEnabled so that it
        // is heard.
        if (sender == SoundBox && _settings.SoundFeedback) Sounds.Play(FormatKind.Empty);
        // The invert option is only visible while the neck model is on.
        NeckInvertBox.Visibility = _settings.NeckModel ? Visibility.Visible : Visibility.Collapsed;
        _settings.Save();
    }

    private void LoadGameOptions()
    {
        CenterOnGameBox.IsChecked = _settings.CenterOnGameStart;
        SoundBox.IsChecked = _settings.SoundFeedback;
        NeckBox.IsChecked = _settings.NeckModel;
        NeckInvertBox.IsChecked = _settings.NeckModelInvert;
        NeckInvertBox.Visibility = _settings.NeckModel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NotifyIfUpdated()
    {
        // The same version means nothing to do. Otherwise the new version is stored at once, so
        // the balloon appears only once per upgrade.
        if (_settings.LastVersion == VersionInfo.GetVersionString()) return;
        // An empty LastVersion means nothing was stored before, so no balloon is shown.
        var upgraded = _settings.LastVersion.Length > 0; // no balloon on a first install
        _settings.LastVersion = VersionInfo.GetVersionString();
        _settings.Save();
        if (upgraded)
            Dispatcher.BeginInvoke(() => _tray.ShowBalloon(Localizer.L(L.UpdatedTo, VersionInfo.GetVersionString()), Localizer.L(L.UpdatedBalloon)));
    }

    private void Guide_Click(object sender, RoutedEventArgs e)
    {
        // A local guide file next to the executable is preferred. Otherwise the online guide for
        // the current language is opened through the shell.
        var local = Path.Combine(AppContext.BaseDirectory, Localizer.IsDefaultLanguage ? L.GuideFileHu : L.GuideFile);
        var target = File.Exists(local) ? local : Localizer.IsDefaultLanguage ? L.GuideUrlHu : L.GuideUrl;
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLog.LogException(L.GuideOpenFailed, ex); }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var answer = System.Windows.MessageBox.Show(this, Localizer.L(L.ResetQuestionFmt, DisplayName(_settings.CurrentProfile)),
            Localizer.L(L.ResetButton), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        // The curve editor is closed first because it edits the values about to be replaced.
        _curveWindow?.Close();
        // Fresh values only for this profile - the others keep their own tuning.
        new Profile { Name = _settings.CurrentProfile.Name }.ApplyTo(_settings);
        // The fresh values are copied back into the current profile so they survive a later
        // profile switch.
        CaptureToProfile();
        _settings.Save();
        // Set before reloading so the control events fired by LoadSettingsIntoUi do not write
        // back.
        _loading = true;
        LoadSettingsIntoUi();
        ShowProfileNote(Localizer.L(L.ProfileReset));
    }

    private void UpdatePauseUi()
    {
        var paused = _tracker.IsPaused();
        PauseLabelRun.Text = paused ? Localizer.L(L.ResumeIngame) : Localizer.L(L.PauseIngamePrefix);
        PausedPill.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.BorderBrush = (Brush)FindResource(paused ? "Amber" : "Line");
    }


    private void Pause_Click(object sender, RoutedEventArgs e) => TogglePause();

    // --- Profiles ------------------------------------------------------------------

    private void RefreshProfiles()
    {
        // The list is rebuilt from scratch on every call.
        ProfileList.Children.Clear();
        foreach (var profile in _settings.Profiles)
        {
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = DisplayName(profile), FontWeight = FontWeights.SemiBold });
            // The subtitle shows the bound game's name, the default-profile hint, or the manual
            // hint, in that order.
            var subtitle = profile.GameId != 0 ? Localizer.L(L.ProfileBoundFmt, profile.GameName)
                : profile.IsDefault ? Localizer.L(L.ProfileDefaultHint)
                : Localizer.L(L.ProfileManualHint);
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = subtitle, FontSize = 11, Foreground = (Brush)FindResource("TextDim") });

            var radio = new System.Windows.Controls.RadioButton
            {
                Content = content,
                Style = (Style)FindResource("ProfileRadio"),
                GroupName = "Profiles",
                IsChecked = profile.Name == _settings.ActiveProfile,
                Tag = profile.Name
            };
            // Ignored while loading and when the profile is already active. A manual pick clears
            // _profileAutoSelected, so leaving the game will not switch back to the default
            // profile.
            radio.Checked += (_, _) =>
            {
                if (_loading || (string)radio.Tag == _settings.ActiveProfile) return;
                _profileAutoSelected = false;
                SelectProfile((string)radio.Tag);
            };
            ProfileList.Children.Add(radio);
        }
        var current = _settings.CurrentProfile;
        // The default profile can't be renamed or deleted.
        ProfileRenameButton.IsEnabled = ProfileDeleteButton.IsEnabled = !current.IsDefault;
        ProfileHeaderRun.Text = DisplayName(current);
        UpdateBindButton();
    }

    private void UpdateBindButton()
    {
        var current = _settings.CurrentProfile;
        var gameId = _output?.CurrentGameId() ?? 0;
        // A non-default profile with a game bound offers unbinding, whether or not a game is
        // running.
        if (!current.IsDefault && current.GameId != 0)
        {
            ProfileBindButton.Content = Localizer.L(L.UnbindFmt, current.GameName);
            ProfileBindButton.Visibility = Visibility.Visible;
            return;
        }
        if (gameId != 0)
        {
            var game = _output?.GameName ?? Localizer.L(L.UnknownGame);
            // With a game running, the default profile offers creating a new bound profile, and
            // any other profile offers binding itself.
            ProfileBindButton.Content = current.IsDefault ? Localizer.L(L.BindNewFmt, game) : Localizer.L(L.BindFmt, game);
            ProfileBindButton.Visibility = Visibility.Visible;
            return;
        }
        ProfileBindButton.Visibility = Visibility.Collapsed;
    }

    private void SelectProfile(string name)
    {
        // The curve editor is closed because its values belong to the outgoing profile.
        _curveWindow?.Close();
        // The order matters. The outgoing profile first captures the live settings, then the
        // active name changes, then the incoming profile's values are applied. Without the
        // capture, unsaved edits to the old profile would be lost.
        _settings.CurrentProfile.CaptureFrom(_settings);
        _settings.ActiveProfile = name;
        _settings.CurrentProfile.ApplyTo(_settings);
        _settings.Save();
        // LoadSettingsIntoUi clears _loading when it finishes.
        _loading = true;
        LoadSettingsIntoUi();
    }

    private void CaptureToProfile() => _settings.CurrentProfile.CaptureFrom(_settings);

    private void ProfileAutoSwitch()
    {
        var gameId = _output?.CurrentGameId() ?? 0;
        // Only a change of game id goes past this line, including a change to 0 when the game
        // exits.
        if (gameId == _lastGameId) return;
        _lastGameId = gameId;
        // The bind button is refreshed on every game change, even when auto-switching is off.
        UpdateBindButton();
        if (!_settings.AutoSwitchProfiles) return;

        if (gameId != 0)
        {
            // The first profile bound to the running game is chosen. Binding elsewhere keeps each
            // game on at most one profile.
            var match = _settings.Profiles.FirstOrDefault(p => p.GameId == gameId);
            if (match != null && match.Name != _settings.ActiveProfile)
            {
                SelectProfile(match.Name);
                // Set after SelectProfile, so that leaving the game later returns to the default
                // profile.
                _profileAutoSelected = true;
                ShowProfileNote(Localizer.L(L.AutoSwitchedFmt, match.GameName, match.Name));
                if (!IsVisible)
                    _tray.ShowBalloon(Localizer.L(L.ProfileSwitched), Localizer.L(L.AutoSwitchedBalloonFmt, match.GameName, match.Name));
            }
        }
        else if (_profileAutoSelected && !_settings.CurrentProfile.IsDefault)
        {
            SelectProfile(L.DefaultProfile);
            _profileAutoSelected = false;
            ShowProfileNote(Localizer.L(L.BackToDefault));
        }
    }

    private void ShowProfileNote(string text) => ProfileNote.Text = text;

    /// <summary>
    /// The default profile's stored name is passed through the localizer for display; other names
    /// are shown as stored.
    /// </summary>
    private static string DisplayName(Profile p) => p.IsDefault ? Localizer.L(p.Name) : p.Name;

    private string? ValidateProfileName(string name, string? except = null)
    {
        // Returns null when the name is acceptable, or an error text. The default profile's name
        // is reserved except when renaming that profile itself.
        if (name == L.DefaultProfile && except != L.DefaultProfile) return Localizer.L(L.NameReserved);
        // Names compare case-insensitively, so "racing" clashes with an existing "Racing". The
        // profile being renamed is excluded, so keeping its own name passes.
        if (!_settings.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Name != except)) return null;
        return Localizer.L(L.NameTaken);
    }

    private void ProfileNew_Click(object sender, RoutedEventArgs e)
    {
        var suffix = 1;
        while (_settings.Profiles.Any(p => p.Name == Localizer.L(L.NewProfileNameFmt, suffix))) suffix++;
        var dialog = new InputDialog(Localizer.L(L.NewProfileTitle), Localizer.L(L.NewProfileNameFmt, suffix),
            name => ValidateProfileName(name)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        CreateProfile(dialog.Value, 0, null);
    }

    private void CreateProfile(string name, int gameId, string? gameName)
    {
        // The live settings are saved into the outgoing profile first. The new profile then starts
        // as a copy of those same values.
        _settings.CurrentProfile.CaptureFrom(_settings);
        var profile = new Profile { Name = name, GameId = gameId, GameName = gameName };
        profile.CaptureFrom(_settings);
        _settings.Profiles.Add(profile);
        _profileAutoSelected = false;
        SelectProfile(name);
        ShowProfileNote(gameId != 0 ? Localizer.L(L.ProfileCreatedBoundFmt, name, gameName) : Localizer.L(L.ProfileCreatedFmt, name));
    }

    private void ProfileRename_Click(object sender, RoutedEventArgs e)
    {
        var profile = _settings.CurrentProfile;
        if (profile.IsDefault) return;
        var dialog = new InputDialog(Localizer.L(L.RenameProfileTitle), profile.Name,
            name => ValidateProfileName(name, profile.Name)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // ActiveProfile holds the name, so it must follow the rename.
        profile.Name = dialog.Value;
        _settings.ActiveProfile = profile.Name;
        _settings.Save();
        RefreshProfiles();
    }

    private void ProfileDelete_Click(object sender, RoutedEventArgs e)
    {
        var profile = _settings.CurrentProfile;
        if (profile.IsDefault) return;
        if (System.Windows.MessageBox.Show(this, Localizer.L(L.DeleteQuestionFmt, profile.Name),
                Localizer.L(L.DeleteProfileTitle), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The removed profile is not captured. The app switches straight to the default profile's
        // values.
        _settings.Profiles.Remove(profile);
        _settings.ActiveProfile = L.DefaultProfile;
        _settings.CurrentProfile.ApplyTo(_settings);
        _settings.Save();
        _loading = true;
        LoadSettingsIntoUi();
        ShowProfileNote(Localizer.L(L.ProfileDeletedFmt, profile.Name));
    }

    private void ProfileBind_Click(object sender, RoutedEventArgs e)
    {
        var current = _settings.CurrentProfile;
        // The first branch unbinds a bound non-default profile and returns.
        if (!current.IsDefault && current.GameId != 0)
        {
            ShowProfileNote(Localizer.L(L.ProfileUnboundFmt, current.Name, current.GameName));
            current.GameId = 0;
            current.GameName = null;
            _settings.Save();
            RefreshProfiles();
            return;
        }

        var gameId = _output?.CurrentGameId() ?? 0;
        if (gameId == 0) return;
        // A numbered label is used when the detector reports no name.
        var gameName = _output?.GameName ?? Localizer.L(L.GameIdFmt, gameId);

        // A game belongs to one profile at a time.
        foreach (var other in _settings.Profiles.Where(p => p.GameId == gameId))
        {
            other.GameId = 0;
            other.GameName = null;
        }

        // Binding from the default profile creates a new profile named after the game. A clash
        // adds a numbered suffix, as in name, separator, 2, then 3. That new profile counts as
        // auto-selected, so leaving the game returns to the default profile.
        if (current.IsDefault)
        {
            var name = gameName;
            var n = 2;
            while (ValidateProfileName(name) != null)
            {
                name = $"{gameName}{L.CopySeparator}{n}";
                n++;
            }
            CreateProfile(name, gameId, gameName);
            _profileAutoSelected = true;
            return;
        }

        current.GameId = gameId;
        current.GameName = gameName;
        _settings.Save();
        RefreshProfiles();
        ShowProfileNote(Localizer.L(L.ProfileBoundNoteFmt, current.Name, gameName));
    }

    private void ProfileExport_Click(object sender, RoutedEventArgs e)
    {
        // The live settings are captured first so the file holds what is on screen now.
        CaptureToProfile();
        var profile = _settings.CurrentProfile;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = SafeFileName(DisplayName(profile)) + L.ProfileExtension,
            Filter = Localizer.L(L.ProfileFilter),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
            ShowProfileNote(Localizer.L(L.ExportedFmt, DisplayName(profile), Path.GetFileName(dialog.FileName)));
        }
        catch (Exception ex)
        {
            ShowProfileNote(Localizer.L(L.ExportFailed) + ex.Message);
        }
    }

    private void ProfileImport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Localizer.L(L.ProfileFilter) };
        if (dialog.ShowDialog(this) != true) return;

        Profile? imported;
        // Unreadable or malformed JSON is treated the same as an empty result.
        try { imported = JsonSerializer.Deserialize<Profile>(File.ReadAllText(dialog.FileName)); }
        catch { imported = null; }

        // Each gain must lie within 0 to 10. For example, a YawGain of 12 rejects the whole file,
        // while smoothing and curves are corrected rather than rejected.
        if (imported == null
            || imported.YawGain is < 0 or > 10
            || imported.PitchGain is < 0 or > 10
            || imported.RollGain is < 0 or > 10)
        {
            ShowProfileNote(Localizer.L(L.ImportInvalid));
            return;
        }
        imported.Smoothing = Math.Clamp(imported.Smoothing, 0, 1);
        imported.YawCurve = CurvePresets.NormalizeCurve(imported.YawCurve, L.AxisYaw);
        imported.PitchCurve = CurvePresets.NormalizeCurve(imported.PitchCurve, L.AxisPitch);
        imported.RollCurve = CurvePresets.NormalizeCurve(imported.RollCurve, L.AxisRoll);

        // A default or blank name falls back to the file name, capped at 40 characters. Clashes
        // then get a numbered suffix, for example "Racing" becoming "Racing" plus separator plus
        // 2.
        var baseName = imported.IsDefault || string.IsNullOrWhiteSpace(imported.Name)
            ? Path.GetFileNameWithoutExtension(dialog.FileName)
            : imported.Name.Trim();
        if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
        var name = baseName;
        var n = 2;
        while (ValidateProfileName(name) != null)
        {
            name = $"{baseName}{L.CopySeparator}{n}";
            n++;
        }
        imported.Name = name;

        // Keep an existing game binding rather than stealing it.
        if (imported.GameId != 0 && _settings.Profiles.Any(p => p.GameId == imported.GameId))
        {
            imported.GameId = 0;
            imported.GameName = null;
        }

        // The same sequence as CreateProfile: capture the outgoing profile, add the new one, then
        // select it.
        _settings.CurrentProfile.CaptureFrom(_settings);
        _settings.Profiles.Add(imported);
        _profileAutoSelected = false;
        SelectProfile(name);
        ShowProfileNote(Localizer.L(L.ImportedFmt, name));
    }

    private static string SafeFileName(string name)
    {
        // Each invalid character becomes '_', so "A/B" becomes "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    private void AutoProfile_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.AutoSwitchProfiles = AutoProfileBox.IsChecked == true;
        _settings.Save();
    }

    // --- Settings <-> UI ---------------------------------------------------------

    private void LoadSettingsIntoUi()
    {
        // Callers set _loading before calling this, and the constructor relies on its initial
        // true. The flag is cleared near the end so that control events fired while filling the
        // controls change nothing.
        UpdateAxisPicker();
        InvYaw.IsChecked = _settings.InvertYaw;
        InvPitch.IsChecked = _settings.InvertPitch;
        InvRoll.IsChecked = _settings.InvertRoll;
        GainYaw.Value = _settings.YawGain;
        GainPitch.Value = _settings.PitchGain;
        GainRoll.Value = _settings.RollGain;
        SmoothSlider.Value = _settings.Smoothing;
        CloseToTrayBox.IsChecked = _settings.CloseToTray;
        UpdatesBox.IsChecked = _settings.CheckUpdates;
        LoadGameOptions();
        UpdateCurveState();
        StartupBox.IsChecked = StartupRegistry.IsEnabled();
        AutoProfileBox.IsChecked = _settings.AutoSwitchProfiles;
        RefreshProfiles();
        UpdatePickers();
        UpdateJoyLabels();
        _loading = false;
        // Runs after _loading is cleared, using the slider values just set.
        UpdateSliderLabels();
    }

    private void UpdateAxisPicker()
    {
        // A custom forward vector leaves every axis radio unchecked and shows the custom note
        // instead.
        var custom = _settings.ForwardVector != null;
        foreach (System.Windows.Controls.RadioButton rb in AxisPicker.Children)
            rb.IsChecked = !custom && (string)rb.Tag == _settings.ForwardAxis;
        AxisNote.Text = custom ? Localizer.L(L.AxisCustom) : Localizer.L(L.AxisHint);
    }

    private void UpdateSliderLabels()
    {
        GainYawText.Text = GainYaw.Value.ToString(L.NumberFormat) + L.GainSuffix;
        GainPitchText.Text = GainPitch.Value.ToString(L.NumberFormat) + L.GainSuffix;
        GainRollText.Text = GainRoll.Value.ToString(L.NumberFormat) + L.GainSuffix;
        // Smoothing is stored as 0 to 1 and formatted times 100, so 0.35 is passed as 35.
        SmoothText.Text = Localizer.L(L.SmoothFmt, SmoothSlider.Value * 100);
    }

    /// <summary>
    /// Shared by the invert boxes and sliders, so every value is reread. The profile is updated at
    /// once, while the disk write waits for the debounce.
    /// </summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.InvertYaw = InvYaw.IsChecked == true;
        _settings.InvertPitch = InvPitch.IsChecked == true;
        _settings.InvertRoll = InvRoll.IsChecked == true;
        _settings.YawGain = GainYaw.Value;
        _settings.PitchGain = GainPitch.Value;
        _settings.RollGain = GainRoll.Value;
        _settings.Smoothing = SmoothSlider.Value;
        CaptureToProfile();
        UpdateSliderLabels();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Setting_Changed(sender, e);

    private void Axis_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.ForwardAxis = (string)((System.Windows.Controls.RadioButton)sender).Tag;
        // Choosing a named axis drops any custom vector. A recenter follows because the forward
        // direction changed.
        _settings.ForwardVector = null;
        AxisNote.Text = Localizer.L(L.AxisHint);
        _tracker.RequestRecenter();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void AppOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.CloseToTray = CloseToTrayBox.IsChecked == true;
        var wasOff = !_settings.CheckUpdates;
        _settings.CheckUpdates = UpdatesBox.IsChecked == true;
        // Turning update checks on triggers an immediate check instead of waiting for the next
        // timer tick.
        if (wasOff && _settings.CheckUpdates) _ = CheckForUpdateAsync();
        _settings.Save();
        StartupRegistry.SetEnabled(StartupBox.IsChecked == true);
        StartupBox.IsChecked = StartupRegistry.IsEnabled();
    }

    private void Curves_Click(object sender, RoutedEventArgs e)
    {
        if (_curveWindow != null)
        {
            _curveWindow.Activate();
            return;
        }
        // The callback runs after each curve change: it captures into the profile, refreshes the
        // summary and restarts the debounced save.
        _curveWindow = new CurveWindow(_tracker, _settings, () =>
        {
            CaptureToProfile();
            UpdateCurveState();
            _saveTimer.Stop();
            _saveTimer.Start();
        }) { Owner = this };
        _curveWindow.Closed += (_, _) => _curveWindow = null;
        _curveWindow.Show();
    }

    private void UpdateCurveState()
    {
        // An axis counts as custom when it has at least two points and any point lies 0.5 or more
        // off the diagonal. For example, a point at (10, 12) makes the axis custom.
        var custom = new[] { _settings.YawCurve, _settings.PitchCurve, _settings.RollCurve }
            .Count(c => c != null && c.Length >= 2 && !IsLinear(c));
        CurveStateRun.Text = custom > 0 ? Localizer.L(L.CurvesCustomFmt, custom) : Localizer.L(L.CurvesLinear);
    }

    private static bool IsLinear(CurvePoint[] c) => c.All(p => Math.Abs(p.X - p.Y) < 0.5);

    // --- Support, calibration, wizard ----------------------------------------------

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // RunSupportAction is passed in, so the support dialog's actions run here while it stays
        // open modally.
        new SupportWindow(_tracker, _settings, _output, RunSupportAction) { Owner = this }.ShowDialog();
    }

    private void RunSupportAction(StatusCode action)
    {
        switch (action)
        {
            case StatusCode.OneAlt:
                _tracker.RequestRecenter();
                break;
            case StatusCode.Two:
                _tracker.CurveMapper();
                break;
            case StatusCode.ThreeAlt:
                OpenWizard();
                break;
            case StatusCode.Four:
                _tracker.SetPaused(false);
                UpdatePauseUi();
                break;
            case StatusCode.FiveAlt:
                // Setting slider values fires Slider_Changed, which saves through the normal path.
                // Smoothing rises by 0.15, capped at 1, so 0.9 becomes 1.
                SmoothSlider.Value = Math.Min(1, SmoothSlider.Value + 0.15);
                break;
            case StatusCode.Six:
                GainYaw.Value = GainPitch.Value = GainRoll.Value = 1;
                break;
            case StatusCode.SevenAlt:
                StartFirmwareUpdate();
                break;
            case StatusCode.Eight:
                // Raises auto-center to at least 2, keeping any higher mode such as 3. The pickers
                // are refreshed under _loading so their Checked handlers do not run.
                _settings.AutoCenter = Math.Max(_settings.AutoCenter, 2);
                _settings.Save();
                _loading = true;
                UpdatePickers();
                _loading = false;
                break;
        }
    }

    private void Center_Click(object sender, RoutedEventArgs e) => _tracker.RequestRecenter();

    private void Recal_Click(object sender, RoutedEventArgs e) => _tracker.CurveMapper();

    private void Wizard_Click(object sender, RoutedEventArgs e) => OpenWizard();

    private void OpenWizard()
    {
        if (_wizardOpen) return;
        _wizardOpen = true;
        // Opened from the support window: stack the wizard on top of it.
        Window owner = OwnedWindows.OfType<SupportWindow>().FirstOrDefault() ?? (Window)this;
        // ShowDialog blocks until the wizard closes. The controls are then reloaded because the
        // wizard was given the same settings object.
        new WizardWindow(_tracker, _settings) { Owner = owner }.ShowDialog();
        _wizardOpen = false;
        _loading = true;
        LoadSettingsIntoUi();
    }

    // --- Live view -------------------------------------------------------------------

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = View.ActualWidth;
        var h = View.ActualHeight;
        // The frame matches the view, and the crosshair lines cross at its center.
        ViewFrame.Width = w;
        ViewFrame.Height = h;
        CrossH.X1 = 0;
        CrossH.X2 = w;
        CrossH.Y1 = CrossH.Y2 = h / 2;
        CrossV.Y1 = 0;
        CrossV.Y2 = h;
        CrossV.X1 = CrossV.X2 = w / 2;
    }

    private void OnRender(object? sender, EventArgs e)
    {
        // Skipped while hidden, so a window hidden in the tray costs no per-frame work.
        if (!IsVisible) return;

        var connected = _tracker.CurrentConnectionState() == ConnectionState.Connected;
        var live = connected && _tracker.CanUpdateFirmware();
        StatusText.Text = _tracker.StatusText();
        // Green when connected and CanUpdateFirmware is true, Accent when only connected, and
        // Amber otherwise.
        StatusDot.Fill = (Brush)FindResource(live ? "Green" : connected ? "Accent" : "Amber");
        RateText.Text = connected ? Localizer.L(L.RateFmt, _tracker.SampleRate()) : L.KeyNone;
        DeviceText.Text = _tracker.DeviceDescription ?? L.KeyNone;
        UpdateGameStatus();

        ViewHint.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        Dot.Visibility = Horizon.Visibility = connected ? Visibility.Visible : Visibility.Hidden;
        if (!connected)
        {
            // While disconnected the 3D head is reset to a neutral pose and dimmed, and the pose
            // readouts below are not updated.
            Head3D.SetPose(0, 0, 0);
            Head3D.Opacity = 0.35;
            return;
        }
        Head3D.Opacity = 1;

        // First connection on a fresh install: offer the setup wizard once.
        if (!_settings.SetupCompleted && !_settings.WizardPrompted && !_wizardOffered && IsActive)
        {
            _wizardOffered = true;
            _settings.WizardPrompted = true;
            _settings.Save();
            Dispatcher.BeginInvoke(new Action(OpenWizard));
        }

        var pose = _tracker.FinalPose();
        if (Head3D.Visibility == Visibility.Visible) Head3D.SetPose(pose.Yaw(), pose.Pitch(), pose.Roll());

        YawValue.Text = FormatAngle(pose.Yaw());
        PitchValue.Text = FormatAngle(pose.Pitch());
        RollValue.Text = FormatAngle(pose.Roll());
        // Bars are scaled so yaw fills at ±180° and pitch and roll fill at ±90°.
        SetBar(YawBar, YawFill, pose.Yaw() / 180);
        SetBar(PitchBar, PitchFill, pose.Pitch() / 90);
        SetBar(RollBar, RollFill, pose.Roll() / 90);

        var w = View.ActualWidth;
        var h = View.ActualHeight;
        // The dot reaches the edge at ±90° yaw and ±60° pitch, with pitch inverted on screen. With
        // w = 400 and yaw 45°, x = 200 + 0.5 × 200 = 300. With h = 300 and pitch 30°, y = 150 −
        // 0.5 × 150 = 75.
        var x = w / 2 + Math.Clamp(pose.Yaw() / 90, -1, 1) * w / 2;
        var y = h / 2 - Math.Clamp(pose.Pitch() / 60, -1, 1) * h / 2;
        System.Windows.Controls.Canvas.SetLeft(Dot, x - Dot.Width / 2);
        System.Windows.Controls.Canvas.SetTop(Dot, y - Dot.Height / 2);

        var roll = pose.Roll() * Math.PI / 180;
        // The horizon line spans 0.35 of the smaller side on each side of the dot and is rotated
        // by the roll angle.
        var len = Math.Min(w, h) * 0.35;
        Horizon.X1 = x - Math.Cos(roll) * len;
        Horizon.Y1 = y - Math.Sin(roll) * len;
        Horizon.X2 = x + Math.Cos(roll) * len;
        Horizon.Y2 = y + Math.Sin(roll) * len;
    }

    private void UpdateGameStatus()
    {
        // Shows no game when there is no detector, the detector isn't running, or the tracker is
        // connected while CanUpdateFirmware is false.
        if (_output == null || !_output.IsRunning()
            || _tracker.CurrentConnectionState() == ConnectionState.Connected && !_tracker.CanUpdateFirmware())
        {
            GameText.Text = Localizer.L(L.GameStatusNone);
            GameDot.Fill = (Brush)FindResource("Amber");
            return;
        }
        var name = _output.GameName;
        // Otherwise a detected name shows in green, and the waiting text in dim.
        GameText.Text = name ?? Localizer.L(L.GameStatusWaiting);
        GameDot.Fill = (Brush)FindResource(name != null ? "Green" : "TextDim");
    }

    private static string FormatAngle(double deg)
    {
        // For example, −0.04 rounds to negative zero. It compares equal to 0 and is replaced by a
        // plain 0.
        var rounded = Math.Round(deg, 1);
        // No "-0.0" flicker around the center.
        return (rounded == 0 ? 0 : rounded).ToString(L.NumberFormat) + L.DegreeSign;
    }

    private static void SetBar(System.Windows.Controls.Canvas bar, System.Windows.Shapes.Rectangle fill, double value)
    {
        // Values are clamped to ±1 of the half width. Positive values grow right from the center
        // and negative values grow left. With ActualWidth 200 and value −0.5, the fill is 50 wide
        // starting at 50. A 2-pixel minimum keeps a sliver visible at zero.
        value = Math.Clamp(value, -1, 1);
        var half = bar.ActualWidth / 2;
        var width = Math.Abs(value) * half;
        fill.Width = Math.Max(width, 2);
        System.Windows.Controls.Canvas.SetLeft(fill, value >= 0 ? half : half - width);
    }
}
