/*
 * Holds the text formatting options for a text element, with a default set on each property. It
 * offers two ways to duplicate them: DeepCopy returns a separate object, while CopyFrom overwrites
 * an existing object in place.
 */
using System;

namespace OBNELIN.Marker.VectorGraphicElement
{
  public class FontInformation
  {
    public string FamilyName { get; set; } = "Arial";
    public FontType Type { get; set; } = FontType.TrueType;
    public FontStyle Style { get; set; } = FontStyle.Normal;
    public FontWeight Weight { get; set; } = FontWeight.Normal;
    public double FontHeight { get; set; } = 10000;
    public TextAlignment Alignment { get; set; } = TextAlignment.Center;
    public AttachmentPoint AttachmentPoint { get; set; } = AttachmentPoint.MiddleCenter;
    public TextDecoration Decorations { get; set; } = new TextDecoration();
    public double XScale { get; set; } = 1d;
    public Direction ProcessingDirection { get; set; } = Direction.LeftToRight;
    public Orientation Orientation { get; set; } = Orientation.Horizontal;
    /// <summary>
    /// Radius of a circle on which the text is attached (only for circular text)
    /// </summary>
    public double Radius { get; set; } = 25000;
    /// <summary>
    /// Angle by which the text is turned (only for circular text)
    /// </summary>
    public double? FixedAngle { get; set; }
    public bool SeparateCharacters { get; set; }
    public double CharacterSpacing { get; set; } = 1;

    public FontInformation DeepCopy()
    {
      // After the memberwise copy, Decorations is replaced below, so the clone does not share the
      // source's TextDecoration instance and changing a flag on one leaves the other unchanged.
      var clone = (FontInformation)this.MemberwiseClone();
      clone.FamilyName = FamilyName;
      clone.Decorations = new TextDecoration()
      {
        Underline = this.Decorations.Underline,
        Strikethrough = this.Decorations.Strikethrough,
        Overline = this.Decorations.Overline,
        Baseline = this.Decorations.Baseline,
      };
      return clone;
    }

    /// <summary>
    /// Writes every property of source into this object and returns this object for chaining. The
    /// existing Decorations instance is kept and only its four flags are overwritten, so any code
    /// holding that instance sees the change. Both objects need a non-null Decorations.
    /// </summary>
    public FontInformation CopyFrom(FontInformation source)
    {
      FamilyName = source.FamilyName;
      Type = source.Type;
      Style = source.Style;
      Weight = source.Weight;
      FontHeight = source.FontHeight;
      Alignment = source.Alignment;
      AttachmentPoint = source.AttachmentPoint;
      Decorations.Overline = source.Decorations.Overline;
      Decorations.Baseline = source.Decorations.Baseline;
      Decorations.Underline = source.Decorations.Underline;
      Decorations.Strikethrough = source.Decorations.Strikethrough;
      XScale = source.XScale;
      ProcessingDirection = source.ProcessingDirection;
      Orientation = source.Orientation;
      Radius = source.Radius;
      FixedAngle = source.FixedAngle;
      SeparateCharacters = source.SeparateCharacters;
      CharacterSpacing = source.CharacterSpacing;
      return this;
    }
  }

  /// <summary>
  /// The four flags are independent, and any combination of them may be set.
  /// </summary>
  public class TextDecoration
  {
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public bool Overline { get; set; }
    public bool Baseline { get; set; }
  }
}
