namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The card's file folders; the server makes one folder per name (its name in lower case).
    /// CoreCD is the client's name for the Correction folder.
    /// </summary>
    public enum DirectorySelector
    {
        Config,
        Correction,
        CoreCD = Correction,
        Deploy,
        Font,
        GeneralPurpose,
        List,
        VariableDir,
        command,
        spice3APP,
    }
}
