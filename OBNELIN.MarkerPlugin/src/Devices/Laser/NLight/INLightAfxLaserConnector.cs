namespace OBNELIN.MarkerPlugin.Devices.Laser.NLight
{
    /// <summary>
    /// What the nLIGHT AFX laser asks of the scan controller it is connected to.
    /// </summary>
    public interface INLightAfxLaserConnector
    {
        uint ReadInputs();
        void EnableExternalControl(bool isEnabled);
        void EnableSystem(bool isEnabled);
        void ClearError();
        T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff);
    }
}
