using System.Collections.Generic;

using OBNELIN.Shared;

namespace OBNELIN.Marker.Configuration
{
  public class SharedConfiguration
  {
    // should be marked as 'do not edit' but is required for JSON serialization
    public Tolerances Tolerances { get; set; } = new Tolerances();

    public IList<string> LastUsedTrueTypeFonts { get; set; } = new List<string>();

    public IList<string> LastUsedStrokeFonts { get; set; } = new List<string>();

    public string LastUsedBitmapPath { get; set; }

    public IDictionary<string, StandAloneCardSettings> StandAloneConfigurations { get; } =
      new Dictionary<string, StandAloneCardSettings>();

    public bool EnableStandAloneLogging { get; set; }

    public SharedConfiguration CopyFrom(SharedConfiguration source)
    {
      Tolerances.CopyFrom(source.Tolerances);
      LastUsedBitmapPath = source.LastUsedBitmapPath;

      LastUsedTrueTypeFonts.Clear();
      LastUsedTrueTypeFonts.AddRange(source.LastUsedTrueTypeFonts);

      LastUsedStrokeFonts.Clear();
      LastUsedStrokeFonts.AddRange(source.LastUsedStrokeFonts);

      StandAloneConfigurations.Clear();
      foreach (var pair in source.StandAloneConfigurations)
        StandAloneConfigurations[pair.Key] = new StandAloneCardSettings().CopyFrom(pair.Value);

      EnableStandAloneLogging = source.EnableStandAloneLogging;
      return this;
    }
  }

  public class StandAloneCardSettings
  {
    public bool IsDirty { get; set; } = true;

    public bool IsEnabled { get; set; }

    public string LastUsedConfigName { get; set; }

    // if a laser is offline and goes online again, or a stand alone card which is not yet configured
    // should be configured, we store a time stamp for the timestamp file.
    public IDictionary<string, System.DateTime> TimeStamps { get; } = 
      new Dictionary<string, System.DateTime>();

    public StandAloneCardSettings CopyFrom(StandAloneCardSettings source)
    {
      IsEnabled = source.IsEnabled;
      IsDirty = source.IsDirty;
      LastUsedConfigName = source.LastUsedConfigName;
      TimeStamps.AddRange(source.TimeStamps);

      return this;
    }
  }

  public class Tolerances
  {
    public double Location { get; set; } = 500;

    public double Sort { get; set; } = 1;

    public double CircleToDrillRadius { get; set; } = 500;

    public double CollinearityDistance { get; set; } = 100;

    public int NumOfPoints { get; set; } = 500;

    public ReplaceByDrillSettings ReplaceByDrill { get; set; } = new ReplaceByDrillSettings();

    public Tolerances CopyFrom(Tolerances source)
    {
      Location = source.Location;
      Sort = source.Sort;
      CircleToDrillRadius = source.CircleToDrillRadius;
      CollinearityDistance = source.CollinearityDistance;
      NumOfPoints = source.NumOfPoints;

      ReplaceByDrill.Spacing = source.ReplaceByDrill.Spacing;
      ReplaceByDrill.ForceCorners = source.ReplaceByDrill.ForceCorners;
      ReplaceByDrill.UsePulses = source.ReplaceByDrill.UsePulses;
      ReplaceByDrill.Time = source.ReplaceByDrill.Time;
      ReplaceByDrill.Pulses = source.ReplaceByDrill.Pulses;

      return this;
    }
  }

  public class ReplaceByDrillSettings
  {
    public double Spacing { get; set; } = 1000;

    public bool ForceCorners { get; set; } = true;
    public bool UsePulses { get; set; } = true;

    public double Time { get; set; } = 100;
    public int Pulses { get; set; } = 1;
  }
}
