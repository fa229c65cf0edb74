namespace Prof2TcpIpUpdateTool.Networkscan
{
    /// <summary>
    /// Adressbereich des Scans, z.B. 192.104.0.1-192.104.0.55
    /// </summary>
    public class IpRange
    {
        /// <summary>
        /// A dotted IPv4 address; a lone address from SetIpRanges gives the same value here and in
        /// EndAddress.
        /// </summary>
        public string StartAddress { get; set; }
        public string EndAddress { get; set; }
    }
}
