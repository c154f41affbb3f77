/*
 * Fuses gyroscope and accelerometer samples, one Update per step, into an attitude quaternion held
 * in four double fields. The first usable accelerometer reading sets the starting attitude. Later
 * readings feed a gravity-error correction into the rates before they are integrated. Reset
 * returns to identity and clears the integral, so the next Update initializes from gravity again.
 */
using System;
using System.Numerics;

namespace App.Security;

/// <summary>
/// Fuses gyroscope rates with the accelerometer's gravity direction into an
/// orientation quaternion, correcting drift with proportional and integral
/// feedback.
/// </summary>
public sealed class OrientationTracker
{
    private double _w = 1d;
    private double _x;
    private double _y;
    private double _z;
    private double _integralX;
    private double _integralY;
    private double _integralZ;
    private bool _initialized;

    public double ProportionalGain { get; set; } = 1d;

    public double IntegralGain { get; set; } = 0.02;

    public Quaternion GetOrientation => new((float)_x, (float)_y, (float)_z, (float)_w);

    public void Reset()
    {
        _w = 1d;
        _x = _y = _z = 0d;
        _integralX = _integralY = _integralZ = 0d;
        _initialized = false;
    }

    public void Update(double gx, double gy, double gz, double ax, double ay, double az, double dt)
    {
        double norm = Math.Sqrt(ax * ax + ay * ay + az * az);
        // A near-zero accelerometer vector gives no direction. The step then integrates the gyro
        // alone, or does nothing until the tracker has been initialized.
        if (norm > 1e-06)
        {
            ax /= norm;
            ay /= norm;
            az /= norm;

            if (!_initialized)
            {
                InitializeFromGravity(ax, ay, az);
                return;
            }

            // This is the gravity direction predicted by the current quaternion; at identity it is
            // (0, 0, 1).
            double vx = 2d * (_x * _z - _w * _y);
            double vy = 2d * (_w * _x + _y * _z);
            double vz = _w * _w - _x * _x - _y * _y + _z * _z;

            // Cross product of measured and predicted gravity: its axis gives the correction
            // direction, and it is zero when the two agree.
            double ex = ay * vz - az * vy;
            double ey = az * vx - ax * vz;
            double ez = ax * vy - ay * vx;

            // The integral accumulates persistent error, offsetting steady gyro bias, and is added
            // to the rates on every step.
            if (IntegralGain > 0d)
            {
                _integralX += IntegralGain * ex * dt;
                _integralY += IntegralGain * ey * dt;
                _integralZ += IntegralGain * ez * dt;
                gx += _integralX;
                gy += _integralY;
                gz += _integralZ;
            }

            gx += ProportionalGain * ex;
            gy += ProportionalGain * ey;
            gz += ProportionalGain * ez;
        }
        else if (!_initialized)
        {
            return;
        }

        double halfDt = 0.5 * dt;
        double w = _w;
        double x = _x;
        double y = _y;
        double z = _z;

        // One Euler step of the quaternion derivative, half of q times the pure quaternion of the
        // corrected rates. Copies of the old components keep each line using pre-step values.
        _w += (-x * gx - y * gy - z * gz) * halfDt;
        _x += (w * gx + y * gz - z * gy) * halfDt;
        _y += (w * gy - x * gz + z * gx) * halfDt;
        _z += (w * gz + x * gy - y * gx) * halfDt;

        // Renormalizes because the Euler step lets the length drift away from 1.
        double length = Math.Sqrt(_w * _w + _x * _x + _y * _y + _z * _z);
        _w /= length;
        _x /= length;
        _y /= length;
        _z /= length;
    }

    private void InitializeFromGravity(double ax, double ay, double az)
    {
        Quaternion q = RotationBetween(new Vector3((float)ax, (float)ay, (float)az), Vector3.UnitZ);
        _w = q.W;
        _x = q.X;
        _y = q.Y;
        _z = q.Z;
        _initialized = true;
    }

    private static Quaternion RotationBetween(Vector3 from, Vector3 to)
    {
        float dot = Vector3.Dot(from, to);
        // Opposite vectors have no unique cross-product axis, so a half turn about X is used.
        // Otherwise the cross product with w = 1 + dot gives the shortest-arc rotation; equal
        // vectors give identity.
        if (dot < -0.9999f)
            return Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI);

        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1f + dot));
    }
}
