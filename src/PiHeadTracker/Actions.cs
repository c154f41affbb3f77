namespace PiHeadTracker;

/// <summary>
/// The actions a hotkey or controller button can be bound to; the binding buttons carry them as
/// their Tag.
/// </summary>
public static class Actions
{
    public const string Recenter = "recenter";
    public const string Pause = "pause";
}

public static class Args
{
    /// <summary>
    /// A relaunched copy waits for this one to exit and starts in the tray.
    /// </summary>
    public const string Minimized = App.RestartArgument + " --hidden";
}
