namespace OBNELIN.MarkerPlugin.Devices.Laser.Lumentum
{
    /// <summary>
    /// What the Lumentum PicoBlade 3 laser asks of the scan controller it is connected to.
    /// </summary>
    public interface ILumentumPicoBlade3LaserConnector
    {
        void ClearError();
    }
}
