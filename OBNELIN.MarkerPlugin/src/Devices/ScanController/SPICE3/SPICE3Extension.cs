/*
 * Extension helpers that adapt marker-side data to the SPICE3 client library. One method puts an
 * IO-port condition check in front of a command list. Others convert a 4x4 matrix to a
 * Transform3D, card info to DeviceInfo, and profile enums to their SPICE3 counterparts. The rest
 * format booleans, numbers and points as compact invariant-culture log text, and the point
 * formatters build on the double formatter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using OBNELIN.Marker.Device;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    static class SPICE3Extension
    {
        /// <summary>
        /// Mutates and returns the same list instance. It acts only in single-list mode, when the
        /// condition is in use, names this controller or no controller, and its port definition
        /// matches a port map; otherwise the list comes back unchanged. The condition value is
        /// masked to the logical port width and shifted to its bit offset. For example, DataSize 4,
        /// offset 8 and PortValue 0x1A give mask 0xF, compared value 0xA00 and port mask 0xF00.
        /// </summary>
        public static CommandList WrapContentWithCondition(this CommandList contentList, IOPortCondition condition, bool singleListMode, SPICE3IOController ioController, double evaluationLeadTime)
        {
            if (singleListMode && condition != null && condition.UseCondition)
            {
                if (condition.Controller == null || condition.Controller == ioController)
                {
                    var portMap = ioController.PortMaps.FirstOrDefault(x => x.LogicalPort.Equals(condition.PortDefinition));
                    if (portMap != null)
                    {
                        var mask = ((1 << portMap.LogicalPort.DataSize) - 1);
                        var maskedValue = (uint)((condition.PortValue & mask) << portMap.LogicalPort.StartingBitOffset);
                        var mask2 = (uint)(mask << portMap.LogicalPort.StartingBitOffset);
                        var conditionList = new CommandList();
                        // The lead time is used only when the condition asks for ahead-of-time
                        // evaluation; otherwise zero is appended.
                        conditionList.AppendEvaluationLeadTime(condition.AheadOfTimeEvaluation ? evaluationLeadTime : 0);
                        // The relative branch distance is the content count plus two, read before
                        // the insertion below grows the list, and the test runs on the mapped
                        // physical port with the shifted value and mask.
                        conditionList.AppendBranchRel(contentList.Count + 2, maskedValue, portMap.PhysicalPort, false, true, mask2);
                        // Inserting at index 0 puts the lead-time and branch entries ahead of the
                        // original content, in that order.
                        contentList.InsertRange(0, conditionList);
                    }
                }
            }
            return contentList;
        }

        /// <summary>
        /// Transform a GlmSharp.dmat4 matrix to Transform3D structure
        /// </summary>
        public static OBNELIN.SPICE3.Utils.Transform3D ToTransform3D(this GlmSharp.dmat4 value)
        {
            OBNELIN.SPICE3.Utils.Transform3D transform = new OBNELIN.SPICE3.Utils.Transform3D();

            // Only the upper-left 3x3 block is copied, row by row.
            transform[0, 0] = value.Row0[0];
            transform[0, 1] = value.Row0[1];
            transform[0, 2] = value.Row0[2];
            transform[1, 0] = value.Row1[0];
            transform[1, 1] = value.Row1[1];
            transform[1, 2] = value.Row1[2];
            transform[2, 0] = value.Row2[0];
            transform[2, 1] = value.Row2[1];
            transform[2, 2] = value.Row2[2];
            // The translation column is used only when its last element is exactly 1; otherwise
            // Offset keeps whatever a new Transform3D starts with.
            if (value.Column3[3] == 1) transform.Offset = new OBNELIN.SPICE3.Utils.Point3D(value.Column3[0], value.Column3[1], value.Column3[2]);
            return transform;
        }

        /// <summary>
        /// Converts element by element into a new array of the same length; an empty input gives an
        /// empty array.
        /// </summary>
        public static DeviceInfo[] ToDeviceInfo(this CardInfo[] cardInfo)
        {
            var deviceInfo = new DeviceInfo[cardInfo.Length];
            for (int i = 0; i < cardInfo.Length; i++)
                deviceInfo[i] = ToDeviceInfo(cardInfo[i]);
            return deviceInfo;
        }

        public static DeviceInfo ToDeviceInfo(this CardInfo cardInfo) => new DeviceInfo(cardInfo.IP, cardInfo.SerialNumber, cardInfo.Port);

        /// <summary>
        /// Returns the X, Y and Z coordinates separated by spaces
        /// </summary>
        /// <param name="digits">Maximum number of decimals to print</param>
        public static string ToLogString(this OBNELIN.SPICE3.Utils.Point3D point, int digits = 2) => point.X.ToLogString(digits) + " " + point.Y.ToLogString(digits) + " " + point.Z.ToLogString(digits);

        /// <summary>
        /// Returns the X and Y coordinates separated by a space
        /// </summary>
        /// <param name="digits">Maximum number of decimals to print</param>
        public static string ToLogString(this OBNELIN.SPICE3.Utils.Point2D point, int digits = 2) => point.X.ToLogString(digits) + " " + point.Y.ToLogString(digits);

        /// <summary>
        /// Booleans are logged as 1 or 0 rather than True or False.
        /// </summary>
        public static string ToLogString(this bool value) => value ? "1" : "0";

        /// <summary>
        /// Builds the custom format "0." followed by one '#' per digit. With digits 2, 3.14159
        /// prints as 3.14 and 2.0 prints as 2, because unused optional decimals are dropped. With
        /// zero or negative digits the value rounds to a whole number, and invariant culture keeps
        /// the point as the separator on any locale.
        /// </summary>
        public static string ToLogString(this double value, int digits = 2)
        {
            var format = new StringBuilder("0.");
            for (int i = 0; i < digits; i++)
                format.Append('#');
            return value.ToString(format.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps Polarity enum from Profile.Model to polarity enum in SPICE3
        /// </summary>
        public static OBNELIN.SPICE3.Polarity ToSpice3(this Polarity polarity)
        {
            // Any value other than the two handled ones throws ArgumentException.
            switch (polarity)
            {
                case Polarity.ActiveHigh:
                    return OBNELIN.SPICE3.Polarity.ActiveHigh;
                case Polarity.ActiveLow:
                    return OBNELIN.SPICE3.Polarity.ActiveLow;
                default:
                    throw new ArgumentException($"Unknown Polarity {polarity}");
            }
        }

        /// <summary>
        /// Maps PowerTarget enum from Profile.Model to powerTarget enum in SPICE3
        /// </summary>
        public static OBNELIN.SPICE3.PowerTarget ToSpice3(this PowerTarget powerTarget)
        {
            switch (powerTarget)
            {
                // Default has no same-named counterpart and is mapped to WaitForData; the other
                // members map by name.
                case PowerTarget.Default:
                    return OBNELIN.SPICE3.PowerTarget.WaitForData;
                case PowerTarget.Dot:
                    return OBNELIN.SPICE3.PowerTarget.Dot;
                case PowerTarget.Line:
                    return OBNELIN.SPICE3.PowerTarget.Line;
                case PowerTarget.Spiral:
                    return OBNELIN.SPICE3.PowerTarget.Spiral;
                case PowerTarget.Jump:
                    return OBNELIN.SPICE3.PowerTarget.Jump;
                case PowerTarget.Polyline:
                    return OBNELIN.SPICE3.PowerTarget.Polyline;
                case PowerTarget.StreamOut:
                    return OBNELIN.SPICE3.PowerTarget.StreamOut;
                case PowerTarget.Off_Prepotting:
                    return OBNELIN.SPICE3.PowerTarget.Off_Prepotting;
                case PowerTarget.On_Prepotting:
                    return OBNELIN.SPICE3.PowerTarget.On_Prepotting;
                // Unlisted values throw rather than being passed through.
                default:
                    throw new ArgumentException($"Unknown PowerTarget {powerTarget}");
            }
        }
    }
}
