using System.Diagnostics.CodeAnalysis;

namespace OBNELIN.Marker.GUI.Main.Events
{
  /// <summary>
  /// Defines the <see cref="SupportDataArguments" />.
  /// </summary>
  /// <param name="ErrorMesssageFilePath"> The error message file path.</param>
  /// <param name="CreateEmail"> The create email.</param>
  /// <remarks>
  /// Initializes a new instance of the <see cref="SupportDataArguments" /> class.
  /// </remarks>
  [SuppressMessage("ReSharper", "ConvertToPrimaryConstructor")]
  public record SupportDataArguments(string ErrorMesssageFilePath, bool CreateEmail);
}
