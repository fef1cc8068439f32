namespace OBNELIN.Marker.Assets
{
    /// <summary>
    /// Warnings shown after an import (no resource file holds them).
    /// </summary>
    public static class Notifications
    {
        /// <summary>{0}: the CAD entity type that was skipped.</summary>
        public static string CadImpObjectTypeNotSupported => "CAD objects of type {0} are not supported and were skipped.";

        /// <summary>{0}: the degree of the skipped spline.</summary>
        public static string CadImpWrongBezierDegree => "Splines of degree {0} are not supported and were skipped.";
    }
}
