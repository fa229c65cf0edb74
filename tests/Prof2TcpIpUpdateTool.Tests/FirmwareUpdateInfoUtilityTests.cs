/*
 * Tests the firmware refresh against the update server script that StandIns starts. A first online
 * refresh downloads newer firmware into the local folder under the redirected ApplicationData. A
 * later refresh with the server stopped keeps the local list. The tests also check that versions
 * compare numerically part by part.
 */
using Prof2TcpIpUpdateTool.DataClasses;
using Prof2TcpIpUpdateTool.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Prof2TcpIpUpdateTool.Tests
{
    /// <summary>
    /// Classes in one xUnit collection do not run in parallel, so these tests share the StandIns
    /// fixture and its local firmware folder one after another.
    /// </summary>
    [Collection("StandIns")]
    public class FirmwareUpdateInfoUtilityTests
    {
        private readonly StandIns standIns;

        public FirmwareUpdateInfoUtilityTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// the steps of MainWindow.GetFirmwareInfos; returns the server state that ServerStateRefreshed reports
        /// </summary>
        internal static bool Refresh()
        {
            TaskCompletionSource<bool> serverState = new TaskCompletionSource<bool>();
            // The sender carries the bool server state. TrySetResult ignores any second raise.
            EventHandler handler = (sender, e) => serverState.TrySetResult((bool)sender);
            FirmwareUpdateInfoUtility.ServerStateRefreshed += handler;
            try
            {
                FirmwareUpdateInfoUtility.GetFirmwareInformationFromFile();
                FirmwareUpdateInfoUtility.GetFirmwareInformationOnline();
                // The WaitOne result is not checked here; the server state is asserted below
                // instead.
                FirmwareUpdateInfoUtility.waitHandle.WaitOne(4000);
                FirmwareUpdateInfoUtility.CheckIfNewFirmwareIsAvailable();
                FirmwareUpdateInfoUtility.DownloadNewFirmwareFiles();
                // Fails the test if ServerStateRefreshed was not raised within 4 s.
                Assert.True(serverState.Task.Wait(4000));
                return serverState.Task.Result;
            }
            finally
            {
                // Unsubscribing in finally keeps handlers from piling up on the static event
                // across tests.
                FirmwareUpdateInfoUtility.ServerStateRefreshed -= handler;
            }
        }

        internal static void RefreshOnline()
        {
            // The server runs only for this refresh and is killed in finally, so later refreshes
            // see no server.
            Process server = StandIns.StartUpdateServer();
            try
            {
                Assert.True(Refresh());
            }
            finally
            {
                StandIns.Stop(server);
            }
        }

        [Fact]
        public void OnlineRefreshDownloadsNewerFirmware()
        {
            // Removing the whole temp folder, local list included, makes this test start with no
            // local firmware.
            if (Directory.Exists(this.standIns.Folder))
                Directory.Delete(this.standIns.Folder, true);
            FirmwareUpdateInfoUtility.GetFirmwareInformationFromFile();
            // Without local firmware, the placeholder entry has a null version.
            Assert.Null(FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo("1").ActualFirmwareVersion);

            RefreshOnline();

            FirmwareUpdateInfo info = FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo("1");
            Assert.Equal("1.1.0", info.ActualFirmwareVersion);
            Assert.Contains("1.1.0", FirmwareUpdateInfoUtility.CurrentFirmwareVersion);
            // where TcpUpdate uploads it from
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EMU_Electronic_AG\TCP-IP-Updater\firmwareUpdateFiles\" + info.FirmwareFile;
            using (SHA256 sha256 = SHA256.Create())
                Assert.Equal(info.FirmwareHash, BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant());
        }

        [Fact]
        public void OfflineRefreshKeepsLocalFirmware()
        {
            RefreshOnline();

            // With the server stopped, the online list is empty, so nothing is new and the local
            // file is not rewritten.
            Assert.False(Refresh());

            Assert.Equal("1.1.0", FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo("1").ActualFirmwareVersion);
            Assert.Equal("2.0.1", FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo("2").ActualFirmwareVersion);
        }

        [Fact]
        public void IsUpdatePossibleComparesVersionsPartByPart()
        {
            // Numeric comparison: 10 > 9 in the second part, although "1.10.0" sorts before
            // "1.9.0" as text.
            Assert.True(FirmwareUpdateInfoUtility.IsUpdatePossible("1.10.0", "1.9.0"));
            Assert.True(FirmwareUpdateInfoUtility.IsUpdatePossible("2.0.0", "1.99.99"));
            Assert.False(FirmwareUpdateInfoUtility.IsUpdatePossible("1.9.0", "1.10.0"));
            Assert.False(FirmwareUpdateInfoUtility.IsUpdatePossible("1.1.0", "1.1.0"));
            Assert.False(FirmwareUpdateInfoUtility.IsUpdatePossible(null, "1.0.0"));
            Assert.False(FirmwareUpdateInfoUtility.IsUpdatePossible("1.1.0", null));
            Assert.False(FirmwareUpdateInfoUtility.IsUpdatePossible("neu", "1.0.0"));
        }
    }
}
