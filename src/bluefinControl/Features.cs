namespace bluefinControl
{
    /// <summary>
    /// Feature numbers as the device knows them, in the order of arrFeatureNames.
    /// </summary>
    public enum Features
    {
        Unknown = 0,
        Diagnostics = 1,
        Immobilise = 2,
    }
}
