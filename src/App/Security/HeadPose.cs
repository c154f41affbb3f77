namespace App.Security;

/// <summary>
/// Head angles in degrees.
/// </summary>
public readonly struct HeadPose(double yaw, double pitch, double roll)
{
    public double Yaw() => yaw;

    public double Pitch() => pitch;

    public double Roll() => roll;
}
