/*
 * Tests TcpUpdate.UpdateMeter against the meters that StandIns runs, after an online refresh has
 * put the server's firmware into the local folder. The cases are two meters updated at once, a
 * meter with no local firmware, a meter that no longer answers, and an mcumgr tool that fails.
 */
using Prof2TcpIpUpdateTool.Viewmodel;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Prof2TcpIpUpdateTool.Tests
{
    [Collection("StandIns")]
    public class TcpUpdateTests
    {
        /// <summary>
        /// Sets the password before a synchronous read, and fails the test if the meter gave no
        /// firmware version.
        /// </summary>
        private static MeterViewModel ReadMeter(string ipAddress, string password = null)
        {
            MeterViewModel meter = new MeterViewModel(ipAddress) { Password = password };
            meter.GetMeterAttributes();
            Assert.NotNull(meter.FirmwareVersion);
            return meter;
        }

        [Fact]
        public async Task UpdateMeterUpdatesTheMetersFirmware()
        {
            // Makes local firmware for hardware indexes 1 and 2 available.
            FirmwareUpdateInfoUtilityTests.RefreshOnline();
            MeterViewModel first = ReadMeter("127.0.0.5");
            MeterViewModel second = ReadMeter("127.0.0.6", "secret");

            // Both updates run at the same time; 0 is the success result for each.
            int[] results = await Task.WhenAll(TcpUpdate.UpdateMeter(first), TcpUpdate.UpdateMeter(second));

            Assert.Equal(new[] { 0, 0 }, results);
            // The row objects already show the new versions; reading the meters again below
            // confirms them.
            Assert.Equal("1.1.0", first.FirmwareVersion);
            Assert.Equal("2.0.1", second.FirmwareVersion);
            Assert.Equal("1.1.0", ReadMeter("127.0.0.5").FirmwareVersion);
            Assert.Equal("2.0.1", ReadMeter("127.0.0.6", "secret").FirmwareVersion);
        }

        [Fact]
        public async Task UpdateMeterFailsWithoutFirmwareOrAnswer()
        {
            FirmwareUpdateInfoUtilityTests.RefreshOnline();

            // hardware index 9: no local firmware
            Assert.Equal(21, await TcpUpdate.UpdateMeter(ReadMeter("127.0.0.4")));

            // a meter that answered before and is gone now
            MeterViewModel gone = new MeterViewModel("127.0.0.9") { HardwareIndex = "1", FirmwareVersion = "1.0.0" };
            // A nonzero result, and the row keeps its old version.
            Assert.NotEqual(0, await TcpUpdate.UpdateMeter(gone));
            Assert.Equal("1.0.0", gone.FirmwareVersion);

            // a failing tool with more error output than a pipe holds
            string tool = Path.Combine(Environment.CurrentDirectory, "Ressourcen", "mcumgr", "mcumgr.exe");
            // The tool file is saved here and restored in finally, so later tests get it back.
            string standIn = File.ReadAllText(tool);
            // The script writes 10000 lines of 16 characters (160,000 bytes) to stderr and exits
            // with 2.
            File.WriteAllText(tool, "#!/usr/bin/env python3\nimport sys\nsys.stderr.write('Error: no answer\\n' * 10000)\nsys.exit(2)\n");
            try
            {
                Task<int> update = TcpUpdate.UpdateMeter(ReadMeter("127.0.0.2"));
                // The update has to finish within 10 s despite the large error output.
                Assert.Same(update, await Task.WhenAny(update, Task.Delay(10000)));
                // The tool's exit code 2 comes back as the result.
                Assert.Equal(2, await update);
            }
            finally
            {
                File.WriteAllText(tool, standIn);
            }
        }
    }
}
