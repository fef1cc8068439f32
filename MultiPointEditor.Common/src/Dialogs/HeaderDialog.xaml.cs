using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OBNELIN.SPICE3;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Shows the header of a correction: optical parameters (editable in internal mode only), extra
/// info and metadata. Modeless: OK raises <see cref="DialogSuccess"/>, and the sender's
/// <see cref="GetResult"/> gives the edited header.
/// </summary>
public partial class HeaderDialog
{
    public HeaderDialog(OpticalParameters opticalParameters, string extraInfo, Dictionary<string, string> metadata, bool isInternalMode)
    {
        OpticalParameters = opticalParameters.Clone();
        ExtraInfo = extraInfo;
        MetadataText = string.Join("\n", (metadata ?? new Dictionary<string, string>()).Select(x => $"{x.Key}={x.Value}"));
        IsInternalMode = isInternalMode;
        DataContext = this;
        InitializeComponent();
    }

    public event EventHandler DialogSuccess;

    public OpticalParameters OpticalParameters { get; }
    public string ExtraInfo { get; set; }
    public string MetadataText { get; set; }
    public bool IsInternalMode { get; }

    /// <summary>
    /// The edited optical parameters, extra info and metadata ("key=value" lines; a line without
    /// '=' is a key with an empty value).
    /// </summary>
    public Tuple<OpticalParameters, string, Dictionary<string, string>> GetResult()
    {
        var metadata = new Dictionary<string, string>();
        foreach (var line in (MetadataText ?? string.Empty).Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var split = line.IndexOf('=');
            metadata[split < 0 ? line : line.Substring(0, split).Trim()] = split < 0 ? string.Empty : line.Substring(split + 1).Trim();
        }
        return Tuple.Create(OpticalParameters, ExtraInfo, metadata);
    }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogSuccess?.Invoke(this, EventArgs.Empty);
        Close();
    }
}
