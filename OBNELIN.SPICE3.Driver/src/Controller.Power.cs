namespace OBNELIN.SPICE3.Driver;

using System;

public sealed partial class Controller
{
  /// <summary>
  /// Plays <paramref name="pulses"/> pulses of one power value between <paramref name="t0"/> and <paramref name="t1"/>.
  /// </summary>
  public void AddPower(double t0, double t1, int pulses, ushort power, Engine engine)
  {
    addPowerStream(pulses, _ => power, engine);
    AddRampPower(t0, t1 - t0, pulses, engine);
  }

  /// <summary>
  /// Plays the power values of a bitmap line, one value a pulse, between <paramref name="t0"/> and <paramref name="t1"/>.
  /// </summary>
  public void AddPower(double t0, double t1, ArrayValue powerValues, Engine engine)
  {
    addPowerStream(powerValues.Count, powerValues.AsUInt16, engine);
    AddRampPower(t0, t1 - t0, powerValues.Count, engine);
  }

  /// <summary>
  /// Writes the values to the engine's power stream packed as PowerRamp packs them: a frame holds
  /// getPowerPulsesPerFrame values, the first one in the low bits.
  /// </summary>
  private void addPowerStream(int count, Func<int, ushort> power, Engine engine)
  {
    int blockSize = PowerFormatSelector.getPowerPulsesPerFrame(engine);
    int bitsPerSample = PowerFormatSelector.getBitsPerPowerValue(engine);
    ushort mask = PowerFormatSelector.getPowerMask(engine);
    uint blockValue = 0;
    int blockLevel = 0;
    for (int i = 0; i < count; ++i)
    {
      blockValue >>= bitsPerSample;
      blockValue |= ((uint)power(i) & mask) << 16;
      if (++blockLevel >= blockSize)
      {
        WritePowerStream(blockValue, engine);
        blockValue = 0;
        blockLevel = 0;
      }
    }

    if (blockLevel > 0)
      WritePowerStream(blockValue >> (32 - blockLevel * bitsPerSample), engine);
  }
}
