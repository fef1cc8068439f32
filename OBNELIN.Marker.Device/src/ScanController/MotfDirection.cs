using GlmSharp;
using System;

namespace OBNELIN.Marker.Device.ScanController;

public class MotfDirection
{
    private double _azimuth;
    public double Azimuth
    {
        get => _azimuth;
        set
        {
            //keep value between 0 and 2*PI for frontend
            _azimuth = value % (2 * Math.PI);
        }
    }

    private double _elevation;
    public double Elevation
    {
        get => _elevation;
        set
        {
            //keep value between 0 and 2*PI for frontend
            _elevation = value % (2 * Math.PI);
        }
    }

    public MotfDirection(dvec3 unitVector)
    {
        FromCartesian(unitVector);
    }
    public MotfDirection(double azimuth, double elevation)
    {
        Azimuth = azimuth;
        Elevation = elevation;
    }

    public dvec3 ToCartesian()
    {
        // Elevation is measured from the XY plane, and theta is the polar angle from +Z. With
        // elevation 0 and azimuth 0, the result is (1, 0, 0).
        double theta = Math.PI / 2 - _elevation;
        return new dvec3(Math.Sin(theta) * Math.Cos(_azimuth), Math.Sin(theta) * Math.Sin(_azimuth), Math.Cos(theta));
    }

    public void FromCartesian(dvec3 unitVector)
    {
        // The zero vector and pure ±Z vectors have no azimuth, so azimuth becomes 0. Elevation is
        // ±π/2 for pure ±Z vectors and 0 for the zero vector, which ToCartesian turns into +X.
        if (unitVector.y == 0 && unitVector.x == 0)
        {
            Azimuth = 0;
            Elevation = unitVector.z > 0 ? Math.PI / 2 : unitVector.z < 0 ? -Math.PI / 2 : 0;
        }
        else
        {
            // Atan2 returns a value in (-π, π], so the stored azimuth can be negative.
            Azimuth = Math.Atan2(unitVector.y, unitVector.x);
            // Both Atan2 calls ignore vector length, so the input need not be unit length. For
            // example, (1, 0, 1) gives elevation π/2 − π/4 = π/4.
            Elevation = Math.PI / 2 - Math.Atan2(
                Math.Sqrt(unitVector.x * unitVector.x + unitVector.y * unitVector.y), unitVector.z);
        }
    }
}
