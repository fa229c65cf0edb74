/*
 * Tests reading meters over HTTP against the meter script that StandIns runs on loopback
 * addresses. It covers an open meter, one that requires a password, and an address with nothing
 * behind it, plus the IPv4 address check.
 */
using Prof2TcpIpUpdateTool.Utilities;
using Prof2TcpIpUpdateTool.Viewmodel;
using Xunit;

namespace Prof2TcpIpUpdateTool.Tests
{
    [Collection("StandIns")]
    public class MeterTests
    {
        [Fact]
        public void MeterViewModelReadsWhatTheMeterSays()
        {
            // The constructor already starts a background read, so the results are polled with
            // Eventually.
            MeterViewModel open = new MeterViewModel("127.0.0.2");
            MeterViewModel locked = new MeterViewModel("127.0.0.3");

            Assert.True(StandIns.Eventually(() => open.FirmwareVersion != null && locked.IsPasswordProtected));
            Assert.Equal("1.0.0", open.FirmwareVersion);
            Assert.Equal("1", open.HardwareIndex);
            Assert.True(open.UpdateIsActive);
            Assert.False(open.IsPasswordProtected);
            // A 401 without a password sets only IsPasswordProtected; version and index stay null.
            Assert.Null(locked.FirmwareVersion);
            Assert.Null(locked.HardwareIndex);

            // "Assign password to all meters"
            locked.Password = "secret";
            // Reads again synchronously, now with the password sent as Basic authorization.
            locked.GetMeterAttributes();

            Assert.Equal("2.0.0", locked.FirmwareVersion);
            Assert.Equal("2", locked.HardwareIndex);
            Assert.True(locked.IsPasswordProtected);
            // The getter shows one asterisk per character of the six-character password.
            Assert.Equal("******", locked.Password);
        }

        [Fact]
        public void CheckIfIpIsTcpMeterFindsMetersOnly()
        {
            Assert.True(TcpIpMeter.CheckIfIpIsTcpMeter("127.0.0.2"));
            Assert.True(TcpIpMeter.CheckIfIpIsTcpMeter("127.0.0.3"));
            Assert.False(TcpIpMeter.CheckIfIpIsTcpMeter("127.0.0.9"));
        }

        [Fact]
        public void VerifyIpAddressTakesDottedIpv4Only()
        {
            Assert.True(TcpIpMeter.VerifyIpAddress("192.168.0.20"));
            // Three parts fail the four-part split, 256 fails parsing, a host name fails parsing,
            // and ::1 is IPv6.
            Assert.False(TcpIpMeter.VerifyIpAddress("192.168.0"));
            Assert.False(TcpIpMeter.VerifyIpAddress("192.168.0.256"));
            Assert.False(TcpIpMeter.VerifyIpAddress("meter.local"));
            Assert.False(TcpIpMeter.VerifyIpAddress("::1"));
            Assert.False(TcpIpMeter.VerifyIpAddress(null));
        }
    }
}
