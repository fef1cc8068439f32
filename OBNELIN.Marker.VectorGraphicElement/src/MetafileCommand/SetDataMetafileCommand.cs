/*
 * Carries a code, a message and a list of numbers as a command marked non-geometric, with no
 * points reachable through the indexer. Its segment moves rigidly with its start: UpdateEndPoint
 * shifts the stored end by the same offset as the start. Equality compares the start point, code,
 * message and the numbers in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Shared;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

public class SetDataMetafileCommand : BaseMetafileCommand
{
    #region Private Variables

    private SetDataMetafileCommandCode _code;

    private string _message;

    #endregion

    #region Public Properties

    public SetDataMetafileCommandCode Code
    {
        get => _code;
        set
        {
            _code = value;
            InvokeCommandChanged();
        }
    }

    /// <summary>
    /// Get-only, so the same list instance lasts for the command's life. Edits to the list raise no
    /// change notification, and DoCopyFrom refills it rather than replacing it.
    /// </summary>
    public IList<double> Data { get; } = new List<double>();

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            InvokeCommandChanged();
        }
    }

    /// <summary>
    /// Every index throws, since the command has no points.
    /// </summary>
    public override dvec3 this[int index]
    {
        get => throw new IndexOutOfRangeException("SetData has no points to return.");
        set => throw new IndexOutOfRangeException("SetData has no points to set.");
    }

    #endregion

    public SetDataMetafileCommand() => IsGeometric = false;

    protected override void DoCopyFrom(BaseMetafileCommand source)
    {
        var s = (SetDataMetafileCommand)source;
        _code = s.Code;
        _message = s.Message;
        // Clearing first keeps old values out when copying into a command that already holds data.
        Data.Clear();
        Data.AddRange(s.Data);
    }

    protected override void DoTransform(dmat4 transformation)
    {

        // No point in transforming.
    }

    protected override void DoInvert()
    {
        // This command has no orientation, nothing to invert.
    }

    /// <summary>
    /// Stores the given start with the derived end, so the segment keeps its length and direction.
    /// </summary>
    public override dvec3 UpdateEndPoint(dvec3 startingPoint)
    {
        dvec3 endPoint = DoUpdateEndPoint(startingPoint);
        SegmentEndPointPair = (startingPoint, endPoint);
        return endPoint;
    }

    protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
    {
        // Adds the start's displacement to the old end. For example, an old segment (0,0)->(5,0)
        // with new start (2,1) gives end (7,1).
        dvec3 endPoint = SegmentEndPointPair.Item2 + (startingPoint - SegmentEndPointPair.Item1);
        return endPoint;
    }

    public override string Label => GUIResources.SetData;

    /// <summary>
    /// The numbers are formatted with the current culture.
    /// </summary>
    public override string ToString() => $"SetData[ {Code}, {Message}, {string.Join(",", Data)} ]";

    public override bool IsEqual(object obj, double d = 500)
    {
        if (obj is not SetDataMetafileCommand sdm) return false;

        var isEqual = true;
        isEqual = isEqual && AreVecsEqual(SegmentEndPointPair.Item1, sdm.SegmentEndPointPair.Item1, d);
        isEqual = isEqual && _code == sdm.Code;
        isEqual = isEqual && _message == sdm._message;
        // The data lists are compared element by element, so copied data lists are equal.
        isEqual = isEqual && Data.SequenceEqual(sdm.Data);
        return isEqual;
    }
}
