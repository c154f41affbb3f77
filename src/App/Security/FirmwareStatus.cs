namespace App.Security;

/// <summary>
/// Progress of a firmware update; LastResult is null until an update has finished.
/// </summary>
public readonly struct FirmwareStatus(bool inProgress, double progress, string message, bool? lastResult)
{
    public bool IsInProgress() => inProgress;

    public double Progress() => progress;

    public string Message() => message;

    public bool? LastResult() => lastResult;
}
