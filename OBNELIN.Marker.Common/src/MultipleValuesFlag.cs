using System;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// State of one property when several elements are edited together: the selected elements
    /// hold different values, and/or the user changed the field. The parts name the same states
    /// differently; those names are kept as aliases.
    /// </summary>
    [Flags]
    public enum MultipleValuesFlag
    {
        None = 0,
        NONE = None,
        NotDirty = None,
        Unchanged = None,

        /// <summary>The selected elements hold different values.</summary>
        MultipleValues = 1,
        Different = MultipleValues,
        MixedOrNotApplicable = MultipleValues,
        COLLISION = MultipleValues,
        INVALID = MultipleValues,
        DIRTY = MultipleValues,

        /// <summary>The user changed the field, so its value is written to every element.</summary>
        Dirty = 2,
        DirtyFlag = Dirty,
        Changed = Dirty,
        Modified = Dirty,
        EDITED = Dirty,
        IGNORE = Dirty,
        NOT_DIRTY = Dirty,
        Unset = Dirty,
        DefaultValueSet = Dirty,
    }
}
