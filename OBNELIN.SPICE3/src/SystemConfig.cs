namespace OBNELIN.SPICE3;

using System;
using System.Globalization;
using System.Runtime.Serialization;

[DataContract]
public class ScannerMonitoringConfig : ConfigBase
{
    private const uint _defaultStatusCommand = 21120u;
    private const int CurrentConfigVersion = 2;

    [DataMember]
    public bool Enabled { get; set; }

    [DataMember]
    public bool UsePingPong { get; set; }

    [DataMember]
    public uint Command { get; set; }

    [DataMember]
    public uint Mask { get; set; }

    [DataMember]
    public uint GoodValue { get; set; }

    [DataMember]
    public uint Command1 { get; set; }

    [DataMember]
    public uint Mask1 { get; set; }

    [DataMember]
    public uint GoodValue1 { get; set; }

    [DataMember]
    public int Period { get; set; }

    [DataMember]
    public int MinConsecutiveErrors { get; set; }

    /// <summary>
    /// The private setter is still filled by DataContractSerializer when loading.
    /// </summary>
    [DataMember]
    public Axes[] ScanHeadAxes { get; private set; }

    [DataMember]
    public bool ContinueOnError { get; set; }

    public ScannerMonitoringConfig()
        : base(CurrentConfigVersion)
    {
        // DataContractSerializer skips constructors, so a loaded instance gets these defaults only
        // from the OnDeserializing hook, which must keep calling init.
        this.init();
    }

    /// <summary>
    /// Executed before serializing/deserializing (e.g. when using the DataContracter).
    /// </summary>
    [OnDeserializing]
    private void SetValuesOnDeserializing(StreamingContext context)
    {
        //Try-Error-Config: must set initial values before deserializing,
        //in case of an error.
        this.init();
    }

    /// <summary>
    /// Executed after serializing/deserializing (e.g. when using the DataContracter).
    /// </summary>
    [OnDeserialized]
    private void SetValuesOnDeserialized(StreamingContext context)
    {
        //Fix for local config migration which don't migrate all fields
        if (this.ScanHeadAxes == null)
        {
            // Fix for version 0 (very old version before version field was introduced)
            // => back then, there was only one scan head (with two dimensions)
            // => so we can assume that we need 2 scan heads with 2 and 0 dimensions

            this.ScanHeadAxes = new[]
            {
                Axes.XY,
                Axes.None,
            };
        }
    }

    protected override void init()
    {
        // Disable per default, because standard scancontroller does not support this (yet)
        this.Enabled = false;

        this.UsePingPong = false;
        this.Command = _defaultStatusCommand;
        this.Mask = 11136u;
        this.GoodValue = 11136u;

        this.Period = 1000; //1s
        // The second command, mask and expected value are all zero by default.
        this.Command1 = 0;
        this.Mask1 = 0;
        this.GoodValue1 = 0;
        // With the default period this means a fault must last about 3 × 1000 ms = 3 s before it
        // counts.
        this.MinConsecutiveErrors = 3;

        // Keep these two entries the same as the fallback in SetValuesOnDeserialized, so new and
        // migrated configs describe the same heads.
        this.ScanHeadAxes = new[]
        {
            Axes.XY,
            Axes.None,
        };

        this.ContinueOnError = false;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        // Invariant culture keeps the output the same on every system locale.
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "Enabled={0}, UsePingPong={1}, Command={2}, Mask={3}, GoodValue={4}, Command1={5}, Mask1={6}, GoodValue1={7}, " +
                "Period={8}, MinConsecutiveErrors={9}, ContinueOnError={10}, ",
            this.Enabled, this.UsePingPong, this.Command, this.Mask, this.GoodValue, this.Command1, this.Mask1, this.GoodValue1,
            this.Period, this.MinConsecutiveErrors, this.ContinueOnError);
        // A partly migrated instance may have no axes, and ToString must not throw while it is
        // being logged.
        if (this.ScanHeadAxes == null)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "ScanHeadAxes=[ null ]");
        }
        else
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "ScanHeadAxes=[ ");
            for (int i = 0; i < this.ScanHeadAxes.Length; i++)
            {
                // Gives, for two heads, "ScanHeadAxes=[ [0][ a ], [1][ b ] ]".
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}[{1}][ {2} ]",
                    i > 0 ? ", " : "", i, this.ScanHeadAxes[i]);
            }
            sb.AppendFormat(CultureInfo.InvariantCulture, " ]");
        }

        return sb.ToString();
    }
}
/// <summary>
/// SYSTEM_CONFIG - Contains various configuration settings that are not part of any user dialog
/// </summary>
[DataContract]
public class SystemConfig : ConfigBase
{
    // Don't change the version (except you need a new config version field...)
    private const int CurrentConfigVersion = 5;

    [DataMember]
    public TimeZone TimeZone { get; set; }

    [DataMember]
    public bool EnableStandAloneMode { get; set; }

    [DataMember]
    public int StandAloneListID { get; set; }

    [DataMember]
    public int StandAloneExecuteOnErrorListID { get; set; }

    [DataMember]
    public ScannerMonitoringConfig ScannerMonitoring { get; set; }

    public SystemConfig()
        : base(CurrentConfigVersion)
    {
        this.init();
    }

    /// <summary>
    /// Executed before serializing/deserializing (e.g. when using the DataContracter).
    /// </summary>
    [OnDeserializing]
    private void SetValuesOnDeserializing(StreamingContext context)
    {
        //Try-Error-Config: must set initial values before deserializing,
        //in case of an error.
        this.init();
    }

    /// <summary>
    /// Executed after serializing/deserializing (e.g. when using the DataContracter).
    /// </summary>
    [OnDeserialized]
    private void SetValuesOnDeserialized(StreamingContext context)
    {
        //Fix for local config migration which don't migrate all fields
        if (this.ScannerMonitoring == null)
        {
            // A file that lists the field as empty loads it as null after init has run, so the
            // default is set again here.
            this.ScannerMonitoring = new ScannerMonitoringConfig();
        }
    }

    protected override void init()
    {
        // UTC is the default until a time zone is loaded.
        this.TimeZone = new TimeZone(TimeZoneInfo.Utc);
        this.EnableStandAloneMode = false;
        this.StandAloneListID = 0;
        this.StandAloneExecuteOnErrorListID = 0;
        this.ScannerMonitoring = new ScannerMonitoringConfig();
    }

    public static SystemConfig Load(string filename)
    {
        // The concrete type is passed so the base loader creates a SystemConfig.
        return Load<SystemConfig>(filename);
    }

    public void Save(string filename)
    {
        this.Save<SystemConfig>(filename);
    }
}
