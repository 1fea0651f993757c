namespace bluefinControl
{
    /// <summary>
    /// The status byte that the device sends for a feature, and that SetFeature sends back.
    /// </summary>
    public enum FeatureState : byte
    {
        Disabled = 0,
        Enabled = 1,
        NotAvailable = 0xFF,
    }
}
