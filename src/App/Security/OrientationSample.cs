namespace App.Security;

/// <summary>
/// One frame from the tracker: gyro and accelerometer readings in raw counts, and the seconds
/// since the previous frame.
/// </summary>
public readonly struct OrientationSample(double gyroX, double gyroY, double gyroZ, double accelX, double accelY, double accelZ, double dt)
{
    public double GyroX() => gyroX;

    public double GyroY() => gyroY;

    public double GyroZ() => gyroZ;

    public double AccelX() => accelX;

    public double AccelY() => accelY;

    public double AccelZ() => accelZ;

    public double Dt() => dt;
}
