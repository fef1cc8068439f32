namespace OBNELIN.SPICE3.Driver;

using OBNELIN.SPICE3.Utils;

public sealed partial class Controller
{
  /// <summary>
  /// Steps per unit of each motor axis M0..M3, the inverse of the configured units per step.
  /// </summary>
  public Point4D StepsPerUnit { get; private set; } = new Point4D(1, 1, 1, 1);

  public void SetUnitsPerStep(in Point4D unitsPerStep)
  {
    var stepsPerUnit = new Point4D();
    for (int i = 0; i < 4; ++i)
      stepsPerUnit[i] = 1.0 / unitsPerStep[i];
    StepsPerUnit = stepsPerUnit;
  }
}
