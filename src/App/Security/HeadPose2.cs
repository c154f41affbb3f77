/*
 * Immutable value of three angles, a limit for each, and a gain.
 */
namespace App.Security
{
    public readonly record struct HeadPose2(int Yaw, int Pitch, int Roll, int YawLimit, int PitchLimit, int RollLimit, double Gain);
}
