/*
 * Unit choices for displayed values: Bit16, Bit20 or Percent.
 */
namespace MultiPointEditor.Common
{
    public enum DisplayUnits
    {
        Bit16,
        Bit20,
        Percent
    };
}
