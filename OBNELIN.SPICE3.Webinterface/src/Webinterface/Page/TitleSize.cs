namespace OBNELIN.SPICE3.Webinterface.Page
{
    /// <summary>
    /// Heading sizes; the value is the HTML heading level.
    /// </summary>
    public enum TitleSize
    {
        H1 = 1,
        H2 = 2,
        H3 = 3,
    }
}
