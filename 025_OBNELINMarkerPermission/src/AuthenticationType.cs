namespace OBNELIN.Marker.Permission
{
    /// <summary>
    /// Who names the current user: Windows, or a log-in with the permission file's local users.
    /// </summary>
    public enum AuthenticationType
    {
        Windows = 0,
        LocalHost = 1,
        Obrotor = 2,
    }
}
