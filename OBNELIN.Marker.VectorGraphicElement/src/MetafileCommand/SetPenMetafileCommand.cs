/*
 * Selects a pen number as a command marked non-geometric, with no points reachable through the
 * indexer. The end it derives equals the given start, so its segment has no extent. A settings
 * view carries the pen number out through ShowUI and back through ShowUICallback.
 */
using System;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Shared;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

public class SetPenMetafileCommand : BaseMetafileCommand
{
    #region Private Variables

    private int _penNumber;

    #endregion

    #region Public Properties

    public int PenNumber
    {
        get => _penNumber;
        set
        {
            _penNumber = value;
            InvokeCommandChanged();
        }
    }

    public override dvec3 this[int index]
    {
        get => throw new IndexOutOfRangeException("SetPen has no points to return.");
        set => throw new IndexOutOfRangeException("SetPen has no points to set.");
    }

    #endregion

    public SetPenMetafileCommand() => IsGeometric = false;

    protected override void DoCopyFrom(BaseMetafileCommand source)
    {
        var s = (SetPenMetafileCommand)source;
        // Written to the field directly, so no change notification is raised.
        _penNumber = s.PenNumber;
    }

    protected override void DoTransform(dmat4 transformation)
    {

        // No point in transforming.
    }

    protected override void DoInvert()
    {
        // This command has no orientation, nothing to invert.
    }

    protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
    {
        // No change in end point, since there is no geometric representation.
        return startingPoint;
    }

    /// <summary>
    /// id and dirtyStatusMask are not read. The view only receives the current pen number.
    /// </summary>
    public override BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
    {
        var view = new SetPenView
        {
            PenNumber = PenNumber
        };
        return view;
    }

    public override void ShowUICallback(BaseMetafileCommandView settingsView)
    {
        // A null view or one of another type leaves the pen number unchanged.
        var view = settingsView as SetPenView;
        if (view == null) return;

        PenNumber = view.PenNumber;
    }

    public override string Label => GUIResources.SetPen;

    public override string ToString() => $"SetPen[ {PenNumber} ]";

    /// <summary>
    /// Equal only when the start points match within tolerance d and the pen numbers are identical.
    /// </summary>
    public override bool IsEqual(object obj, double d = 500)
    {
        if (obj is not SetPenMetafileCommand spm) return false;

        var isEqual = true;
        isEqual = isEqual && AreVecsEqual(SegmentEndPointPair.Item1, spm.SegmentEndPointPair.Item1, d);
        isEqual = isEqual && _penNumber == spm.PenNumber;
        return isEqual;
    }
}
