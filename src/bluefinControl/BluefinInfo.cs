namespace bluefinControl
{
    /// <summary>
    /// What bluefinController learns from the device: DoSecurity fills the status and hardware
    /// version, GetDetails the serial number and version, GetExtendedDetails the PCM type and VIN.
    /// </summary>
    class BluefinInfo
    {
        public byte nStatus;
        public byte nHardwareVersion;
        public string strSerialNumber = "";
        public string strBluefinVersion = "";
        public string strVIN = "";
        public byte[] arrPCMType;
        public bool bFeaturesAllowed;
        // Indexed by Features, so entry 0 (Unknown) is never written.
        public FeatureState[] arrFeatureStatus = new FeatureState[3];
        public byte[] arrMultifileInfo = new byte[2];
    }
}
