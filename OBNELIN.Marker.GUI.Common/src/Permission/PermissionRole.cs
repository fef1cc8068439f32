namespace OBNELIN.Marker.GUI.Common.Permission
{
    /// <summary>
    /// A role as the permission views edit it. Name is the id the permission file keeps (a
    /// resource key for the built-in roles), Label the text shown.
    /// </summary>
    public class PermissionRole
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }

        public PermissionRole CopyFrom(PermissionRole source)
        {
            Name = source.Name;
            Label = source.Label;
            Description = source.Description;
            return this;
        }

        public override bool Equals(object obj) => obj is PermissionRole role && role.Name == Name;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Label ?? Name;
    }

    /// <summary>
    /// An operation a role may be allowed. Name is the id the code checks (for example
    /// "pmEditPens"), Label the text shown.
    /// </summary>
    public class PermissionOperation
    {
        public string Name { get; set; }
        public string Label { get; set; }

        public PermissionOperation CopyFrom(PermissionOperation source)
        {
            Name = source.Name;
            Label = source.Label;
            return this;
        }

        public override bool Equals(object obj) => obj is PermissionOperation operation && operation.Name == Name;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Label ?? Name;
    }
}
