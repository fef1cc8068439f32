/*
 * Legend kinds: FieldCorrection, PowerCorrection or ErrorCloud.
 */
namespace MultiPointEditor.Common
{
    public enum LegendType
    {
        FieldCorrection,
        PowerCorrection,
        ErrorCloud
    };
}
