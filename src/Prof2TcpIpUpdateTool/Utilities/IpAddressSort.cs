/*
 * Orders list rows by IP address, reversing the result for descending order.
 */
using Prof2TcpIpUpdateTool.Viewmodel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Prof2TcpIpUpdateTool.Utilities
{
    /// <summary>
    /// sortiert Zähler nach IP-Adresse, Oktett für Oktett als Zahlen: 192.168.0.5 vor 192.168.0.20
    /// </summary>
    public class IpAddressSort : IComparer
    {
        private readonly ListSortDirection direction;

        public IpAddressSort(ListSortDirection direction)
        {
            this.direction = direction;
        }

        public int Compare(object x, object y)
        {
            // A non-MeterViewModel row or an address that does not parse gives null, which
            // Comparer<Version>.Default orders before any parsed address.
            Version.TryParse((x as MeterViewModel)?.IpAddress, out Version first);
            Version.TryParse((y as MeterViewModel)?.IpAddress, out Version second);
            int result = Comparer<Version>.Default.Compare(first, second);

            // Negating the result reverses the order, because Compare's results are small values
            // like -1, 0 and 1.
            return this.direction == ListSortDirection.Descending ? -result : result;
        }
    }
}
