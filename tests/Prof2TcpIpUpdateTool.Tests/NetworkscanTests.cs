/*
 * Tests how address range text is turned into Networks.IpRanges, and the numeric order of
 * IpAddressSort.
 */
using Prof2TcpIpUpdateTool.Networkscan;
using Prof2TcpIpUpdateTool.Utilities;
using Prof2TcpIpUpdateTool.Viewmodel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Prof2TcpIpUpdateTool.Tests
{
    public class NetworkscanTests
    {
        [Fact]
        public void SetIpRangesTakesRangesAndLoneAddresses()
        {
            Networks networks = new Networks();
            networks.SetIpRanges("192.104.0.1-192.104.0.55; 10.0.0.7;Zähler;10.0.0.1-10.0.0.300");

            Assert.Equal(new[] { "192.104.0.1-192.104.0.55", "10.0.0.7-10.0.0.7" }, networks.IpRanges.Select(r => r.StartAddress + "-" + r.EndAddress));

            // Each call replaces the earlier list rather than adding to it.
            networks.SetIpRanges("10.1.1.1");
            Assert.Single(networks.IpRanges);
        }

        [Fact]
        public void IpAddressSortOrdersOctetsAsNumbers()
        {
            // loopback addresses: each new row reads its meter
            List<MeterViewModel> meters = new[] { "127.0.0.20", "127.0.1.1", "127.0.0.5" }.Select(ip => new MeterViewModel(ip)).ToList();

            meters.Sort(new IpAddressSort(ListSortDirection.Ascending).Compare);
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.20", "127.0.1.1" }, meters.Select(m => m.IpAddress));

            meters.Sort(new IpAddressSort(ListSortDirection.Descending).Compare);
            // Descending is the exact reverse of the ascending result.
            Assert.Equal(new[] { "127.0.1.1", "127.0.0.20", "127.0.0.5" }, meters.Select(m => m.IpAddress));
        }
    }
}
