using Prof2TcpIpUpdateTool.Utilities;
using System.Collections.Generic;

namespace Prof2TcpIpUpdateTool.Networkscan
{
    /// <summary>
    /// die zu scannenden Adressbereiche
    /// </summary>
    public class Networks
    {
        public List<IpRange> IpRanges { get; private set; } = new List<IpRange>();

        /// <summary>
        /// Bereiche "Start-Ende", mit ';' getrennt; eine einzelne Adresse ist ein Bereich aus einer Adresse, anderes wird ausgelassen
        /// </summary>
        public void SetIpRanges(string text)
        {
            List<IpRange> ipRanges = new List<IpRange>();

            foreach (string part in text.Split(';'))
            {
                string[] addresses = part.Split('-');
                string startAddress = addresses[0].Trim();
                string endAddress = addresses[addresses.Length - 1].Trim();

                // More than one '-' drops the part; nothing checks that the start lies at or below
                // the end.
                if (addresses.Length <= 2 && TcpIpMeter.VerifyIpAddress(startAddress) && TcpIpMeter.VerifyIpAddress(endAddress))
                    ipRanges.Add(new IpRange() { StartAddress = startAddress, EndAddress = endAddress });
            }

            // The list is replaced as a whole, so text without one valid part leaves IpRanges
            // empty.
            this.IpRanges = ipRanges;
        }
    }
}
