namespace Prof2TcpIpUpdateTool.DataClasses
{
    /// <summary>
    /// Firmware für einen Hardware-Index, wie sie der Update-Server und die lokale Liste führen
    /// </summary>
    public class FirmwareUpdateInfo
    {
        /// <summary>
        /// Matched against meters and local entries with ==, as an exact string, so "01" and "1"
        /// are different indexes.
        /// </summary>
        public string HardwareIndex { get; set; }
        public string ActualFirmwareVersion { get; set; }

        /// <summary>
        /// Dateiname der Firmware, auf dem Server und im lokalen Firmwareordner
        /// </summary>
        public string FirmwareFile { get; set; }

        /// <summary>
        /// SHA-256 der Firmwaredatei (hex), für "mcumgr image confirm"
        /// </summary>
        public string FirmwareHash { get; set; }
    }
}
