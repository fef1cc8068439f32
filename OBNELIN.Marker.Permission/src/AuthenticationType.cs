namespace OBNELIN.Marker.Permission
{
    /// <summary>
    /// Who names the current user: Windows, or a log-in with the local users of the permission
    /// file (LocalHost is the same log-in under the name some callers use).
    /// </summary>
    public enum AuthenticationType
    {
        Windows = 0,
        Obrotor = 1,
        LocalHost = Obrotor,
    }
}
